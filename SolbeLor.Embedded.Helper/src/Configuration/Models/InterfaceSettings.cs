/*
 * Groups one interface's IPv4 and IPv6 settings and re-raises each PropertyChanged from either
 * child as its own, so a listener on the interface sees nested edits. Each setter moves the
 * subscription from the old child to the new one, and Dispose removes the subscriptions to
 * whichever children are current. The field initializers create children that are never
 * subscribed; InitIpSettings replaces them through the setters, and that is what wires up the
 * forwarding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class InterfaceSettings : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Ipv4Settings Ipv4Settings
        {
            get => _ipv4Settings;
            // The value must be non-null, since the setter subscribes to its PropertyChanged.
            // Unsubscribing from the old child first stops the replaced child from still
            // forwarding its events here.
            set
            {
                if (_ipv4Settings == value)
                {
                    return;
                }

                _ipv4Settings.PropertyChanged -= Ipv4Settings_PropertyChanged;
                _ipv4Settings = value;
                OnPropertyChanged();
                _ipv4Settings.PropertyChanged += Ipv4Settings_PropertyChanged;
            }
        }

        public Ipv6Settings Ipv6Settings
        {
            get => _ipv6Settings;
            set
            {
                if (_ipv6Settings == value)
                {
                    return;
                }

                _ipv6Settings.PropertyChanged -= Ipv6Settings_PropertyChanged;
                _ipv6Settings = value;
                OnPropertyChanged();
                _ipv6Settings.PropertyChanged += Ipv6Settings_PropertyChanged;
            }
        }

        private Ipv4Settings _ipv4Settings = new Ipv4Settings();
        private Ipv6Settings _ipv6Settings = new Ipv6Settings();

        public InterfaceSettings()
        {
            InitIpSettings();
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor rather than this one,
        /// and that constructor passes false anyway.
        /// </summary>
        public InterfaceSettings(bool useUsbDefaults = false)
        {
            InitIpSettings(useUsbDefaults);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            Ipv4Settings.PropertyChanged -= Ipv4Settings_PropertyChanged;
            Ipv6Settings.PropertyChanged -= Ipv6Settings_PropertyChanged;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the default equality comparer finds the values
        /// equal; otherwise it stores the value, raises PropertyChanged for the caller's member
        /// name and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void InitIpSettings(bool useUsbDefaults = false)
        {
            // Ipv4Settings
            Ipv4Settings = new Ipv4Settings(useUsbDefaults);

            // Ipv6Settings
            Ipv6Settings = new Ipv6Settings(useUsbDefaults);
        }

        /// <summary>
        /// The child's property name is passed on unchanged, with this object as sender, so the
        /// event gives no hint whether it came from the IPv4 or the IPv6 settings.
        /// </summary>
        private void Ipv4Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }
        private void Ipv6Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
        }
    }
}
