/*
 * These tests cover the process watcher in two ways. The first two start the watcher program
 * (processWatcher.dll) as a second process and read its standard output or its log file below the
 * board root. The other three drive ChildService, a ProcessWatcherServiceBase, in this process. It
 * runs Child shell scripts that append each start's pid to a ".starts" file beside the script.
 * State is shared through the board root: the serial number file and the flag files are written by
 * the tests and deleted again in finally blocks. WaitFor and the log loop poll for the expected
 * state instead of sleeping a fixed time.
 */
using System.Diagnostics;
using Mono.Unix.Native;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ProcessWatcher.Services;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tests.EmbeddedHelper;
using SolbeLor.Tests.Tools;
using SolbeLor.Tools.Common.Events;
using Xunit;

namespace SolbeLor.Tests.EmbeddedPrograms;

public class ProcessWatcherTests
{
    private static string SerialNumberFile => Path.Combine(BoardFolders.Root, "etc/variables/serialnumber");

    [Fact]
    public void WatcherExitsWithoutSerialNumberWithTheInitializationSerialNumberAndWhenDisabled()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SerialNumberFile)!);
        // File.Delete does not throw when the file is absent, so this reliably gives the first
        // case: no serial number file at all.
        File.Delete(SerialNumberFile);
        Assert.Contains("EXIT because of " + CommonBode500Definitions.InitializationSerialNumber, RunWatcherToEnd());

        // The second case writes the initialization serial number with a trailing newline, and the
        // watcher must still exit on it.
        File.WriteAllText(SerialNumberFile, CommonBode500Definitions.InitializationSerialNumber + "\n");
        Assert.Contains("EXIT because of " + CommonBode500Definitions.InitializationSerialNumber, RunWatcherToEnd());

        File.WriteAllText(SerialNumberFile, "123456");
        // The third case has a valid serial number, so the only reason left for stopping is the
        // NoProcessWatcherFile flag.
        File.WriteAllText(CommonBode500Definitions.NoProcessWatcherFile, string.Empty);
        try
        {
            Assert.Contains("NO START BECAUSE OF " + CommonBode500Definitions.NoProcessWatcherFile, RunWatcherToEnd());
        }
        finally
        {
            File.Delete(CommonBode500Definitions.NoProcessWatcherFile);
        }
    }

    [Fact]
    public void WatcherDoesNotRegisterTheServiceWhoseFlagFileExists()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SerialNumberFile)!);
        File.WriteAllText(SerialNumberFile, "123456");
        // The board's watchdog is never opened by a test.
        File.WriteAllText(CommonBode500Definitions.NoWatchdogFile, string.Empty);
        File.WriteAllText(CommonBode500Definitions.NoLogBackupFile, string.Empty);
        // A settings file that the watcher would have to make is given to the board's users, who are missing here.
        SettingsContainer.Serialize(new Settings());
        var log = Path.Combine(CommonBodeDefinitions.PathToLog, CommonBodeDefinitions.ProcessWatcherLogFileName);
        // No program lies below the board root, so each registered service logs its missing executable.
        string Missing(string folder, string name) => string.Format(LogMessages.LogProcess_FileMissing, Path.Combine(folder, name));
        var systemConfiguration = Missing(CommonBodeDefinitions.SystemConfigurationWorkingDirectory, Bode500ProcessNames.SystemConfiguration);
        var factoryResetHandler = Missing(CommonBodeDefinitions.FactoryResetHandlerWorkingDirectory, Bode500ProcessNames.FactoryResetHandler);

        using var watcher = SecondProcess.StartAssembly("processWatcher.dll");
        try
        {
            var text = string.Empty;
            // The log is polled every 200 ms for up to 30 s, and polling stops as soon as the
            // factory reset handler's line appears. The assertions then run on the last text read.
            for (var wait = Stopwatch.StartNew(); !text.Contains(factoryResetHandler) && wait.ElapsedMilliseconds < 30000; Thread.Sleep(200))
                text = File.Exists(log) ? ReadShared(log) : string.Empty;

            Assert.Contains(systemConfiguration, text);
            Assert.Contains(factoryResetHandler, text);
            Assert.DoesNotContain(Missing(CommonBodeDefinitions.LogBackupWorkingDirectory, Bode500ProcessNames.LogBackup), text);
            // SIGTERM is sent through Syscall.kill because Process.Kill sends SIGKILL on Unix.
            // With SIGTERM the watcher can run its own shutdown, and it must then exit within 10
            // s.
            Syscall.kill(watcher.Id, Signum.SIGTERM);
            Assert.True(watcher.WaitForExit(10000));
        }
        finally
        {
            // If the watcher is still running after a failed assertion, it is killed so it does
            // not outlive the test.
            if (!watcher.HasExited)
                watcher.Kill();
            File.Delete(CommonBode500Definitions.NoWatchdogFile);
            File.Delete(CommonBode500Definitions.NoLogBackupFile);
        }
    }

    [Fact]
    public async Task ExitedChildIsRestartedAsOftenAsTheBudgetAllows()
    {
        // "exit 3" ends each start at once. With a restart budget of 2 this gives 1 first start
        // plus 2 restarts, so 3 starts in all. Waiting 1.5 s more shows that no fourth start
        // follows.
        var child = new Child("exit 3");
        var service = new ChildService(child.File, 2);
        try
        {
            await service.StartAsync(CancellationToken.None);

            Assert.True(WaitFor(() => child.Starts.Length == 3));
            Thread.Sleep(1500);
            Assert.Equal(3, child.Starts.Length);
        }
        finally
        {
            await service.StopAsync();
            service.Dispose();
        }
    }

    [Fact]
    public async Task ManualStopStopsOnlyTheNamedChildAndManualStartStartsItAgain()
    {
        var stopped = new Child("exec sleep 600");
        var other = new Child("exec sleep 600");
        var stoppedService = new ChildService(stopped.File, 3);
        var otherService = new ChildService(other.File, 3);
        // The events carry a child's name as payload. Each Child name is unique, so a raise should
        // reach only the service whose ProcessName matches.
        using var stopEvent = new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherStopServiceEventId);
        using var startEvent = new GlobalSystemEvent<string>(CommonBodeDefinitions.ProcessWatcherStartServiceEventId);
        try
        {
            await stoppedService.StartAsync(CancellationToken.None);
            await otherService.StartAsync(CancellationToken.None);
            Assert.True(WaitFor(() => stopped.Starts.Length == 1 && other.Starts.Length == 1));
            // The pid file must exist before the stop is raised, so that its later removal shows
            // the stop took effect.
            Assert.True(WaitFor(() => PidFile.Exist(stopped.Name)));

            stopEvent.Raise(stopped.Name);

            Assert.True(WaitFor(() => !IsAlive(stopped.Starts[0])));
            Assert.True(WaitFor(() => !PidFile.Exist(stopped.Name)));
            // After the stop, one more second passes with still only one start. This shows the
            // budget of 3 restarts is not used after a manual stop.
            Thread.Sleep(1000);
            Assert.Single(stopped.Starts);
            Assert.True(IsAlive(other.Starts[0]));

            startEvent.Raise(stopped.Name);

            Assert.True(WaitFor(() => stopped.Starts.Length == 2 && IsAlive(stopped.Starts[1])));
            // The pid file, named by formatting PidFileName with the child's name, must hold the
            // pid of the second start.
            Assert.Equal(stopped.Starts[1], File.ReadAllText(string.Format(CommonBodeDefinitions.PidFileName, stopped.Name)).Trim());
            Assert.Single(other.Starts);
        }
        finally
        {
            await stoppedService.StopAsync();
            await otherService.StopAsync();
            stoppedService.Dispose();
            otherService.Dispose();
        }
    }

    [Fact]
    public async Task WatcherWithoutAutostartStopsWithoutEverStartingTheChild()
    {
        var child = new Child("exec sleep 600");
        // With autostart disabled, StartAsync followed directly by StopAsync must never run the
        // script. An empty Starts means no ".starts" file was written.
        var service = new ChildService(child.File, 3, autostartDisabled: true);
        await service.StartAsync(CancellationToken.None);

        await service.StopAsync();
        service.Dispose();

        Assert.Empty(child.Starts);
    }

    private static string RunWatcherToEnd()
    {
        using var watcher = SecondProcess.StartAssembly("processWatcher.dll");
        var output = watcher.StandardOutput.ReadToEnd();
        Assert.True(watcher.WaitForExit(30000));
        return output;
    }

    private static string ReadShared(string file)
    {
        // FileShare.ReadWrite lets the log be read while the running watcher still holds it open
        // for writing.
        using var stream = new FileStream(file, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// A process counts as alive while its /proc entry exists.
    /// </summary>
    private static bool IsAlive(string pid) => Directory.Exists("/proc/" + pid);

    private static bool WaitFor(Func<bool> condition)
    {
        // Polls every 50 ms for up to 10 s and returns false on timeout, so callers can assert on
        // the result.
        for (var wait = Stopwatch.StartNew(); wait.ElapsedMilliseconds < 10000; Thread.Sleep(50))
        {
            if (condition())
                return true;
        }

        return false;
    }

    /// <summary>
    /// A child program: a shell script that notes the id of each of its starts, then runs the given line.
    /// </summary>
    private sealed class Child
    {
        public Child(string line)
        {
            // The name is "child-" plus the first 8 hex digits of a new GUID, for example
            // "child-3f2a9c01". It is also the script's file name.
            Name = "child-" + Guid.NewGuid().ToString("N")[..8];
            File = Path.Combine(Directory.CreateDirectory(Path.Combine(BoardFolders.Root, "children")).FullName, Name);
            // The script appends its shell pid ($$) to "$0.starts", its own path plus ".starts".
            // With "exec sleep 600" the shell is replaced by sleep under the same pid, so the
            // recorded pid is the live child that IsAlive checks.
            System.IO.File.WriteAllText(File, $"#!/bin/sh\necho $$ >> \"$0.starts\"\n{line}\n");
            // The script is readable, writable and executable for its owner only, which is enough
            // for the service to start it as the current user.
            System.IO.File.SetUnixFileMode(File, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public string Name { get; }

        public string File { get; }

        /// <summary>
        /// Gives one pid per start, or an empty array before the first start.
        /// </summary>
        public string[] Starts => System.IO.File.Exists(File + ".starts") ? System.IO.File.ReadAllLines(File + ".starts") : [];
    }

    /// <summary>
    /// A service of the watcher for a child program, started as the current user.
    /// </summary>
    private sealed class ChildService(string file, int restarts, bool autostartDisabled = false) : ProcessWatcherServiceBase
    {
        /// <summary>
        /// The process name is the script's file name, which is the same as Child.Name, the name
        /// used in the events and in PidFile.
        /// </summary>
        protected override string ProcessName => Path.GetFileName(file);

        /// <summary>
        /// All three standard streams are redirected, and .NET only allows that with
        /// UseShellExecute false.
        /// </summary>
        protected override ProcessStartInfo ProcessInfo { get; } = new(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        protected override bool RestartDisabled { get; set; }

        protected override int RestartCount { get; set; } = restarts;

        protected override bool AutostartDisabled { get; set; } = autostartDisabled;
    }
}
