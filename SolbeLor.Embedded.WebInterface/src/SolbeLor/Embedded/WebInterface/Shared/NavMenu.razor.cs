/*
 * Renders the side navigation. It emits a style block that sets four CSS custom properties for
 * button colors, a logo link to the configuration page, and a list of NavLink items that point to
 * sections of the config page and to the log viewer. On initialization it subscribes to the
 * current settings' PropertyChanged event and derives the colors from the LED configuration. Each
 * change recomputes the colors and re-renders, and Dispose removes the subscription. A click shows
 * the overlay by setting its Overlay to "flex", but only when the current URI's last segment is
 * not already the target page.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using NavigationManager = Microsoft.AspNetCore.Components.NavigationManager;
using System.Threading.Tasks;

namespace SolbeLor.Embedded.WebInterface.Shared;

public class NavMenu : ComponentBase, IDisposable
{
	#region Injections
	[Inject]
	private Helper.OverlayService overlayService { get; set; }
	[Inject]
	private Helper.SettingsService SettingsService { get; set; }
	[Inject]
	private NavigationManager navigationManager { get; set; }
	[Inject]
	private IJSRuntime jsRuntimeService { get; set; }
	#endregion

	#region Auto Properties

	/// <summary>
	/// Hex color strings written by SetColors and interpolated into the style block on each render;
	/// they stay null until OnInitialized runs.
	/// </summary>
	private string BackgroundColor { get; set; }
	private string BackgroundTextColor { get; set; }
	private string HoverColor { get; set; }
	private string HoverTextColor { get; set; }
	#endregion
	#region IDisposable

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Logs a debug message on every call, but detaches the settings handler only when disposing is
	/// true, so the settings object stops calling back into this component.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		Log.Write(() =>
		{
			return string.Format(Configuration._ComponentDisposed, "MainLayout");
		}, "WebInterface", LogLevel.Debug, this, null);

		// dispose managed ressources
		if (disposing)
		{
			// dispose managed objects
			SettingsService.CurrentSettings.PropertyChanged -= CurrentSettings_PropertyChanged;
		}
	}
	#endregion
	#region Lifecycle

	protected override void OnInitialized()
	{
		base.OnInitialized();
		SettingsService.CurrentSettings.PropertyChanged += CurrentSettings_PropertyChanged;
		// Runs before the first render so the style block never renders with null colors.
		SetColors();
	}
	#endregion
	#region Eventhandler

	/// <summary>
	/// Any property change on the settings recomputes the colors, not only changes to the LED
	/// values.
	/// </summary>
	private void CurrentSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		SetColors();
		// The event may be raised outside the renderer's synchronization context, so InvokeAsync
		// marshals StateHasChanged onto it; the returned task is not awaited.
		InvokeAsync(StateHasChanged).ConfigureAwait(false);
	}
	#endregion
	#region Rendering

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "style");
		builder.AddAttribute(1, "type", "text/css");
		// Doubled braces in the interpolated string produce literal CSS braces, so the output is
		// an "app" rule that defines the four variables.
		builder.AddContent(2, $"\n\tapp\n\t{{\n\t\t--buttonBackgroundColor: {BackgroundColor};\n\t\t--buttonTextColor: {BackgroundTextColor};\n\t\t--buttonHoverColor: {HoverColor};\n\t\t--buttonHoverTextColor: {HoverTextColor};\n\t}}\n");
		builder.CloseElement();

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", " ps-4 navbar");
		builder.OpenElement(5, "a");
		builder.AddAttribute(6, "href", "config");
		// The handler first awaits the JavaScript function that marks the dashboard item active,
		// then shows the overlay if the page is not already a config page.
		builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
		{
			await SetStatusActiveNavItem().ConfigureAwait(false);
			HandleOverlayToConfiguration();
		}));
		builder.OpenElement(8, "img");
		builder.AddAttribute(9, "id", "navMenuSolbeLorImage");
		builder.AddAttribute(10, "class", "nav-image");
		builder.AddAttribute(11, "alt", "SolbeLor Logo");
		builder.AddAttribute(12, "src", Configuration.LogoPath);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(13, "div");
		builder.OpenElement(14, "ul");
		builder.AddAttribute(15, "id", "navMenuNavLinkList");
		builder.AddAttribute(16, "class", "nav flex-column");

		// Outer sequence numbers 17 to 26 give each item its own slot. Only this first item starts
		// with the "active" class and receives aria-hidden.
		AddNavItem(builder, 17, "navMenuStatusNavLink", "nav-link active", "config#configurationDashboardSection", HandleOverlayToConfiguration, "las la-list-alt", Configuration.DashboardSectionHeader, true);
		AddNavItem(builder, 18, "navMenuDeviceSettingsNavLink", "nav-link", "config#configurationSystemSettingsSection", HandleOverlayToConfiguration, "las la-hdd", Configuration.SysSettingsHeading);
		AddNavItem(builder, 19, "navMenuNetworkEthernetConfigurationNavLink", "nav-link", "config#configurationNetworkEthernetSection", HandleOverlayToConfiguration, "las la-ethernet", Network.EthernetConfigHeading);
		AddNavItem(builder, 20, "navMenuNetworkUsbConfigurationNavLink", "nav-link", "config#configurationNetworkUsbSection", HandleOverlayToConfiguration, "lab la-usb", Network.UsbConfigHeading);
		AddNavItem(builder, 21, "navMenuLogSettingsNavLink", "nav-link", "config#configurationLogSettingsSection", HandleOverlayToConfiguration, "las la-edit", Configuration.LogSettings);
		AddNavItem(builder, 22, "navMenuScpiRunnerNavLink", "nav-link", "config#configScpiRunnerSettingsSection", HandleOverlayToConfiguration, "las la-laptop-code", Configuration.ScpiRunnerSectionHeader);
		AddNavItem(builder, 23, "navMenuImportExportNavLink", "nav-link", "config#configurationImportExportSection", HandleOverlayToConfiguration, "las la-exchange-alt", Configuration.ImportExportHeading);
		AddNavItem(builder, 24, "navMenuUploadNavLink", "nav-link", "config#configurationUploadSection", HandleOverlayToConfiguration, "las la-download", Configuration.UploadSectionHeader);
		AddNavItem(builder, 25, "navMenuSystemStatusNavLink", "nav-link", "config#configurationSystemStatusSection", HandleOverlayToConfiguration, "las la-microchip", Configuration.SystemStatusSection);
		AddNavItem(builder, 26, "navMenuResetAndRestartNavLink", "nav-link", "config#configurationResetAndRestartSection", HandleOverlayToConfiguration, "las la-power-off", Configuration.DeviceControl);

		builder.AddMarkupContent(27, "<li><hr></li>");

		AddNavItem(builder, 28, "navMenuLogViewerNavLink", "nav-link", "logviewer", HandleOverlayToLogViewer, "las la-search", Configuration.MenuLog);

		builder.AddMarkupContent(29, "<li><hr></li>");
		builder.CloseElement();
		builder.CloseElement();
	}

	private void AddNavItem(RenderTreeBuilder builder, int sequence, string id, string cssClass, string href, Action onClick, string iconClass, string text, bool ariaHidden = false)
	{
		// The region gives each item its own sequence-number space, so the fixed numbers 0 to 8
		// inside do not collide between items.
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "li");
		builder.AddAttribute(1, "class", "nav-item px-3");
		builder.OpenComponent<NavLink>(2);
		builder.AddComponentParameter(3, "id", id);
		builder.AddComponentParameter(4, "class", cssClass);
		builder.AddComponentParameter(5, "href", href);
		// Sequence 6 is skipped when the flag is false, which keeps the remaining numbers stable
		// for diffing.
		if (ariaHidden)
		{
			builder.AddComponentParameter(6, "aria-hidden", "true");
		}
		builder.AddComponentParameter(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
		builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
		{
			// Markup content is inserted without encoding, so iconClass lands directly in the
			// span's class attribute.
			content.AddMarkupContent(0, $"<span class=\"{iconClass} nav-section-icon\"></span>\n\t\t\t\t");
			// AddContent HTML-encodes the label text.
			content.AddContent(1, text);
		}));
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseRegion();
	}
	#endregion
	#region Methods

	private void SetColors()
	{
		// When UseColoredButtons is false, the stored StatusLedColor is ignored and the default
		// LED color string is parsed instead.
		var color = SettingsService.CurrentSettings.LedConfiguration.UseColoredButtons ?
					System.Drawing.ColorTranslator.FromHtml(SettingsService.CurrentSettings.LedConfiguration.StatusLedColor) : // uses the settings color
					System.Drawing.ColorTranslator.FromHtml(SolbeLor.Embedded.Helper.Configuration.Helper.DefaultSettingsDefinition.LedSettingsStatusLedColor); // uses a default color instead of the one in the settings

		BackgroundColor = color.ToHtml();
		// Each text color is derived from its own background: the base color for normal state and
		// the hover variant for hover.
		BackgroundTextColor = color.ContrastColor().ToHtml();
		HoverColor = color.HoverColor().ToHtml();
		HoverTextColor = color.HoverColor().ContrastColor().ToHtml();
	}

	private async Task SetStatusActiveNavItem()
		=> await jsRuntimeService.InvokeVoidAsync("SetDashboardActiveNavItem").ConfigureAwait(false);

	private void HandleOverlayToLogViewer()
	{
		if (navigationManager.Uri.Split('/').Last() != "logviewer")
		{
			overlayService.Overlay = "flex";
		}
	}

	private void HandleOverlayToConfiguration()
	{
		// StartsWith also matches segments that carry a fragment, such as
		// "config#configurationUploadSection", so moving between sections of the config page never
		// shows the overlay.
		if (!navigationManager.Uri.Split('/').Last().StartsWith("config"))
		{
			overlayService.Overlay = "flex";
		}
	}

	private void HandleOverlayToCalibration()
	{
		// The overlay is shown unless the last segment is exactly "device-properties" or
		// "calibration-results".
		var currentSite = navigationManager.Uri.Split('/').Last();
		if (currentSite != "device-properties" && currentSite != "calibration-results")
		{
			overlayService.Overlay = "flex";
		}
	}
	#endregion
}
