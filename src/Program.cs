/*
 * Installs or uninstalls an agent that runs as a Windows service, together with a tray app that
 * starts when a user logs on; the first argument picks which one. Main builds a Paths value,
 * refuses to run anywhere but Windows, relaunches itself elevated if needed, and then passes Paths
 * by ref to RunInstall or RunUninstall. Both of those call StopAndRemoveExistingInstall, which
 * kills the tray, stops and deletes the service and waits for the executables to unlock. Because
 * of this, an install over an existing one never overwrites files that are still running. Install
 * also makes sure the desktop runtime is present, extracts the embedded binaries and registers the
 * service, the tray autostart and an uninstall entry.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

// ============================================================
// OnlineMARK Setup Installer
// install + uninstall, admin elevation, runtime download
// Agent runs as Windows Service (SYSTEM)
// ============================================================

internal class Program
{
    /// <summary>
    /// The service name is used by every sc call and by the state polling. A service created under
    /// a different name would not be stopped or deleted by uninstall.
    /// </summary>
    private const string SERVICE_NAME   = "OnlineMARKAgent";
    private const string SERVICE_LABEL  = "OnlineMARK Agent";
    /// <summary>
    /// This is the value name under the HKLM Run key. Install writes it and uninstall deletes it by
    /// the same name, so the two must always match.
    /// </summary>
    private const string TRAY_LABEL     = "OnlineMARK Tray";

    static int Main(string[] args)
    {
        string version    = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                         "Zalrelix", "OnlineMARK");
        string agentExe   = Path.Combine(installDir, "OnlineMARK.Agent.exe");
        string trayExe    = Path.Combine(installDir, "OnlineMARK.Tray.exe");
        // ProcessPath can be null. The fallback is a bare file name, which GetFullPath and
        // File.Copy later resolve against the current directory.
        string setupExe   = Environment.ProcessPath ?? "OnlineMARK_Setup.exe";

        var paths = new Paths
        {
            InstallDir = installDir,
            AgentExe   = agentExe,
            TrayExe    = trayExe,
            Version    = version,
            SetupExe   = setupExe
        };

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Console.Error.WriteLine("This installer only runs on Windows.");
            return 1;
        }

        // Only "uninstall", in any letter case, selects uninstall. No argument or any other
        // argument installs, so "/quiet" on its own still installs.
        string action = args.Length > 0 ? args[0].ToLowerInvariant() : "install";

        // ── Admin elevation ───────────────────────────────────────
        EnsureAdmin(args);

        // Paths goes by ref so that both runners work on the caller's struct rather than a copy,
        // including the reassignment of SetupExe.
        return action == "uninstall"
            ? RunUninstall(ref paths)
            : RunInstall(ref paths);
    }

    // ============================================================
    // INSTALL
    // ============================================================
    private static int RunInstall(ref Paths p)
    {
        // PrintHeader clears the console first, so earlier output is gone.
        PrintHeader("Installing", ref p);

        // ── 1. .NET 10 runtime ────────────────────────────────────
        if (!IsDotNet10Installed())
        {
            Log("NET 10 Desktop Runtime not found — downloading…");
            // A failed runtime setup returns here, before the install directory, the service or
            // the registry has been touched.
            if (!DownloadAndInstallRuntime())
                return Fail("Aborted: .NET 10 is required.");
        }
        else
        {
            Log("NET 10 Runtime OK");
        }

        // ── 2. Install directory ──────────────────────────────────
        Directory.CreateDirectory(p.InstallDir);
        Log($"Install dir: {p.InstallDir}");

        // ── 3. Stop existing instance (critical for upgrades) ─────
        //   a) Kill tray app first
        //   b) Stop the service
        //   c) Wait until service is actually STOPPED (up to 15s)
        //   d) THEN delete
        //   e) THEN copy new binaries
        StopAndRemoveExistingInstall(ref p);

        // ── 5. Extract embedded binaries ──────────────────────────
        ExtractBinary("OnlineMARK.Setup.Resources.OnlineMARK.Agent.exe", p.AgentExe);
        ExtractBinary("OnlineMARK.Setup.Resources.OnlineMARK.Tray.exe", p.TrayExe);
        Log("Files extracted");

        // ── 6. Create + start Windows Service ───────────────────
        int svcResult = RunExe("sc", $"create {SERVICE_NAME} binPath= \"{p.AgentExe}\" DisplayName= \"{SERVICE_LABEL}\" start= auto");
        // Only the create result gates the install. The exit codes of the description, failure and
        // start calls are not checked.
        if (svcResult != 0) return Fail("Failed to install Windows Service.");
        RunExe("sc", $"description {SERVICE_NAME} \"OnlineMARK kiosk monitoring agent — Zalrelix\"");
        // The failure counter resets after 86400 seconds, which is one day. The first failure
        // restarts the service after 5 s, the second after 10 s, and any later one after 30 s.
        RunExe("sc", $"failure {SERVICE_NAME} reset= 86400 actions= restart/5000/restart/10000/restart/30000");
        RunExe("sc", $"start {SERVICE_NAME}");
        Log("Windows Service installed & started");

        // ── 7. Tray autostart via HKLM Run ───────────────────────
        using (var runKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            // The path is quoted so that a location under Program Files containing spaces runs as
            // one command. If the Run key cannot be opened, the null check skips the write without
            // an error.
            runKey?.SetValue(TRAY_LABEL, $"\"{p.TrayExe}\"");
        }
        Log("Tray autostart registered");

        // ── 8. Register with Windows uninstall ────────────────────
        //   through a copy of this setup, which stays when the downloaded one is moved or deleted
        string setupCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        "Zalrelix", "OnlineMARK", "OnlineMARK_Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(setupCopy)!);
        // If setup is already running from the kept copy, copying it onto itself would fail, so
        // the copy is skipped. The comparison ignores case because Windows paths do.
        if (!string.Equals(Path.GetFullPath(p.SetupExe), setupCopy, StringComparison.OrdinalIgnoreCase))
            File.Copy(p.SetupExe, setupCopy, overwrite: true);
        // From here on, both uninstall strings point at the kept copy, not at the file that was
        // launched.
        p.SetupExe = setupCopy;
        using (var k = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\OnlineMARKAgent"))
        {
            k.SetValue("DisplayName",          SERVICE_LABEL);
            k.SetValue("Publisher",            "Zalrelix");
            k.SetValue("DisplayVersion",       p.Version);
            k.SetValue("InstallLocation",      p.InstallDir);
            // Main maps the first argument "uninstall" to RunUninstall, and WaitForKey reads
            // "/quiet" to skip the final pause.
            k.SetValue("UninstallString",      $"\"{p.SetupExe}\" uninstall");
            k.SetValue("QuietUninstallString", $"\"{p.SetupExe}\" uninstall /quiet");
            k.SetValue("NoModify",             1, RegistryValueKind.DWord);
            k.SetValue("NoRepair",             1, RegistryValueKind.DWord);
            // EstimatedSize is given in kilobytes, so 50,000 is shown as roughly 49 MB.
            k.SetValue("EstimatedSize",        50_000, RegistryValueKind.DWord);
        }

        // ── 9. Launch tray immediately ────────────────────────────
        try { Process.Start(new ProcessStartInfo(p.TrayExe) { UseShellExecute = true }); } catch { }

        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("\n  ✓ Installation complete!");
        Console.ResetColor();
        Console.WriteLine($"  Agent service:  sc query {SERVICE_NAME}");
        Console.WriteLine("  Config file:    %ProgramData%\\Zalrelix\\OnlineMARK\\agent.json");
        Console.WriteLine("  Logs:           %ProgramData%\\Zalrelix\\OnlineMARK\\logs\\");
        Console.WriteLine("\n  Open the tray icon to activate the agent with your terminal's serial number.");

        WaitForKey();
        return 0;
    }

    // ============================================================
    // UNINSTALL
    // ============================================================
    private static int RunUninstall(ref Paths p)
    {
        // Clears the console and shows the version read from the running setup, not the installed
        // one.
        PrintHeader("Uninstalling", ref p);

        // 1. Stop service
        StopAndRemoveExistingInstall(ref p);
        Log("Service removed");

        // 2. Remove HKLM Run tray autostart
        using (var runKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            // With throwOnMissingValue set to false, uninstall still succeeds when the autostart
            // value was never written or has already been removed.
            runKey?.DeleteValue(TRAY_LABEL, throwOnMissingValue: false);
        }
        Log("Tray autostart removed");

        // 3. Remove Windows uninstall registry entry
        Registry.LocalMachine.DeleteSubKeyTree(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\OnlineMARKAgent",
            throwOnMissingSubKey: false);

        // 4. Delete install directory
        try { Directory.Delete(p.InstallDir, recursive: true); Log("Files deleted"); }
        catch (Exception ex) { Console.WriteLine($"  Warning: could not delete files — {ex.Message}"); }

        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine("\n  ✓ Uninstall complete.");
        Console.ResetColor();

        WaitForKey();
        return 0;
    }

    // ============================================================
    // HELPERS
    // ============================================================
    private static void StopAndRemoveExistingInstall(ref Paths p)
    {
        // ── 1. Kill tray (user-session process, not a service) ────
        Log("Stopping Tray app...");
        // The tray is killed first because it runs in a user session and keeps TrayExe open. If no
        // tray is running, taskkill's exit code is ignored, and the 800 ms pause gives a killed
        // process time to exit.
        RunExe("taskkill", "/f /im OnlineMARK.Tray.exe");
        Thread.Sleep(800);

        // ── 2. Clean up leftovers from interrupted updates ────────
        foreach (string f in Directory.GetFiles(Path.GetTempPath(), "onlinemark_*.cmd"))
        {
            // Temp scripts matching the pattern are removed one by one. A file that is locked or
            // already gone is skipped silently.
            try { File.Delete(f); } catch { }
        }
        // Any ".new" files sitting next to the two binaries are removed so that they cannot be
        // picked up later.
        foreach (string leftover in new[] { p.AgentExe + ".new", p.TrayExe + ".new" })
        {
            try { File.Delete(leftover); } catch { }
        }

        // ── 3. Tell service to stop ────────────────────────────────
        Log("Stopping Agent service...");
        // sc stop only sends the request and returns. The loop below is what waits for the service
        // to actually stop.
        RunExe("sc", $"stop {SERVICE_NAME}");

        // ── 4. Poll until service is actually STOPPED (up to 15 s) ─
        for (int i = 0; i < 15000; i += 500)
        {
            // The loop sleeps before each query, so it makes at most 30 queries over about 15 s.
            // The progress counter uses integer seconds: at i = 1000 it shows (1500)/1000 = 1s.
            Thread.Sleep(500);
            using var query = Process.Start(new ProcessStartInfo("sc", $"query {SERVICE_NAME}")
            {
                RedirectStandardOutput = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            })!;
            query.WaitForExit(3000);
            string output = query.StandardOutput.ReadToEnd();
            // "does not exist" ends the wait on a first install, when there is no service to stop.
            // Any other state keeps the loop polling until the limit.
            if (output.Contains("STOPPED") || output.Contains("does not exist"))
                break;
            Console.Write($"\r  Waiting for service to stop... {(i + 500) / 1000}s");
        }
        Console.WriteLine();

        // ── 5. NOW safe to delete the service ───────────────────────
        RunExe("sc", $"delete {SERVICE_NAME}");

        // ── Wait for SCM to fully remove the service ─────────────
        for (int i = 0; i < 8000; i += 400)
        {
            // The loop makes up to 20 queries, 400 ms apart, which is about 8 s in all. It ends
            // quietly when the limit runs out, even if the service is still listed.
            Thread.Sleep(400);
            using var q = Process.Start(new ProcessStartInfo("sc", $"query {SERVICE_NAME}")
            {
                RedirectStandardOutput = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            })!;
            q.WaitForExit(3000);
            if (q.StandardOutput.ReadToEnd().Contains("does not exist"))
                break;
        }

        // ── 6. Verify files are unlocked (retry until free) ────────
        foreach (string f in new[] { p.AgentExe, p.TrayExe })
        {
            // On a first install the binaries are missing, so there is nothing to wait for.
            if (!File.Exists(f)) continue;
            // The loop makes about 17 attempts, 300 ms apart, which is roughly 5 s. After that it
            // moves on without error, and File.Create in ExtractBinary will then meet the lock.
            for (int i = 0; i < 5000; i += 300)
            {
                try
                {
                    // Try to open for write in exclusive mode — fails if locked
                    using var _ = File.Open(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    // Disposing the exclusive handle at the end of this scope frees the file again
                    // before extraction.
                    break; // file is free
                }
                catch (IOException)
                {
                    Thread.Sleep(300);
                    Console.Write($"\r  Waiting for {Path.GetFileName(f)} to be released... {(i + 300) / 1000}s");
                }
            }
            // Ends the carriage-return progress line so that the next log starts on a fresh line.
            Console.WriteLine();
        }
        Log("All processes stopped -- ready to extract files");
    }

    internal static void EnsureAdmin(string[] args)
    {
        // The role check only passes when the token is elevated. Under UAC, an administrator who
        // is not elevated still fails it.
        var identity  = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (principal.IsInRole(WindowsBuiltInRole.Administrator)) return;

        // Re-launch elevated via UAC
        var psi = new ProcessStartInfo
        {
            FileName        = Environment.ProcessPath!,
            Arguments       = string.Join(' ', args),
            Verb            = "runas",   // triggers UAC
            UseShellExecute = true
        };
        // The "runas" verb needs shell execute and shows the UAC prompt. If the prompt is
        // declined, Start throws and the process exits with code 1.
        try { Process.Start(psi); }
        catch { Console.Error.WriteLine("Administrator rights are required."); Environment.Exit(1); }
        // The unelevated process always exits with 0 after launching. The elevated copy does the
        // actual work and has its own exit code.
        Environment.Exit(0);
    }

    internal static bool IsDotNet10Installed()
    {
        try
        {
            // This relies on the dotnet host being on PATH. If it is missing, Start throws, the
            // catch returns false, and the runtime is downloaded.
            var p = Process.Start(new ProcessStartInfo("dotnet", "--list-runtimes")
            {
                RedirectStandardOutput = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            })!;
            p.WaitForExit(5000);
            // Any 10.x desktop runtime line counts, for example "Microsoft.WindowsDesktop.App
            // 10.0.1 [...]".
            return p.StandardOutput.ReadToEnd().Contains("Microsoft.WindowsDesktop.App 10.");
        }
        catch { return false; }
    }

    internal static bool DownloadAndInstallRuntime()
    {
        // The environment variable, when set, replaces the default download address.
        var url = Environment.GetEnvironmentVariable("ONLINEMARK_RUNTIME_URL") ?? "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe";
        string tmp = Path.Combine(Path.GetTempPath(), "dotnet-runtime-10-win-x64.exe");

        Log("Downloading .NET 10 runtime (~55 MB)…");
        // expectedHash stays empty unless the whole stream is read without an exception.
        byte[] expectedHash = Array.Empty<byte>();
        try
        {
            // Use HttpClient with redirect following
            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("User-Agent", "OnlineMARK-Setup/1.0");

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // into the file rather than buffered in memory.
            using var resp = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            resp.EnsureSuccessStatusCode();

            // The length is 0 when the server sends no Content-Length, and then progress is shown
            // in megabytes only.
            long total = resp.Content.Headers.ContentLength ?? 0;
            using var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
            using var file   = File.Create(tmp);

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            byte[] buffer = new byte[81920];
            long downloaded = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                file.Write(buffer, 0, read);
                hasher.AppendData(buffer, 0, read);
                downloaded += read;
                // For example, 28,835,840 of 57,671,680 bytes prints 50% (27 MB / 55 MB), because
                // every division is integer division.
                if (total > 0)
                    Console.Write($"\r  Downloading: {downloaded * 100 / total,3}%  ({downloaded / 1048576} MB / {total / 1048576} MB)   ");
                else
                    Console.Write($"\r  Downloading: {downloaded / 1048576} MB…   ");
            }

            Console.WriteLine();
            // The hash covers exactly the bytes written to the file, so it serves as the reference
            // for the later check on disk.
            expectedHash = hasher.GetHashAndReset();

            // Sanity check — installer must be at least 1MB
            file.Flush();
            // A very small body, such as an error page returned with status 200, fails this check
            // and is deleted.
            if (downloaded < 1_000_000)
            {
                Console.Error.WriteLine($"  Download too small ({downloaded} bytes) — URL may have changed.");
                Console.Error.WriteLine("  Install .NET 10 Runtime manually: https://dot.net/download");
                // The stream is disposed first because File.Delete fails while this process still
                // holds the file open.
                file.Dispose();
                File.Delete(tmp);
                return false;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("\n  Download failed: " + ex.Message);
            Console.Error.WriteLine("  Install .NET 10 Runtime manually: https://dot.net/download");
            return false;
        }

        // Hold the file open (no writes, no delete/rename by others) while it is verified and run
        FileStream runtimeImage;
        try
        {
            // FileShare.Read lets the installer process read the file, while writes, deletes and
            // renames by others are refused until the using block ends.
            runtimeImage = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("  Could not open downloaded runtime installer: " + ex.Message);
            return false;
        }

        using (runtimeImage)
        {
            // The file is re-read from disk, and FixedTimeEquals requires equal length and equal
            // bytes. Any change made after the download therefore stops the run.
            byte[] actualHash = SHA256.HashData(runtimeImage);
            if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
            {
                Console.Error.WriteLine("  Downloaded runtime installer changed on disk after download.");
                Console.Error.WriteLine("  Install .NET 10 Runtime manually: https://dot.net/download");
                return false;
            }

            Log("Installing .NET 10 runtime…");
            // The installer is run while runtimeImage is still open, so the file that was verified
            // is the one that gets executed.
            int code = RunExe(tmp, "/install /quiet /norestart");
            // 0 = success, 3010 = needs reboot (still OK)
            if (code != 0 && code != 3010)
            {
                Console.Error.WriteLine($"  Runtime installer exited with code {code}.");
                return false;
            }
        }
        return true;
    }

    internal static void ExtractBinary(string resourceName, string destPath)
    {
        // The manifest name must match exactly. If it does not match, this throws, and the
        // exception leaves RunInstall uncaught.
        using var src = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource not found: {resourceName}");
        // File.Create truncates an existing binary, which is why StopAndRemoveExistingInstall
        // waits for the locks to clear first.
        using var dest = File.Create(destPath);
        src.CopyTo(dest);
        // The size is shown in whole kilobytes, so 1,536,000 bytes shows as 1500 KB.
        Log($"Extracted → {Path.GetFileName(destPath)} ({new FileInfo(destPath).Length / 1024} KB)");
    }

    internal static int RunExe(string exe, string args)
    {
        try
        {
            // Without the shell, the executable is found by path or through PATH. If it fails to
            // start, the catch returns -1, which is kept apart from real exit codes.
            var proc = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = false
            })!;
            // There is no timeout here, so a child process that hangs blocks setup.
            proc.WaitForExit();
            return proc.ExitCode;
        }
        catch { return -1; }
    }

    private static void PrintHeader(string action, ref Paths p)
    {
        Console.Clear();
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("  ╔══════════════════════════════════╗");
        // Left-aligning the version in 10 characters keeps the box border in place for typical
        // version strings.
        Console.WriteLine($"  ║   OnlineMARK Agent  v{p.Version,-10}   ║");
        Console.WriteLine($"  ║   {action,-34}║");
        Console.WriteLine("  ╚══════════════════════════════════╝");
        Console.ResetColor();
        Console.WriteLine();
    }

    internal static void Log(string msg)
    {
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write("  ▶ ");
        Console.ResetColor();
        Console.WriteLine(msg);
    }

    internal static int Fail(string msg)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"\n  ✗ {msg}");
        Console.ResetColor();
        WaitForKey();
        return 1;
    }

    internal static void WaitForKey()
    {
        // Index 0 is the program path, so only a real argument matches. The match is exact and
        // case-sensitive.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "/quiet") > 0) return;   // unattended: no one to press a key
        Console.WriteLine("\n  Press any key to exit…");
        Console.ReadKey(intercept: true);
    }

    // ============================================================
    // Light-weight struct to pass paths around
    // ============================================================
    private struct Paths
    {
        /// <summary>
        /// Main fills these fields once. Only SetupExe is reassigned afterwards, during install.
        /// </summary>
        public string InstallDir;
        public string AgentExe;
        public string TrayExe;
        public string Version;
        public string SetupExe;
    }
}
