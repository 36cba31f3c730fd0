/*
 * Builds one hardware measurement command. Most switches are single bits packed into the 32-bit
 * configBits word, the source signal level is stored bit-reversed, and the local oscillator phase
 * is kept in 11.25-degree steps. PrepareCommand writes everything into a byte buffer through a
 * pinned pointer. Clone, CopyTo and the copy constructor all duplicate a command through
 * CopyValuesFrom. HardwareDelayIndex folds the delay-relevant switches into one number, and
 * CalculateRequiredDelay compares that number between consecutive commands.
 */
using System;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;

namespace SolbeLor.Bode100.Engine
{
    internal class Bode100R1CommandDefinition : IBode100CommandDefinition
    {
        /// <summary>
        /// Per its comment, this mask clears the three SourceAttenuator bits 10 to 12 of configBits
        /// and keeps every other bit.
        /// </summary>
        private const uint SourceAttenuatorsMask = 4294960127; // ~(7 << 10)
        /// <summary>
        /// Starts at the minimum, so a new command already meets the clamp in the CommandTime
        /// setter.
        /// </summary>
        private uint commandTime = CommonBode100R1Definitions.MinCommandTimeR1;
        private uint configBits;
        /// <summary>
        /// Holds the signal level bit-reversed in bits 4 to 15. The setter leaves bit 0 alone, and
        /// bit 0 is where PrepareCommand places the DdsPowerOn flag.
        /// </summary>
        private ushort sourceDdsDacSignalLevel;
        /// <summary>
        /// The phase shift counted in 11.25-degree steps.
        /// </summary>
        private byte localOscillatorDdsPhaseShift;
        
        /// <summary>
        /// In the defaults, DDS power and channel 2 are on and the other listed switches are off.
        /// Because bit 15 is inverted, setting CalibrationOpen to false sets that bit.
        /// </summary>
        public Bode100R1CommandDefinition()
        {
            DdsPowerOn = true;
            Channel2On = true;
            Calibration50Ohm = false;
            CalibrationDC = false;
            CalibrationOpen = false;
            CalibrationShort = false;
            Channel1DC = false;
            Channel2DC = false;
        }

        /// <summary>
        /// The copy starts from an all-zero configBits rather than the defaults above, then takes
        /// every value from source.
        /// </summary>
        public Bode100R1CommandDefinition(Bode100R1CommandDefinition source)
        {
            CopyValuesFrom(source);
        }

        public ushort CommandIndex { get; set; }

        public uint CommandTime
        {
            get => commandTime;
            // Values below the minimum are raised to it, for example 0 becomes MinCommandTimeR1.
            // No upper clamp is applied.
            set => commandTime = Math.Max(value, (uint)CommonBode100R1Definitions.MinCommandTimeR1);
        }

        public uint MaxCommandTime => CommonBode100R1Definitions.MaxCommandTime;

        public uint TotalCommandTime { get; set; }

        public ushort SourceDdsDacSignalLevel
        {
            // Reversing again maps bit 15-i back to bit i, and the mask keeps the low 12 bits.
            get => (ushort)(BitReverse(sourceDdsDacSignalLevel) & 4095);
            set
            {
                // Clears the old level but keeps bit 0. Values above MaxDdsAdcValue are clamped,
                // and only the low 12 bits survive the mask. Example: value 1 reverses to 0x8000
                // and is stored in bit 15, and the getter turns it back into 1.
                sourceDdsDacSignalLevel &= 1;
                if (value > CommonDefinitions.MaxDdsAdcValue) value = CommonDefinitions.MaxDdsAdcValue;
                sourceDdsDacSignalLevel |= (ushort)(65520 & BitReverse(value));
            }
        }

        /// <summary>
        /// Gets or sets source DDS frequency
        /// </summary>
        public ulong SourceDdsFrequency { get; set; }

        public double SourceDeviceFrequency { get; set; }

        public bool SourceDdsMultiplier
        {
            // The multiplier always reads as off, and any attempt to set it throws
            // NotSupportedException.
            get => false;
            set => throw new NotSupportedException(Exceptions.NotSupportedByDevice);
        }

        public bool DdsPowerOn { get; set; }

        /// <summary>
        /// Gets or sets local oscillator DDS frequency
        /// When frequency is 0, local oscillator is off
        /// </summary>
        public ulong LocalOscillatorDdsFrequency { get; set; }

        public double LocalOscillatorDeviceFrequency { get; set; }

        public double LocalOscillatorDdsPhaseShift
        {
            get => localOscillatorDdsPhaseShift * 11.25;
            // The angle is reduced modulo 360 and rounded to whole steps. Example: 95 degrees
            // gives 95 / 11.25 ≈ 8.44, which rounds to 8 steps and reads back as 90.
            set => localOscillatorDdsPhaseShift = (byte)Math.Round(value % 360 / 11.25, 0);
        }

        /// <summary>
        /// Gets or sets source attenuator
        /// </summary>
        public SourceAttenuator SourceAttenuator
        {
            // Goes through the explicit interface property, so the enum view and the ushort view
            // share the same three bits.
            get => (SourceAttenuator)((ICommandDefinition)this).SourceAttenuator;
            set => ((ICommandDefinition)this).SourceAttenuator = (ushort)value;
        }

        ushort ICommandDefinition.SourceAttenuator
        {
            get => (ushort)((configBits >> 10) & 7);
            // The input is masked to 3 bits before it is shifted into bits 10 to 12, so a value of
            // 9 is stored as 1.
            set => configBits = (configBits & SourceAttenuatorsMask) | ((value & 7u) << 10);
        }

        public bool MeasureRFSignals
        {
            get => GetConfigBit(2);
            set => SetConfigBit(value, 2);
        }

        public double IntermediateFrequency { get; set; }

        public bool MeasureDetectorSignals
        {
            get => GetConfigBit(3);
            set => SetConfigBit(value, 3);
        }

        public bool Calibration50Ohm
        {
            get => GetConfigBit(13);
            set => SetConfigBit(value, 13);
        }

        public bool CalibrationShort
        {
            get => GetConfigBit(14);
            set => SetConfigBit(value, 14);
        }

        public bool CalibrationOpen
        {
            // Bit 15 is stored inverted: a set bit means CalibrationOpen is false.
            get => !GetConfigBit(15);
            set => SetConfigBit(!value, 15);
        }

        public bool CalibrationDC
        {
            get => GetConfigBit(23);
            set => SetConfigBit(value, 23);
        }

        public bool CommonIn
        {
            get => GetConfigBit(22);
            set => SetConfigBit(value, 22);
        }

        public bool Channel1On
        {
            get => GetConfigBit(16);
            set => SetConfigBit(value, 16);
        }

        public bool Channel2On
        {
            get => GetConfigBit(17);
            set => SetConfigBit(value, 17);
        }

        public bool Channel1Resistor50Ohm
        {
            get => GetConfigBit(18);
            set => SetConfigBit(value, 18);
        }

        public bool Channel2Resistor50Ohm
        {
            get => GetConfigBit(19);
            set => SetConfigBit(value, 19);
        }

        public bool Channel1ImpedanceBridge
        {
            // Channel 1 uses bit 21 and channel 2 uses bit 20, the reverse order of the other
            // channel pairs.
            get => GetConfigBit(21);
            set => SetConfigBit(value, 21);
        }

        public bool Channel2ImpedanceBridge
        {
            get => GetConfigBit(20);
            set => SetConfigBit(value, 20);
        }

        public bool Channel1DC
        {
            get => GetConfigBit(24);
            set => SetConfigBit(value, 24);
        }

        public bool Channel2DC
        {
            get => GetConfigBit(25);
            set => SetConfigBit(value, 25);
        }

        public bool Channel1Attenuator10dB1
        {
            get => GetConfigBit(28);
            set => SetConfigBit(value, 28);
        }

        public bool Channel1Attenuator10dB2
        {
            get => GetConfigBit(30);
            set => SetConfigBit(value, 30);
        }

        public bool Channel1Attenuator20dB
        {
            get => GetConfigBit(26);
            set => SetConfigBit(value, 26);
        }

        public bool Channel2Attenuator10dB1
        {
            get => GetConfigBit(29);
            set => SetConfigBit(value, 29);
        }

        public bool Channel2Attenuator10dB2
        {
            get => GetConfigBit(31);
            set => SetConfigBit(value, 31);
        }

        public bool Channel2Attenuator20dB
        {
            get => GetConfigBit(27);
            set => SetConfigBit(value, 27);
        }

        public double DeviceSpecificHardwareDelay => 0.0;

        /// <summary>
        /// Gets hardware delay index. 
        /// Different delay index means that hardware delay for measurement with this command is longer than usual
        /// </summary>
        public int HardwareDelayIndex
        {
            get
            {
                // Only the switches listed here affect the index. Example: Channel1Resistor50Ohm
                // and MeasureRFSignals set give 1 + 2048 = 2049.
                int result = (Channel1Resistor50Ohm ? 1 : 0);
                result += (Channel2Resistor50Ohm ? 1 : 0) << 1;
                result += (Channel1Attenuator20dB ? 1 : 0) << 7;
                result += (Channel2Attenuator20dB ? 1 : 0) << 10;
                result += (MeasureRFSignals ? 1 : 0) << 11;
                result += (Channel1DC ? 1 : 0) << 12;
                result += (Channel2DC ? 1 : 0) << 13;

                return result;
            }
        }

        public ICommandDefinition Clone(uint? newCommandTime = null, uint? newTotalCommandTime = null)
        {
            var result = new Bode100R1CommandDefinition();
            result.CopyValuesFrom(this);

            // The override is applied after copying, so the new command time also passes through
            // the minimum clamp.
            if (newCommandTime.HasValue) result.CommandTime = newCommandTime.Value;
            if (newTotalCommandTime.HasValue) result.TotalCommandTime = newTotalCommandTime.Value;

            return result;
        }

        public void CopyTo(Bode100R1CommandDefinition target)
        {
            target.CopyValuesFrom(this);
        }

        public double CalculateRequiredDelay(ICommandDefinition previousCommand,
            double? minDelay = null)
        {
            // A minDelay of 1 or more wins, while a null or smaller minDelay falls through.
            // Otherwise the delay is 0 when the previous command has the same HardwareDelayIndex.
            // It is 1 when the index differs or the previous command is null or not an
            // IBode100CommandDefinition, because comparing with a null index is false.
            return minDelay >= 1 ? minDelay.Value
                : HardwareDelayIndex == (previousCommand as IBode100CommandDefinition)?.HardwareDelayIndex ? 0
                : 1;
        }

        /// <summary>
        /// Writes in native byte order at fixed offsets with no bounds checks, so the buffer must
        /// hold at least 25 bytes. Bytes that are not written keep their old content, and 32 is
        /// returned as the command length regardless of what was written.
        /// </summary>
        public virtual unsafe int PrepareCommand(Span<byte> buffer)
        {
            fixed (byte* cmdBufferPointer = &buffer.GetPinnableReference())
            {
                // Write command index - 2 bytes
                *(ushort*)cmdBufferPointer = CommandIndex;

                // Write command time - 4 bytes
                *(int*)(cmdBufferPointer + 2) = (int)CommandTime;

                // Write source DDS frequency - 8 bytes
                *(long*)(cmdBufferPointer + 4) = (long)SourceDdsFrequency;

                // Write source DDS degree signal level and enable/disable bit - 2 bytes
                *(ushort*)(cmdBufferPointer + 8) = (ushort)(sourceDdsDacSignalLevel | (DdsPowerOn ? 1 : 0));

                // Write reference DDS frequency - 8 bytes
                *(long*)(cmdBufferPointer + 16) = (long)LocalOscillatorDdsFrequency;

                // Write reference DDS degree signal level and enable/disable bit
                // (only 3 high bits are used, so we have to left shift value 3 bits) - 1 byte
                *(byte*)(cmdBufferPointer + 20) = (byte)(localOscillatorDdsPhaseShift << 3);

                // Write special bits - 4 bytes
                *(uint*)(cmdBufferPointer + 21) = configBits;
            }

            return 32;
        }

        /// <summary>
        /// Moves bits out of the low end of value into the low end of reversed while shifting
        /// reversed left, over 16 rounds. For example, 0x0003 becomes 0xC000.
        /// </summary>
        internal static ushort BitReverse(ushort value)
        {
            ushort reversed = 0;

            for (int i = 0; i < 16; i++)
            {
                reversed <<= 1;
                if ((value & 1) != 0)
                    ++reversed;
                value >>= 1;
            }

            return reversed;
        }

        /// <summary>
        /// Every bit that can reach configBits is set through a property copied here, so the whole
        /// word carries over. Values pass through the setters, so CommandTime is re-clamped and the
        /// phase is re-rounded.
        /// </summary>
        private void CopyValuesFrom(Bode100R1CommandDefinition source)
        {
            Calibration50Ohm = source.Calibration50Ohm;
            CalibrationDC = source.CalibrationDC;
            CalibrationOpen = source.CalibrationOpen;
            CalibrationShort = source.CalibrationShort;
            Channel1Attenuator10dB1 = source.Channel1Attenuator10dB1;
            Channel1Attenuator10dB2 = source.Channel1Attenuator10dB2;
            Channel1Attenuator20dB = source.Channel1Attenuator20dB;
            Channel1DC = source.Channel1DC;
            Channel1ImpedanceBridge = source.Channel1ImpedanceBridge;
            Channel1On = source.Channel1On;
            Channel1Resistor50Ohm = source.Channel1Resistor50Ohm;
            Channel2Attenuator10dB1 = source.Channel2Attenuator10dB1;
            Channel2Attenuator10dB2 = source.Channel2Attenuator10dB2;
            Channel2Attenuator20dB = source.Channel2Attenuator20dB;
            Channel2DC = source.Channel2DC;
            Channel2ImpedanceBridge = source.Channel2ImpedanceBridge;
            Channel2On = source.Channel2On;
            Channel2Resistor50Ohm = source.Channel2Resistor50Ohm;
            CommandIndex = source.CommandIndex;
            CommandTime = source.CommandTime;
            TotalCommandTime = source.TotalCommandTime;
            CommonIn = source.CommonIn;
            LocalOscillatorDdsFrequency = source.LocalOscillatorDdsFrequency;
            LocalOscillatorDdsPhaseShift = source.LocalOscillatorDdsPhaseShift;
            MeasureDetectorSignals = source.MeasureDetectorSignals;
            IntermediateFrequency = source.IntermediateFrequency;
            MeasureRFSignals = source.MeasureRFSignals;
            SourceAttenuator = source.SourceAttenuator;
            DdsPowerOn = source.DdsPowerOn;
            SourceDeviceFrequency = source.SourceDeviceFrequency;
            LocalOscillatorDeviceFrequency = source.LocalOscillatorDeviceFrequency;
            SourceDdsDacSignalLevel = source.SourceDdsDacSignalLevel;
            SourceDdsFrequency = source.SourceDdsFrequency;
        }

        private bool GetConfigBit(int bit)
        {
            return (1 << bit & configBits) != 0;
        }

        private void SetConfigBit(bool val, int bit)
        {
            if (val)
                configBits |= (uint)(1 << bit);
            else
                configBits &= ~(uint)(1 << bit);
        }
    }
}
