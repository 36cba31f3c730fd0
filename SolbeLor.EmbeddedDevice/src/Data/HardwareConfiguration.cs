using System;
using System.Collections.Specialized;
using System.Device.Gpio;

namespace SolbeLor.EmbeddedDevice.Data;

/// <summary>
///     This data structure defines which analog front end devices should or shouldn't be activated. Each field in
///     HardwareConfiguration contains parameters for the appropriate hardware devices located on the PCB of the Bode100.
///     <para>
///         There are two different ways for setting these configuration values. Once (since SW-version 3.53.3370) by
///         changing the commands SetHardwareResetStateCommand and GetStatusCommand. This configuration will be applied
///         directly after the next hardware reset ( software reset from SW-version 3.53.3370 or power on). The old
///         command field SetHardwareResetStateCommand.HardwareConfiguration has changed with SW-version 3.53.3370, due
///         to enhanced configuration values. The old command will be not longer supported! The other option will be
///         available since SW-version 3.53.3375. This allows reconfiguring of the hardware while the unit is up and
///         running. This can be done within the new available commands SetHardwareConfigurationCommand and
///         GetHardwareConfigurationCommand.
///     </para>
/// </summary>
public class HardwareConfiguration
{
    /// <summary>
    /// Length of the data representation after <see cref="PrepareHardwareBytes"/> or needed for <see cref="ParseBytes"/>
    /// For older Software-Versions the length should be one byte shorter
    /// </summary>
    internal const int HardwareConfigurationLength = 29;

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ushort Offset1Correction { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ushort Offset2Correction { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ushort Offset3Correction { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public bool EnableOffsetCorrectionController { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration (Bit-Position (in HW_CONFIG_BYTE_7))=> [x,x,902,901])
    /// </summary>
    public byte SourceAttenuator1 { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration (Bit-Position (in HW_CONFIG_BYTE_7))=> [x,x,932,931])
    /// </summary>
    public byte SourceAttenuator2 { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ushort SourceDdsDacSignalLevel { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public bool SourceOn { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ulong SourceDdsFrequency { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ushort SourceDdsPhase { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ulong LocalOscillatorDdsFrequency { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public ushort LocalOscillatorDdsPhase { get; set; }

    /// <summary>
    ///     Channel 1, 50 Ohm input impedance
    /// </summary>
    public bool Channel1Resistor50Ohm { get; set; }

    /// <summary>
    ///     Channel 1, AC or DC Input coupling, DC = 1
    /// </summary>
    public bool Channel1DC { get; set; }

    /// <summary>
    ///     Channel 1, 0 dB or -20 dB Input attenuation, -20 dB = 1
    /// </summary>
    public bool Channel1Attenuator20dB { get; set; }

    /// <summary>
    ///     Input-Output measurement channel, With the MeasureRFSignals it is possible to redirect the return signal of
    ///     the source to the input of Detector Channel 1 or Detector Channel 2,  RF Return = 1
    /// </summary>
    public bool MeasureRFSignals { get; set; }

    /// <summary>
    ///     Channel 1, Detector measurement with IQ demodulator or direct FFT measurement, Linear = 1 (IQ-Demodulator)
    /// </summary>
    public bool Channel1Linear { get; set; }

    /// <summary>
    ///     Channel1, Detector input directly from Input or from Impedance Bridge,  Bridge = 1 (Impedance Bridge)
    /// </summary>
    public bool Channel1ImpedanceBridge { get; set; }

    /// <summary>
    ///     Channel 2, 50 Ohm input impedance,  50 Ohm = 1
    /// </summary>
    public bool Channel2Resistor50Ohm { get; set; }

    /// <summary>
    ///     Channel 2, AC or DC Input coupling, DC = 1
    /// </summary>
    public bool Channel2DC { get; set; }

    /// <summary>
    ///     Channel 2, 0 dB or -20 dB Input attenuation, -20 dB = 1
    /// </summary>
    public bool Channel2Attenuator20dB { get; set; }

    /// <summary>
    ///     Channel 2, Detector measurement with IQ demodulator or direct FFT measurement, Linear = 1 (IQ-Demodulator)
    /// </summary>
    public bool Channel2Linear { get; set; }

    /// <summary>
    ///     Channel2, Detector input directly from Input or from Impedance Bridge,  Bridge = 1 (Impedance Bridge)
    /// </summary>
    public bool Channel2ImpedanceBridge { get; set; }

    /// <summary>
    ///     Writable representation of the hardware configuration
    /// </summary>
    public byte PowerSupplyFrequency { get; set; }

    /// <summary>
    /// Writable representation of the DDS DAC signal level
    /// </summary>
    public ushort LocalOscillatorDdsDacSignalLevel { get; set; } = 1023;

    /// <summary>
    /// Extracts hardware configuration from a byte sequence
    /// </summary>
    /// <param name="data">Hardware config bytes</param>
    /// <param name="startIndex">Start index if bytes are preceded by other constant data</param>
    public unsafe void ParseBytes(ReadOnlySpan<byte> data, int startIndex = 0)
    {
        // Fewer than 29 bytes after startIndex is rejected before any pointer read.
        if (data.Length - startIndex < HardwareConfigurationLength)
        {
            throw new ArgumentOutOfRangeException(nameof(data));
        }

        // The first 8 bytes pack several fields: Offset1 in bits 0-11, Offset2 in 12-23, Offset3
        // in 24-35, SourceAttenuator1 in 36-41, SourceAttenuator2 in 42-47, the source DAC level
        // in 48-57, SourceOn in bit 58 and EnableOffsetCorrectionController in bit 59.
        ulong dataLow = 0x0;
        fixed (byte* ptr = &data.GetPinnableReference())
        {
            int startByteIndex = startIndex;
            byte* fixedPtr = ptr;
            // The layout is chosen by the total span length, not by startIndex. Spans of 33 bytes
            // or more have 7 extra leading bytes that are skipped.
            if (data.Length >= 33) // with EnableOffsetCorrectionController, SW >= 3.53.3376
            {
                fixedPtr += 7;
            }
            else if (data.Length >= 30)
            {
                //Attention this is on purpose without offset; idea to jump over the (starting Zero)
            }
            else
            {
                // For the shortest layout the index drops by one, so the "+1" offsets below land
                // on the first byte of the span.
                startByteIndex = --startByteIndex; // old firmware version.
            }
            if (fixedPtr - ptr + HardwareConfigurationLength + startByteIndex >= data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(data));
            }
            // Multi-byte fields are read through unaligned pointer casts, so the machine's byte
            // order applies.
            dataLow = *(ulong*)(fixedPtr + 1 + startByteIndex);
            SourceAttenuator2 = (byte)((dataLow >> 42) & 0x3F);
            SourceAttenuator1 = (byte)((dataLow >> 36) & 0x3F);
            // Example: a low word of 0x456123 gives Offset1 = 0x123 and Offset2 = 0x456.
            Offset3Correction = (ushort)((dataLow >> 24) & 0x0FFF);
            Offset2Correction = (ushort)((dataLow >> 12) & 0x0FFF);
            Offset1Correction = (ushort)(dataLow & 0x0FFF);
            SourceDdsDacSignalLevel = (ushort)((dataLow >> 48) & 0x03FF);
            SourceOn = ((dataLow >> 58) & 0x1) != 0;
            EnableOffsetCorrectionController = (dataLow >> 59) != 0;
            // The 8-byte read also covers the next field, so only the lower 48 bits, 6 bytes,
            // belong to the frequency.
            SourceDdsFrequency = *(ulong*)(fixedPtr + 9 + startByteIndex) & 0x0000FFFFFFFFFFFFUL;
            SourceDdsPhase = *(ushort*)(fixedPtr + 15 + startByteIndex);

            LocalOscillatorDdsDacSignalLevel = *(ushort*)(fixedPtr + 17 + startByteIndex);
            // This uses the same 48-bit mask as the source frequency. The two bytes above it are
            // the LO phase.
            LocalOscillatorDdsFrequency = *(ulong*)(fixedPtr + 19 + startByteIndex) & 0x0000FFFFFFFFFFFFUL;

            LocalOscillatorDdsPhase = *(ushort*)(fixedPtr + 25 + startByteIndex);

            var ui1 = (uint)*(fixedPtr + 27 + startByteIndex);

            // BitVector32 indexers here take bit masks (1, 2, 4, ...), not bit positions.
            var bitVector = new BitVector32((int)ui1);

            Channel1Resistor50Ohm = bitVector[1]; //50 Ohm = 1
            Channel1DC = bitVector[2]; //DC = 1
            Channel1Attenuator20dB = bitVector[4]; //-20 dB = 1
            MeasureRFSignals = bitVector[8]; //RF Return = 1
            Channel1Linear = bitVector[16]; //Linear = 1 (IQ-Demodulator)
            Channel1ImpedanceBridge = bitVector[32]; //Bridge = 1 (Impedance Bridge)

            // Byte 28 mirrors byte 27's bit layout for channel 2. MeasureRFSignals sits at mask 8
            // in both bytes.
            var ui2 = (uint)*(fixedPtr + 28 + startByteIndex);

            bitVector = new BitVector32((int)ui2);

            Channel2Resistor50Ohm = bitVector[1];
            Channel2DC = bitVector[2];
            Channel2Attenuator20dB = bitVector[4];
            MeasureRFSignals = bitVector[8];
            Channel2Linear = bitVector[16];
            Channel2ImpedanceBridge = bitVector[32];
            PowerSupplyFrequency = fixedPtr[HardwareConfigurationLength + startByteIndex];
        }
    }

    /// <summary>
    /// Caution: The buffer must have at least 30 bytes of space after index 0 if a data mask is provided (30 bytes for the source if active, i.e. at least 53 bytes)
    /// The buffer must have at least 29 bytes of space after index 0 if no data mask is provided (28 bytes for sources, i.e. at least 52 bytes)
    /// </summary>
    /// <param name="dataBuffer"></param>
    /// <param name="dataMask"></param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public unsafe void PrepareHardwareBytes(Span<byte> dataBuffer, byte? dataMask = null)
    {
        // Fields are written at startByteIndex + n, with n starting at 1. An index of -1 puts the
        // first field at byte 0 when there is no mask.
        fixed (byte* startPointer = &dataBuffer.GetPinnableReference())
        {
            int startByteIndex = -1;

            // With a mask, the mask byte occupies byte 0 and every field moves up by one.
            if (dataMask != null)
            {
                if (dataBuffer.Length < 30)
                    throw new ArgumentOutOfRangeException(nameof(dataBuffer));
                startByteIndex = 0;
                *startPointer = dataMask.Value;
            }
            else if (dataBuffer.Length < HardwareConfigurationLength)
                throw new ArgumentOutOfRangeException(nameof(dataBuffer));

            // Each value is masked to its bit width before shifting, so oversized values are
            // truncated rather than spilling into neighbouring fields.
            ulong LowerWord = (ulong)(Offset1Correction & 0x000000000FFF);
            LowerWord |= (ulong)(Offset2Correction & 0x000000000FFF) << 12;
            LowerWord |= (ulong)(Offset3Correction & 0x000000000FFF) << 24;

            // Bits 36-41 and 42-47. Only the low 6 bits of each attenuator are sent.
            LowerWord |= (ulong)(SourceAttenuator1 & 0x00000000003F) << 36;
            LowerWord |= (ulong)(SourceAttenuator2 & 0x00000000003F) << 42;

            // Bits 48-57, so only 10 bits of the DAC level are sent. For example, 1023 fills the
            // field exactly.
            LowerWord |= (ulong)(SourceDdsDacSignalLevel & 0x0000000003FF) << 48;

            if (SourceOn)
            {
                LowerWord |= 0x0000000000000001UL << 58;
            }

            if (EnableOffsetCorrectionController)
            {
                LowerWord |= 0x0000000000000001UL << 59;
            }

            *(ulong*)(startPointer + 1 + startByteIndex) = (ulong)LowerWord;

            *(ulong*)(startPointer + 9 + startByteIndex) = SourceDdsFrequency;

            *(ushort*)(startPointer + 15 + startByteIndex) = (ushort)SourceDdsPhase;

            *(ushort*)(startPointer + 17 + startByteIndex) = (ushort)LocalOscillatorDdsDacSignalLevel;

            *(ulong*)(startPointer + 19 + startByteIndex) = LocalOscillatorDdsFrequency;

            *(ushort*)(startPointer + 25 + startByteIndex) = (ushort)LocalOscillatorDdsPhase;

            // The write order matters. Each 8-byte frequency write spills 2 bytes into the
            // following phase field, and the phase write after it overwrites those bytes.
            var bitVector = new BitVector32 {[1] = Channel1Resistor50Ohm, [2] = Channel1DC, [4] = Channel1Attenuator20dB, [8] = MeasureRFSignals, [16] = Channel1Linear, [32] = Channel1ImpedanceBridge };

            *(startPointer + 27 + startByteIndex) = (byte)bitVector.Data;

            // This uses the same bit masks as channel 1. MeasureRFSignals is written into both
            // bytes.
            bitVector = new BitVector32 {[1] = Channel2Resistor50Ohm, [2] = Channel2DC, [4] = Channel2Attenuator20dB, [8] = MeasureRFSignals, [16] = Channel2Linear, [32] = Channel2ImpedanceBridge };

            *(startPointer + 28 + startByteIndex) = (byte)bitVector.Data;
            *(startPointer + HardwareConfigurationLength + startByteIndex) = PowerSupplyFrequency;
        }
    }
}
