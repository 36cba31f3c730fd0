/*
 * Provides short waits whose length depends on two static switches: the async methods read the
 * flag properties on every call, while the Action properties are swapped by
 * EnableHighPerformanceSettings and DisableHighPerformanceSettings. Flags and delegates should be
 * changed together through those two methods, because setting a flag property directly leaves the
 * Action properties as they were.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeLor.Tools.Common.Helper;

public static class ThreadTools
{
    public static bool HighPerformanceSettingsEnabled { get; set; }

    public static bool HighPerformanceHardwareSettingsEnabled { get; set; }

    public static async Task WaitMinimalAsync()
    {
        await Task.Yield();
    }

    public static async Task WaitForHardwareAsync()
    {
        // Yield only requeues the continuation without a timed wait, while Task.Delay(1) waits at
        // least 1 ms.
        if (HighPerformanceHardwareSettingsEnabled)
            await Task.Yield();
        else
            await Task.Delay(1).ConfigureAwait(false);
    }

    public static async Task WaitOneAsync()
    {
        if (HighPerformanceSettingsEnabled)
            await Task.Yield();
        else
            await Task.Delay(1).ConfigureAwait(false);
    }

    public static async Task WaitDefaultAsync()
    {
        if (HighPerformanceSettingsEnabled)
            await Task.Delay(1).ConfigureAwait(false);
        else
            await Task.Delay(10).ConfigureAwait(false);
    }

    public static void EnableHighPerformanceSettings(bool includeHardware = false)
    {
        HighPerformanceSettingsEnabled = true;
        HighPerformanceHardwareSettingsEnabled = includeHardware;
        WaitOne = WaitMinimalAction;
        if (includeHardware)
            WaitForHardware = WaitMinimalAction;
    }

    public static void DisableHighPerformanceSettings()
    {
        // Both switchable delegates go back to a 1 ms sleep; WaitMinimal and WaitDefault never
        // change.
        WaitOne = WaitForHardware = WaitOneAction;
        HighPerformanceSettingsEnabled = HighPerformanceHardwareSettingsEnabled = false;
    }

    private static readonly Action WaitMinimalAction = () => spinWaiter.SpinOnce();

    private static readonly Action WaitOneAction = () => Thread.Sleep(1);

    private static readonly Action WaitDefaultAction = () => Thread.Sleep(10);

    /// <summary>
    /// One SpinWait struct is shared by every caller of WaitMinimal and is never reset here.
    /// </summary>
    private static SpinWait spinWaiter;

    public static Action WaitMinimal { get; } = WaitMinimalAction;

    public static Action WaitForHardware { get; private set; } = WaitOneAction;

    public static Action WaitOne { get; private set; } = WaitOneAction;

    public static Action WaitDefault { get; } = WaitDefaultAction;
}
