/*
 * Announces the device's own _bode._tcp service and keeps its TXT record current. UpdateProperties
 * builds the full key set and stores it in ServiceProperties, then writes each entry into the TXT
 * record once a service profile exists. Two triggers rebuild the set and re-announce. One is any
 * device property change, which first patches isInUse and currentUser in place. The other, on
 * embedded devices only, is the web interface's save-settings event.
 */
using System.ComponentModel;
using Makaretu.Dns;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.Communication.ServiceDiscovery.Services;

public class BodeService : ServiceBase
{
    private readonly GlobalEventHandler<PropertyChangedEventArgs> isInUseChangeHandler;
    private readonly GlobalSystemEvent<ConfigurationBlocks>? configChangedEvent;

    public BodeService(ushort port, IVnaDevice device) : base(device, ServiceTypes.Bode,
        DiscoveryConstants.BodeServiceName, port)
    {
        // Runs on any property change the device raises, not only IsInUse, and does nothing until
        // a ServiceProfile exists.
        isInUseChangeHandler = new GlobalEventHandler<PropertyChangedEventArgs>(this, (_, _) =>
        {
            if (ServiceProfile == null)
                return;

            var isInUseString = DiscoveryConstants.IsInUse + "=" + (device.IsInUse ? bool.TrueString : bool.FalseString);

            var txtProperties = ServiceProfile.Resources.OfType<TXTRecord>().FirstOrDefault();
            if (txtProperties != null)
            {
                // Entries are located by key prefix and overwritten in place, so the TXT record
                // keeps its order.
                var index = txtProperties.Strings.FindIndex(i => i.StartsWith(DiscoveryConstants.IsInUse));
                txtProperties.Strings[index] = isInUseString;

                index = txtProperties.Strings.FindIndex(i => i.StartsWith(DiscoveryConstants.CurrentUser));
                txtProperties.Strings[index] = DiscoveryConstants.CurrentUser + "=" + (device.CurrentUser ?? string.Empty);
            }

            Log.Write(() => $@"{isInUseString} @ {device.Hardware.SerialNumber}|{device.CurrentUser}",
                "RemoteDeviceManagement", LogLevel.Info, this);


            // UpdateProperties rewrites every entry again, and Announce is then called with the
            // updated record.
            UpdateProperties();
            Announce();
        }, 100, false);

        device.PropertyChangedWithPriority.Subscribe(isInUseChangeHandler);

        // Here UpdateProperties runs even without a profile, so ServiceProperties stays current,
        // while Announce waits until a profile exists.
        if (device.Connection == DeviceConnectionType.Embedded)
        {
            configChangedEvent = new GlobalSystemEvent<ConfigurationBlocks>(CommonBodeDefinitions.WebInterfaceSaveSettingsEventId);
            configChangedEvent.Raised += (_, blocks) =>
            {
                Log.Write(() => $"{CommonBodeDefinitions.WebInterfaceSaveSettingsEventId} @ {nameof(BodeService)}: {blocks}",
                    "Generic", LogLevel.Info);
                UpdateProperties();

                if (ServiceProfile == null)
                    return;

                Announce();
            };
        }


        // Fills ServiceProperties at construction, before any event has fired.
        UpdateProperties();
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated key, so hardware AdditionalInformation must not reuse a
    /// standard key such as name or type. The protocol schema is http or https, following the
    /// configured transport security default.
    /// </summary>
    private void UpdateProperties()
    {
        var properties = new Dictionary<string, string>();

        properties.Add(DiscoveryConstants.TxtVersion, CommonExtensions.GetAssemblyVersion().ToString());
        properties.Add(DiscoveryConstants.Name, Device.Name);
        properties.Add(DiscoveryConstants.Type, Device.Type.ToString());
        properties.Add(DiscoveryConstants.VendorId, Device.Hardware.VendorId.ToString());
        properties.Add(DiscoveryConstants.ProductId, Device.Hardware.ProductId.ToString());
        properties.Add(DiscoveryConstants.FirmwareVersion, Device.Hardware.FirmwareVersion.ToString());
        properties.Add(DiscoveryConstants.ProtocolSchema,
            DefaultSettingsDefinition.TransportSecurity == TransportSecurity.HTTP ? "http" : "https");
        properties.Add(DiscoveryConstants.IsInUse, Device.IsInUse ? bool.TrueString : bool.FalseString);
        properties.Add(DiscoveryConstants.CurrentUser, Device.CurrentUser ?? string.Empty);

        foreach (var information in Device.Hardware.AdditionalInformation)
            properties.Add(information.Key, information.Value);

        ServiceProperties = properties.AsReadOnly();

        var txtRecord = ServiceProfile?.Resources.OfType<TXTRecord>().FirstOrDefault();
        if (txtRecord == null)
            return;

        // Matching on key plus '=' keeps name from matching nameX; entries already in the record
        // but absent from properties are left untouched.
        foreach (var property in properties)
        {
            var entry = property.Key + "=" + property.Value;
            var index = txtRecord.Strings.FindIndex(i => i.StartsWith(property.Key + "="));
            if (index < 0)
                txtRecord.Strings.Add(entry);
            else
                txtRecord.Strings[index] = entry;
        }
    }
}
