/*
 * Exposes fields of the R1 device memory as typed properties over the base class's byte reads and
 * writes. Byte 10 is shared: DeviceRevision covers it whole, while HardwareRevision and
 * DeviceDefinition each edit one nibble and keep the other. Setters skip both the write and the
 * change notification when the value is unchanged.
 */
using SolbeLor.BaseEngine.Engine.Interfaces;

namespace SolbeLor.Bode100.Calibrator.MemoryMapping;

internal sealed class Bode100R1MemoryMapping : Bode100MemoryMappingBase
{
    public Bode100R1MemoryMapping(IEngine engine)
        : base(engine)
    {
    }

    public override uint DeviceRevision
    {
        get => ReadByte(10);
        set
        {
            if (DeviceRevision == value)
            {
                return;
            }

            // Writes the whole byte, replacing both the HardwareRevision and DeviceDefinition
            // nibbles.
            WriteByte(10, value, false);
            OnPropertyChanged();
        }
    }

    public uint HardwareRevision
    {
        get => (byte)(ReadByte(10) & 0x0F);
        set
        {
            if (HardwareRevision == value)
            {
                return;
            }

            // Keeps the high nibble and masks value to four bits, so byte 0x3A set to 5 becomes
            // 0x35.
            var hardwareRevision = (byte)((ReadByte(10) & 0xF0) | (byte)(value & 0x0F));

            WriteByte(10, hardwareRevision, false);
            OnPropertyChanged();
        }
    }

    public byte DeviceDefinition
    {
        get => (byte)((ReadByte(10) >> 4) & 0x0F);
        set
        {
            if (DeviceDefinition == value)
            {
                return;
            }

            // Operator precedence makes this (value << 4 & 0xF0) | (low nibble), so byte 0x3A set
            // to 7 becomes 0x7A.
            var deviceDefinition = (byte)((value << 4) & 0xF0 | ReadByte(10) & 0x0F);

            WriteByte(10, deviceDefinition, false);
            OnPropertyChanged();
        }
    }

    public byte SynchronizationWord
    {
        get => ReadByte(12);
        set
        {
            if (SynchronizationWord == value)
            {
                return;
            }

            WriteByte(12, value, false);
            OnPropertyChanged();
        }
    }

    public override double AdcClockDeviation
    {
        get => ReadSByte(33);
        set
        {
            if (AdcClockDeviation == value)
            {
                return;
            }

            WriteByte(33, value, true);
            OnPropertyChanged();
        }
    }

    public double Source2PowerDeviation
    {
        // Holds a raw signed count scaled by PowerDeviationLsb, and the setter divides by it
        // before writing.
        get => ReadSByte(41) * PowerDeviationLsb;
        set
        {
            if (Source2PowerDeviation == value)
            {
                return;
            }

            WriteByte(41, value / PowerDeviationLsb, true);
            OnPropertyChanged();
        }
    }
}
