/*
 * Holds one Bode 100 R2 measurement command, made of switch flags, source and local oscillator
 * frequencies, a DAC level and timing, and turns it into bytes. PrepareCommand packs the flags
 * into a 32-bit config word with GetConfigBits and builds a 16-bit level word with
 * CalculateSourceDdsSignalLevel. It then hands both to ICommandDefinition.PrepareCommand to fill
 * the buffer. HardwareDelayIndex and CalculateRequiredDelay compare consecutive commands to pick a
 * settling delay. CopyTo and Clone make copies, and Clone can replace the two timing values.
 */
using System.Diagnostics.CodeAnalysis;

using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.BaseEngine.Extensions;
using static SolbeLor.BaseCommon.CommonBode100R2Definitions;

namespace SolbeLor.Bode100.Engine
{

    internal class Bode100R2CommandDefinition : IBode100CommandDefinition
    {
        /// <summary>
        /// Bit positions in the GetConfigBits word. Positions 0 to 2, 6 and 7 are not listed, so
        /// they keep the raw SourceAttenuator bits. Positions 26 to 31 stay zero because the
        /// starting value is only 16 bits wide.
        /// </summary>
        private const byte Calibration50OhmIndex = 3;
        private const byte CalibrationShortIndex = 4;
        private const byte CalibrationOpenIndex = 5;
        private const byte Channel1OnIndex = 8;
        private const byte Channel2OnIndex = 9;
        private const byte Channel1Resistor50OhmIndex = 10;
        private const byte Channel2Resistor50OhmIndex = 11;
        private const byte Channel2ImpedanceBridgeIndex = 12;
        private const byte Channel1ImpedanceBridgeIndex = 13;
        private const byte CommonInIndex = 14;
        private const byte CalibrationDCIndex = 15;
        private const byte Channel1DCIndex = 16;
        private const byte Channel2DCIndex = 17;
        private const byte Channel1Attenuator20dBIndex = 18;
        private const byte Channel2Attenuator20dBIndex = 19;
        private const byte Channel1Attenuator10dB1Index = 20;
        private const byte Channel2Attenuator10dB1Index = 21;
        private const byte Channel1Attenuator10dB2Index = 22;
        private const byte Channel2Attenuator10dB2Index = 23;
        private const byte MeasureRFSignalsIndex = 24;
        private const byte MeasureDetectorSignalsIndex = 25;

        private int revision;
        private ushort sourceDdsDacSignalLevel;
        /// <summary>
        /// The initial 50 does not pass through the CommandTime setter's minimum check, and
        /// constructors without a deviceConfig leave it in place.
        /// </summary>
        private uint commandTime = 50;

        public Bode100R2CommandDefinition()
            : this(0)
        {
        }

        /// <summary>
        /// With deviceConfig, everything is first copied from it and the revision argument then
        /// replaces the copied revision, so (3, other) equals other except for revision 3. Without
        /// it, only the defaults below are set and every other property keeps its type default of
        /// false or 0.
        /// </summary>
        public Bode100R2CommandDefinition(int revision = 0, Bode100R2CommandDefinition deviceConfig = null)
        {
            if (deviceConfig != null)
            {
                deviceConfig.CopyTo(this);
                this.revision = revision;
            }
            else
            {
                this.revision = revision;
                LocalOscillatorDdsFrequency = 1431655765;
                CommandIndex = CommonDefinitions.InvalidCommandIndex;
                DdsPowerOn = true;
                CalibrationDC = false;
            }
        }

        /// <summary>
        /// Typed view of the raw ushort stored by the explicit ICommandDefinition.SourceAttenuator,
        /// so both share one value; GetConfigBits uses that raw value as the low bits of the config
        /// word.
        /// </summary>
        public SourceAttenuator SourceAttenuator
        {
            get => (SourceAttenuator)((ICommandDefinition)this).SourceAttenuator;
            set => ((ICommandDefinition)this).SourceAttenuator = (ushort)value;
        }

        ushort ICommandDefinition.SourceAttenuator { get; set; }
        public bool Calibration50Ohm { get; set; }
        public bool CalibrationShort { get; set; }
        public bool CalibrationOpen { get; set; }
        public bool Channel1On { get; set; }
        public bool Channel2On { get; set; }
        public bool Channel1Resistor50Ohm { get; set; }
        public bool Channel2Resistor50Ohm { get; set; }
        public bool Channel2ImpedanceBridge { get; set; }
        public bool Channel1ImpedanceBridge { get; set; }
        public bool CommonIn { get; set; }
        public bool CalibrationDC { get; set; }
        public bool Channel1DC { get; set; }
        public bool Channel2DC { get; set; }
        public bool Channel1Attenuator20dB { get; set; }
        public bool Channel2Attenuator20dB { get; set; }
        public bool Channel1Attenuator10dB1 { get; set; }
        public bool Channel2Attenuator10dB1 { get; set; }
        public bool Channel1Attenuator10dB2 { get; set; }
        public bool Channel2Attenuator10dB2 { get; set; }
        public bool MeasureRFSignals { get; set; }
        public bool MeasureDetectorSignals { get; set; }
        public double IntermediateFrequency { get; set; }
        public ulong LocalOscillatorDdsFrequency { get; set; }
        public double LocalOscillatorDeviceFrequency { get; set; }
        public bool DdsPowerOn { get; set; }
        public bool SourceDdsMultiplier { get; set; }

        public ushort SourceDdsDacSignalLevel
        {
            get => sourceDdsDacSignalLevel;
            // Values above CommonDefinitions.MaxDdsAdcValue are stored as that maximum.
            set => sourceDdsDacSignalLevel = Math.Min(value, CommonDefinitions.MaxDdsAdcValue);
        }

        public ulong SourceDdsFrequency { get; set; }
        public double SourceDeviceFrequency { get; set; }
        public ushort CommandIndex { get; set; }

        public uint CommandTime
        {
            get => commandTime;
            // Values below CommonDefinitions.MinCommandTime are raised to it; values above
            // MaxCommandTime are stored unchanged.
            set => commandTime = value >= CommonDefinitions.MinCommandTime ? value : CommonDefinitions.MinCommandTime;
        }

        public uint MaxCommandTime => BaseCommon.CommonBode100R2Definitions.MaxCommandTime;
        public uint TotalCommandTime { get; set; }

        /// <summary>
        /// Packs seven flags into the distinct bits 0, 1, 7, 10, 11, 12 and 13, so equal numbers
        /// mean equal states of these flags. For example, Channel1Resistor50Ohm plus Channel1DC
        /// gives 1 + 4096 = 4097. No other property affects the result.
        /// </summary>
        public int HardwareDelayIndex =>
            (Channel1Resistor50Ohm ? 1 : 0) +
            ((Channel2Resistor50Ohm ? 1 : 0) << 1) +
            ((Channel1Attenuator20dB ? 1 : 0) << 7) +
            ((Channel2Attenuator20dB ? 1 : 0) << 10) +
            ((MeasureRFSignals ? 1 : 0) << 11) +
            ((Channel1DC ? 1 : 0) << 12) +
            ((Channel2DC ? 1 : 0) << 13);

        public double DeviceSpecificHardwareDelay => 0.0;

        public double CalculateRequiredDelay(ICommandDefinition previousCommand, double? minDelay = null)
        {
            // A minDelay of 1 or more is returned as is; null or smaller values fall through,
            // because null >= 1 is false. The result is then 0 only when the previous command is
            // an IBode100CommandDefinition with the same HardwareDelayIndex. A null or other
            // previous command compares against a null int? and so gives 1.
            return minDelay >= 1 ?
                minDelay.Value :
                (HardwareDelayIndex == (previousCommand as IBode100CommandDefinition)?.HardwareDelayIndex ? 0 : 1);
        }

        public int PrepareCommand(Span<byte> buffer)
        {
            // Both words are computed at call time from the current properties; the buffer layout
            // and the returned count come from ICommandDefinition.PrepareCommand.
            return ((ICommandDefinition)this).PrepareCommand(buffer, CalculateSourceDdsSignalLevel(), GetConfigBits());
        }

        /// <summary>
        /// Copies every settable property and the private revision through the setters, so the
        /// target's DAC level and command time clamps apply again. A null target throws
        /// ArgumentNullException.
        /// </summary>
        public void CopyTo(Bode100R2CommandDefinition deviceConfig)
        {
            if (deviceConfig != null)
            {
                deviceConfig.revision = revision;
                deviceConfig.Calibration50Ohm = Calibration50Ohm;
                deviceConfig.CalibrationDC = CalibrationDC;
                deviceConfig.CalibrationOpen = CalibrationOpen;
                deviceConfig.CalibrationShort = CalibrationShort;
                deviceConfig.Channel1Attenuator10dB1 = Channel1Attenuator10dB1;
                deviceConfig.Channel1Attenuator10dB2 = Channel1Attenuator10dB2;
                deviceConfig.Channel1Attenuator20dB = Channel1Attenuator20dB;
                deviceConfig.Channel1DC = Channel1DC;
                deviceConfig.Channel1ImpedanceBridge = Channel1ImpedanceBridge;
                deviceConfig.Channel1On = Channel1On;
                deviceConfig.Channel1Resistor50Ohm = Channel1Resistor50Ohm;
                deviceConfig.Channel2Attenuator10dB1 = Channel2Attenuator10dB1;
                deviceConfig.Channel2Attenuator10dB2 = Channel2Attenuator10dB2;
                deviceConfig.Channel2Attenuator20dB = Channel2Attenuator20dB;
                deviceConfig.Channel2DC = Channel2DC;
                deviceConfig.Channel2ImpedanceBridge = Channel2ImpedanceBridge;
                deviceConfig.Channel2On = Channel2On;
                deviceConfig.Channel2Resistor50Ohm = Channel2Resistor50Ohm;
                deviceConfig.CommandIndex = CommandIndex;
                deviceConfig.CommandTime = CommandTime;
                deviceConfig.TotalCommandTime = TotalCommandTime;
                deviceConfig.CommonIn = CommonIn;
                deviceConfig.IntermediateFrequency = IntermediateFrequency;
                deviceConfig.DdsPowerOn = DdsPowerOn;
                deviceConfig.LocalOscillatorDdsFrequency = LocalOscillatorDdsFrequency;
                deviceConfig.MeasureDetectorSignals = MeasureDetectorSignals;
                deviceConfig.MeasureRFSignals = MeasureRFSignals;
                deviceConfig.SourceAttenuator = SourceAttenuator;
                deviceConfig.SourceDdsDacSignalLevel = SourceDdsDacSignalLevel;
                deviceConfig.SourceDdsFrequency = SourceDdsFrequency;
                deviceConfig.SourceDdsMultiplier = SourceDdsMultiplier;
                deviceConfig.SourceDeviceFrequency = SourceDeviceFrequency;
                deviceConfig.LocalOscillatorDeviceFrequency = LocalOscillatorDeviceFrequency;
            }
            else
            {
                throw new ArgumentNullException(Common.NullParameterInMethod);
            }
        }

        public ICommandDefinition Clone(uint? newCommandTime = null, uint? newTotalCommandTime = null)
        {
            var rtn = new Bode100R2CommandDefinition(revision, this);
            if (newCommandTime != null)
            {
                // Writes the backing field directly, so the value is kept as given, without the
                // CommandTime setter's minimum.
                rtn.commandTime = newCommandTime.Value;
            }
            if (newTotalCommandTime != null)
            {
                rtn.TotalCommandTime = newTotalCommandTime.Value;
            }
            return rtn;
        }

        /// <summary>
        /// Changes exactly one bit and leaves the others, so the order of calls for distinct
        /// positions does not matter.
        /// </summary>
        private static void SetConfigBit(ref uint configBits, bool value, byte bitPosition)
        {
            if (value)
            {
                configBits |= (1u << bitPosition);
            }
            else
            {
                configBits &= ~(1u << bitPosition);
            }
        }

        private uint GetConfigBits()
        {
            // Starting from the raw attenuator keeps its bits in the positions not overwritten
            // below. For example, raw 2 with only Channel1On true gives 2 + 32 (bit 5, because
            // CalibrationOpen is false) + 256 (bit 8) = 290.
            uint rtn = ((ICommandDefinition)this).SourceAttenuator;

            SetConfigBit(ref rtn, Calibration50Ohm, Calibration50OhmIndex);
            SetConfigBit(ref rtn, CalibrationShort, CalibrationShortIndex);
            // Inverted: bit 5 is set when CalibrationOpen is false.
            SetConfigBit(ref rtn, !CalibrationOpen, CalibrationOpenIndex);
            SetConfigBit(ref rtn, Channel1On, Channel1OnIndex);
            SetConfigBit(ref rtn, Channel2On, Channel2OnIndex);
            SetConfigBit(ref rtn, Channel1Resistor50Ohm, Channel1Resistor50OhmIndex);
            SetConfigBit(ref rtn, Channel2Resistor50Ohm, Channel2Resistor50OhmIndex);
            SetConfigBit(ref rtn, Channel2ImpedanceBridge, Channel2ImpedanceBridgeIndex);
            SetConfigBit(ref rtn, Channel1ImpedanceBridge, Channel1ImpedanceBridgeIndex);
            SetConfigBit(ref rtn, CommonIn, CommonInIndex);
            SetConfigBit(ref rtn, CalibrationDC, CalibrationDCIndex);
            SetConfigBit(ref rtn, Channel1DC, Channel1DCIndex);
            SetConfigBit(ref rtn, Channel2DC, Channel2DCIndex);
            SetConfigBit(ref rtn, Channel1Attenuator20dB, Channel1Attenuator20dBIndex);
            SetConfigBit(ref rtn, Channel2Attenuator20dB, Channel2Attenuator20dBIndex);
            SetConfigBit(ref rtn, Channel1Attenuator10dB1, Channel1Attenuator10dB1Index);
            SetConfigBit(ref rtn, Channel2Attenuator10dB1, Channel2Attenuator10dB1Index);
            SetConfigBit(ref rtn, Channel1Attenuator10dB2, Channel1Attenuator10dB2Index);
            SetConfigBit(ref rtn, Channel2Attenuator10dB2, Channel2Attenuator10dB2Index);
            SetConfigBit(ref rtn, MeasureRFSignals, MeasureRFSignalsIndex);
            SetConfigBit(ref rtn, MeasureDetectorSignals, MeasureDetectorSignalsIndex);

            return rtn;
        }

        private ushort CalculateSourceDdsSignalLevel()
        {
            // The level is taken through BitReverse, and the shift pair below then clears its low
            // four bits, leaving positions 0 to 3 for flags.
            var level = (ushort)sourceDdsDacSignalLevel.BitReverse();

            level >>= 4;
            var rtn = (ushort)(level << 4);

            if (DdsPowerOn)
            {
                rtn = rtn.SetBit(0);
            }

            // SetBit(1) needs DdsPowerOn as well as SourceDdsMultiplier, so the multiplier flag is
            // dropped while power is off.
            if (SourceDdsMultiplier && DdsPowerOn)
            {
                rtn = rtn.SetBit(1);
            }

            return rtn;
        }
    }
}
