/*
 * Holds the device's identity settings and raises PropertyChanged whenever a setter receives a
 * different string under ordinal, case-sensitive comparison. The constructor reads the host name,
 * software version and serial number from DeviceInformation, so creating an instance queries the
 * device. The description comes from the default-settings definitions. DeviceName and Description
 * carry data-annotation rules that apply only when a validator checks the object; FirmwareVersion
 * and SerialNumber have none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Validation;

namespace SolbeLor.Embedded.Helper.Configuration.Models
{
    public class SystemSettings : INotifyPropertyChanged
    {
        private string? _deviceName;
        private string? _description;
        private string? _firmwareVersion;
        private string? _serialNumber;

        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// When validated, Required rejects null and, with its default settings, empty or
        /// whitespace-only strings.
        /// </summary>
        [Required]
        [DeviceNameValidation]
        public string? DeviceName
        {
            get => _deviceName;
            set
            {
                if (string.Equals(_deviceName, value, StringComparison.Ordinal))
                    return;
                _deviceName = value;
                OnPropertyChanged(nameof(DeviceName));
            }
        }

        /// <summary>
        /// Allows at most 256 characters; a null description passes this rule.
        /// </summary>
        [StringLength(
            256,
            ErrorMessage = "Description is too long."
        )]
        [DeviceDescriptionValidation]
        public string? Description
        {
            get => _description;
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal))
                    return;
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public string? FirmwareVersion
        {
            get => _firmwareVersion;
            set
            {
                if (string.Equals(_firmwareVersion, value, StringComparison.Ordinal))
                    return;
                _firmwareVersion = value;
                OnPropertyChanged(nameof(FirmwareVersion));
            }
        }

        public string? SerialNumber
        {
            get => _serialNumber;
            set
            {
                if (string.Equals(_serialNumber, value, StringComparison.Ordinal))
                    return;
                _serialNumber = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }

        public SystemSettings()
        {
            // DeviceName starts as the current host name rather than a stored value.
            DeviceName = DeviceInformation.GetHostname();
            Description = DefaultSettingsDefinition.SystemSettingsDescription;
            FirmwareVersion = DeviceInformation.GetSoftwareVersion();
            SerialNumber = DeviceInformation.GetSerialNumber();
        }
        
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// Otherwise it stores the value, notifies under the caller's member name and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) 
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
