/*
 * Holds one interface's IPv4 configuration as an addressing mode plus five address strings. Each
 * setter stores a new value and raises PropertyChanged with the property's name only when the
 * value differs. A parent object listening on this instance therefore hears only about real edits.
 * Construction fills every value either from the shared USB settings object, with the mode forced
 * to Static, or from the default-settings definitions. The validation attributes take effect only
 * when a validator inspects the object; the setters themselves accept any string.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Validation;

namespace SolbeLor.Embedded.Helper.Configuration.Models.IpSettings
{
    #pragma warning disable CS8618 
    public class Ipv4Settings : INotifyPropertyChanged
    {
        private InterfaceModeIpv4 _mode;
        private string? _ip;
        private string? _subnetMask;
        private string? _defaultGateway;
        private string? _dnsAddress1;
        private string? _dnsAddress2;

        public event PropertyChangedEventHandler? PropertyChanged;

        [Ipv4ModeValidation]
        public InterfaceModeIpv4 Mode
        {
            get => _mode;
            set
            {
                // Enum equality: assigning the current mode again raises no event.
                if (_mode == value)
                    return;
                _mode = value;
                OnPropertyChanged(nameof(Mode));
            }
        }

        [Ipv4AddressValidation]
        public string? Ip
        {
            get => _ip;
            set
            {
                // Ordinal comparison is case-sensitive, so changing "A" to "a" counts as a change
                // and notifies. Assigning null over null does not.
                if (string.Equals(_ip, value, StringComparison.Ordinal))
                    return;
                _ip = value;
                OnPropertyChanged(nameof(Ip));
            }
        }

        [Ipv4SubnetValidation]
        public string? SubnetMask
        {
            get => _subnetMask;
            set
            {
                if (string.Equals(_subnetMask, value, StringComparison.Ordinal))
                    return;
                _subnetMask = value;
                OnPropertyChanged(nameof(SubnetMask));
            }
        }

        [Ipv4GatewayValidation]
        public string? DefaultGateway
        {
            get => _defaultGateway;
            set
            {
                if (string.Equals(_defaultGateway, value, StringComparison.Ordinal))
                    return;
                _defaultGateway = value;
                OnPropertyChanged(nameof(DefaultGateway));
            }
        }

        [Ipv4DnsValidation]
        public string? DnsAddress1
        {
            get => _dnsAddress1;
            set
            {
                if (string.Equals(_dnsAddress1, value, StringComparison.Ordinal))
                    return;
                _dnsAddress1 = value;
                OnPropertyChanged(nameof(DnsAddress1));
            }
        }

        [Ipv4DnsValidation]
        public string? DnsAddress2
        {
            get => _dnsAddress2;
            set
            {
                if (string.Equals(_dnsAddress2, value, StringComparison.Ordinal))
                    return;
                _dnsAddress2 = value;
                OnPropertyChanged(nameof(DnsAddress2));
            }
        }

        /// <summary>
        /// A parameterless constructor, which XmlSerializer needs to create instances, delegates to
        /// the non-USB defaults.
        /// </summary>
        public Ipv4Settings()
            : this(false)
        {
        }
        
        /// <summary>
        /// XmlSerializer skips this field, so it is never written out. Every instance, including
        /// one read back from XML, gets a newly generated Guid string.
        /// </summary>
        [XmlIgnore]
        public string Id = Guid.NewGuid().ToString();
        
        /// <summary>
        /// The setters below run before any handler can be attached, so the events they raise reach
        /// nobody.
        /// </summary>
        public Ipv4Settings(bool useUsbDefaults)
        {
            if (useUsbDefaults) {
                // Only the five address strings are copied from the shared USB settings. That
                // object's Mode is not read; Static is used instead.
                Ipv4Settings usbSettings = UsbIpSettingsContainer.Settings;
                Mode = InterfaceModeIpv4.Static;
                Ip = usbSettings.Ip;
                SubnetMask = usbSettings.SubnetMask;
                DefaultGateway = usbSettings.DefaultGateway;
                DnsAddress1 = usbSettings.DnsAddress1;
                DnsAddress2 = usbSettings.DnsAddress2;
            } else {
                // Without the USB flag, every value, including the mode, comes from the
                // default-settings definitions.
                Mode = DefaultSettingsDefinition.Ipv4SettingsMode;
                Ip = DefaultSettingsDefinition.Ipv4SettingsIp;
                SubnetMask = DefaultSettingsDefinition.Ipv4SettingsSubnetMask;
                DefaultGateway = DefaultSettingsDefinition.Ipv4SettingsDefaultGateway;
                DnsAddress1 = DefaultSettingsDefinition.Ipv4SettingsDnsAddress1;
                DnsAddress2 = DefaultSettingsDefinition.Ipv4SettingsDnsAddress2;    
            }
        }
        
        /// <summary>
        /// CallerMemberName fills propertyName when a caller omits it; the setters here pass nameof
        /// explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
#pragma warning restore CS8618
}
