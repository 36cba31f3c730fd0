/*
 * A settings configuration page that shows a save bar when any part of the current settings
 * changes, and saves all settings once validation passes. On initialization one change handler is
 * attached to each settings part, and it is attached again when the update service reports a state
 * change. A reference check keeps this to one subscription per settings object. Two global system
 * events mark the start and end of a settings change, and changes in between are ignored. Saving
 * validates, hides the bar, writes the settings to file, raises a save event for all blocks and
 * notifies the user.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using Blazorise;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SolbeLor.Embedded.WebInterface.Pages;

[Authorize(Policy = "CheckLogin")]
[Route("/config")]
public partial class SettingsConfiguration : IDisposable
{
	/// <summary>
	/// When this has not been set, SaveAllSettings returns without saving or warning.
	/// </summary>
	private Validations? Validations { get; set; }

	[Inject]
	private OverlayService OverlayService { get; set; } = null!;

	[Inject]
	private INotificationService NotificationService { get; set; } = null!;

	[Inject]
	private IJSRuntime JsRuntimeService { get; set; } = null!;

	[Inject]
	private SettingsService SettingsService { get; set; } = null!;

	[Inject]
	private IUpdateService UpdateService { get; set; } = null!;

	/// <summary>
	/// The settings whose parts the save bar listens to.
	/// </summary>
	private Settings? subscribedSettings;

	protected string RebootVisibility { get; set; } = "none";

	/// <summary>
	/// Starts disabled in OnInitialized, is enabled by a settings change and is disabled again
	/// after a successful save.
	/// </summary>
	private bool SaveAllSettingsButtonDisabled { get; set; }

	private bool SaveAllSettingsVisibility { get; set; }

	/// <summary>
	/// Set by the start event and cleared by the end event, so changes made in between do not show
	/// the save bar.
	/// </summary>
	private bool IgnoreOnSettingsImport { get; set; }

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Only managed event handlers are released, so the finalizer path does nothing.
		if(!disposing) { return; }

		// Removed first so that a later state change does not subscribe this page again.
		UpdateService.OnStateChange -= SubscribeToSettings;
		// These must mirror the subscriptions in SubscribeToSettings exactly. A leftover handler keeps
		// this disposed page receiving changes.
		SettingsService.CurrentSettings.SystemSettingsConfiguration.PropertyChanged -= SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.LedConfiguration.PropertyChanged -= SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.LogConfiguration.PropertyChanged -= SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.EthernetConfiguration.PropertyChanged -= SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.UsbConfiguration.PropertyChanged -= SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.WebInterfaceSettings.PropertyChanged -= SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.ScpiRunnerSettings.PropertyChanged -= SettingsService_PropertyChanged;
	}

	protected override void OnAfterRender(bool firstRender)
	{
		// This runs after every render, not only the first, so the reboot indicator and the
		// overlay are hidden each time the page redraws.
		RebootVisibility = "none";
		OverlayService.Overlay = "none";
	}

	protected override void OnInitialized()
	{
		SaveAllSettingsButtonDisabled = true;
		SaveAllSettingsVisibility = false;

		SubscribeToSettings();
		// The reload on WEBINTERFACE_LOAD_SETTINGS, which follows every save, replaces the settings
		// and their parts.
		UpdateService.OnStateChange += SubscribeToSettings;

		// The start event sets the ignore flag and the end event clears it.
		new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceChangeSettingsStartEventId).Raised += (_, _) => IgnoreOnSettingsImport = true;
		new GlobalSystemEvent(CommonBodeDefinitions.WebInterfaceChangeSettingsEndEventId).Raised += (_, _) => IgnoreOnSettingsImport = false;
	}

	/// <summary>
	/// Listens to the parts of the current settings, once for each settings object.
	/// </summary>
	private void SubscribeToSettings()
	{
		// When the settings object is still the same, handlers are not added a second time, so one
		// change does not run the handler twice.
		if(ReferenceEquals(subscribedSettings, SettingsService.CurrentSettings)) { return; }

		subscribedSettings = SettingsService.CurrentSettings;
		SettingsService.CurrentSettings.SystemSettingsConfiguration.PropertyChanged += SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.LedConfiguration.PropertyChanged += SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.LogConfiguration.PropertyChanged += SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.EthernetConfiguration.PropertyChanged += SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.UsbConfiguration.PropertyChanged += SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.WebInterfaceSettings.PropertyChanged += SettingsService_PropertyChanged;
		SettingsService.CurrentSettings.ScpiRunnerSettings.PropertyChanged += SettingsService_PropertyChanged;
	}

	private void SettingsService_PropertyChanged(object? _, System.ComponentModel.PropertyChangedEventArgs __)
	{
		if(IgnoreOnSettingsImport) { return; }

		SaveAllSettingsButtonDisabled = false;
		SaveAllSettingsVisibility = true;
		// Neither call is awaited. InvokeAsync runs StateHasChanged on the component's dispatcher,
		// because the event can be raised outside rendering.
		InvokeAsync(StateHasChanged).ConfigureAwait(false);
		// Calls a script function by name, so the page script must define SomeSettingHasChanged.
		JsRuntimeService.InvokeVoidAsync("SomeSettingHasChanged").ConfigureAwait(false);
	}

	private async Task SaveAllSettings()
	{
		if(Validations == null) { return; }

		// ConfigureAwait(true) keeps the rest of the method on the component's context for the
		// state changes that follow.
		var result = await Validations.ValidateAll().ConfigureAwait(true);

		if(result)
		{
			// The bar is hidden before the file write, so the button cannot start a second save
			// meanwhile.
			SaveAllSettingsButtonDisabled = true;
			SaveAllSettingsVisibility = false;
			await InvokeAsync(StateHasChanged).ConfigureAwait(false);
			SettingsService.SaveSettingsToFile();
			// Raised after the file write, with a flag for each of the seven configuration blocks
			// this page edits.
			SolbeLor.Embedded.Helper.Configuration.Helper.SystemEventHelper.SaveSettings(
				ConfigurationBlocks.System |
				ConfigurationBlocks.ScpiRunner |
				ConfigurationBlocks.Ethernet |
				ConfigurationBlocks.Led |
				ConfigurationBlocks.Usb |
				ConfigurationBlocks.Log |
				ConfigurationBlocks.WebInterface
			);
			await NotificationService.Success(Configuration.Notification_SettingsSaved, Configuration.SaveAll).ConfigureAwait(true);
			await JsRuntimeService.InvokeVoidAsync("SettingsHasSaved").ConfigureAwait(false);
			// Clears the validation marks only after a successful save.
			Validations?.ClearAll();
		}
		else
		{
			// Nothing is saved, and the save bar stays visible.
			await NotificationService.Warning(Configuration.Notification_SomeSettingsAreNotValid).ConfigureAwait(true);
		}
	}
}
