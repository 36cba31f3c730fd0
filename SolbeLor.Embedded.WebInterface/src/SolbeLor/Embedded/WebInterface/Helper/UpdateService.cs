namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Tells the components that subscribed to <see cref="OnStateChange"/> that the settings or the
/// system time changed and they have to render again. One instance serves the whole process.
/// </summary>
public class UpdateService : IUpdateService
{
    /// <inheritdoc />
    public event Action? OnStateChange;

    /// <inheritdoc />
    public void StateChanged() => OnStateChange?.Invoke();
}
