/*
 * Builds a Blazor status panel for the device. It shows whether each monitored background process
 * is running, the kernel version, four CPU core frequencies, total and per-process memory use, and
 * disk usage for three mount points. On initialization it fills status strings and date suffixes,
 * keeps a Process handle for each name it finds, and then starts a polling loop on a pool thread
 * that runs until disposal cancels the shared token. Each pass reads the CPU frequencies. Every
 * third pass it also rechecks processes, memory and disks, and each pass ends by asking the
 * renderer to redraw. The hand-written render tree reads the dictionaries and lists that the loop
 * fills, so every processStatus key must exist before the first render.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Properties;
using SolbeLor.Tools.Common.Logging;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.Embedded.WebInterface.Components;

/// <summary>
/// Implements IDisposable so that, when the component is removed, Dispose cancels the polling loop
/// started in OnInitializedAsync.
/// </summary>
public class SystemStatusSection : ComponentBase, IDisposable
{
    /// <summary>
    /// Artificial delay for updating all processes.
    /// <p>Is set to three, process data will get updated every 3 sec.</p>
    /// </summary>
    private readonly int updateProcessEveryXSecond = 3;

    /// <summary>
    /// Mapping process-name to status string
    /// </summary>
    private readonly Dictionary<string, string> processStatus = new();

    /// <summary>
    /// Mapping process-name to processes
    /// </summary>
    private readonly Dictionary<string, Process> processesRunning = new();

    /// <summary>
    /// Mapping process-name to date time string
    /// </summary>
    private readonly Dictionary<string, string> processDate = new();

    /// <summary>
    /// Names of the monitored processes
    /// </summary>
    private readonly List<string> processList =
    [
        Bode500ProcessNames.WebInterface,
        Bode500ProcessNames.BoardInit,
        Bode500ProcessNames.SystemConfiguration,
        Bode500ProcessNames.ProcessWatcher,
        Bode500ProcessNames.ManagementHost,
        Bode500ProcessNames.FactoryResetHandler,
        Bode500ProcessNames.UpdateWatcher,
        Bode500ProcessNames.ScpiRunner,
        Bode500ProcessNames.LogBackup,
        Bode500ProcessNames.MeasurementHost
    ];

    /// <summary>
    /// Mapping ".../dir" to name 
    /// </summary>
    private readonly Dictionary<string, string> driveList = new()
    {
        { "/", Configuration.SystemDriveText },
        { "/boot", Configuration.BootDriveText },
        { "/home/bode/build", Configuration.DataDriveText }
    };

    /// <summary>
    /// GUI bindings and variables.
    /// </summary>
    protected string ProcessStatusHeader { get; private set; }
    protected string WebInterfaceStatusString { get; private set; }
    protected string BoardInitStatusString { get; private set; }
    protected string FactoryResetStatusString { get; private set; }
    protected string SystemConfigurationStatusString { get; private set; }
    protected string ProcessWatcherStatusString { get; private set; }
    protected string ManagementHostStatusString { get; private set; }
    protected string UpdateWatcherStatusString { get; private set; }
    protected string ScpiRunnerStatusString { get; private set; }
    protected string LogBackupStatusString { get; private set; }
    protected string MeasurementHostStatusString { get; private set; }
    /// <summary>
    /// Holds the text returned by GetKernelVersion, written once during initialization and shown in
    /// the kernel row.
    /// </summary>
    protected string KernelBuildDate { get; private set; }
    protected string KernelBuildDateVisible { get; private set; }
    protected string BoardInitStatusVisible { get; private set; }
    /// <summary>
    /// These four values are replaced on every pass of the polling loop with the text returned by
    /// DeviceInformation.
    /// </summary>
    protected string CpuCore0Frequency { get; private set; }
    protected string CpuCore1Frequency { get; private set; }
    protected string CpuCore2Frequency { get; private set; }
    protected string CpuCore3Frequency { get; private set; }
    /// <summary>
    /// A MarkupString is rendered as raw HTML rather than encoded text. It stays at its default
    /// until the first full refresh, which comes on the loop's fourth pass.
    /// </summary>
    protected MarkupString MemoryInfo { get; private set; }
    /// <summary>
    /// ProcessMemoryInfo and ProcessMemoryDescription are parallel lists. Index i in both describes
    /// the same process, and the render loop counts one and indexes the other, so they must always
    /// grow together.
    /// </summary>
    protected List<MarkupString> ProcessMemoryInfo { get; private set; } = new();
    protected List<string> ProcessMemoryDescription { get; private set; } = new();
    /// <summary>
    /// DiskInfoDescription and DiskInfo are paired by index in the same way and are rebuilt
    /// together on each full refresh.
    /// </summary>
    protected List<string> DiskInfoDescription { get; private set; } = new();
    protected List<MarkupString> DiskInfo { get; private set; } = new();

    /// <summary>
    /// Its token is shared by the polling loop and the Task.Run that hosts it. Dispose(bool)
    /// cancels it and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource taskController = new();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The debug log line is written on every call. Cancelling and disposing the token source
    /// happens only on the managed path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        Log.Write(() => string.Format(Configuration._ComponentDisposed, nameof(SystemStatusSection)), "WebInterface",
            LogLevel.Debug, this, null, nameof(Dispose));

        if (disposing)
        {
            // Cancel has to come before Dispose, because calling Cancel on a disposed
            // CancellationTokenSource throws ObjectDisposedException. Cancelling also ends a
            // pending Task.Delay in the loop early.
            taskController.Cancel();
            taskController.Dispose();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The component renders at the first await below already, so every name has a status.
        processList.ForEach(process => processStatus[process] = string.Empty);
        // This must finish before the loop starts, because UpdateProcessStatus later reads
        // processDate by key, and the status strings set here replace the empty placeholders.
        await SetBuildDatesAndRunningStateAsync().ConfigureAwait(false);

        // Seeds processesRunning so that the first refresh only looks up names that were absent
        // here or whose process has since exited.
        foreach (var process in processList)
        {
            AddProcessToList(process);
        }

        // The task awaited here does not complete while the polling loop runs, so this method
        // stays pending for as long as the component is alive.
        await UpdateDataAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Pushes one redraw with the initial values, then runs the polling loop on a pool thread.
    /// InvokeAsync is needed because StateHasChanged must run on the renderer's context, which
    /// ConfigureAwait(false) leaves.
    /// </summary>
    private async Task UpdateDataAsync()
    {
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
        // Counter trace: it starts at 3, and each pass first checks for 0 and then decrements.
        // Passes one to three take it to 2, 1 and 0, and the fourth pass does the full refresh,
        // resets it to 3 and decrements it to 2. After that, every third pass refreshes, roughly
        // every three seconds.
        var counter = updateProcessEveryXSecond;
        var token = taskController.Token;

        await Task.Run(async () =>
        {
            // The token is checked once per pass. A cancellation during the delay ends that delay
            // early instead of waiting for the next check.
            while (!token.IsCancellationRequested)
            {
                // CPU frequencies are read on every pass, roughly once a second plus the time the
                // pass itself takes.
                await UpdateCpuCoreFrequenciesAsync().ConfigureAwait(false);

                if (counter == 0)
                {
                    // Only names whose stored process has exited, or that have no stored process,
                    // are looked up again. A process still running keeps its current status text.
                    foreach (var process in processList)
                    {
                        CheckAndUpdateProcessInList(process);
                    }

                    UpdateMemoryInfo();
                    UpdateProcessMemoryInfo();
                    // Disk rows come from DeviceInformation.GetUsedDiskSpace for each entry in
                    // driveList.
                    UpdateDriveInfoNet();

                    counter = updateProcessEveryXSecond;
                }

                counter--;

                // A redraw is requested after every pass, even when only the CPU values changed.
                await InvokeAsync(StateHasChanged).ConfigureAwait(false);

                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on a pool thread because ProcessIsRunning and the build-date lookups do process and
    /// file I/O. It fills processDate and the status strings that the first render shows.
    /// </summary>
    private async Task SetBuildDatesAndRunningStateAsync()
    {
        await Task.Run(() =>
        {
            // Formats build dates with minute precision on a 24-hour clock.
            const string format = "yyyy-MM-dd HH:mm";

            var isDebug = false;
            ProcessStatusHeader = isDebug ? Configuration.ProcessStatusHeaderDebug : Configuration.ProcessStatusHeader;
            var webInterfaceDate = !isDebug
                ? string.Empty
                : "(" + DateTime.Parse(Resources.BuildDate).ToString(format) + ")";
            var boardInitDate = !isDebug
                ? string.Empty
                : "(" + DeviceInformation.GetBuildDate(CommonBodeDefinitions.BoardInitBuildDateFile).ToString(format) +
                  ")";
            var systemConfigurationDate = !isDebug
                ? string.Empty
                : "(" +
                  DeviceInformation.GetBuildDate(CommonBodeDefinitions.SystemConfigurationDateFile).ToString(format) +
                  ")";
            var processWatcherDate = !isDebug
                ? string.Empty
                : "(" + DeviceInformation.GetBuildDate(CommonBodeDefinitions.ProcessWatcherDateFile).ToString(format) +
                  ")";
            var managementHostDate = !isDebug
                ? string.Empty
                : "(" + DeviceInformation.GetBuildDate(CommonBodeDefinitions.ManagementHostDateFile).ToString(format) +
                  ")";
            var factoryResetDate = !isDebug
                ? string.Empty
                : "(" +
                  DeviceInformation.GetBuildDate(CommonBodeDefinitions.FactoryResetHandlerDateFile).ToString(format) +
                  ")";
            var updateWatcherDate = !isDebug
                ? string.Empty
                : "(" + DeviceInformation.GetBuildDate(CommonBodeDefinitions.UpdateWatcherDateFile).ToString(format) +
                  ")";
            var scpiRunnerDate = !isDebug
                ? string.Empty
                : "(" + DeviceInformation.GetBuildDate(CommonBodeDefinitions.ScpiRunnerDateFile).ToString(format) +
                  ")";
            var logBackupDate = !isDebug
                ? string.Empty
                : "(" + DeviceInformation.GetBuildDate(CommonBodeDefinitions.LogBackupDateFile).ToString(format) + ")";
            var measurementHostDate = !isDebug ? string.Empty : "(-no Date-)";

            // Each monitored name gets a date entry, so the indexer reads in UpdateProcessStatus
            // and below find their keys.
            processDate.Add(Bode500ProcessNames.WebInterface, webInterfaceDate);
            processDate.Add(Bode500ProcessNames.BoardInit, boardInitDate);
            processDate.Add(Bode500ProcessNames.SystemConfiguration, systemConfigurationDate);
            processDate.Add(Bode500ProcessNames.ProcessWatcher, processWatcherDate);
            processDate.Add(Bode500ProcessNames.ManagementHost, managementHostDate);
            processDate.Add(Bode500ProcessNames.FactoryResetHandler, factoryResetDate);
            processDate.Add(Bode500ProcessNames.UpdateWatcher, updateWatcherDate);
            processDate.Add(Bode500ProcessNames.ScpiRunner, scpiRunnerDate);
            processDate.Add(Bode500ProcessNames.LogBackup, logBackupDate);
            processDate.Add(Bode500ProcessNames.MeasurementHost, measurementHostDate);

            // The kernel row shows this text as it is, and it is not refreshed by the polling
            // loop.
            KernelBuildDate = DeviceInformation.GetKernelVersion();

            // Each status string is the icon, a space, and the date suffix. With an empty suffix
            // the string ends in a trailing space.
            WebInterfaceStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.WebInterface)} {processDate[Bode500ProcessNames.WebInterface]}";
            // BoardInit starts with a fixed white circle instead of a running check. If no
            // BoardInit process was stored at initialization, the first full refresh replaces it
            // through UpdateProcessStatus with a red or green icon. If one was stored, the circle
            // stays until that process exits.
            BoardInitStatusString = $"⚪ {processDate[Bode500ProcessNames.BoardInit]}";
            SystemConfigurationStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.SystemConfiguration)} {processDate[Bode500ProcessNames.SystemConfiguration]}";
            ProcessWatcherStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.ProcessWatcher)} {processDate[Bode500ProcessNames.ProcessWatcher]}";
            ManagementHostStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.ManagementHost)} {processDate[Bode500ProcessNames.ManagementHost]}";
            FactoryResetStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.FactoryResetHandler)} {processDate[Bode500ProcessNames.FactoryResetHandler]}";
            UpdateWatcherStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.UpdateWatcher)} {processDate[Bode500ProcessNames.UpdateWatcher]}";
            ScpiRunnerStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.ScpiRunner)} {processDate[Bode500ProcessNames.ScpiRunner]}";
            LogBackupStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.LogBackup)} {processDate[Bode500ProcessNames.LogBackup]}";
            MeasurementHostStatusString =
                $"{ProcessIsRunning(Bode500ProcessNames.MeasurementHost)} {processDate[Bode500ProcessNames.MeasurementHost]}";

            // Copies the strings into processStatus, which is what BuildRenderTree and later
            // refreshes actually read.
            processStatus[Bode500ProcessNames.BoardInit] = BoardInitStatusString;
            processStatus[Bode500ProcessNames.WebInterface] = WebInterfaceStatusString;
            processStatus[Bode500ProcessNames.SystemConfiguration] = SystemConfigurationStatusString;
            processStatus[Bode500ProcessNames.ProcessWatcher] = ProcessWatcherStatusString;
            processStatus[Bode500ProcessNames.ManagementHost] = ManagementHostStatusString;
            processStatus[Bode500ProcessNames.FactoryResetHandler] = FactoryResetStatusString;
            processStatus[Bode500ProcessNames.UpdateWatcher] = UpdateWatcherStatusString;
            processStatus[Bode500ProcessNames.ScpiRunner] = ScpiRunnerStatusString;
            processStatus[Bode500ProcessNames.LogBackup] = LogBackupStatusString;
            processStatus[Bode500ProcessNames.MeasurementHost] = MeasurementHostStatusString;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns one of three icons: 🚫 when not running on Linux, 🟢 when a matching process is found,
    /// and 🔴 otherwise. For any name containing the MeasurementHost name (case-insensitive), the
    /// first matching process also has to pass a command-line check.
    /// </summary>
    private string ProcessIsRunning(string processName)
    {
        var boolStatus = false;

        if (!OperatingSystem.IsLinux())
        {
            return "🚫";
        }

        if (processName.Contains(Bode500ProcessNames.MeasurementHost, StringComparison.OrdinalIgnoreCase))
        {
            var processes = Process.GetProcessesByName(processName);

            if (processes.Length > 0)
            {
                // Reads the Linux command line of the first matching process only. If several
                // processes share the name, the others are not inspected.
                var processPath = File.ReadAllText($"/proc/{processes[0].Id}/cmdline");
                // In /proc/<pid>/cmdline the arguments are separated by NUL characters. Turning
                // them into spaces gives one readable string for the Contains check below.
                processPath = processPath.Replace('\0', ' ');

                // The process counts as running only when its command line contains this text. A
                // process with the right name but a different command line gets the red icon.
                if (processPath.Contains("DeviceCommunicationHost", StringComparison.OrdinalIgnoreCase))
                {
                    boolStatus = true;
                }
            }
        }
        else
        {
            var processes = Process.GetProcessesByName(processName);

            if (processes.Length > 0)
            {
                boolStatus = true;
            }
        }

        return boolStatus ? "🟢" : "🔴";
    }

    /// <summary>
    /// Stores the first process returned for the name, replacing any earlier handle. If none is
    /// found, an earlier entry for the name is left in place, so an exited handle is looked up
    /// again on every refresh.
    /// </summary>
    private void AddProcessToList(string name)
    {
        var processes = Process.GetProcessesByName(name);

        if (processes.Length > 0)
        {
            Log.Write(() => $"NEW Process found:{name} -> add to the list");

            // Removing first keeps the Add below from throwing on a name that is already stored.
            _ = processesRunning.Remove(name);
            processesRunning.Add(name, processes.First());
            return;
        }

        Log.Write(() => $"NO!! Process found:{name}");
    }

    /// <summary>
    /// Refreshes the stored handle and status text only when the stored process has exited or no
    /// process is stored for the name. Otherwise nothing changes.
    /// </summary>
    private void CheckAndUpdateProcessInList(string name)
    {
        if (processesRunning.ContainsKey(name) && processesRunning[name].HasExited)
        {
            AddProcessToList(name);
            UpdateProcessStatus(name);
        }
        else
        {
            if (!processesRunning.ContainsKey(name) && !processesRunning.ContainsKey(name))
            {
                AddProcessToList(name);
                UpdateProcessStatus(name);
            }
        }
    }

    /// <summary>
    /// The guard limits updates to names seeded in OnInitializedAsync. processDate holds every name
    /// in processList, so its indexer finds the key for those names.
    /// </summary>
    private void UpdateProcessStatus(string name)
    {
        if (processStatus.ContainsKey(name))
        {
            processStatus[name] = ProcessIsRunning(name) + " " + processDate[name];
        }
    }

    /// <summary>
    /// Reads all four core frequencies on a pool thread so the polling loop only awaits the result.
    /// </summary>
    private async Task UpdateCpuCoreFrequenciesAsync()
    {
        await Task.Run(() =>
        {
            CpuCore0Frequency = DeviceInformation.GetCpuCore0Frequency();
            CpuCore1Frequency = DeviceInformation.GetCpuCore1Frequency();
            CpuCore2Frequency = DeviceInformation.GetCpuCore2Frequency();
            CpuCore3Frequency = DeviceInformation.GetCpuCore3Frequency();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs "free -m" through the shell helper and takes total and used megabytes from the second
    /// output line, the first being the header. On a non-zero exit code or too few fields it shows
    /// an error text with the exit code. Any exception, such as a parse failure, gives the generic
    /// error text instead.
    /// </summary>
    private void UpdateMemoryInfo()
    {
        try
        {
            var cmd = SolbeLor.Embedded.Helper.Common.Shell.Ash("free -m");
            var result = cmd.StandardOutput;

            if (cmd.ExitCode == 0)
            {
                var split = result.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                // With only a header line or no output, nothing is assigned and MemoryInfo keeps
                // its previous value.
                if (split.Length > 1) //Header line needs skipping
                {
                    var lineSplit = split[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);

                    if (lineSplit.Length >= 7)
                    {
                        // Worked example: total 3800 and used 950 give 950 * 100 / 3800 = 25 in
                        // integer division, which displays as "950 MB (25%)".
                        var total = long.Parse(lineSplit[1]); //total
                        var used = long.Parse(lineSplit[2]); //used

                        MemoryInfo = new MarkupString($"{used} MB ({(used * 100) / total}%)");
                    }
                    else
                    {
                        // This branch runs only when the exit code is 0, so the formatted message
                        // always carries 0.
                        MemoryInfo = new MarkupString(string.Format(Configuration.ErrorMessageMemoryInfo_,
                            cmd.ExitCode)); //value of free -m missing
                    }
                }
            }
            else
            {
                MemoryInfo =
                    new MarkupString(string.Format(Configuration.ErrorMessageMemoryInfo_, cmd.ExitCode)); //free -m failed
            }
        }
        catch (Exception)
        {
            MemoryInfo = new MarkupString(Configuration.ErrorMessageMemoryInfo);
        }
    }

    /// <summary>
    /// Rebuilds both lists from scratch on each refresh, with one entry per name in processList in
    /// the same order. Each name gets a fresh process lookup instead of the handles in
    /// processesRunning.
    /// </summary>
    private void UpdateProcessMemoryInfo()
    {
        ProcessMemoryInfo.Clear();
        ProcessMemoryDescription.Clear();

        foreach (var processName in processList)
        {
            var processes = Process.GetProcessesByName(processName);

            if (processes.Length > 0)
            {
                var process = processes.First();

                // WorkingSet64 is in bytes, and two integer divisions give whole megabytes,
                // rounded down. For example, 52,428,800 bytes becomes 50 MB.
                var mem = process.WorkingSet64 / 1024 / 1024;

                ProcessMemoryInfo.Add(new MarkupString($"{mem} MB"));
                ProcessMemoryDescription.Add(ProcessNameBeautifier(processName) ?? "");
            }
            else
            {
                ProcessMemoryInfo.Add(new MarkupString("Not running"));
                ProcessMemoryDescription.Add(ProcessNameBeautifier(processName) ?? "");
            }
        }
    }

    private void UpdateDriveInfo()
    {
        DiskInfo.Clear();
        DiskInfoDescription.Clear();

        try
        {
            var cmd = SolbeLor.Embedded.Helper.Common.Shell.Ash("df -h");
            var result = cmd.StandardOutput;

            if (cmd.ExitCode == 0)
            {
                //result = 
                //       Filesystem      Size  Used Avail Use% Mounted on
                //       /dev/root       122G   74G   46G  62% /
                //       devtmpfs        7.6G     0  7.6G   0% /dev
                //       tmpfs           7.9G   12K  7.9G   1% /dev/shm
                //       tmpfs           7.9G  3.9M  7.9G   1% /run
                //       tmpfs           5.0M  4.0K  5.0M   1% /run/lock
                var lines = result
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries); //split the result into lines
                for (var i = 1; i < lines.Length; i++) //skip the first line, header
                {
                    var dataLine = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries); //split the line into elements
                    if (dataLine.Length >= 6)
                    {
                        var percentUsed = dataLine[4];
                        var mountedOn = dataLine[5];

                        if (driveList.Any(w => mountedOn.Equals(w.Key, StringComparison.OrdinalIgnoreCase)))
                        {
                            DiskInfoDescription.Add(driveList
                                .FirstOrDefault(w => mountedOn.Equals(w.Key, StringComparison.OrdinalIgnoreCase))
                                .Value ?? mountedOn);
                            DiskInfo.Add(new MarkupString($"{dataLine[2]}B ({percentUsed})"));
                        }
                    }
                }
            }
            else
            {
                DiskInfoDescription.Add(Configuration.ErrorMessageDriveInfo);
                DiskInfo.Add(new MarkupString($"{cmd.ExitCode}"));
            }
        }
        catch (Exception e)
        {
            DiskInfoDescription.Add(Configuration.ErrorMessageDriveInfo);
            DiskInfo.Add(new MarkupString(e.Message ?? ""));
        }
    }

    /// <summary>
    /// Clears both lists and adds one row per driveList entry, so the number of disk rows always
    /// equals the number of entries in driveList.
    /// </summary>
    private void UpdateDriveInfoNet()
    {
        DiskInfo.Clear();
        DiskInfoDescription.Clear();

        foreach (var drive in driveList)
        {
            DiskInfoDescription.Add(drive.Value);
            DiskInfo.Add(new MarkupString(DeviceInformation.GetUsedDiskSpace(drive.Key)));
        }
    }

    /// <summary>
    /// Maps a process name to its display text from Configuration. The dictionary is built again on
    /// every call, and any name not in it gets the fixed English text "Unknown process".
    /// </summary>
    private string ProcessNameBeautifier(string processName)
    {
        var processNameDictionary = new Dictionary<string, string>()
        {
            { Bode500ProcessNames.WebInterface, Configuration.WebInterfaceText },
            { Bode500ProcessNames.BoardInit, Configuration.BoardInitText },
            { Bode500ProcessNames.FactoryResetHandler, Configuration.FactoryResetHandlerText },
            { Bode500ProcessNames.LogBackup, Configuration.LogBackupText },
            { Bode500ProcessNames.ManagementHost, Configuration.ManagementHostText },
            { Bode500ProcessNames.ProcessWatcher, Configuration.ProcessWatcherText },
            { Bode500ProcessNames.MeasurementHost, Configuration.MeasurementHostText },
            { Bode500ProcessNames.UpdateWatcher, Configuration.UpdateWatcherText },
            { Bode500ProcessNames.SystemConfiguration, Configuration.SystemConfigurationText },
            { Bode500ProcessNames.ScpiRunner, Configuration.ScpiRunnerText }
        };

        if (processNameDictionary.TryGetValue(processName, out var friendlyName))
        {
            return friendlyName;
        }

        return "Unknown process";
    }

    /// <summary>
    /// Writes the markup by hand. The sequence numbers are constants tied to each position so the
    /// diff can match frames between renders, and they are grouped in tens so each block has its
    /// own range. The processStatus indexers need every key, which OnInitializedAsync seeds before
    /// its first await.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Section heading
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-12 normal-div");
        builder.OpenElement(2, "h4");
        builder.AddAttribute(3, "id", "systemStatusSectionHeadingText");
        builder.AddMarkupContent(4, "<span class=\"las la-microchip heading-section-icon\"></span> ");
        builder.AddContent(5, Configuration.SystemStatusSection);
        builder.CloseElement();
        builder.CloseElement();

        // Card with all status values
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "id", "systemStatusSectionContentSection");
        builder.AddAttribute(12, "class", "card col-12 custom-card");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body");

        // Process status header
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-sm");
        builder.OpenElement(24, "h6");
        builder.AddAttribute(25, "id", "systemStatusSectionBuildDateTitleText");
        builder.OpenElement(26, "strong");
        builder.AddContent(27, ProcessStatusHeader);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Process status rows
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "row");
        AddStatusColumn(builder, 32, "systemStatusSectionWebInterfaceDscText", Configuration.WebInterfaceText,
            "systemStatusSectionWebInterfaceValue", processStatus[Bode500ProcessNames.WebInterface]);
        AddStatusColumn(builder, 33, "systemStatusSectionMeasurementHostDateDescText",
            Configuration.MeasurementHostText, "systemStatusSectionMeasurementHostDateValue",
            processStatus[Bode500ProcessNames.MeasurementHost]);
        AddStatusColumn(builder, 34, "systemStatusSectionManagementHostDateDescText",
            Configuration.ManagementHostText, "systemStatusSectionManagementHostDateValue",
            processStatus[Bode500ProcessNames.ManagementHost]);
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "row");
        AddStatusColumn(builder, 42, "systemStatusSectionFactoryResetHandlerDateDescText",
            Configuration.FactoryResetHandlerText, "systemStatusSectionFactoryResetHandlerDateValue",
            processStatus[Bode500ProcessNames.FactoryResetHandler]);
        AddStatusColumn(builder, 43, "systemStatusSectionSystemConfigurationDateDescText",
            Configuration.SystemConfigurationText, "systemStatusSectionSystemConfigurationDateValue",
            processStatus[Bode500ProcessNames.SystemConfiguration]);
        AddStatusColumn(builder, 44, "systemStatusSectionProcessWatcherDateDescText",
            Configuration.ProcessWatcherText, "systemStatusSectionProcessWatcherDateValue",
            processStatus[Bode500ProcessNames.ProcessWatcher]);
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "row");
        AddStatusColumn(builder, 52, "systemStatusSectionUpdateWatcherDateDescText",
            Configuration.UpdateWatcherText, "systemStatusSectionUpdateWatcherDateValue",
            processStatus[Bode500ProcessNames.UpdateWatcher]);
        AddStatusColumn(builder, 53, "systemStatusSectionScpiRunnerDateDescText", Configuration.ScpiRunnerText,
            "systemStatusSectionScpiRunnerDateValue", processStatus[Bode500ProcessNames.ScpiRunner]);
        AddStatusColumn(builder, 54, "systemStatusSectionLogBackupDateDescText", Configuration.LogBackupText,
            "systemStatusSectionLogBackupDateValue", processStatus[Bode500ProcessNames.LogBackup]);
        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "row");
        builder.AddAttribute(62, "style", "display:" + BoardInitStatusVisible);
        AddStatusColumn(builder, 63, "systemStatusSectionBoardInitDescText", Configuration.BoardInitText,
            "systemStatusSectionBoardInitValue", processStatus[Bode500ProcessNames.BoardInit]);
        // Two empty columns fill out the row, so the single BoardInit column keeps the same width
        // as the columns in the three-column rows above.
        builder.AddMarkupContent(64, "<div class=\"col-sm\"></div><div class=\"col-sm\"></div>");
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "row");
        builder.AddAttribute(72, "style", "display:" + KernelBuildDateVisible);
        AddStatusColumn(builder, 73, "systemStatusSectionKernelDateDescText", Configuration.KernelBuildDate,
            "systemStatusSectionKernelDateValue", KernelBuildDate);
        builder.CloseElement();

        // CPU data
        AddSectionTitle(builder, 80, "systemStatusSectionCpuTitleText", "CPU Data");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "row");
        AddStatusColumn(builder, 83, "systemStatusSectionCpu0FrequencyDescText", Configuration.CpuCore0Frequency,
            "systemStatusSectionCpu0FrequencyValue", CpuCore0Frequency);
        AddStatusColumn(builder, 84, "systemStatusSectionCpu1FrequencyDescText", Configuration.CpuCore1Frequency,
            "systemStatusSectionCpu1FrequencyValue", CpuCore1Frequency);
        AddStatusColumn(builder, 85, "systemStatusSectionCpu2FrequencyDescText", Configuration.CpuCore2Frequency,
            "systemStatusSectionCpu2FrequencyValue", CpuCore2Frequency);
        AddStatusColumn(builder, 86, "systemStatusSectionCpu3FrequencyDescText", Configuration.CpuCore3Frequency,
            "systemStatusSectionCpu3FrequencyValue", CpuCore3Frequency);
        builder.CloseElement();

        // Memory data
        AddSectionTitle(builder, 90, "systemStatusSectionMemTitleText", "Memory Data");
        AddInfoRow(builder, 91, "systemStatusSectionMemoryDescText", Configuration.MemoryInfoUsed,
            "systemStatusSectionMemoryValue", MemoryInfo);
        builder.AddMarkupContent(92, "<div class=\"row my-3\"></div>");

        // The same sequence number is used on each pass of the loop. AddInfoRow wraps its frames
        // in a region, and the diff matches rows by position. The count comes from
        // ProcessMemoryInfo, and ProcessMemoryDescription is read at the same index.
        for (var index = 0; index < ProcessMemoryInfo.Count; index++)
        {
            AddInfoRow(builder, 93, $"systemStatusSectionProcessMemoryInfo{index}DescText",
                ProcessMemoryDescription[index], $"systemStatusSectionProcessMemoryInfo{index}Value",
                ProcessMemoryInfo[index]);
        }

        // Disk data
        AddSectionTitle(builder, 100, "systemStatusSectionDiskTitleText", "Disk Data");

        // Disk rows follow the same pattern, with DiskInfo setting the count and
        // DiskInfoDescription read at the same index.
        for (var index = 0; index < DiskInfo.Count; index++)
        {
            AddInfoRow(builder, 101, $"systemStatusSectionDisk{index}DescText", DiskInfoDescription[index],
                $"systemStatusSectionDisk{index}Value", DiskInfo[index]);
        }

        // These two calls close the card-body div and the card div opened for the status card.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Column with a description and its value side by side.
    /// </summary>
    private static void AddStatusColumn(RenderTreeBuilder builder, int sequence, string descriptionId,
        string description, string valueId, string value)
    {
        // The region gives the inner frames their own sequence space starting at 0, so the
        // caller's sequence number only has to be unique among its siblings. The string content is
        // HTML-encoded when rendered.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-sm");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "id", descriptionId);
        builder.AddAttribute(4, "class", "panel-sub-head");
        builder.AddContent(5, description);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "id", valueId);
        builder.AddAttribute(9, "class", "text-secondary");
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Row with a narrow description column and a value column.
    /// </summary>
    private static void AddInfoRow(RenderTreeBuilder builder, int sequence, string descriptionId,
        string description, string valueId, MarkupString value)
    {
        // Wrapped in a region like AddStatusColumn. The value is a MarkupString, so it is inserted
        // as raw HTML while the description is encoded text.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-sm-2");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "id", descriptionId);
        builder.AddAttribute(6, "class", "panel-sub-head");
        builder.AddContent(7, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-sm");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "id", valueId);
        builder.AddAttribute(12, "class", "text-secondary");
        builder.AddContent(13, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Separator line followed by a bold sub-section title.
    /// </summary>
    private static void AddSectionTitle(RenderTreeBuilder builder, int sequence, string titleId, string title)
    {
        // titleId and title are concatenated straight into the markup without encoding, so any
        // markup characters in them become part of the HTML.
        builder.AddMarkupContent(sequence,
            "<div><hr></div><div class=\"row\"><div class=\"col-sm\"><h6 id=\"" + titleId + "\"><strong>" + title +
            "</strong></h6></div></div>");
    }
}
