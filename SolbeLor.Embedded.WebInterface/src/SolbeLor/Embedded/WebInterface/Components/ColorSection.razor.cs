/*
 * Builds the status-LED settings card for a Blazor UI by writing the render tree by hand instead
 * of using Razor markup. Every control writes straight into
 * SettingsService.CurrentSettings.LedConfiguration, and the next render reads those values back to
 * set highlighting, slider positions and percent labels. The status color comes from preset
 * buttons or a hidden native color picker. Brightness sliders cover power status, two values for
 * each of two channels, and the source. The component subscribes to UpdateService.OnStateChange on
 * initialization and unsubscribes on disposal, so changes made elsewhere also re-render it.
 */
using System.Drawing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Tools.Common.Logging;
using R = SolbeLor.Embedded.ResourceLibrary;

namespace SolbeLor.Embedded.WebInterface.Components;

public class ColorSection : ComponentBase, IDisposable
{
	private double GlobalBrightness { get; set; }
	private readonly Color activeBackground = Color.Transparent;

	[Inject] private IJSRuntime JsRuntime { get; set; }
	[Inject] private IUpdateService UpdateService { get; set; }
	[Inject] private SettingsService SettingsService { get; set; }
	
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	/// <summary>
	/// Logs on every call, but detaches from the update service only when disposing is true.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		Log.Write(() => string.Format(R.Configuration._ComponentDisposed, nameof(ColorSection)), "WebInterface", LogLevel.Info, this, null, nameof(Dispose));
		if (disposing)
		{
			// The service's event holds a delegate bound to this instance, so without this removal
			// the disposed component would stay reachable and keep receiving StateHasChanged
			// requests.
			UpdateService.OnStateChange -= StateChangedHandler;
		}
	}

	protected override Task OnInitializedAsync()
	{
		// This subscription is paired with the removal in Dispose(bool); adding it anywhere else
		// would need a matching change there.
		UpdateService.OnStateChange += StateChangedHandler;
		Log.Write(() => string.Format(R.Configuration._ComponentInitialized, nameof(ColorSection)), "WebInterface", LogLevel.Info, this, null, nameof(OnInitializedAsync));
		return Task.CompletedTask;
	}

	private void StateChangedHandler()
	{
		// InvokeAsync moves the re-render onto the renderer's dispatcher, because the event may be
		// raised outside it; the returned task is not awaited.
		InvokeAsync(StateHasChanged).ConfigureAwait(false);
	}

	private void ColorChanged(Color colorValue)
	{
		// Stores the same ToHtml form that AddColorPresets compares against, so the clicked preset
		// is highlighted on the next render.
		SettingsService.CurrentSettings.LedConfiguration.StatusLedColor = colorValue.ToHtml();
		InvokeAsync(StateHasChanged).ConfigureAwait(false);
	}

	private void ColorPickerChanged(ChangeEventArgs e)
	{
		// A null picker value is stored as an empty string. The preset comparison is an exact
		// string match, so a picked color highlights a preset only if its text equals that
		// preset's ToHtml output.
		SettingsService.CurrentSettings.LedConfiguration.StatusLedColor = e.Value?.ToString() ?? string.Empty;
		InvokeAsync(StateHasChanged).ConfigureAwait(false);
	}

	/// <summary>
	/// Sequence numbers are fixed literals tied to source position so the diffing stays stable;
	/// each helper opens a region, which lets its own numbering restart at 0.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Read once for rendering, while the slider lambdas write through
		// SettingsService.CurrentSettings again, so a write always reaches whichever settings
		// object is current at event time.
		var ledSettings = SettingsService.CurrentSettings.LedConfiguration;

		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "id", "colorSectionContentSection");
		builder.AddAttribute(2, "class", "card col-12 custom-card");
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "card-body");

		AddHeading(builder, 5, "colorSectionColorSubHeadingText", R.Coloring.ColorSubHeading);

		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "row");
		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "col-2");
		builder.AddAttribute(10, "style", "display: flex; flex-flow: row wrap; align-items: center;");
		builder.OpenElement(11, "span");
		builder.AddAttribute(12, "id", "colorSectionColorPresetSubHeading");
		builder.AddAttribute(13, "class", "panel-sub-head");
		builder.AddContent(14, R.Coloring.ColorPresets);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "col-10");
		builder.AddAttribute(17, "style", "display: flex; flex-flow: row wrap; justify-content: space-between; gap: 10px;");
		// Presets must be rendered first, because their return value tells the custom-color
		// control whether it should show as the active choice.
		var presetSelected = AddColorPresets(builder, 18, ledSettings);
		AddCustomColor(builder, 19, ledSettings, presetSelected);
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(20, "<div class=\"row-padding-top\"></div>");

		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "row");
		builder.OpenElement(23, "div");
		builder.AddAttribute(24, "class", "col-2");
		AddLabel(builder, 25, "colorSectionSetBrightnessPowerStatusHeadingText", R.Coloring.SetBrightnessPowerStatus);
		builder.CloseElement();
		builder.OpenElement(26, "div");
		builder.AddAttribute(27, "class", "col-4");
		AddRangeInput(builder, 28, "colorSectionSetBrightnessPowerStatus", "custom-range custom-override", ledSettings.BrightnessPowerStatus,
			value => SettingsService.CurrentSettings.LedConfiguration.BrightnessPowerStatus = value);
		builder.CloseElement();
		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "col-4");
		// Shows the value captured at render time; it follows the slider because each input event
		// re-renders the component.
		AddPercentOutput(builder, 31, "colorSectionSetGlobalBrightnessOutputText", ledSettings.BrightnessPowerStatus);
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(32, "div");
		builder.AddAttribute(33, "id", "colorSectionBrightnessesSection");
		builder.AddAttribute(34, "class", "row");
		builder.AddAttribute(35, "style", "display: flex");

		builder.OpenElement(36, "div");
		builder.AddAttribute(37, "class", "col-sm-4");
		AddHeading(builder, 38, "colorSectionBrightnessCh1HeadingText", R.Coloring.Channel1);
		AddBrightnessRow(builder, 39, "colorSectionBrightnessCh1Ohm50", R.Coloring.Ohm50, ledSettings.Channel1.Brightness50Ohm,
			value => SettingsService.CurrentSettings.LedConfiguration.Channel1.Brightness50Ohm = value);
		AddBrightnessRow(builder, 40, "colorSectionBrightnessCh1MegaOhm1", R.Coloring.MegaOhm1, ledSettings.Channel1.Brightness1MegaOhm,
			value => SettingsService.CurrentSettings.LedConfiguration.Channel1.Brightness1MegaOhm = value);
		builder.CloseElement();

		builder.OpenElement(41, "div");
		builder.AddAttribute(42, "class", "col-sm-4");
		AddHeading(builder, 43, "colorSectionBrightnessCh2HeadingText", R.Coloring.Channel2);
		AddBrightnessRow(builder, 44, "colorSectionBrightnessCh2Ohm50", R.Coloring.Ohm50, ledSettings.Channel2.Brightness50Ohm,
			value => SettingsService.CurrentSettings.LedConfiguration.Channel2.Brightness50Ohm = value);
		AddBrightnessRow(builder, 45, "colorSectionBrightnessCh2MegaOhm1", R.Coloring.MegaOhm1, ledSettings.Channel2.Brightness1MegaOhm,
			value => SettingsService.CurrentSettings.LedConfiguration.Channel2.Brightness1MegaOhm = value);
		builder.CloseElement();

		builder.OpenElement(46, "div");
		builder.AddAttribute(47, "class", "col-sm-4 ");
		AddHeading(builder, 48, "colorSectionBrightnessSourceHeadingText", R.Coloring.Source);
		AddBrightnessRow(builder, 49, "colorSectionBrightnessSourceOn", R.Coloring.Src, ledSettings.BrightnessSourceOn,
			value => SettingsService.CurrentSettings.LedConfiguration.BrightnessSourceOn = value);
		builder.CloseElement();

		// Closes the brightness row, then the card body, then the outer card opened at the top.
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// For each base color, emits a style block that sets CSS custom properties scoped to that
	/// button's id, then the button that reads them. A selected preset is filled with its color and
	/// uses contrasting text; the others are transparent with black text. Hover always previews the
	/// preset's own color. Returns true if any preset matched the stored color.
	/// </summary>
	private bool AddColorPresets(RenderTreeBuilder builder, int sequence, LedSettings ledSettings)
	{
		var presetSelected = false;
		builder.OpenRegion(sequence);
		foreach (var (name, colorValue) in ColorExtensions.BaseColorList)
		{
			var isSelected = colorValue.ToHtml() == ledSettings.StatusLedColor;
			// The flag stays true once set, so it reports whether at least one preset matched.
			presetSelected |= isSelected;
			// Parsing the stored string runs only when it equals this preset's ToHtml text, so it
			// always receives a value that this same conversion produced.
			var textColor = isSelected ? ColorExtensions.ContrastColor(ColorExtensions.HexStringToColor(ledSettings.StatusLedColor)).ToHtml() : "black";
			var backgroundColor = isSelected ? colorValue.ToHtml() : "transparent";
			var hoverTextColor = ColorExtensions.ContrastColor(colorValue).ToHtml();
			var hoverBackgroundColor = colorValue.ToHtml();

			builder.OpenElement(0, "style");
			builder.AddAttribute(1, "type", "text/css");
			builder.AddContent(2,
				$"button#colorSectionPreset-{name} {{ --button-color: {textColor}; --button-background-color: {backgroundColor}; }} " +
				$"button#colorSectionPreset-{name}:hover {{ --button-color: {hoverTextColor}; --button-background-color: {hoverBackgroundColor}; }}");
			builder.CloseElement();

			builder.OpenElement(3, "button");
			builder.AddAttribute(4, "id", "colorSectionPreset-" + name);
			builder.AddAttribute(5, "class", "btn");
			builder.AddAttribute(6, "style", "border-color: " + colorValue.ToHtml() + "; background-color: var(--button-background-color); color: var(--button-color);");
			// The lambda captures this iteration's colorValue, so each button writes its own
			// color.
			builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ColorChanged(colorValue)));
			builder.AddContent(8, name);
			builder.CloseElement();
		}
		builder.CloseRegion();
		return presetSelected;
	}

	/// <summary>
	/// Shown as active only when no preset matched the stored color, including when the stored
	/// string is empty; hover always previews the stored color with contrasting text.
	/// </summary>
	private void AddCustomColor(RenderTreeBuilder builder, int sequence, LedSettings ledSettings, bool presetSelected)
	{
		var isCustom = !presetSelected;
		var contrastColor = ColorExtensions.ContrastColor(ColorExtensions.HexStringToColor(ledSettings.StatusLedColor)).ToHtml();
		var textColor = isCustom ? contrastColor : "inherit";
		var backgroundColor = isCustom ? ledSettings.StatusLedColor : "transparent";

		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "id", "colorSection-Custom");

		builder.OpenElement(2, "style");
		builder.AddAttribute(3, "type", "text/css");
		builder.AddContent(4,
			$"#colorSection-Custom {{ --button-color: {textColor}; --button-background-color: {backgroundColor}; }} " +
			$"#colorSection-Custom:hover {{ --button-color: {contrastColor}; --button-background-color: {ledSettings.StatusLedColor}; }}");
		builder.CloseElement();

		// The picker is zero-sized and invisible; the label below, linked by its for attribute, is
		// what the user clicks to open it.
		builder.OpenElement(5, "input");
		builder.AddAttribute(6, "type", "color");
		builder.AddAttribute(7, "id", "colorSectionColorPicker");
		builder.AddAttribute(8, "name", "colorPicker");
		builder.AddAttribute(9, "style", "width: 0px; height: 0px; opacity: 0;");
		builder.AddAttribute(10, "value", ledSettings.StatusLedColor);
		// A color input raises change when the choice is committed, so the setting is written once
		// per pick rather than while dragging.
		builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ColorPickerChanged));
		builder.CloseElement();

		builder.OpenElement(12, "label");
		builder.AddAttribute(13, "id", "colorSectionColorPickerDesc");
		builder.AddAttribute(14, "for", "colorSectionColorPicker");
		builder.AddAttribute(15, "class", "btn");
		builder.AddAttribute(16, "style", "border-color: " + ledSettings.StatusLedColor + "; color: var(--button-color); background-color: var(--button-background-color);");
		builder.AddContent(17, R.Coloring.ChooseCustomColor);
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Renders a label, a slider and a percent readout, with ids built from the prefix; for
	/// example, "colorSectionBrightnessCh1Ohm50" yields
	/// "colorSectionBrightnessCh1Ohm50InputDescText", "colorSectionBrightnessCh1Ohm50Input" and
	/// "colorSectionBrightnessCh1Ohm50OutputText".
	/// </summary>
	private void AddBrightnessRow(RenderTreeBuilder builder, int sequence, string idPrefix, string label, double value, Action<double> setValue)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "row row-colors");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "col-sm-4");
		AddLabel(builder, 4, idPrefix + "InputDescText", label);
		builder.CloseElement();
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "col-sm-5");
		builder.OpenElement(7, "div");
		builder.AddAttribute(8, "class", "custom-override");
		AddRangeInput(builder, 9, idPrefix + "Input", "custom-range", value, setValue);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "col-sm-3");
		AddPercentOutput(builder, 12, idPrefix + "OutputText", value);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	private static void AddHeading(RenderTreeBuilder builder, int sequence, string id, string text)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "row");
		builder.OpenElement(2, "h6");
		builder.AddAttribute(3, "id", id);
		builder.OpenElement(4, "strong");
		builder.AddContent(5, text);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	private static void AddLabel(RenderTreeBuilder builder, int sequence, string id, string text)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "span");
		builder.AddAttribute(1, "id", id);
		builder.AddAttribute(2, "class", "panel-sub-head vert-align");
		builder.AddContent(3, text);
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Emits a range input from 0 to 100 in steps of 5; for example, a stored 35.0 is written as
	/// "35" by BindConverter.FormatValue.
	/// </summary>
	private void AddRangeInput(RenderTreeBuilder builder, int sequence, string id, string cssClass, double value, Action<double> setValue)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "input");
		builder.AddAttribute(1, "id", id);
		builder.AddAttribute(2, "class", cssClass);
		builder.AddAttribute(3, "type", "range");
		builder.AddAttribute(4, "min", "0");
		builder.AddAttribute(5, "max", "100");
		builder.AddAttribute(6, "step", "5");
		builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
		// The binder parses the input's string into a double and passes it to setValue on every
		// input event; because the callback targets this component, Blazor re-renders it
		// afterwards, refreshing the percent readout.
		builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value));
		// Marks value as the attribute this event updates, so the renderer keeps its record of the
		// value in step with what the browser already shows.
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Writes the number followed by " %", so a value of 35 is shown as "35 %".
	/// </summary>
	private static void AddPercentOutput(RenderTreeBuilder builder, int sequence, string id, double value)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "span");
		builder.AddAttribute(1, "id", id);
		builder.AddAttribute(2, "class", "text-secondary vert-align-left grey-bg");
		builder.AddContent(3, value);
		builder.AddContent(4, " %");
		builder.CloseElement();
		builder.CloseRegion();
	}
}
