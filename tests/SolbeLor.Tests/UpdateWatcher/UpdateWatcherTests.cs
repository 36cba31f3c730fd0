/*
 * Runs the update watcher as a separate program on a private D-Bus: each test instance starts a
 * dbus-daemon on a socket in its own temp folder, the rauc.dll program on that bus with a
 * configuration of two appfs slots, and then updateWatcher.dll, both given the bus through
 * DBUS_SYSTEM_BUS_ADDRESS. The tests send requests and receive reports only through system-wide
 * events, as the web interface does. Dispose stops the processes in reverse start order and
 * removes the folder with its socket, status file and bundles.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Rauc;
using SolbeLor.Tools.Common.Events;
using Xunit;

namespace SolbeLor.Tests.UpdateWatcher;

/// <summary>
/// The update watcher (SolbeLor.Embedded.UpdateWatcher) run as its own process, as the process watcher runs it, on a private bus
/// (dbus-daemon) with the RAUC stand-in (stubs/rauc); its requests come from this process, as the web
/// interface raises them.
/// </summary>
public sealed class UpdateWatcherTests : IDisposable
{
    /// <summary>
    /// Holds the bus socket, system.conf, the status file, slot images and the bundles built by
    /// MakeBundle.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("update-watcher-").FullName;
    private readonly List<Process> processes = [];
    /// <summary>
    /// Lines rauc prints after its first one, collected by a background task so tests can count the
    /// install calls it received.
    /// </summary>
    private readonly ConcurrentQueue<string> raucOutput = new();
    private readonly Process updateWatcher;

    public UpdateWatcherTests()
    {
        var bus = "unix:path=" + Path.Combine(folder, "bus");
        var daemon = Start("dbus-daemon", ["--session", "--nofork", "--print-address", "--address=" + bus]);
        // With --print-address the daemon prints its address once it listens, so reading that line
        // waits until the bus is usable.
        Assert.StartsWith(bus, daemon.StandardOutput.ReadLine());

        // Bundles must name Bode500 as compatible to be accepted; the Bode100 test relies on this.
        File.WriteAllText(Path.Combine(folder, "system.conf"),
            $"[system]\ncompatible=Bode500\nstatusfile={folder}/central.raucs\n" +
            $"[slot.appfs.0]\ndevice={folder}/appfs.0.img\n[slot.appfs.1]\ndevice={folder}/appfs.1.img\n");
        var rauc = StartProgram("rauc.dll", bus, Path.Combine(folder, "system.conf"));
        // The first line shows rauc has taken its bus name, so the update watcher, started next,
        // finds it.
        Assert.StartsWith("rauc: de.pengutronix.rauc", rauc.StandardOutput.ReadLine());
        // Reading the output continuously keeps rauc from blocking on a full pipe and keeps the
        // lines for assertions.
        Task.Run(() =>
        {
            while (rauc.StandardOutput.ReadLine() is { } line)
                raucOutput.Enqueue(line);
        });

        updateWatcher = StartProgram("updateWatcher.dll", bus);
    }

    [Fact]
    public void SlotStatusRequestIsAnsweredWithTheSlotsOfTheInstaller()
    {
        var slots = RequestSlotStatus();

        // On a fresh configuration slot A is the booted one and slot B inactive, and versions and
        // timestamps not yet known read as RaucNotFound.
        Assert.Equal("booted", slots.SlotAstate);
        Assert.Equal("inactive", slots.SlotBstate);
        Assert.Equal(CommonBode500Definitions.RaucNotFound, slots.SlotAversion);
        Assert.Equal(CommonBode500Definitions.RaucNotFound, slots.SlotBInstallationTimestamp);
    }

    [Fact]
    public void InstallationReachesTheInstallerOnceAndReportsItsStepsAndItsEnd()
    {
        var bundle = MakeBundle("Bode500", "2.3.4");
        // An answered request shows the watcher already listens, so the start event raised next is
        // not lost.
        RequestSlotStatus();
        using var steps = new BlockingCollection<RaucInstallationProgress>();
        using var done = new BlockingCollection<RaucInstallationCompleted>();
        using var stepEvent = new GlobalSystemEvent<RaucInstallationProgress>(CommonBodeDefinitions.UpdateWatcherInstallationStepEventId);
        using var doneEvent = new GlobalSystemEvent<RaucInstallationCompleted>(CommonBodeDefinitions.UpdateWatcherInstallationDoneEventId);
        stepEvent.Raised += (_, step) => steps.Add(step);
        doneEvent.Raised += (_, end) => done.Add(end);

        var start = new GlobalSystemEvent<string>(CommonBodeDefinitions.UpdateWatcherInstallationStartEventId);
        start.Raise(bundle);
        // Raised twice on purpose: only one InstallBundle line may reach rauc and only one
        // completion may be reported.
        start.Raise(bundle);

        Assert.True(done.TryTake(out var end, 30000));
        Assert.Equal(0, end.Status);
        Assert.Equal(string.Empty, end.ErrorMessage);
        Assert.False(done.TryTake(out _, 2000));
        Assert.Single(raucOutput, line => line.StartsWith("rauc: InstallBundle " + bundle));
        Assert.Contains(steps, step => step.Percentage == 100 && step.NestingDepth == 1);
        var slots = RequestSlotStatus();
        // The bundle lands in the inactive slot B, while slot A keeps no version and B gets a
        // readable installation timestamp.
        Assert.Equal("2.3.4", slots.SlotBversion);
        Assert.Equal(CommonBode500Definitions.RaucNotFound, slots.SlotAversion);
        Assert.True(DateTime.TryParse(slots.SlotBInstallationTimestamp, out _));
    }

    [Fact]
    public void InstallationOfABundleForAnotherDeviceEndsWithTheInstallersError()
    {
        var bundle = MakeBundle("Bode100", "2.3.4");
        RequestSlotStatus();
        using var done = new BlockingCollection<RaucInstallationCompleted>();
        using var doneEvent = new GlobalSystemEvent<RaucInstallationCompleted>(CommonBodeDefinitions.UpdateWatcherInstallationDoneEventId);
        doneEvent.Raised += (_, end) => done.Add(end);

        new GlobalSystemEvent<string>(CommonBodeDefinitions.UpdateWatcherInstallationStartEventId).Raise(bundle);

        Assert.True(done.TryTake(out var end, 30000));
        Assert.NotEqual(0, end.Status);
        // The device name of the foreign bundle appears in the message, and slot B stays without a
        // version.
        Assert.Contains("Bode100", end.ErrorMessage);
        Assert.Equal(CommonBode500Definitions.RaucNotFound, RequestSlotStatus().SlotBversion);
    }

    [Fact]
    public void SigtermEndsTheUpdateWatcher()
    {
        RequestSlotStatus();

        // kill returns 0 when the signal was sent; exit code 0 shows the watcher ends by itself on
        // SIGTERM.
        Assert.Equal(0, Mono.Unix.Native.Syscall.kill(updateWatcher.Id, Mono.Unix.Native.Signum.SIGTERM));

        Assert.True(updateWatcher.WaitForExit(10000));
        Assert.Equal(0, updateWatcher.ExitCode);
    }

    public void Dispose()
    {
        // Reverse order stops the update watcher and rauc before the bus daemon they use.
        foreach (var process in Enumerable.Reverse(processes))
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Raises the slot-status request until the update watcher, once it listens, answers it.
    /// </summary>
    private static RaucSlotstate RequestSlotStatus()
    {
        using var answers = new BlockingCollection<RaucSlotstate>();
        using var response = new GlobalSystemEvent<RaucSlotstate>(CommonBodeDefinitions.UpdateWatcherGetSlotStatesResponseEvent);
        response.Raised += (_, slots) => answers.Add(slots);
        var request = new GlobalSystemEvent(CommonBodeDefinitions.UpdateWatcherGetSlotStatesEvent);
        // Up to 60 tries of 500 ms each, about 30 s in all; a raise made before the watcher
        // listens gets no answer, so the request is raised again.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            request.Raise();
            if (answers.TryTake(out var slots, 500))
                return slots;
        }
        throw new TimeoutException("no slot status");
    }

    /// <summary>
    /// A bundle as RAUC reads it: a squashfs image with the manifest and an appfs image.
    /// </summary>
    private string MakeBundle(string compatible, string version)
    {
        var content = Directory.CreateDirectory(Path.Combine(folder, "content-" + compatible)).FullName;
        File.WriteAllText(Path.Combine(content, "manifest.raucm"),
            $"[update]\ncompatible={compatible}\nversion={version}\n\n[image.appfs]\nfilename=appfs.img\n");
        var image = new byte[4_000_000];
        Random.Shared.NextBytes(image);
        File.WriteAllBytes(Path.Combine(content, "appfs.img"), image);
        var bundle = Path.Combine(folder, compatible + ".raucb");
        // -noappend replaces any earlier bundle of that name and -all-root makes root the owner of
        // every file in the image.
        using var mksquashfs = Process.Start("mksquashfs", [content, bundle, "-quiet", "-no-progress", "-noappend", "-all-root"]);
        mksquashfs.WaitForExit();
        Assert.Equal(0, mksquashfs.ExitCode);
        return bundle;
    }

    private Process StartProgram(string assembly, string bus, params string[] args)
    {
        // The host from DOTNET_HOST_PATH is used when set, otherwise dotnet found through PATH.
        return Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            ["exec", Path.Combine(AppContext.BaseDirectory, assembly), .. args], bus);
    }

    private Process Start(string fileName, string[] args, string? bus = null)
    {
        var startInfo = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Only programs started with a bus get the variable; the daemon itself is started without
        // it.
        if (bus != null)
            startInfo.Environment["DBUS_SYSTEM_BUS_ADDRESS"] = bus;
        var process = Process.Start(startInfo)!;
        processes.Add(process);
        return process;
    }
}
