/*
 * Checks GlobalSystemEvent and SingleGlobalInstance across processes, with SecondProcess as the
 * other side; every test uses fresh Guid names so no event or lock of another test interferes.
 */
using System.Collections.Concurrent;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using Xunit;

namespace SolbeLor.Tests.Tools;

public class GlobalSystemEventTests
{
    [Fact]
    public void EventRaisedInOneProcessIsReceivedInAnother()
    {
        var id = Guid.NewGuid().ToString();
        using var received = new BlockingCollection<ValueChangedEventArgs<DateTime>>();
        using var systemEvent = new GlobalSystemEvent<ValueChangedEventArgs<DateTime>>(id);
        systemEvent.Raised += (_, value) => received.Add(value);

        using var process = SecondProcess.Start("raise", id);

        // Up to 30 s, since the child process has to start the runtime before it raises.
        Assert.True(received.TryTake(out var value, 30000));
        Assert.Equal(SecondProcess.Value.NewValue, value.NewValue);
        // The new value arrives with kind Utc, so the kind travels along with the ticks.
        Assert.Equal(DateTimeKind.Utc, value.NewValue.Kind);
        Assert.Equal(SecondProcess.Value.OldValue, value.OldValue);
    }

    [Fact]
    public void EventStillReachesListenersAfterAListeningProcessDied()
    {
        var id = Guid.NewGuid().ToString();
        // The child registers a listener on id and holds a lock, then is killed without
        // unregistering; raising afterwards must still reach the listener of this process.
        using (var process = SecondProcess.Start("hold", id, Guid.NewGuid().ToString()))
        {
            Assert.Equal("ready", process.StandardOutput.ReadLine());
            process.Kill();
            process.WaitForExit();
        }

        using var received = new BlockingCollection<string>();
        using var systemEvent = new GlobalSystemEvent<string>(id);
        systemEvent.Raised += (_, value) => received.Add(value);
        systemEvent.Raise("after");

        Assert.True(received.TryTake(out var value, 5000));
        Assert.Equal("after", value);
    }

    [Fact]
    public void LockHeldByAnotherProcessIsRefusedUntilThatProcessEnds()
    {
        var name = Guid.NewGuid().ToString();
        using var process = SecondProcess.Start("hold", Guid.NewGuid().ToString(), name);
        Assert.Equal("ready", process.StandardOutput.ReadLine());

        // While the child holds the lock, TryCreate returns false and leaves the out value null.
        Assert.False(SingleGlobalInstance.TryCreate(out var refused, name));
        Assert.Null(refused);

        // Killing the child frees the lock without any release step, so the second TryCreate
        // succeeds.
        process.Kill();
        process.WaitForExit();
        Assert.True(SingleGlobalInstance.TryCreate(out var instance, name));
        instance.Dispose();
    }
}
