using System;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Provides means to update components on change of events.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// An event when state changed the subscribers should be informed.
    /// </summary>
    event Action OnStateChange;

    /// <summary>
    /// Informs the service that state changed and refresh process must be done!
    /// </summary>
    void StateChanged();
}
