using System;
using System.Threading;
using System.Threading.Tasks;
using Blazorise.Extensions;
using Microsoft.AspNetCore.Components;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.WebInterface.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Helper;
using DeviceInformation = SolbeLor.Embedded.Helper.DeviceInformation;

namespace SolbeLor.Embedded.WebInterface.Components;

/// <summary>
/// Component for the dashboard section, handling initialization, event subscription, and cleanup.
/// </summary>
public partial class DashboardSection : IDisposable
{
    [Inject]
    private IUpdateService UpdateService
    {
        get; set;
    }

    [Inject]
    private SettingsService SettingsService
    {
        get; set;
    }

    /// <summary>
    /// Cpu temperature for display.
    /// </summary>
    protected string CpuTemperature
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// Source temperature for display.
    /// </summary>
    protected string SourceTemperature
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// Local oscillator temperature for display.
    /// </summary>
    protected string LocalOscillatorTemperature
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// Browser date string for display.
    /// </summary>
    protected string DateBrowserDisplay
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// Browser time string for display.
    /// </summary>
    protected string TimeBrowserDisplay
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// Calibration file date for display.
    /// </summary>
    protected string CalibrationFileDate
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// User name associated with the locked device for display.
    /// </summary>
    protected string UserNameLockedDevice
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// Actual device status for display.
    /// </summary>
    protected string ActualDeviceStatus { get; set; } = "Unknown";

    /// <summary>
    /// Starting point for the seconds count in UpdateTimeAndSensorDataAsync; taken when the
    /// component is constructed.
    /// </summary>
    private DateTime dateAndTime = DateAndTime.SystemDateTime;

    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate instance; a new lambda there
    /// would not match and would stay subscribed.
    /// </summary>
    private Action asyncFunctionDelegate;
    CancellationTokenSource taskController = new CancellationTokenSource();
    GlobalSystemEvent<CurrentDeviceUser> CurrentUserEvent
    {
        get; set;
    }
    GlobalSystemEvent<DeviceStatusChangedEventArgs> DeviceStatusChangedEvent
    {
        get; set;
    }

    /// <summary>
    /// Releases the unmanaged resources used by the DashboardSection and optionally releases the managed resources.
    /// Cancels the task controller and disposes of it.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the unmanaged resources used by the DashboardSection and optionally releases the managed resources.
    /// Cancels the task controller and disposes of it.
    /// </summary>
    /// <param name="disposing">A boolean value indicating whether the method has been called directly or indirectly by a user's code.</param>
    protected virtual void Dispose(bool disposing)
    {
        Log.Write(() => string.Format(ResourceLibrary.Configuration._ComponentDisposed, nameof(DashboardSection)));

        // CurrentUserEvent and DeviceStatusChangedEvent are assigned in OnInitializedAsync, which
        // may not have finished yet.
        if (disposing)
        {
            // Unsubscribe from the state change event to prevent potential memory leaks
            UpdateService.OnStateChange -= asyncFunctionDelegate;

            // Unsubscribe from the CurrentUserEvent to prevent potential memory leaks
            CurrentUserEvent?.Raised -= CurrentUserEvent_Raised;

            // Unsubscribe from the DeviceStatusChangedEvent to prevent potential memory leaks
            DeviceStatusChangedEvent?.Raised -= DeviceStatusChangedEvent_Raised;

            // Cancel the task controller and dispose of it
            taskController.Cancel();
            // Once cancelled, the background loop started in UpdateTimeAndSensorDataAsync exits at
            // its next token check or delay.
            taskController.Dispose();
        }
    }

    /// <summary>
    /// Called when the component has been initialized.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Assign the delegate for state changed handling
        asyncFunctionDelegate = async () => { await StateChangedHandlerAsync().ConfigureAwait(false); };
        // Subscribe to the state change event
        UpdateService.OnStateChange += asyncFunctionDelegate;

        // Retrieve calibration file date
        CalibrationFileDate = CalibrationFile.GetDate();

        // Await the update of temperature date, source temperature, and local oscillator temperature
        await UpdateTimeAndSensorDataAsync().ConfigureAwait(false);

        // Optain information about the user that has locked the device and hence is using it.
        CurrentUserEvent = new GlobalSystemEvent<CurrentDeviceUser>(CommonBodeDefinitions.CurrentUserEventId);

        // Optain information about the actual status of the VNA.
        DeviceStatusChangedEvent = new GlobalSystemEvent<DeviceStatusChangedEventArgs>(CommonBodeDefinitions.DeviceStatusChangedEventId);

        // Shown until a current-user event for this device's serial number arrives.
        UserNameLockedDevice = Configuration.UserNameLockedDeviceFree;

        // Subscribe to the current user event
        CurrentUserEvent.Raised += CurrentUserEvent_Raised;
        
        // Both handlers are attached before the request below is raised, so a reply to it can be
        // received.
        DeviceStatusChangedEvent.Raised += DeviceStatusChangedEvent_Raised;


        // Using the event service to raise an event to get the current user.
        new GlobalSystemEvent(CommonBodeDefinitions.GetCurrentUserEventId).Raise();

        // Get actual device status to update device status.
        ActualDeviceStatus = (await DeviceInfo.GetActualDeviceStatus()).ToString();

        Log.Write(() => string.Format(ResourceLibrary.Configuration._ComponentInitialized, nameof(DashboardSection)));
    }

    /// <summary>
    /// Events may belong to other devices, so only a case-insensitive serial number match updates
    /// the name. A null or empty user means the device is free. The UI is refreshed in every case.
    /// </summary>
    private void CurrentUserEvent_Raised(object sender, CurrentDeviceUser e)
    {
        Log.Write(() => $"{nameof(CurrentUserEvent)}: user:{e.CurrentUser} isEmpty:{e.CurrentUser.IsNullOrEmpty()} @ {e.SerialNumber}");

        // Check if the serial number of the raised event matches the serial number of the device
        if (DeviceInformation.GetSerialNumber().Equals(e.SerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            // Update the user name for the locked device based on the current user
            UserNameLockedDevice = e.CurrentUser.IsNullOrEmpty() ? Configuration.UserNameLockedDeviceFree : e.CurrentUser;
        }

        // Thread safe manipulation request by raised event outside of Blazor enviourment -> trigger device update

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only an event whose serial number matches this device, ignoring case, updates the status;
    /// the UI is refreshed either way.
    /// </summary>
    private void DeviceStatusChangedEvent_Raised(object sender, DeviceStatusChangedEventArgs args)
    {
        Log.Write(() => $"{nameof(DeviceStatusChangedEventArgs)}: status:{args.DeviceStatus}  @ {args.SerialNumber}");

        // Check if the serial number of the raised event matches the serial number of the device
        if (DeviceInformation.GetSerialNumber().Equals(args.SerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            // Update the actual device status
            ActualDeviceStatus = args.DeviceStatus.ToString();
        }

        // Thread safe manipulation request by raised event outside of Blazor enviourment -> trigger device update
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Asynchronously updates the temperature data and sensor readings.
    /// </summary>
    private async Task UpdateTimeAndSensorDataAsync()
    {
        Log.Write(() => "UpdateTimeAndSensorDataAsync");

        // Get the Date for Browser Display
        DateBrowserDisplay = dateAndTime.ToString("yyyy-MM-dd");
        // Get the Time for Browser Display
        TimeBrowserDisplay = dateAndTime.ToString("HH:mm") + ":00";

        // Get temperatures
        await SetTemperaturePropertiesAsync().ConfigureAwait(false);

        // Update UI
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);

        // The token is captured before Task.Run, so cancelling it in Dispose ends both loops.
        // Task.Delay then throws TaskCanceledException, which the catch below absorbs.
        CancellationToken token = taskController.Token;

        // Start an asynchronous task to update the date, time and sensor data every second
        Task.Run(async () =>
        {
            try
            {
                // Count the seconds up until the next full minute is reached
                while (int.Parse(dateAndTime.ToString("ss")) != 0 && !token.IsCancellationRequested)
                {
                    dateAndTime = dateAndTime.AddSeconds(1);

                    await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                }

                // Resyncs with the system clock once the minute is reached, dropping any drift the
                // one-second count picked up from Task.Delay timing.
                dateAndTime = DateAndTime.SystemDateTime;

                bool updateDisplay = true;

                while (!token.IsCancellationRequested)
                {
                    // The date and time are redrawn only on the iteration after a fresh system
                    // time was read; temperatures are re-read and redrawn every second.
                    if (updateDisplay)
                    {
                        DateBrowserDisplay = dateAndTime.ToString("yyyy-MM-dd");
                        TimeBrowserDisplay = dateAndTime.ToString("HH:mm:ss");

                        // Update UI
                        await InvokeAsync(StateHasChanged).ConfigureAwait(false);

                        updateDisplay = false;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);

                    dateAndTime = DateAndTime.SystemDateTime;

                    // Trace level, because this runs once per second.
                    Log.Write(() => "dateAndTime = " + dateAndTime.ToString("yyyy-MM-dd HH:mm:ss"), "WebInterface", LogLevel.Trace);

                    updateDisplay = true;

                    // Get temperatures
                    await SetTemperaturePropertiesAsync().ConfigureAwait(false);

                    // Update UI
                    await InvokeAsync(StateHasChanged).ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation is expected when the component is disposed
            }
            catch (Exception e)
            {
                Log.Write(() => e.Message, "WebInterface", LogLevel.Error, this, e);
                throw;
            }
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles the state changed event asynchronously, updating temperature data and state.
    /// </summary>
    private async Task StateChangedHandlerAsync()
    {
        // Get temperatures
        await SetTemperaturePropertiesAsync().ConfigureAwait(false);

        // Update Date and Time
        DateBrowserDisplay = DateAndTime.FormattedSystemDate;
        // Uses the field the background loop last set, without seconds, so the time can lag by up
        // to a second until the next tick overwrites it.
        TimeBrowserDisplay = dateAndTime.ToString("HH:mm");

        // Update UI
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);

        Log.Write(() => string.Format(Configuration.Updated_ThroughUpdateService, nameof(DashboardSection)));
    }

    /// <summary>
    /// Asynchronously updates temperature properties by invoking the TemperatureSensors class methods.
    /// </summary>
    private async Task SetTemperaturePropertiesAsync()
    {
        // Sensor reads are synchronous and are moved onto the thread pool. Task.Run unwraps the
        // returned Task, so awaiting this waits for all three reads.
        await Task.Run(() =>
        {
            CpuTemperature = TemperatureSensors.GetCpuTemperature();
            SourceTemperature = TemperatureSensors.GetSourceTemperature();
            LocalOscillatorTemperature = TemperatureSensors.GetLocalOscillatorTemperature();

            return Task.CompletedTask;
        });
    }
}
