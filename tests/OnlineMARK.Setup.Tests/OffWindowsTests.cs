/*
 * Starts the published setup binary straight from the test output folder with the install
 * argument, reads its standard error, and expects exit code 1 and the Windows-only message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace OnlineMARK.Setup.Tests;

public class OffWindowsTests
{
    [Fact]
    public void RefusesToRunOffWindows()
    {
        var setup = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "OnlineMARK_Setup"), "install")
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        })!;
        string error = setup.StandardError.ReadToEnd();
        setup.WaitForExit();

        Assert.Equal(1, setup.ExitCode);
        Assert.Contains("This installer only runs on Windows.", error);
    }
}
