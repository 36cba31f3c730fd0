/*
 * Runs an action once after the given milliseconds with a non-repeating System.Timers.Timer, whose
 * Elapsed handler runs on a thread-pool thread.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SolbeLor.Tools.Common.Helper;

public static class TimingHelper
{
    public static void ExecuteAfterTime(double time, Action action)
    {
        var timer = new Timer(time) { AutoReset = false };
        timer.Elapsed += (_, _) =>
        {
            action();
            timer.Enabled = false;
        };
        timer.Enabled = true;
    }
}
