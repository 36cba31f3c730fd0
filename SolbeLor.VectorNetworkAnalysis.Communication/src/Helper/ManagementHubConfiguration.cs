/*
 * Exposes the connected devices over HTTP and pushes device-state changes to SignalR clients. The
 * two GET routes read ManagementHub.ConnectedDevices on each request, and ToDeviceInfo flattens a
 * device and its Hardware into the response object. MapEndpoints also subscribes to
 * DeviceManager's lock and release events and to the settings-saved system event, relaying each to
 * the DeviceEvents group. DeviceManager must be set before MapEndpoints runs, because the
 * subscriptions are made on it there.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Manager;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.Interfaces;
using SolbeLor.VectorNetworkAnalysis.Communication.Measurement;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// Settings bag for the management hub; DeviceManager, HostAddress and MeasurementPort are plain
/// settable values with no checks here.
/// </summary>
public class ManagementHubConfiguration : ICustomEndpoint
{
    public DeviceManagerBase<IVnaDevice> DeviceManager { get; set; }
    public string HostAddress { get; set; }
    public ushort MeasurementPort { get; set; }

    /// <summary>
    /// Set only inside MapEndpoints, so all three stay null until it has run.
    /// </summary>
    private GlobalEventHandler<IVnaDevice>? deviceLockedHandler;
    private GlobalEventHandler<IVnaDevice>? deviceReleasedHandler;
    private GlobalSystemEvent<ConfigurationBlocks>? configurationChangedEvent;

    /// <summary>
    /// Serves the devices (GET /devices: their serial numbers; GET /device/{serial}: its
    /// <see cref="DeviceInfo"/>) and forwards their lock changes and the saved settings to the clients
    /// registered for device events.
    /// </summary>
    public void MapEndpoints(WebApplication app)
    {
        // The key list is copied when each request arrives, so the response reflects the devices
        // connected at that moment.
        app.MapGet("/devices", () => Results.Json(ManagementHub.ConnectedDevices.Keys.ToArray(), CommonDefinitions.JsonSerializeOptions));
        // A serial number that is not a key in ConnectedDevices gets a 404 instead of a body.
        app.MapGet("/device/{serialNumber}", (string serialNumber) =>
            ManagementHub.ConnectedDevices.TryGetValue(serialNumber, out var device)
                ? Results.Json(ToDeviceInfo(device), CommonDefinitions.JsonSerializeOptions)
                : Results.NotFound());

        // The group is resolved once and captured by all three relays, so only connections added
        // to the group named "DeviceEvents" receive these messages.
        var clients = app.Services.GetRequiredService<IHubContext<ManagementHub>>().Clients.Group(nameof(DeviceEvents));
        // A lock sends the serial number and current user; a release sends only the serial number.
        deviceLockedHandler = new GlobalEventHandler<IVnaDevice>(this, (_, device) =>
            clients.SendAsync(DeviceEvents.DeviceLocked, device.SerialNumber, device.CurrentUser));
        deviceReleasedHandler = new GlobalEventHandler<IVnaDevice>(this, (_, device) =>
            clients.SendAsync(DeviceEvents.DeviceUnlocked, device.SerialNumber));
        DeviceManager.DeviceLocked.Subscribe(deviceLockedHandler);
        DeviceManager.DeviceReleased.Subscribe(deviceReleasedHandler);

        // The handler ignores the raised ConfigurationBlocks payload and sends DeviceInfoChanged
        // with no arguments.
        configurationChangedEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);
        configurationChangedEvent.Raised += (_, _) => clients.SendAsync(DeviceEvents.DeviceInfoChanged);
    }

    /// <summary>
    /// Reads several values through device.Hardware, so a device whose Hardware is null fails here.
    /// </summary>
    private static DeviceInfo ToDeviceInfo(IVnaDevice device) => new()
    {
        SerialNumber = device.SerialNumber,
        BoardSerialNumber = device.Hardware.BoardSerialNumber,
        Name = device.Name,
        Type = device.Type,
        VendorId = device.Hardware.VendorId,
        ProductId = device.Hardware.ProductId,
        FirmwareVersion = device.Hardware.FirmwareVersion,
        Status = device.Status,
        StatusDescription = device.StatusDescription,
        Description = device.Description,
        Color = device.Color,
        IsInUse = device.IsInUse,
        CurrentUser = device.CurrentUser,
        MinimalBodeAnalyzerSuiteVersion = device.Hardware.MinimalBodeAnalyzerSuiteVersion
    };
}
