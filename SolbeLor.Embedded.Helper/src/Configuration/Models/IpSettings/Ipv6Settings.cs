/*
 * Holds one interface's IPv6 configuration as a mode plus five address strings. PropertyChanged is
 * raised with the property's name only when a setter receives a different value. Both new-instance
 * constructors start from the default-settings definitions, and the USB variant then overrides
 * only the mode, setting it to None. A copy constructor takes all six values from another
 * instance, while the Id is generated afresh. SubnetMask and both DNS entries carry the same
 * validation attribute as Ip, which is checked only when a validator inspects the object.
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
    public class Ipv6Settings : INotifyPropertyChanged
    {
        private InterfaceModeIpv6 _mode;
        private string? _ip;
        private string? _subnetMask;
        private string? _defaultGateway;
        private string? _dnsAddress1;
        private string? _dnsAddress2;

        public event PropertyChangedEventHandler? PropertyChanged;
        
        [Ipv6ModeValidation]
        public InterfaceModeIpv6 Mode
        {
            get => _mode;
            set
            {
                // Enum equality: reassigning the current mode raises no event.
                if (_mode == value)
                    return;
                _mode = value;
                OnPropertyChanged(nameof(Mode));
            }
        }

        [Ipv6AddressValidation]
        public string? Ip
        {
            get => _ip;
            set
            {
                // Ordinal, case-sensitive comparison: "fe80::1" to "FE80::1" notifies, but null to
                // null does not.
                if (string.Equals(_ip, value, StringComparison.Ordinal))
                    return;
                _ip = value;
                OnPropertyChanged(nameof(Ip));
            }
        }

        [Ipv6AddressValidation]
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

        [Ipv6GatewayValidation]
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

        [Ipv6AddressValidation]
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

        [Ipv6AddressValidation]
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
        
        public Ipv6Settings()
            : this(false)
        {
        }
        
        /// <summary>
        /// XmlSerializer skips this field. Each constructor, including the copy constructor,
        /// produces a new Guid string.
        /// </summary>
        [XmlIgnore]
        public string Id = Guid.NewGuid().ToString();

        public Ipv6Settings(bool useUsbDefaults)
        {
            // All values come from the defaults first, so the USB case differs from the plain one
            // only in Mode.
            Mode = DefaultSettingsDefinition.Ipv6SettingsMode;
            Ip = DefaultSettingsDefinition.Ipv6SettingsIp;
            SubnetMask = DefaultSettingsDefinition.Ipv6SettingsSubnetMask;
            DefaultGateway = DefaultSettingsDefinition.Ipv6SettingsDefaultGateway;
            DnsAddress1 = DefaultSettingsDefinition.Ipv6SettingsDnsAddress1;
            DnsAddress2 = DefaultSettingsDefinition.Ipv6SettingsDnsAddress2;

            if (useUsbDefaults)
            {
                // The addresses keep their default values even though the mode becomes None.
                Mode = InterfaceModeIpv6.None;
            }
        }

        /// <summary>
        /// Copies values, not identity: the copy gets its own Id, and handlers attached to the
        /// source are not carried over. The argument must not be null, because its properties are
        /// read directly.
        /// </summary>
        public Ipv6Settings(Ipv6Settings ipv6Settings)
        {
            Mode = ipv6Settings.Mode;
            Ip = ipv6Settings.Ip;
            SubnetMask = ipv6Settings.SubnetMask;
            DefaultGateway = ipv6Settings.DefaultGateway;
            DnsAddress1 = ipv6Settings.DnsAddress1;
            DnsAddress2 = ipv6Settings.DnsAddress2;
        }

        /// <summary>
        /// Raises with this instance as sender; with no subscribers, nothing happens.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
#pragma warning restore CS8618
}
