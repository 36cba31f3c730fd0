using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SolbeLor.BaseEngine.Engine.Interfaces;

/// <summary>
/// Base interface for all lab engines.
/// </summary>
public interface IEngineBase : IDisposable
{
    /// <summary>
    /// Timeout used when waiting for a hardware response, such as the source-off confirmation.
    /// </summary>
    int HardwareTimeout { get; }

    /// <summary>
    /// Gets or sets RX buffer factor.
    /// </summary>
    int RxBufferFactor { get; set; }

    /// <summary>
    /// Returns if the engine is currently active.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Gets raised if <see cref="IsActive"/> property has changed.
    /// </summary>
    event EventHandler IsActiveChanged;

    /// <summary>
    /// Serial number of the device attached to this engine.
    /// </summary>
    string SerialNumber { get; }

    /// <summary>
    /// Token source used to cancel the engine's running operations.
    /// </summary>
    BackgroundTaskTokenSource CancellationTokenSource { get; }

    CancellationToken CancellationToken { get; }

    /// <summary>
    /// Event raised, when the engine is cancelled
    /// </summary>
    event EventHandler EngineCancelled;

    /// <summary>
    /// Whether the device can run a ground loop measurement.
    /// </summary>
    bool SupportGroundLoopMeasurement { get; }

    /// <summary>
    /// Whether the device has status LEDs.
    /// </summary>
    bool HasLedIndicators { get; }

    /// <summary>
    /// Register to the next engine <see cref="OperationType">operation type</see> after the current/next
    /// operation has been completed (including cleanup). If there are multiple synchronizations with a process, a
    /// one registration key allows to using an existing registration.
    /// Use <see cref="CompleteBackgroundTask"/> to complete the registration.
    /// </summary>
    /// <param name="runner">the class registering</param>
    /// <param name="method">the method registering (do not set this explicitly)</param>
    /// <returns>the id of the registration (used to <see cref="CompleteBackgroundTask"/></returns>
    int RegisterBackgroundTask(object runner, [CallerMemberName] string method = null);

    /// <summary>
    /// Complete a <see cref="RegisterBackgroundTask"/> registration
    /// </summary>
    /// <param name="id">The id returned from <see cref="RegisterBackgroundTask"/></param>
    /// <returns>true if completing the registration</returns>
    bool CompleteBackgroundTask(int id);
}
