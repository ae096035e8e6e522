/*
 * Drives the published setup end to end under Wine. A fixture publishes the setup and a runtime
 * installer once, makes one fresh prefix, and serves whatever bytes Served holds over a loopback
 * HTTP listener. The tests share that prefix, so ByName runs them in order: a failed download, a
 * first install, an upgrade over leftovers, then an unattended uninstall. Each test checks the
 * exit code and the screen text, then checks files, registry and service state by running wine
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace OnlineMARK.Setup.Tests;

// The published setup run under Wine, in one fresh WINEPREFIX, as a user runs it in a console.
// The tests build on each other, so they run in the order of their names.
[TestCaseOrderer("OnlineMARK.Setup.Tests.ByName", "OnlineMARK.Setup.Tests")]
public class WineTests : IClassFixture<WineSetup>
{
    /// <summary>
    /// Both keys are read with wine reg query; the Run value and the uninstall entry must exist
    /// after B and be gone after D.
    /// </summary>
    private const string RunKey       = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\OnlineMARKAgent";

    private readonly WineSetup wine;
    public WineTests(WineSetup wine) => this.wine = wine;

    [Fact]
    public void A_RefusesADownloadThatFailsOrIsUnder1MB()
    {
        // Null makes the server answer 404, so the runtime download fails outright.
        wine.Served = null;
        var (code, screen) = wine.RunSetup("install");
        Assert.Equal(1, code);
        Assert.Contains("Download failed", screen);
        Assert.Contains("Aborted: .NET 10 is required.", screen);

        // 999,999 zero bytes download without error but sit below the 1MB in the test name, so the
        // size check must reject them, not the HTTP status.
        wine.Served = new byte[999_999];
        (code, screen) = wine.RunSetup("install");
        Assert.Equal(1, code);
        Assert.Contains("Download too small", screen);
        Assert.Contains("Aborted: .NET 10 is required.", screen);
        // A rejected download must leave no installer file in Temp and no install folder behind.
        Assert.False(File.Exists(Path.Combine(wine.TempDir, "dotnet-runtime-10-win-x64.exe")));
        Assert.False(Directory.Exists(wine.InstallDir));
    }

    [Fact]
    public void B_InstallsWithTheDownloadedRuntime()
    {
        // Only the base runtime is there: the tray needs the desktop runtime
        string windows = Path.Combine(wine.Prefix, "drive_c", "windows");
        // The published runtime installer's bytes become dotnet.exe here, and the shared
        // NETCore.App folder for version 10.0.0 is what makes the base runtime look present.
        File.WriteAllBytes(Path.Combine(windows, "dotnet.exe"), wine.RuntimeInstaller);
        Directory.CreateDirectory(Path.Combine(windows, "shared", "Microsoft.NETCore.App", "10.0.0"));

        // Serving the runtime installer lets the download pass; running it must create the
        // WindowsDesktop.App folder checked below.
        wine.Served = wine.RuntimeInstaller;
        // An empty action covers running the setup with no argument, with its key prompt answered.
        var (code, screen) = wine.RunSetup("");
        Assert.Equal(0, code);
        Assert.Contains("Installation complete", screen);
        Assert.Contains("Desktop Runtime not found", screen);
        Assert.True(Directory.Exists(Path.Combine(windows, "shared", "Microsoft.WindowsDesktop.App")));
        AssertInstalled();
        // The Run value must hold the quoted path of the installed tray exe.
        Assert.Contains(@"""C:\Program Files\Zalrelix\OnlineMARK\OnlineMARK.Tray.exe""", wine.Run("reg", "query", RunKey, "/v", "OnlineMARK Tray").Output);
        string entry = wine.Run("reg", "query", UninstallKey).Output;
        Assert.Contains("OnlineMARK Agent", entry);
        Assert.Contains(@"OnlineMARK_Setup.exe"" uninstall", entry);
    }

    [Fact]
    public void C_UpgradesAnEarlierInstall()
    {
        // Leftovers from an earlier update are planted first; the upgrade must delete both.
        string script = Path.Combine(wine.TempDir, "onlinemark_update.cmd");
        string agentUpdate = Path.Combine(wine.InstallDir, "OnlineMARK.Agent.exe.new");
        File.WriteAllText(script, "rem left over");
        File.WriteAllText(agentUpdate, "left over");

        var (code, screen) = wine.RunSetup("install");
        Assert.Equal(0, code);
        // The runtime installed in B must now be found, with no new download.
        Assert.Contains("NET 10 Runtime OK", screen);
        Assert.False(File.Exists(script));
        Assert.False(File.Exists(agentUpdate));
        AssertInstalled();
    }

    [Fact]
    public void D_UninstallsEverythingUnattendedFromTheRegisteredCommand()
    {
        // The reg output line is split into the quoted exe path (group 1) and the rest up to the
        // line end (group 2), e.g. "C:\dir\a.exe" uninstall gives C:\dir\a.exe and uninstall.
        string command = wine.Run("reg", "query", UninstallKey, "/v", "QuietUninstallString").Output;
        var setup = Regex.Match(command, @"""(.+)"" (.+?)\r?\n");
        File.Move(wine.SetupExe, wine.SetupExe + ".moved");   // the downloaded setup is gone

        // No key is fed, so the uninstall must finish without input and without the setup in its
        // published folder.
        var (code, screen) = wine.RunSetup(setup.Groups[2].Value, setup.Groups[1].Value, key: false);
        Assert.Equal(0, code);
        Assert.Contains("Uninstall complete", screen);
        // reg query exits non-zero once the value or key is gone.
        Assert.NotEqual(0, wine.Run("reg", "query", RunKey, "/v", "OnlineMARK Tray").Code);
        Assert.NotEqual(0, wine.Run("reg", "query", UninstallKey).Code);
        Assert.DoesNotContain("OnlineMARKAgent", wine.Run("sc", "query", "OnlineMARKAgent").Output);
        Assert.False(Directory.Exists(wine.InstallDir));
    }

    /// <summary>
    /// Both payloads must match the stubs folder byte for byte, and the service must be registered.
    /// </summary>
    private void AssertInstalled()
    {
        foreach (string payload in new[] { "OnlineMARK.Agent.exe", "OnlineMARK.Tray.exe" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(wine.Root, "stubs", payload)),
                         File.ReadAllBytes(Path.Combine(wine.InstallDir, payload)));
        Assert.Contains("SERVICE_NAME: OnlineMARKAgent", wine.Run("sc", "query", "OnlineMARKAgent").Output);
    }
}

/// <summary>
/// Sorts test cases by method name with ordinal comparison, so the A_ to D_ prefixes set the run
/// order independent of culture.
/// </summary>
public class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        => testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
}

// Publishes the setup and the stand-in runtime for Windows, makes a fresh WINEPREFIX and serves the
// runtime download on 127.0.0.1, where ONLINEMARK_RUNTIME_URL points the setup.
public class WineSetup : IDisposable
{
    public string Root { get; }
    public string Prefix { get; }
    public string InstallDir => Path.Combine(Prefix, "drive_c", "Program Files", "Zalrelix", "OnlineMARK");
    public string TempDir => Path.Combine(Prefix, "drive_c", "users", Environment.UserName, "Temp");
    public byte[] RuntimeInstaller { get; }
    /// <summary>
    /// The server reads this on each request and answers 404 while it is null.
    /// </summary>
    public byte[]? Served { get; set; }
    public string SetupExe => Path.Combine(published, "OnlineMARK.Setup", "OnlineMARK_Setup.exe");

    private readonly string published;
    private readonly string url;
    private readonly HttpListener server = new();

    public WineSetup()
    {
        Root = AppContext.BaseDirectory;
        // Walks up one folder at a time until the setup project under src exists; TrimEnd('/')
        // drops a trailing slash so GetDirectoryName returns the parent and not the same folder.
        while (!File.Exists(Path.Combine(Root, "src", "OnlineMARK.Setup.csproj")))
            Root = Path.GetDirectoryName(Root.TrimEnd('/'))!;
        // One temp folder holds the published outputs, the prefix and screen.txt, so Dispose
        // removes them all at once.
        published = Directory.CreateTempSubdirectory("onlinemark-setup-").FullName;
        Prefix = Path.Combine(published, "prefix");
        // Binding port 0 lets the OS pick a free loopback port; it is released at once so
        // HttpListener can take it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        server.Prefixes.Add(url);
        server.Start();
        Task.Run(Serve);

        // Publishes for ARM64 Windows on ARM64 hosts and x64 otherwise.
        string rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        // Each in a folder of its own: Windows looks for `dotnet` beside the setup first
        foreach (string project in new[] { "src/OnlineMARK.Setup.csproj", "stubs/DotnetRuntime/DotnetRuntime.csproj" })
        {
            // Self-contained single files let each exe run with no .NET installed in the prefix.
            var publish = Execute("dotnet", "publish", Path.Combine(Root, project), "-c", "Release", "-r", rid, "--self-contained",
                                  "-p:PublishSingleFile=true", "-p:IncludeAllContentForSelfExtract=true",
                                  "-o", Path.Combine(published, Path.GetFileNameWithoutExtension(project)));
            Assert.True(publish.Code == 0, publish.Output);
        }
        RuntimeInstaller = File.ReadAllBytes(Path.Combine(published, "DotnetRuntime", "dotnet.exe"));
    }

    private async Task Serve()
    {
        while (server.IsListening)
        {
            var context = await server.GetContextAsync();
            // Served is read once per request, so one response never mixes two bodies.
            byte[]? body = Served;
            if (body == null)
                context.Response.StatusCode = 404;
            else
                await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    // Runs the setup in a pseudo-terminal, answering its key prompt if asked to, for at most 5 minutes;
    // returns its exit code and its screen.
    public (int Code, string Screen) RunSetup(string action, string? exe = null, bool key = true)
    {
        string screen = Path.Combine(published, "screen.txt");
        // printf x feeds one key press; timeout 300 caps the run at five minutes; script runs wine
        // in a pseudo-terminal and writes everything shown to screen.txt, passing the setup's exit
        // code through with -e, or 124 when timeout kills it.
        var run = Execute("bash", "-c", $"{(key ? "printf x | " : "")}timeout 300 script -qec 'wine \"{exe ?? SetupExe}\" {action}' {screen} >/dev/null");
        return (run.Code, File.ReadAllText(screen));
    }

    public (int Code, string Output) Run(params string[] wineArgs) => Execute("wine", wineArgs);

    private (int Code, string Output) Execute(string program, params string[] args)
    {
        // Input stays open and empty, as in a console where no key is pressed
        var start = new ProcessStartInfo(program, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Every command gets the same prefix, no Wine debug output, and the local URL for the
        // runtime download.
        start.Environment["WINEPREFIX"] = Prefix;
        start.Environment["WINEDEBUG"] = "-all";
        start.Environment["ONLINEMARK_RUNTIME_URL"] = url + "windowsdesktop-runtime-win-x64.exe";
        var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe fills and
        // blocks the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose()
    {
        // Stops the listener, kills the prefix's wineserver, then deletes everything published.
        server.Stop();
        Execute("wineserver", "-k");
        Directory.Delete(published, recursive: true);
    }
}
