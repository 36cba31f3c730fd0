namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Lets code outside the components (the handler of the settings-reload event) have the
/// components render the reloaded settings.
/// </summary>
public static class LoadSettingsHelper
{
    private static IUpdateService? updateService;

    /// <summary>
    /// Sets the update service of the process; call it before the first reload.
    /// </summary>
    public static void Init(IUpdateService? service) => updateService = service;

    /// <summary>
    /// Tells the components that the settings changed.
    /// </summary>
    public static void HandleSettingsChanged() => updateService?.StateChanged();
}
