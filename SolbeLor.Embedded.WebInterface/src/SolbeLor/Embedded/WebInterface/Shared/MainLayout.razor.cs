/*
 * Provides the layout that wraps each page: a loading overlay container followed by the page Body.
 * On initialization it subscribes to the OverlayService's PropertyChanged event and sets Overlay
 * to "flex". Every later property change on that service re-renders the layout, so other code can
 * show or hide the overlay through the service. Dispose removes the subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SolbeLor.Embedded.WebInterface.Helper;

using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.WebInterface.Shared
{
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        [Inject]
        protected OverlayService OverlayService { get; set; } = null!;

        /// <summary>
        /// Initialisierungsfunktion
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Event Abonnieren
            OverlayService.PropertyChanged += OnPropertyChanged;

            // This is set after subscribing, so the layout starts with the loading container
            // displayed as a flex box.
            OverlayService.Overlay = "flex";

            Log.Write(() => string.Format(ResourceLibrary.Configuration._ComponentInitialized, "MainLayout"), "WebInterface", LogLevel.Debug, this);
        }

        /// <summary>
        /// The event may be raised outside the renderer's context. InvokeAsync runs StateHasChanged
        /// on the component's dispatcher.
        /// </summary>
        private async void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            await InvokeAsync(StateHasChanged).ConfigureAwait(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Log.Write(() => string.Format(ResourceLibrary.Configuration._ComponentDisposed, "MainLayout"), "WebInterface", LogLevel.Debug, this);

            if (disposing)
            {
                // Unsubscribing stops the service from holding this layout and calling
                // StateHasChanged on it after it is disposed.
                OverlayService.PropertyChanged -= OnPropertyChanged;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "mainLayoutLoadingContainer");
            // The Overlay value is written verbatim as the CSS display value, so it must be a
            // valid display keyword.
            builder.AddAttribute(2, "style", "display: " + OverlayService.Overlay);

            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "id", "mainLayoutSolbeLorImage");
            builder.AddAttribute(5, "class", "mb-4");
            builder.AddAttribute(6, "src", ResourceLibrary.Configuration.LogoPath);
            builder.AddAttribute(7, "alt", "SolbeLor Logo");
            builder.AddAttribute(8, "height", "72");
            builder.CloseElement();

            builder.AddMarkupContent(9, "\n    <div id=\"mainLayoutLoadingIcon\" class=\"lds-dual-ring\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n\n");
            // Body is the routed page content, rendered after the overlay container.
            builder.AddContent(11, Body);
        }
    }
}
