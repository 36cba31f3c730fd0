/*
 * Blazor component for viewing and setting the system date and time. Editing the date or time
 * input enables the set button, and ChangeDateTime saves the combined value and tells other
 * components through UpdateService. EnableDisableDateInputsAsync switches to browser-time mode,
 * loads the browser's clock through JavaScript, then runs a loop that adds one second locally
 * every second and reloads the browser time each minute. The component re-renders when
 * UpdateService raises OnStateChange, and Dispose stops the loop and removes that handler.
 */
using Blazorise;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Logging;
using EmbeddedHelper = SolbeLor.Embedded.Helper;
using LogLevel = SolbeLor.Tools.Common.Logging.LogLevel;

namespace SolbeLor.Embedded.WebInterface.Components;

public partial class SystemSettingsSection : ComponentBase, IDisposable
{
	private bool DisableSetTimeConfigureButton { get; set; } = true;
	/// <summary>
	/// Cancelled in Dispose so the one-second sync loop stops when the component goes away.
	/// </summary>
	private readonly CancellationTokenSource taskController = new();
	private DateTime dateInput;
	/// <summary>
	/// Keeps the exact delegate passed to OnStateChange so Dispose can remove the same instance.
	/// </summary>
	private Action? asyncFunctionDelegate;
	private DateTime timeInput;
	[Inject] private SettingsService SettingsService { get; set; } = null!;
	[Inject] private INotificationService NotificationService { get; set; } = null!;
	private bool UseBrowserTime { get; set; }
	private bool DateTimeDisabled { get; set; }

	private DateTime DateInput
	{
		get => dateInput;
		set
		{
			dateInput = value;
			// Any edit to the date enables the set button.
			this.DisableSetTimeConfigureButton = false;
		}
	}

	private DateTime TimeInput
	{
		get => timeInput;
		set
		{
			timeInput = value;
			this.DisableSetTimeConfigureButton = false;
		}
	}

	[Inject] private IJSRuntime JsRuntimeService { get; set; } = null!;
	[Inject] private IUpdateService UpdateService { get; set; } = null!;
	[Inject] private NavigationManager NavigationManager { get; set; } = null!;

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		Log.Write(
			() => string.Format(Configuration._ComponentDisposed, $"{nameof(SystemSettingsSection)}"),
			"WebInterface", LogLevel.Debug, this);
		if (!disposing) return;
		this.taskController.Cancel();
		this.taskController.Dispose();
		// Removal only works because the same stored delegate instance is passed.
		this.UpdateService.OnStateChange -= this.asyncFunctionDelegate;
	}

	protected override void OnInitialized()
	{
		this.asyncFunctionDelegate = async () => await this.StateHasChangedHandlerAsync().ConfigureAwait(false);
		this.UpdateService.OnStateChange += this.asyncFunctionDelegate;
		// Both setters enable the button as a side effect, so it is disabled again after logging.
		this.DateInput = this.TimeInput = DateAndTime.SystemDateTime;
		Log.Write(
			() => string.Format(Configuration._ComponentInitialized, $"{nameof(SystemSettingsSection)}"),
			"WebInterface", LogLevel.Debug, this);
		this.DisableSetTimeConfigureButton = true;
	}

	private Task ChangeDateTime()
	{
		Log.Write(
			() => string.Format(Configuration._SaveSuccess, $"{nameof(ChangeDateTime)}"),
			"WebInterface", LogLevel.Information, this);

		// The date comes only from DateInput and the clock time only from TimeInput; a time part
		// of 14:07:09 is rebuilt as "yyyy-MM-dd 14:07:09" and parsed.
		EmbeddedHelper.Configuration.Helper.SystemEventHelper.SaveDateTime(
					DateTime.Parse(
					this.DateInput.ToString("yyyy-MM-dd")
					+ " "
					+ this.TimeInput.ToString("HH:mm:ss")));
		this.DateTimeDisabled = false;
		// Leaving browser-time mode also ends the sync loop, which checks DateTimeDisabled each
		// pass.
		this.UseBrowserTime = false;
		this.DisableSetTimeConfigureButton = true;
		this.UpdateService.StateChanged();
		return this.NotificationService.Info(Configuration.SavedCurrentDateTime);
	}

	private async Task EnableDisableDateInputsAsync()
	{
		// Toggling off makes the running loop exit on its next check, and the inputs are reset to
		// system time below.
		this.DateTimeDisabled = !this.DateTimeDisabled;
		Log.Write(
			() => @$"DateTimeDisabled = {this.DateTimeDisabled}",
			"WebInterface", LogLevel.Debug, this);
		var dateTime = DateAndTime.SystemDateTime;
		if (this.DateTimeDisabled)
		{
			var browserDateTime = await this.JsRuntimeService
				.InvokeAsync<System.DateTime>("GetBrowserDate")
				.ConfigureAwait(false);
			dateTime = browserDateTime;
		}
		this.DateInput = this.TimeInput = dateTime;
		await InvokeAsync(StateHasChanged).ConfigureAwait(false);

		#region SyncTime

		var cancellationToken = this.taskController.Token;
		// Awaiting Task.Run keeps this method pending for as long as browser-time mode stays on.
		await Task.Run(async () =>
		{
			while (this.DateTimeDisabled && !cancellationToken.IsCancellationRequested)
			{
				// Both inputs take the same advanced value, for example 12:30:59 becomes 12:31:00.
				var currentDateTime = this.TimeInput = this.DateInput = this.DateInput.AddSeconds(1);
				await this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
				await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
				// Sync with browser time when seconds = 0. adding delay causes skew.
				currentDateTime = this.DateInput;
#pragma warning disable CA1305 // Specify IFormatProvider
				// Seconds formatted as "ss" give "00" at each minute boundary, which parses to 0
				// and triggers a reload from the browser.
				if (int.Parse(currentDateTime.ToString("ss")) == 0)
				{
					var browserDateTime = await this.JsRuntimeService
							.InvokeAsync<System.DateTime>("GetBrowserDate", cancellationToken)
							.ConfigureAwait(false);
					this.TimeInput = this.DateInput = browserDateTime;
				}
#pragma warning restore CA1305 // Specify IFormatProvider
			}
		}, cancellationToken).ConfigureAwait(false);

		#endregion
	}

	private async Task StateHasChangedHandlerAsync()
	{
		// InvokeAsync is used because OnStateChange may be raised outside the renderer's context.
		await this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);
		Log.Write(
			() => string.Format(Configuration.Updated_ThroughUpdateService, $"{nameof(SystemSettingsSection)}"),
			"WebInterface", LogLevel.Debug, this);
	}
}
