/*
 * Keeps a byte-by-byte image of a device's calibration flash in Memory and layers typed reads and
 * writes on top of it. The image is filled from the device or from a file, with one MemoryValue
 * per byte and each list index used as its address, and MemoryRead is raised. It is sent back to
 * the device or to a file sorted by address. WriteByte and WriteDouble clamp values into range,
 * store them, recompute Crc through the engine's flash data checker and record the touched
 * addresses in ChangedFlashAddresses. Derived classes supply Initialize and the abstract device
 * parameters, and the virtual parameters throw NotSupportedException unless a derived class
 * overrides them.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.Tools.Common.Logging;
using System.Collections.Generic;
using Log = SolbeLor.Tools.Common.Logging.Log;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Bode500.MidLayer.Calibration.Enumerations;
using System.IO;

namespace SolbeLor.BaseCalibrator.MemoryMapping;

internal abstract class MemoryMappingBase : IMemoryMapping, INotifyPropertyChanged
{
    /// <summary>
    /// Addresses touched by WriteByte and WriteDouble. Entries are added to the list in place,
    /// which does not raise PropertyChanged. Only assigning a new list does.
    /// </summary>
    private List<int> _changedFlashAddresses;
    /// <summary>
    /// Last checksum computed by UpdateCrc. An empty Memory leaves it unchanged.
    /// </summary>
    private int _crc;
    /// <summary>
    /// Frequency grids for each calibration kind. List&lt;double&gt; does not override Equals, so
    /// the setters compare references. Assigning the same list instance raises nothing, even if its
    /// contents were changed.
    /// </summary>
    private List<double> _impedanceCalibrationFrequencies;
    private List<double> _inputAttenuatorCalibrationFrequencies;
    private List<double> _linearPathCalibrationFrequencies;
    private List<double> _gainPhaseCalibrationFrequencies;
    private List<double> _gainPhaseInternalCalibrationFrequencies;
    private List<double> _afAttenuatorCalibrationFrequencies;
    private List<double> _rfAttenuatorCalibrationFrequencies;
    /// <summary>
    /// The per-frequency correction collections have protected setters, so only derived classes
    /// replace them. Each setter raises PropertyChanged only when Equals reports a different value.
    /// </summary>
    private GainPhaseMemoryCollection<Attenuator> _attenuatorDeviations;
    private GainPhaseMemoryCollection<double> _directPathAttenuatorDeviationsCh1;
    private GainPhaseMemoryCollection<double> _directPathAttenuatorDeviationsCh2;
    private GainPhaseMemoryCollection<double> _inputAttenuatorDeviationsCh1;
    private GainPhaseMemoryCollection<double> _inputAttenuatorDeviationsCh2;
    private GainPhaseMemoryCollection<double> _gainPhaseCorrectionValues;
    private GainPhaseMemoryCollection<double> _gainPhaseInternalCorrectionValues;
    private GainPhaseMemoryCollection<DcCalibrationValue> _dcCorrectionValues;
    private GainPhaseMemoryCollection<double> _dcCorrectionFineAdjustmentValues;
    private GainPhaseMemoryCollection<double> _impedanceCalibrationAlpha;
    private GainPhaseMemoryCollection<double> _impedanceCalibrationRr;
    private GainPhaseMemoryCollection<double> _impedanceCalibrationRf;

    /// <summary> Initializes the flash memory </summary>
    public abstract void Initialize();

    /// <summary> Device revision </summary>
    public abstract uint DeviceRevision { get; set; }

    /// <summary> Device option </summary>
    public abstract uint DeviceOption { get; set; }

    /// <summary> Device serial number </summary>
    public abstract string DeviceSerialNumber { get; set; }

    /// <summary> Flash memory board serial number </summary>
    public abstract string BoardSerialNumber { get; set; }

    /// <summary> Minimum supported frequency </summary>
    public abstract double FrequencyMin { get; set; }

    /// <summary> Maximum supported frequency </summary>
    public abstract double FrequencyMax { get; set; }

    /// <summary> Minimum supported output power </summary>
    public abstract double PowerMin { get; set; }

    /// <summary> Maximum supported output power </summary>
    public abstract double PowerMax { get; set; }

    /// <summary> Quartz frequency </summary>
    public abstract double QuartzFrequency { get; set; }

    /// <summary> clock deviation (source) </summary>
    public abstract double ClockDeviation { get; set; }

    /// <summary> clock deviation (adc) </summary>
    public abstract double AdcClockDeviation { get; set; }

    /// <summary> 5 dB attenuator deviation </summary>
    public abstract double SourceAttenuatorDeviation5dB { get; set; }

    /// <summary> 10dB i.e. step attenuator deviation </summary>
    public abstract double SourceAttenuatorDeviation10dB { get; set; }

    /// <summary> 20 dB attenuator deviation </summary>
    public abstract double SourceAttenuatorDeviation20dB { get; set; }

    /// <summary> source power deviation </summary>
    public abstract double SourcePowerDeviation { get; set; }

    /// <summary> dds reference deviation </summary>
    public abstract double DdsReferenceDeviation { get; set; }

    /// <summary> Overload level ADC Channel 1 </summary>
    public abstract uint OverloadChannel1Adc { get; set; }

    /// <summary> Overload level Analogue Multiplier Channel 1 </summary>
    public abstract uint OverloadChannel1AnalogueMultiplier { get; set; }

    /// <summary> Offset Channel 1 </summary>
    public abstract double OffsetChannel1 { get; set; }

    /// <summary> Overload level ADC Channel 2 </summary>
    public abstract uint OverloadChannel2Adc { get; set; }

    /// <summary> Overload level Analogue Multiplier Channel 2 </summary>
    public abstract uint OverloadChannel2AnalogueMultiplier { get; set; }

    /// <summary> Offset Channel 2 </summary>
    public abstract double OffsetChannel2 { get; set; }

    /// <summary>
    /// Memory starts empty. Reads return 0 until a device or file load fills it. Writes index
    /// Memory by address, so a load must come first or the indexer has no element to set.
    /// </summary>
    protected MemoryMappingBase(IEngine engine)
    {
        Engine = engine;
        Memory = new();
        ChangedFlashAddresses = new List<int>();
    }

    public List<int> ChangedFlashAddresses
    {
        get => _changedFlashAddresses;
        set
        {
            if (Equals(_changedFlashAddresses, value)) return;
            _changedFlashAddresses = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// After InitializeMemory or ReadFromFile, element i holds address i. WriteByte, ReadByte and
    /// the 16-bit helpers rely on this and index by position, not by searching for the Address
    /// field.
    /// </summary>
    public ObservableCollection<MemoryValue> Memory { get; }

    /// <summary>
    /// The calculated CRC of memory
    /// </summary>
    public int Crc
    {
        get => _crc;
        protected set
        {
            if (_crc == value) return;
            _crc = value;
            OnPropertyChanged();
        }
    }

    protected IEngine Engine { get; }

    /// <summary>
    /// Updates the flash memory checksum 
    /// </summary>
    public void UpdateCrc()
    {
        // With nothing loaded there is nothing to check. Crc then keeps whatever value it had
        // before.
        if (Memory is not { Count: > 0 })
            return;

        // The engine passed to the constructor must also implement IInternalEngine, or this cast
        // throws InvalidCastException.
        Crc = ((IInternalEngine)Engine).FlashDataChecker.ApplyCheckSum(Memory);
    }

    /// <summary>
    /// Raised after a device or file load, carrying the number of bytes loaded.
    /// </summary>
    public event EventHandler<EventArgs<uint>> MemoryRead;

    /// <summary>
    /// Raised after a device write, carrying the engine's success flag. It is not raised when the
    /// write throws.
    /// </summary>
    public event EventHandler<EventArgs<bool>> MemoryWritten;

    public List<double> ImpedanceCalibrationFrequencies
    {
        get => _impedanceCalibrationFrequencies;
        set
        {
            if (Equals(_impedanceCalibrationFrequencies, value)) return;
            _impedanceCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public List<double> InputAttenuatorCalibrationFrequencies
    {
        get => _inputAttenuatorCalibrationFrequencies;
        set
        {
            if (Equals(_inputAttenuatorCalibrationFrequencies, value)) return;
            _inputAttenuatorCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public List<double> LinearPathCalibrationFrequencies
    {
        get => _linearPathCalibrationFrequencies;
        set
        {
            if (Equals(_linearPathCalibrationFrequencies, value)) return;
            _linearPathCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public List<double> GainPhaseCalibrationFrequencies
    {
        get => _gainPhaseCalibrationFrequencies;
        set
        {
            if (Equals(_gainPhaseCalibrationFrequencies, value)) return;
            _gainPhaseCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public List<double> GainPhaseInternalCalibrationFrequencies
    {
        get => _gainPhaseInternalCalibrationFrequencies;
        set
        {
            if (Equals(_gainPhaseInternalCalibrationFrequencies, value)) return;
            _gainPhaseInternalCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public List<double> AfAttenuatorCalibrationFrequencies
    {
        get => _afAttenuatorCalibrationFrequencies;
        set
        {
            if (Equals(_afAttenuatorCalibrationFrequencies, value)) return;
            _afAttenuatorCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public List<double> RfAttenuatorCalibrationFrequencies
    {
        get => _rfAttenuatorCalibrationFrequencies;
        set
        {
            if (Equals(_rfAttenuatorCalibrationFrequencies, value)) return;
            _rfAttenuatorCalibrationFrequencies = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<Attenuator> AttenuatorDeviations
    {
        get => _attenuatorDeviations;
        protected set
        {
            if (Equals(_attenuatorDeviations, value)) return;
            _attenuatorDeviations = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> DirectPathAttenuatorDeviationsCh1
    {
        get => _directPathAttenuatorDeviationsCh1;
        protected set
        {
            if (Equals(_directPathAttenuatorDeviationsCh1, value)) return;
            _directPathAttenuatorDeviationsCh1 = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> DirectPathAttenuatorDeviationsCh2
    {
        get => _directPathAttenuatorDeviationsCh2;
        protected set
        {
            if (Equals(_directPathAttenuatorDeviationsCh2, value)) return;
            _directPathAttenuatorDeviationsCh2 = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> InputAttenuatorDeviationsCh1
    {
        get => _inputAttenuatorDeviationsCh1;
        protected set
        {
            if (Equals(_inputAttenuatorDeviationsCh1, value)) return;
            _inputAttenuatorDeviationsCh1 = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> InputAttenuatorDeviationsCh2
    {
        get => _inputAttenuatorDeviationsCh2;
        protected set
        {
            if (Equals(_inputAttenuatorDeviationsCh2, value)) return;
            _inputAttenuatorDeviationsCh2 = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> GainPhaseCorrectionValues
    {
        get => _gainPhaseCorrectionValues;
        protected set
        {
            if (Equals(_gainPhaseCorrectionValues, value)) return;
            _gainPhaseCorrectionValues = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> GainPhaseInternalCorrectionValues
    {
        get => _gainPhaseInternalCorrectionValues;
        protected set
        {
            if (Equals(_gainPhaseInternalCorrectionValues, value)) return;
            _gainPhaseInternalCorrectionValues = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These virtual parameters throw NotSupportedException on both get and set unless a derived
    /// class overrides them.
    /// </summary>
    public virtual double DetectorOffsetCh1 { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public virtual double DetectorOffsetCh2 { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public virtual uint DcCalibrationOffset { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public GainPhaseMemoryCollection<DcCalibrationValue> DcCorrectionValues
    {
        get => _dcCorrectionValues;
        protected set
        {
            if (Equals(_dcCorrectionValues, value)) return;
            _dcCorrectionValues = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> DcCorrectionFineAdjustmentValues
    {
        get => _dcCorrectionFineAdjustmentValues;
        protected set
        {
            if (Equals(_dcCorrectionFineAdjustmentValues, value)) return;
            _dcCorrectionFineAdjustmentValues = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> ImpedanceCalibrationAlpha
    {
        get => _impedanceCalibrationAlpha;
        protected set
        {
            if (Equals(_impedanceCalibrationAlpha, value)) return;
            _impedanceCalibrationAlpha = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> ImpedanceCalibrationRR
    {
        get => _impedanceCalibrationRr;
        protected set
        {
            if (Equals(_impedanceCalibrationRr, value)) return;
            _impedanceCalibrationRr = value;
            OnPropertyChanged();
        }
    }

    public GainPhaseMemoryCollection<double> ImpedanceCalibrationRF
    {
        get => _impedanceCalibrationRf;
        protected set
        {
            if (Equals(_impedanceCalibrationRf, value)) return;
            _impedanceCalibrationRf = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stored as an unsigned byte at address 0. Setting 300 clamps it to 255. Because the setter
    /// compares the new value with the stored byte, setting 300 again writes again.
    /// </summary>
    public uint AllocationVersion
    {
        get => ReadByte(0);
        set
        {
            if (AllocationVersion == value) return;

            // write only byte value and not via this.WriteByte(..)
            // because WriteByte resets the complete Internal Allocation Version
            // AllocationVersion is not an Internal Memory Value
            WriteByte(0, value, false);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Minimum supported voltage in V.
    /// </summary>
    public virtual double VoltageMin { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Maximum supported voltage in V.
    /// </summary>
    public virtual double VoltageMax { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary> Saves all memory values to a binary file </summary>
    /// <param name="path"></param>
    public void WriteToFile(string path)
    {
        try
        {
            UpdateCrc();
            // Sorting by Address fixes the file's byte order to the address order, whatever order
            // the collection holds.
            var bytes = Memory.OrderBy(o => o.Address).ToList();
            var buffer = bytes.Select(s => s.Content).ToArray();

            File.WriteAllBytes(path, buffer);

            // Verify that the file was written correctly by reading it back
            var writtenBuffer = File.ReadAllBytes(path);
            // Reading the file back and comparing it byte for byte turns a short or altered write
            // into an exception instead of a silently bad file.
            if (!buffer.AsSpan().SequenceEqual(writtenBuffer))
            {
                throw new InvalidOperationException("The bytes read back from the file " + path + " are not equal to the bytes written.");
            }
        }
        catch (Exception e)
        {
            Log.Write(() => $"Exception in {nameof(MemoryMapping)}: {e.Message}",
                      "Calibration", LogLevel.Error, this, e);

            // The bare throw keeps the original stack trace after logging, so callers still see
            // the exception.
            throw;
        }
    }

    /// <summary> Overwrites memory with values loaded from file </summary>
    /// <param name="path"></param>
    public void ReadFromFile(string path)
    {
        try
        {
            // The file length alone sets the size of the image. A 512-byte file gives addresses 0
            // to 511. ChangedFlashAddresses is not cleared here.
            var buffer = File.ReadAllBytes(path);

            Memory.Clear();
            for (var i = 0; i < buffer.Length; i++)
            {
                Memory.Add(new MemoryValue(i, buffer[i]));
            }

            UpdateCrc();
            // The event reports the byte count of the file just loaded.
            MemoryRead?.Invoke(this, new EventArgs<uint>((uint)buffer.Length));
        }
        catch (Exception e)
        {
            Log.Write(() => Exceptions.UnhandledException, "Calibration", LogLevel.Error, this, e);
            throw;
        }
    }

    /// <summary> Writes all memory values to the device </summary>
    /// <returns>Flag whether write operation was succesfull</returns>
    public bool WriteMemoryToDevice()
    {
        bool succesfull;

        try
        {
            // UpdateCrc runs before the buffer is built, so the bytes sent reflect Memory after
            // the checksum call has seen it.
            UpdateCrc();

            var bytes = Memory.OrderBy(o => o.Address).ToList();
            var buffer = bytes.Select(s => s.Content).ToArray();

            ((EngineBase)Engine).ResetCancellationToken();
            succesfull = Engine.WriteCalibrationData(buffer);
            // Listeners hear about a false result here as well as a true one. The same flag is
            // returned to the caller.
            MemoryWritten?.Invoke(this, new EventArgs<bool>(succesfull));
        }
        catch (Exception e)
        {
            Log.Write(() => Exceptions.UnhandledException, "Calibration", LogLevel.Error, this, e);
            throw;
        }

        return succesfull;
    }

    /// <summary> Reads all memory values from the device </summary>
    /// <returns>number of bytes read from the device</returns>
    public uint ReadMemoryFromDevice()
    {
        uint length;

        try
        {
            ((EngineBase)Engine).ResetCancellationToken();

            var buffer = Engine.ReadCalibrationData();

            // InitializeMemory replaces the whole image and recomputes Crc. The MemoryRead event
            // below is raised afterwards, so listeners see the new contents.
            InitializeMemory(buffer.ToArray());

            length = (uint)buffer.Length;

            MemoryRead?.Invoke(this, new EventArgs<uint>(length));
        }
        catch (Exception e)
        {
            Log.Write(() => Exceptions.UnhandledException, "Calibration", LogLevel.Error, this, e);
            throw;
        }

        return length;
    }

    /// <summary>
    /// Stores one byte and returns true when the value had to be clamped. Signed values are clamped
    /// to −128..127 and unsigned ones to 0..255. For example, 200 signed stores 127 and returns
    /// true, and −5 signed stores 251 (0xFB) and returns false.
    /// </summary>
    internal bool WriteByte(int flashAddress, double value, bool isSigned = true)
    {
        var wasOutOfRange = false;
        byte result;

        if (isSigned)
        {
            if (value > 127)
            {
                value = 127;
                wasOutOfRange = true;
            }

            if (value < -128)
            {
                value = -128;
                wasOutOfRange = true;
            }

            // Convert.ToSByte rounds to the nearest integer, with halves going to even, so 2.5
            // becomes 2. The byte cast then keeps the two's-complement bit pattern.
            result = (byte)Convert.ToSByte(value);
        }
        else
        {
            if (value > 255)
            {
                value = 255;
                wasOutOfRange = true;
            }

            if (value < 0)
            {
                value = 0;
                wasOutOfRange = true;
            }

            result = Convert.ToByte(value);
        }

        // Crc is recomputed on every single write. A six-byte serial number therefore recomputes
        // it six times.
        Memory[flashAddress].Content = result;
        UpdateCrc();

        // Each address is listed once, however often it is written.
        if (!ChangedFlashAddresses.Contains(flashAddress))
        {
            ChangedFlashAddresses.Add(flashAddress);
        }
        return wasOutOfRange;
    }

    internal byte ReadByte(int flashAddress)
    {
        // An empty image reads as 0 instead of throwing. A non-empty image still needs
        // flashAddress inside its bounds.
        return Memory is { Count: > 0 } ? Memory[flashAddress].Content : (byte)0;
    }

    internal sbyte ReadSByte(int flashAddress)
    {
        // Reinterprets the stored bits, so a stored 251 reads as −5.
        return (sbyte)ReadByte(flashAddress);
    }

    /// <summary>
    /// Stores a 16-bit value with the low byte at flashAddress and the high byte at flashAddress +
    /// 1. Signed values are clamped to −32768..32767 and unsigned ones to 0..65535. For example,
    /// 1000 gives 0x03E8, stored as E8 then 03. A signed −2 gives 0xFFFE, stored as FE then FF. An
    /// unsigned 70000 stores 65535 and returns true.
    /// </summary>
    internal virtual bool WriteDouble(int flashAddress, double value, bool isSigned = true)
    {
        var wasOutOfRange = false;
        byte byteLow;
        byte byteHigh;

        var maxValue = Math.Pow(2, 16);

        try
        {
            if (isSigned)
            {
                if (value > ((maxValue / 2) - 1))
                {
                    value = maxValue / 2 - 1;
                    wasOutOfRange = true;
                }

                if (value < ((maxValue / -2)))
                {
                    value = maxValue / -2;
                    wasOutOfRange = true;
                }

                var doubleSigned = Convert.ToInt16(value);
                var byteTuple = doubleSigned;
                // The unchecked cast to ushort keeps the two's-complement bits of a negative
                // short, so −2 becomes 65534 before the bytes are split.
                unchecked
                {
                    var doubleByte = (ushort)byteTuple;
                    byteLow = (byte)(doubleByte & 0xFF);
                    byteHigh = (byte)(doubleByte >> 8);
                }
            }
            else
            {
                if (value > maxValue - 1)
                {
                    value = maxValue - 1;
                    wasOutOfRange = true;
                }

                if (value < 0)
                {
                    value = 0;
                    wasOutOfRange = true;
                }

                var doubleConverted = Convert.ToUInt16(value);
                unchecked
                {
                    byteLow = (byte)(doubleConverted & 0xFF);
                    byteHigh = (byte)(doubleConverted >> 8);
                }
            }
        }
        catch
        {
            // A conversion that throws lands here and writes zero to both bytes. NaN fails both
            // range comparisons, so it ends up here, and the method returns false because no clamp
            // flag was set.
            byteLow = 0;
            byteHigh = 0;
        }

        Memory[flashAddress].Content = byteLow;
        Memory[flashAddress + 1].Content = byteHigh;
        UpdateCrc();

        // The pair is added only when neither address is listed yet. If either one is already
        // present, the list is left unchanged.
        if (!ChangedFlashAddresses.Contains(flashAddress) && !ChangedFlashAddresses.Contains(flashAddress + 1))
        {
            ChangedFlashAddresses.Add(flashAddress);
            ChangedFlashAddresses.Add(flashAddress + 1);
        }

        return wasOutOfRange;
    }

    /// <summary>
    /// Reads the little-endian pair written by WriteDouble. For signed reads, the high byte is
    /// widened as sbyte so the sign carries: bytes FE, FF give (−1 &lt;&lt; 8) + 254 = −2. Read
    /// unsigned, the same bytes give 65534. An empty image returns 0.0.
    /// </summary>
    internal virtual double ReadDouble(int flashAddress, bool isSigned = true)
    {
        if (Memory == null || Memory.Count < 1)
            return 0.0;

        var lowByte = Memory[flashAddress].Content;
        var highByte = Memory[flashAddress + 1].Content;

        var preResult = isSigned ? ((sbyte)highByte << 8) + lowByte : (highByte << 8) + lowByte;

        return preResult;
    }

    /// <summary>
    /// Rebuilds the image exactly as ReadFromFile does, with index equal to address, but raises no
    /// event. The callers decide whether to announce the load.
    /// </summary>
    protected void InitializeMemory(byte[] buffer)
    {
        Memory.Clear();

        for (var i = 0; i < buffer.Length; i++)
        {
            Memory.Add(new MemoryValue(i, buffer[i]));
        }

        UpdateCrc();
    }

    /// <summary>
    /// Reads a serial number from memory starting at the specified address.
    /// </summary>
    protected string ReadSerialNumber(int serialAddress)
    {
        var bytes = new byte[6];
        for (var i = 0; i < 6; i++)
        {
            bytes[i] = ReadByte(serialAddress + i);
        }

        var firstByte = bytes[0];
        if (firstByte is >= 65 and <= 90)
        {
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        var data = BitConverter.ToInt32(bytes, 0);
        var deviceSerialResult = data.ToString();

        return deviceSerialResult;
    }

    /// <summary>
    /// Writes a serial number to memory starting at the specified address.
    /// </summary>
    protected void WriteSerialNumber(string serialNumber, int serialAddress)
    {
        // A null serial writes nothing, and ChangedFlashAddresses stays as it was.
        if (serialNumber == null)
        {
            return;
        }

        // Test if numeric serial
        if (int.TryParse(serialNumber, out var serial))
        {
            var intBuffer = new byte[6];
            var bytes = BitConverter.GetBytes(serial);
            Array.Copy(bytes, intBuffer, bytes.Length);

            for (var i = 0; i < intBuffer.Length; i++)
            {
                WriteByte(serialAddress + i, intBuffer[i], false);
            }
        }
        else
        {
            // Text is padded with spaces to six characters and written as ASCII, and anything past
            // six characters is dropped. For example, "AB12" is stored as "AB12" plus two spaces,
            // and the padded form is what ReadSerialNumber later returns.
            var stringBuffer = System.Text.Encoding.ASCII.GetBytes(serialNumber.PadRight(6));
            for (var i = 0; i < Math.Min(stringBuffer.Length, 6); i++)
            {
                WriteByte(serialAddress + i, stringBuffer[i], false);
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters above pass no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
