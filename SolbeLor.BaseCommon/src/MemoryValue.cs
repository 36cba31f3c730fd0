/*
 * One addressed byte that raises PropertyChanged on every assignment, even when the value is
 * unchanged. FlashDataCheckBase.ApplyCheckSum sorts these by Address and writes the checksum into
 * Content.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolbeLor.BaseCommon;

public class MemoryValue : INotifyPropertyChanged
{
    private int address;
    private byte content;

    /// <summary>
    /// The constructor goes through the setters, but no handler can be attached yet, so these
    /// events reach nobody.
    /// </summary>
    public MemoryValue(int address, byte content)
    {
        Address = address;
        Content = content;
    }

    public int Address
    {
        get => address;
        set
        {
            address = value;
            OnPropertyChanged();
        }
    }

    public byte Content
    {
        get => content;
        set
        {
            content = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
