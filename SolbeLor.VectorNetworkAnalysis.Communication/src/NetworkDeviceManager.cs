/*
 * Runs a management hub host on the given port and tracks which analyzer devices are exposed over
 * the network. Advertise records a device by serial number in the hub's shared ConnectedDevices
 * table, starts a BodeService advertisement for it and launches a background device-info fetch
 * against the local hub; Unadvertise removes both. Dispose withdraws the advertisements before
 * stopping the host, and the connected-device query reads that same shared table.
 */
using System.Collections.Concurrent;

using JetBrains.Annotations;

using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Manager;
using SolbeLor.VectorNetworkAnalysis.Communication.Hosting;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.Communication.Hubs;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery;
using SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.Communication;

[UsedImplicitly]
public class NetworkDeviceManager : DeviceManagerBase<IDeviceItem>
{
	private readonly ConcurrentDictionary<IVnaDevice, BodeService> deviceServices = [];
	private readonly Host<ManagementHub, ManagementHubConfiguration> managementHost;
	private readonly ManagementHubConfiguration configuration;

	public ManagementHubConfiguration Configuration => configuration;

	public ushort Port { get; }

	public NetworkDeviceManager(
		DeviceManagerBase<IVnaDevice> deviceManager,
		ushort port,
		string address = "*"
	) : base(a => a(), a => a())
	{
		Port = port;
		// The measurement port is the next port up, e.g. port 5000 gives 5001; the ushort cast
		// turns 65535 into 0.
		configuration = new ManagementHubConfiguration
		{
			DeviceManager = deviceManager,
			HostAddress = address,
			MeasurementPort = (ushort)(port + 1)
		};

		managementHost = new Host<ManagementHub, ManagementHubConfiguration>(address, port, configuration);

		// The host starts during construction, so the hub is listening before any device is
		// advertised.
		managementHost.Start();
	}

	public void Advertise<TDevice>(TDevice device) where TDevice : IVnaDevice
	{
		// The serial number is the ConnectedDevices key, so a device without one is logged and not
		// advertised.
		if (string.IsNullOrWhiteSpace(device.Hardware.SerialNumber))
		{
			Log.Write(
				() => $"{nameof(device.Hardware.SerialNumber)} = {nameof(string.Empty)} @ [{device.Name}]",
				"RemoteDeviceManagement",
				LogLevel.Warning,
				this
			);

			return;
		}

		// The indexer replaces any entry with the same serial number.
		ManagementHub.ConnectedDevices[device.Hardware.SerialNumber] = device;

		var bodeService = new BodeService(Port, device);
		deviceServices[device] = bodeService;

		bodeService.Advertise();

		var schema =
			DefaultSettingsDefinition.TransportSecurity == TransportSecurity.Regular
				? "http"
				: "https"
			;

		Task.Run(
			() => DeviceInfo.GetFromDeviceAsync($"{schema}://{configuration.HostAddress.Replace("*", "127.0.0.1")}:{Port}", device.SerialNumber)
		);
	}

	public void Unadvertise<TDevice>(TDevice device) where TDevice : IVnaDevice
	{
		// Matching on Key finds services registered under other instances of the same device;
		// ToList takes a snapshot before entries are removed.
		foreach (var (key, service) in deviceServices.Where(i => i.Key.Key == device.Key).ToList())
		{
			service.Unadvertise();
			deviceServices.TryRemove(key, out _);
		}

		ManagementHub.ConnectedDevices.TryRemove(device.Hardware.SerialNumber, out _);
	}

	public void Announce()
	{
		foreach (var (_, service) in deviceServices) service.Announce();
	}

	protected override void Dispose(bool disposing)
	{
		foreach (var (_, service) in deviceServices) service.Unadvertise();
		deviceServices.Clear();

		managementHost?.Dispose();

		base.Dispose(disposing);
	}

	protected override Task<IEnumerable<IDeviceItem>> QueryConnectedDevicesAsync() => 
		Task.FromResult(ManagementHub.ConnectedDevices.Select(i => (IDeviceItem)i.Value));
}
