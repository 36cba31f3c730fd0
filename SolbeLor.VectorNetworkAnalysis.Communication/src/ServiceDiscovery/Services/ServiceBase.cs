/*
 * Publishes device services over multicast DNS service discovery through one static multicast
 * service and one discovery instance shared by every service. Advertise builds a profile from the
 * serial-number domain, instance name, port, addresses and properties, and stores it in a static
 * concurrent map keyed by service. It then advertises the profile and announces it on a background
 * task. Announce and Unadvertise act only on services present in that map. The static constructor
 * starts multicast once and refreshes link-local address records whenever the network addresses
 * change.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;
    
public class ServiceBase : IService
{
    static ServiceBase()
    {
        // Static field initializers run before this body, so MulticastService, ServiceDiscovery
        // and AdvertisedServices already exist here.
        MulticastService.Start();

        NetworkAddressChanged = new GlobalEvent("BodeDiscovery", nameof(NetworkAddressChanged));

        NetworkChange.NetworkAddressChanged += (s, e) => NetworkAddressChanged.RaiseDelayed(s, e);

        NetworkAddressChangedHandler = new GlobalEventHandler("BodeDiscovery", _ =>
        {
            Log.Write(() => $"ServiceBase->NetworkAddressChanged", "RemoteDeviceManagement", LogLevel.Info);

            // The shared multicast service is stopped and started again before any profile is
            // rewritten.
            MulticastService.Stop();
            MulticastService.Start();

            foreach (var (service, profile) in AdvertisedServices)
            {
                // Services given explicit IPAddresses keep them; only services relying on
                // link-local addresses get their address records rebuilt.
                if (service.IPAddresses == null)
                {
                    // Old address records are removed first so stale addresses are not announced
                    // next to the new ones.
                    profile.Resources.RemoveAll(i => i is AddressRecord);
                    foreach (var address in GetLinkLocalAddresses())
                    {
                        profile.Resources.Add(AddressRecord.Create(profile.HostName, address));
                    }

                    Task.Run(() => ServiceDiscovery.Announce(profile));
                }
            }
        }, 100, false);

        NetworkAddressChanged.Subscribe(NetworkAddressChangedHandler);
    }
    public static GlobalEvent NetworkAddressChanged { get; }
    public static string DomainName { get; } = "Bode-";
    public IVnaDevice Device { get; }
    public ServiceTypes ServiceType { get; }
    public string ServiceName { get; }
    public IPAddress[]? IPAddresses { get; init; }
    public ushort Port { get; }

    public ReadOnlyDictionary<string, string>? ServiceProperties { get; protected set; }

    protected ServiceBase(IVnaDevice device, ServiceTypes serviceType, string serviceName, ushort port, ReadOnlyDictionary<string, string>? serviceProperties = null)
    {
        Device = device;
        ServiceType = serviceType;
        ServiceName = serviceName;
        Port = port;
        ServiceProperties = serviceProperties;
    }

    protected ServiceProfile? ServiceProfile { get; private set; }

    public void Advertise()
    {
        // A second Advertise is a no-op until Unadvertise clears the profile.
        if(ServiceProfile == null)
        {
            ServiceProfile = Advertise(this);
        }
    }

    public void Announce()
    {
        Announce(this);
    }

    public void Unadvertise()
    {
        Unadvertise(this);
        ServiceProfile = null;
    }

    private static ServiceProfile Advertise(IService service)
    {
        var profile = CreateServiceProfile(service);
        // Replaces any profile already stored for the same service, so the map holds at most one
        // profile per service.
        AdvertisedServices.AddOrUpdate(service, _ => profile, (_, _) => profile);

        ServiceDiscovery.Advertise(profile);

        Task.Run(() => ServiceDiscovery.Announce(profile));

        return profile;
    }

    private static ServiceProfile CreateServiceProfile(IService service)
    {
        // For example, serial number 123 gives the domain "Bode-123".
        var domainName = DomainName + service.Device.Hardware.SerialNumber;
        var instanceName = service.ServiceName;
        var port = service.Port;
        // Null IPAddresses falls back to link-local addresses filtered by the enabled IP families.
        var addresses = service.IPAddresses ?? GetLinkLocalAddresses();
        var serviceProfile = new ServiceProfile(domainName, instanceName, port, addresses);

        // ServiceProperties is null-forgiven, so a service created without properties throws a
        // NullReferenceException here.
        foreach (var (key, value) in service.ServiceProperties!)
        {
            serviceProfile.AddProperty(key, value);
        }

        return serviceProfile;
    }

    private static void Announce(IService service)
    {
        if (AdvertisedServices.TryGetValue(service, out var profile))
        {
            // The announcement runs on a background task, so callers are not blocked by it.
            Task.Run(() => ServiceDiscovery.Announce(profile));
        }
    }

    private static void Unadvertise(IService service)
    {
        // TryRemove makes Unadvertise on a service that was never advertised do nothing.
        if (AdvertisedServices.TryRemove(service, out var profile))
        {
            ServiceDiscovery.Unadvertise(profile);
        }
    }

    private static readonly ConcurrentDictionary<IService, ServiceProfile> AdvertisedServices = new();
    private static readonly GlobalEventHandler NetworkAddressChangedHandler;

    private static IEnumerable<IPAddress> GetLinkLocalAddresses()
    {
        var addresses = MulticastService.GetLinkLocalAddresses();

        // With UseIpv4 true and UseIpv6 false as configured below, only the second filter applies,
        // and only IPv4 addresses remain.
        if(!MulticastService.UseIpv4)
        {
            addresses = addresses.Where(i => i.AddressFamily != AddressFamily.InterNetwork);
        }

        if (!MulticastService.UseIpv6)
        {
            addresses = addresses.Where(i => i.AddressFamily != AddressFamily.InterNetworkV6);
        }

        // The filters are lazy, so the addresses are evaluated each time the result is enumerated.
        return addresses;
    }

    /// <summary>
    /// Initialized before ServiceDiscovery because static initializers run in textual order, and
    /// the discovery instance is built on this multicast service.
    /// </summary>
    internal static MulticastService MulticastService { get; } = new() { UseIpv4 = true, UseIpv6 = false };
    internal static Makaretu.Dns.ServiceDiscovery ServiceDiscovery { get; } = new Makaretu.Dns.ServiceDiscovery(MulticastService);
}
