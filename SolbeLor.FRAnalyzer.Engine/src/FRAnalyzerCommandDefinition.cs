/*
 * Holds one measurement command's hardware settings and turns them into the values sent to the
 * device. The setters clamp the DAC level and the command time, while CopyTo, the copy constructor
 * and Clone duplicate the full state. PrepareCommand hands two packed values to the three-argument
 * PrepareCommand. CalculateSourceDdsSignalLevel yields a bit-reversed DAC level with power and
 * multiplier flags in its low bits. GetConfigBits merges the attenuator, resistor, measurement and
 * LED flags into one word whose layout depends on the revision, and it also rewrites RedLed and
 * GreenLed as a side effect. CalculateRequiredDelay compares HardwareDelayIndex with the previous
 * command's to choose a delay.
 */
using System;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Extensions;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Enumerations;
using static SolbeLor.BaseCommon.CommonDefinitions;

namespace SolbeLor.FRAnalyzer.Engine
{
    internal class FRAnalyzerCommandDefinition : IUsbChipCommandDefinition
    {
        /// <summary>
        /// These are bit positions inside the 32-bit word built by GetConfigBits. Any bit outside
        /// these positions keeps whatever the source attenuator value put there.
        /// </summary>
        private const byte Channel1Resistor50OhmIndex = 8;
        private const byte Channel2Resistor50OhmIndex = 9;
        private const byte Channel1Attenuator20dBIndex = 10;
        private const byte Channel2Attenuator20dBIndex = 11;
        private const byte Channel1Attenuator10dB1Index = 12;
        private const byte Channel2Attenuator10dB1Index = 13;
        private const byte Channel1Attenuator10dB2Index = 14;
        private const byte Channel2Attenuator10dB2Index = 15;
        private const byte MeasureRFSignalsIndex = 16;
        private const byte MeasureDetectorSignalsIndex = 17;
        private const byte RedLedIndex = 24;
        private const byte GreenLedIndex = 25;
        /// <summary>
        /// Selects the bit mapping in GetConfigBits: 0 uses the inverted legacy layout, 1 or more
        /// inverts the two 50 Ω bits, and a negative value leaves the bits as the properties set
        /// them.
        /// </summary>
        private int revision;
        private ushort sourceDdsDacSignalLevel;
        /// <summary>
        /// Defaults to 50. The setter raises smaller values to MinCommandTime, but CopyTo and Clone
        /// write this field directly.
        /// </summary>
        private uint commandTime = 50;

        public FRAnalyzerCommandDefinition() : this(0) { }

        /// <summary>
        /// With a template, every setting is copied and then the revision is replaced by the
        /// argument. Without one, the command starts with the DDS powered, an invalid command index
        /// and a fixed local oscillator frequency word. The parameterless constructor gives
        /// revision 0 and no template.
        /// </summary>
        public FRAnalyzerCommandDefinition(int revision, FRAnalyzerCommandDefinition deviceConfig = null)
        {
            if (deviceConfig != null)
            {
                deviceConfig.CopyTo(this);
                this.revision = revision;
            }
            else
            {
                this.revision = revision;
                LocalOscillatorDdsFrequency = 0x5555_5555;
                CommandIndex = InvalidCommandIndex;
                DdsPowerOn = true;
            }
        }

        /// <summary>
        /// Typed view over the explicitly implemented ICommandDefinition.SourceAttenuator, which
        /// holds the raw ushort, so both names read and write the same storage.
        /// </summary>
        public SourceAttenuator SourceAttenuator
        {
            get => (SourceAttenuator)(this as ICommandDefinition).SourceAttenuator;
            set => (this as ICommandDefinition).SourceAttenuator = (ushort)value;
        }

        ushort ICommandDefinition.SourceAttenuator { get; set; }

        public bool Channel1Resistor50Ohm { get; set; }

        public bool Channel2Resistor50Ohm { get; set; }

        public bool Channel1Attenuator10dB1 { get; set; }

        public bool Channel2Attenuator10dB1 { get; set; }

        public bool Channel1Attenuator10dB2 { get; set; }

        public bool Channel2Attenuator10dB2 { get; set; }

        public bool Channel1Attenuator20dB { get; set; }

        public bool Channel2Attenuator20dB { get; set; }

        public bool MeasureRFSignals { get; set; }

        public double IntermediateFrequency { get; set; } = 0;

        public bool MeasureDetectorSignals { get; set; }

        public bool RedLed { get; set; }

        public bool GreenLed { get; set; }

        public bool DdsPowerOn { get; set; }

        public ulong LocalOscillatorDdsFrequency { get; set; }

        public double LocalOscillatorDeviceFrequency { get; set; }

        /// <summary>
        /// A value above MaxDdsAdcValue is stored as MaxDdsAdcValue rather than rejected.
        /// </summary>
        public ushort SourceDdsDacSignalLevel
        {
            get => sourceDdsDacSignalLevel;
            set => sourceDdsDacSignalLevel = Math.Min(value, MaxDdsAdcValue);
        }

        public bool SourceDdsMultiplier { get; set; }

        public ulong SourceDdsFrequency { get; set; }

        public double SourceDeviceFrequency { get; set; }

        public ushort CommandIndex { get; set; }

        public uint CommandTime
        {
            get => commandTime;
            set => commandTime = value < MinCommandTime ? MinCommandTime : value;
        }

        public uint MaxCommandTime => CommonFRAnalyzerDefinitions.MaxCommandTime;

        public uint TotalCommandTime { get; set; }

        /// <summary>
        /// Packs three settings into bits 7, 10 and 11 so that two commands can be compared with a
        /// single integer test. For example, Channel1Attenuator20dB together with MeasureRFSignals
        /// gives 128 | 2048 = 2176.
        /// </summary>
        public int HardwareDelayIndex =>
            Convert.ToInt32(Channel1Attenuator20dB) << 7 |
            Convert.ToInt32(Channel2Attenuator20dB) << 10 |
            Convert.ToInt32(MeasureRFSignals) << 11;
        public double DeviceSpecificHardwareDelay => 0D;

        /// <summary>
        /// A minDelay of 1 or more is returned as is, and a null or smaller minDelay is ignored.
        /// Otherwise the result is 0 when the previous command is an FRAnalyzerCommandDefinition
        /// with the same HardwareDelayIndex. It is 1 when the index differs or the previous command
        /// is null or of another type, because the null-conditional then yields null and the
        /// comparison is false.
        /// </summary>
        public double CalculateRequiredDelay(ICommandDefinition previousCommand, double? minDelay = default) =>
            minDelay >= 1 ?
                minDelay.Value :
                HardwareDelayIndex == (previousCommand as FRAnalyzerCommandDefinition)?.HardwareDelayIndex ?
                    0 :
                    1;

        /// <summary>
        /// Prepare the firmware commands.
        /// </summary>
        /// <param name="buffer">Output buffer</param>
        public int PrepareCommand(Span<byte> buffer) => this.PrepareCommand(buffer, CalculateSourceDdsSignalLevel(), GetConfigBits());

        /// <summary>
        /// Copies every setting, including the private revision, command time and DAC level fields,
        /// so the target becomes a full duplicate. The private fields are assigned directly and
        /// skip the setters' clamping. A null target throws ArgumentNullException.
        /// </summary>
        public void CopyTo(FRAnalyzerCommandDefinition deviceConfig)
        {
            if (deviceConfig != null)
            {
                deviceConfig.revision = revision;
                deviceConfig.commandTime = commandTime;
                deviceConfig.TotalCommandTime = TotalCommandTime;
                deviceConfig.SourceDdsFrequency = SourceDdsFrequency;
                deviceConfig.DdsPowerOn = DdsPowerOn;
                deviceConfig.SourceDdsMultiplier = SourceDdsMultiplier;
                deviceConfig.SourceDeviceFrequency = SourceDeviceFrequency;
                deviceConfig.sourceDdsDacSignalLevel = sourceDdsDacSignalLevel;
                deviceConfig.LocalOscillatorDdsFrequency = LocalOscillatorDdsFrequency;
                deviceConfig.LocalOscillatorDeviceFrequency = LocalOscillatorDeviceFrequency;
                deviceConfig.CommandIndex = CommandIndex;
                deviceConfig.SourceAttenuator = SourceAttenuator;
                deviceConfig.Channel1Resistor50Ohm = Channel1Resistor50Ohm;
                deviceConfig.Channel1Attenuator10dB1 = Channel1Attenuator10dB1;
                deviceConfig.Channel1Attenuator10dB2 = Channel1Attenuator10dB2;
                deviceConfig.Channel1Attenuator20dB = Channel1Attenuator20dB;
                deviceConfig.Channel2Resistor50Ohm = Channel2Resistor50Ohm;
                deviceConfig.Channel2Attenuator10dB1 = Channel2Attenuator10dB1;
                deviceConfig.Channel2Attenuator10dB2 = Channel2Attenuator10dB2;
                deviceConfig.Channel2Attenuator20dB = Channel2Attenuator20dB;
                deviceConfig.MeasureRFSignals = MeasureRFSignals;
                deviceConfig.IntermediateFrequency = IntermediateFrequency;
                deviceConfig.MeasureDetectorSignals = MeasureDetectorSignals;
                deviceConfig.RedLed = RedLed;
                deviceConfig.GreenLed = GreenLed;
            }
            else
            {
                throw new ArgumentNullException(Common.NullParameterInMethod);
            }
        }

        /// <summary>
        /// Builds a duplicate through the copy constructor and then optionally swaps in new timing
        /// values. A new command time is stored exactly as given, even when it is below
        /// MinCommandTime.
        /// </summary>
        public ICommandDefinition Clone(uint? newCommandTime = default, uint? newTotalCommandTime = default)
        {
            var clone = new FRAnalyzerCommandDefinition(revision, this);
            if (newCommandTime.HasValue)
            {
                clone.commandTime = newCommandTime.Value;
            }
            if (newTotalCommandTime.HasValue)
            {
                clone.TotalCommandTime = newTotalCommandTime.Value;
            }
            return clone;
        }

        /// <summary>
        /// The shift binds tighter than &amp;, so this tests the single bit at bitPosition; for
        /// example, position 8 checks 0x100.
        /// </summary>
        internal static bool GetConfigBit(uint configBits, byte bitPosition) =>
            (1 << bitPosition & configBits) != 0;

        internal static void SetConfigBit(ref uint configBits, bool value, byte bitPosition)
        {
            if (value)
            {
                configBits |= 1u << bitPosition;
            }
            else
            {
                configBits &= ~(1u << bitPosition);
            }
        }

        /// <summary>
        /// Moves bit i to bit 15 − i by shifting the result left and appending the input's lowest
        /// bit, sixteen times over. For example, 0x0001 becomes 0x8000 and 0x0003 becomes 0xC000.
        /// </summary>
        internal static ushort BitReverse(ushort value)
        {
            ushort retVal = 0;
            for (int i = 0; i < 16; i++)
            {
                retVal <<= 1;
                if ((value & 1) != 0)
                {
                    retVal++;
                }
                value >>= 1;
            }
            return retVal;
        }
        internal static void SetBit(ref ushort value, int position) =>
            value |= (ushort)(1 << position);

        /// <summary>
        /// Has the same effect as SetConfigBit, with the value and position arguments in the other
        /// order.
        /// </summary>
        internal static void SetBit(ref uint answerByte, int pos, bool value) =>
            answerByte = (uint)(value ?
                answerByte | (1 << pos) :
                answerByte & ~(1 << pos));

        /// <summary>
        /// Creates the configuration bits to transmit to the measure device.
        /// </summary>
        /// <returns>Configuration bits</returns>
        private uint GetConfigBits()
        {
            // The raw attenuator value is the starting word. Any of its bits at the positions set
            // below are overwritten by the flag properties.
            uint configBits = (this as ICommandDefinition).SourceAttenuator;
            // Red is on only while the DDS is powered with a nonzero level, and green is on
            // otherwise, so exactly one LED bit is set before the revision-specific changes.
            RedLed = DdsPowerOn && SourceDdsDacSignalLevel > 0;
            GreenLed = !RedLed;
            SetConfigBit(ref configBits, Channel1Resistor50Ohm, Channel1Resistor50OhmIndex);
            SetConfigBit(ref configBits, Channel1Attenuator10dB1, Channel1Attenuator10dB1Index);
            SetConfigBit(ref configBits, Channel1Attenuator10dB2, Channel1Attenuator10dB2Index);
            SetConfigBit(ref configBits, Channel1Attenuator20dB, Channel1Attenuator20dBIndex);
            SetConfigBit(ref configBits, Channel2Resistor50Ohm, Channel2Resistor50OhmIndex);
            SetConfigBit(ref configBits, Channel2Attenuator10dB1, Channel2Attenuator10dB1Index);
            SetConfigBit(ref configBits, Channel2Attenuator10dB2, Channel2Attenuator10dB2Index);
            SetConfigBit(ref configBits, Channel2Attenuator20dB, Channel2Attenuator20dBIndex);
            SetConfigBit(ref configBits, MeasureRFSignals, MeasureRFSignalsIndex);
            SetConfigBit(ref configBits, MeasureDetectorSignals, MeasureDetectorSignalsIndex);
            SetConfigBit(ref configBits, RedLed, RedLedIndex);
            SetConfigBit(ref configBits, GreenLed, GreenLedIndex);
            // Revision 0 inverts both measurement bits and clears both LED bits. It inverts the
            // four 10 dB attenuator bits only when MeasureRFSignals is false, since XOR with false
            // keeps them unchanged. For example, MeasureRFSignals false with
            // Channel1Attenuator10dB1 true leaves bit 16 set and bit 12 cleared.
            if (revision == 0)
            {
                // for backward compatibility
                var measureRfSignalsBit = GetConfigBit(configBits, MeasureRFSignalsIndex);
                SetBit(ref configBits, MeasureRFSignalsIndex, !measureRfSignalsBit);

                var measureDetectorSignalsBit = GetConfigBit(configBits, MeasureDetectorSignalsIndex);
                SetBit(ref configBits, MeasureDetectorSignalsIndex, !measureDetectorSignalsBit);

                var attenuator10dB1Ch1Bit = GetConfigBit(configBits, Channel1Attenuator10dB1Index);
                var attenuator10dB1Ch1Value = !MeasureRFSignals ^ attenuator10dB1Ch1Bit;
                SetBit(ref configBits, Channel1Attenuator10dB1Index, attenuator10dB1Ch1Value);

                var attenuator10dB2Ch1Bit = GetConfigBit(configBits, Channel1Attenuator10dB2Index);
                var attenuator10dB2Ch1Value = !MeasureRFSignals ^ attenuator10dB2Ch1Bit;
                SetBit(ref configBits, Channel1Attenuator10dB2Index, attenuator10dB2Ch1Value);

                var attenuator10dB1Ch2Bit = GetConfigBit(configBits, Channel2Attenuator10dB1Index);
                var attenuator10dB1Ch2Value = !MeasureRFSignals ^ attenuator10dB1Ch2Bit;
                SetBit(ref configBits, Channel2Attenuator10dB1Index, attenuator10dB1Ch2Value);

                var attenuator10dB2Ch2Bit = GetConfigBit(configBits, Channel2Attenuator10dB2Index);
                var attenuator10dB2Ch2Value = !MeasureRFSignals ^ attenuator10dB2Ch2Bit;
                SetBit(ref configBits, Channel2Attenuator10dB2Index, attenuator10dB2Ch2Value);

                SetBit(ref configBits, RedLedIndex, false);
                SetBit(ref configBits, GreenLedIndex, false);
            }
            else if (revision >= 1)
            {
                // Revision 1 and above send both 50 Ω resistor bits inverted, so a true
                // Channel1Resistor50Ohm goes out as a cleared bit 8.
                var channel2AttenuatorBit = GetConfigBit(configBits, Channel1Resistor50OhmIndex);
                SetConfigBit(ref configBits, !channel2AttenuatorBit, Channel1Resistor50OhmIndex);
                var channel1AttenuatorBit = GetConfigBit(configBits, Channel2Resistor50OhmIndex);
                SetConfigBit(ref configBits, !channel1AttenuatorBit, Channel2Resistor50OhmIndex);
            }
            return configBits;
        }

        /// <summary>
        /// Calculate the signal level of the source DDS.
        /// </summary>
        /// <returns>Signal level value</returns>
        private ushort CalculateSourceDdsSignalLevel()
        {
            // First reverse the bits
            ushort adcValue = BitReverse(sourceDdsDacSignalLevel);
            // Right shift 4 bits to mask first 4 bits with 0
            adcValue >>= 4;
            // Left shift 4 bits to get real bits back
            ushort configBits = (ushort)(adcValue << 4);
            // Set power bit
            if (DdsPowerOn)
            {
                // The power flag goes in bit 0, which the masking above freed. Because bits 0–3 of
                // the reversed level come from bits 12–15 of the input, those input bits are
                // discarded. For example, level 1 reverses to 0x8000 and becomes 0x8001 with power
                // on.
                SetBit(ref configBits, 0);
            }
            // Set multiplier bit
            if (SourceDdsMultiplier && DdsPowerOn)
            {
                // The multiplier bit is written only while power is on, so a powered-off DDS has 0
                // in both low bits. Level 1 with both flags gives 0x8003.
                SetBit(ref configBits, 1);
            }
            return configBits;
        }
    }
}
