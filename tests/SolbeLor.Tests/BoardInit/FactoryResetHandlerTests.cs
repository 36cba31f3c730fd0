/*
 * Runs the factory reset handler as a separate dotnet process on a temporary board root and drives
 * its button by writing 1 and 0 to a file. StartHandler first compiles the libgpiod source of the
 * repository with gcc, then sets GPIOD_STANDIN_DIR to the gpio folder and puts that library on
 * LD_LIBRARY_PATH. Shell scripts named hostname, fw_setenv and reboot sit first on PATH, and each
 * appends its name and arguments to calls.log. A short press must leave no calls and keep
 * settings.xml; a long press must delete it and log the three calls in order.
 */
using System.Diagnostics;
using Xunit;

namespace SolbeLor.Tests.BoardInit;

/// <summary>
/// The factory reset handler as its own process on the GPIO stand-in (stubs/libgpiod, built here with
/// gcc), its board folders in a temp folder and logging stand-ins of the commands it runs first on PATH.
/// </summary>
public class FactoryResetHandlerTests
{
    [Fact]
    public void ButtonHeldForTheHoldTimeThenReleasedResetsAndReboots()
    {
        var root = Directory.CreateTempSubdirectory("solbelor-reset-").FullName;
        var button = Path.Combine(root, "gpio/gpiochip3/11");
        var settings = Path.Combine(root, "mnt/board_data/settings.xml");
        var calls = Path.Combine(root, "calls.log");
        Directory.CreateDirectory(Path.GetDirectoryName(button)!);
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        Directory.CreateDirectory(Path.Combine(root, "etc/variables"));
        // The handler builds the host name from this serial number: 123456 becomes the logged call
        // "hostname Bode500-123456".
        File.WriteAllText(Path.Combine(root, "etc/variables/serialnumber"), "123456");
        File.WriteAllText(settings, "<Bode500-Settings />");
        var bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        // The handler's commands run under ash, so it must be found on the PATH given to the
        // handler.
        File.CreateSymbolicLink(Path.Combine(bin, "ash"), "/bin/sh");
        foreach (var command in new[] { "hostname", "fw_setenv", "reboot" })
        {
            // With no arguments "$*" is empty, which is why the expected reboot line ends in a
            // space.
            File.WriteAllText(Path.Combine(bin, command), $"#!/bin/sh\necho \"{command} $*\" >> {calls}\n");
            File.SetUnixFileMode(Path.Combine(bin, command), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Disposing a Process does not end it, so the finally block kills the handler even when an
        // assertion fails.
        using var handler = StartHandler(root, bin);
        try
        {
            Thread.Sleep(1000);
            // A 1.5 s press is shorter than the hold time; the sleep after it gives the handler
            // time to act, and it must not.
            Press(button, TimeSpan.FromMilliseconds(1500));
            Thread.Sleep(1500);
            Assert.False(File.Exists(calls));
            Assert.True(File.Exists(settings));

            Press(button, TimeSpan.FromSeconds(4));
            // Polls for up to 5 s until reboot, the last call, is logged.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!(File.Exists(calls) && File.ReadAllText(calls).Contains("reboot")) && DateTime.UtcNow < deadline)
                Thread.Sleep(100);

            Assert.False(File.Exists(settings));
            Assert.Equal(["hostname Bode500-123456", "fw_setenv data_reset true", "reboot "], File.ReadAllLines(calls));
        }
        finally
        {
            handler.Kill();
        }
    }

    private static void Press(string button, TimeSpan time)
    {
        File.WriteAllText(button, "1");
        Thread.Sleep(time);
        File.WriteAllText(button, "0");
    }

    private static Process StartHandler(string root, string bin)
    {
        var library = Path.Combine(root, "lib");
        Directory.CreateDirectory(library);
        var source = Path.Combine(RepositoryFolder(), "stubs/libgpiod/gpiod.c");
        using (var gcc = Process.Start("gcc", ["-shared", "-fPIC", "-o", Path.Combine(library, "libgpiod.so.2"), source]))
        {
            gcc.WaitForExit();
            // A failed compile stops the test here rather than as a handler that never reacts.
            Assert.Equal(0, gcc.ExitCode);
        }

        // The dotnet test host sets DOTNET_HOST_PATH to its dotnet executable; otherwise dotnet is
        // looked up on PATH.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { "exec", Path.Combine(AppContext.BaseDirectory, "factoryResetHandler.dll") },
            Environment =
            {
                ["SOLBELOR_BOARD_ROOT"] = root,
                ["GPIOD_STANDIN_DIR"] = Path.Combine(root, "gpio"),
                ["LD_LIBRARY_PATH"] = library,
                ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH"),
            },
        };
        return Process.Start(startInfo)!;
    }

    private static string RepositoryFolder()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder to the solution folder; Parent! gives null at the file
        // system root, so a missing SolbeLor.sln ends in a NullReferenceException.
        while (!File.Exists(Path.Combine(folder.FullName, "SolbeLor.sln")))
            folder = folder.Parent!;
        return folder.FullName;
    }
}
