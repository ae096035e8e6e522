// Stand-in for the Windows .NET 10 runtime and its installer, which can't be had here (see README.md).
// Run as the downloaded installer with /install, it installs itself as dotnet.exe in the Windows folder,
// which is on the PATH; run as `dotnet --list-runtimes`, it lists the runtime it runs on.
using System;
using System.IO;

string self = Environment.ProcessPath!;

if (args.Length > 0 && args[0] == "/install")
{
    File.Copy(self, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "dotnet.exe"), overwrite: true);
    return 0;
}

if (args.Length > 0 && args[0] == "--list-runtimes")
{
    Console.WriteLine($"Microsoft.NETCore.App {Environment.Version} [{Path.GetDirectoryName(self)}]");
    return 0;
}

Console.Error.WriteLine("Usage: /install /quiet /norestart, or --list-runtimes");
return 1;
