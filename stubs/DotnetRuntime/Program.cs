// Stand-in for the Windows .NET 10 runtime and its installer, which can't be had here (see README.md).
// Run as the downloaded desktop runtime installer with /install, it installs itself as dotnet.exe in the Windows
// folder, which is on the PATH, with the base and the desktop runtime beside it in shared\<name>\<version>;
// run as `dotnet --list-runtimes`, it lists the runtimes found there.
using System;
using System.IO;
using System.Linq;

string self = Environment.ProcessPath!;

if (args.Length > 0 && args[0] == "/install")
{
    string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    File.Copy(self, Path.Combine(windows, "dotnet.exe"), overwrite: true);
    foreach (string runtime in new[] { "Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App" })
        Directory.CreateDirectory(Path.Combine(windows, "shared", runtime, Environment.Version.ToString()));
    return 0;
}

if (args.Length > 0 && args[0] == "--list-runtimes")
{
    string shared = Path.Combine(Path.GetDirectoryName(self)!, "shared");
    foreach (string version in Directory.Exists(shared) ? Directory.GetDirectories(shared).SelectMany(Directory.GetDirectories) : [])
        Console.WriteLine($"{Path.GetFileName(Path.GetDirectoryName(version))} {Path.GetFileName(version)} [{Path.GetDirectoryName(version)}]");
    return 0;
}

Console.Error.WriteLine("Usage: /install /quiet /norestart, or --list-runtimes");
return 1;
