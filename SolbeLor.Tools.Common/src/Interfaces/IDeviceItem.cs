/*
 * Contract for a device entry identified by Key, with a type, a serial number and a settable
 * in-use flag. It raises property-change notifications and is disposed asynchronously.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.Tools.Common.Interfaces
{
    public interface IDeviceItem : IGlobalNotifyPropertyChanged, INotifyPropertyChanged, IAsyncDisposable
    {
        string Key { get; }
        DeviceType Type { get; }
        string SerialNumber { get; }
        bool IsInUse { get; set; }
        void OnPropertyChanged([CallerMemberName] string? propertyName = null);
    }
}
