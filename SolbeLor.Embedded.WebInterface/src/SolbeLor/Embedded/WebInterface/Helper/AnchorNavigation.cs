using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;

namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Scrolls to the element named by the fragment of the address (config#section), when the page is
/// shown and after each navigation, since the router does not.
/// </summary>
public class AnchorNavigation : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private IJSRuntime JsRuntimeService { get; set; } = null!;

    public void Dispose() => NavigationManager.LocationChanged -= OnLocationChanged;

    protected override void OnInitialized() => NavigationManager.LocationChanged += OnLocationChanged;

    protected override Task OnAfterRenderAsync(bool firstRender) => firstRender ? ScrollToFragmentAsync() : Task.CompletedTask;

    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        try
        {
            await ScrollToFragmentAsync();
        }
        catch (JSDisconnectedException)
        {
            // The page was closed meanwhile.
        }
    }

    private async Task ScrollToFragmentAsync()
    {
        var fragment = new Uri(NavigationManager.Uri).Fragment.TrimStart('#');
        if (!string.IsNullOrEmpty(fragment))
        {
            await JsRuntimeService.InvokeVoidAsync("ScrollToElement", fragment);
        }
    }
}
