/*
 * Represents a discovered device identified by type and serial number, with Key defaulting to the
 * serial number. IsInUse notifies through PropertyChangedWithPriority, which is handed the
 * standard PropertyChanged handlers. Equality, hashing and ToString all build on Type and Key, so
 * items can serve as dictionary keys and as names for global holds.
 */
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Interfaces;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SolbeLor.Tools.Common.Manager.Items
{
    public class DeviceItem : IDeviceItem
    {
        /// <summary>
        /// Converts through ToString, so a device reads as "Type-Key"; a null device throws here.
        /// </summary>
        public static implicit operator string(DeviceItem device)
        {
            return device.ToString();
        }

        /// <summary>
        /// Virtual; an override changes what Equals, GetHashCode and ToString build on.
        /// </summary>
        public virtual string Key
        {
            get => SerialNumber;
        }

        public DeviceType Type { get; }
        public string SerialNumber { get; }

        private bool isInUse;
        public virtual bool IsInUse
        {
            get
            {
                return isInUse;
            }
            set
            {
                // Ignores same-value writes, so listeners hear only real changes.
                if(isInUse == value)
                {
                    return;
                }
                isInUse = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public GlobalPropertyChangedEvent PropertyChangedWithPriority { get; }

        public virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Passes the property name and the PropertyChanged handlers to the priority event's
            // Raise.
            PropertyChangedWithPriority.Raise(this, propertyName, PropertyChanged);
        }

        public DeviceItem(DeviceType type, string serialNumber) 
        {
            PropertyChangedWithPriority = new GlobalPropertyChangedEvent(this, nameof(PropertyChangedWithPriority));
            SerialNumber = serialNumber;
            Type = type;
        }

        // Inherited from Object

        public override bool Equals(object? obj)
        {
            if (obj is not DeviceItem other)
            {
                return false;
            }

            return other.Key == Key && other.SerialNumber == SerialNumber && other.Type == Type;
        }

        public override int GetHashCode()
        {
            // Equal items share Key and Type, so they hash alike; SerialNumber is compared in
            // Equals but not hashed.
            return Key.GetHashCode() + Type.GetHashCode();
        }

        public override string ToString()
        {
            return $"{Type}-{Key}";
        }

        public virtual ValueTask DisposeAsync()
        {
            GC.SuppressFinalize(this);
            return ValueTask.CompletedTask;
        }
    }
}
