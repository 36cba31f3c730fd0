/*
 * Calibration model for revision 2 Bode100 hardware. It checks and reads a flash calibration
 * image, then derives the clock rates and level references from the reference frequency fQ and the
 * stored deviations. It also turns requested output frequencies into 32-bit DDS words.
 * PrepareBaseValues caches fQ/2^32, fDds/2^32 and their reciprocals, and SetDdsFrequency uses only
 * those caches, so they must be refreshed whenever fQ changes. Fixed calibration grids are kept as
 * lists, and CreateFrequencyConfiguration hands the current fSAdc to each new
 * Bode100R2FrequencyConfiguration.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.Tools.Common.Helper;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace SolbeLor.Bode100.MidLayer
{
    /// <inheritdoc />
    internal class Bode100R2DeviceCalibration : Bode100DeviceCalibrationBase
    {
        /// <summary>
        /// Cached quotients of the reference clock (fQ) and the DDS clock (fDds) with 2^32; they
        /// hold 0 until PrepareBaseValues sets them.
        /// </summary>
        private double fQDividedByTwoTimes32;
        private double twoTimes32DividedByFq;
        private double fDdsDividedByTwoTimes32;
        private double twoTimes32DividedByFDds;

        /// <inheritdoc />
        public override ReceiverBandwidth MaxSwitchoverRangeBandwidth =>
            (ReceiverBandwidth)CommonBode100R2Definitions.MaxSwitchoverRangeBandwidth;

        /// <inheritdoc />
        public override double fQ
        {
            // The setter ignores an unchanged value, so PropertyChanged fires only on a real
            // change; the scaling in PrepareBaseValues goes through it, while the derived values
            // there read the backing field.
            get => _fQ;
            protected set
            {
                if (_fQ == value)
                    return;
                _fQ = value;
                OnPropertyChanged();
            }
        }
        
        /// <inheritdoc />
        public override double MaxAFFrequency => CommonBode100R2Definitions.MaxAFFrequency;

        /// <inheritdoc />
        public override double MinRFFrequency => CommonBode100R2Definitions.MinRFFrequency;

        /// <inheritdoc />
        public override ReceiverBandwidth MaxBandwidth => ReceiverBandwidth.UpTo5MHz;

        /// <inheritdoc />
        internal override bool RequiresAcCouplingCorrection => true;
        
        /// <inheritdoc />
        internal override List<double> BodeCalibrationFrequencies => BodeCalibrationFrequenciesList;

        /// <inheritdoc />
        internal override FrequencyConfiguration CreateFrequencyConfiguration(
            IReadOnlyDeviceConfiguration setup,
            IEnumerable<ISamplesProcessor>? filterQueue)
        {
            // The new configuration gets whatever fSAdc holds at call time, which
            // PrepareBaseValues sets to fQ / 256; a null filter queue is passed on as is.
            return new Bode100R2FrequencyConfiguration(setup, filterQueue, fSAdc);
        }

        /// <inheritdoc />
        protected override void PrepareBaseValues()
        {
            // Scales the current fQ by its deviation in parts per million, so fQ must hold the
            // nominal value beforehand. Example: 25 MHz with a deviation of 2 gives 25,000,050 Hz,
            // then fSAdc = 97,656.4453125 Hz and fDds = 150,000,300 Hz.
            fQ *= 1 + DeviationValues[Deviation.FQ] * 1e-6;
            fSAdc = _fQ / 256;
            fDds = _fQ * 6;

            // The dB steps and PNom take their deviations as added offsets, while VRef, VRefDds1
            // and the AC input times take theirs as relative factors; e.g. a VRef deviation of
            // 0.01 gives 2.525.
            D5dB = 5.0 + DeviationValues[Deviation.D5Db];
            D10dB = 10.0 + DeviationValues[Deviation.D10Db];
            D20dB = 20.0 + DeviationValues[Deviation.D20Db];
            VRef = 2.5 * (1 + DeviationValues[Deviation.VRef]);
            VRefDds1 = 1.25 * (1 + DeviationValues[Deviation.VRefDDS1]);
            PNom = 11 + DeviationValues[Deviation.PNom];
            ACInputTimeChannel1 = 0.22 * (1 + DeviationValues[Deviation.ACInputCH1]);
            ACInputTimeChannel2 = 0.22 * (1 + DeviationValues[Deviation.ACInputCH2]);
            // These caches must be computed after fQ and fDds above are final.
            fQDividedByTwoTimes32 = _fQ / TwoTimes32;
            fDdsDividedByTwoTimes32 = fDds / TwoTimes32;
            twoTimes32DividedByFq = TwoTimes32 / _fQ;
            twoTimes32DividedByFDds = TwoTimes32 / fDds;
        }

        /// <inheritdoc />
        internal override bool CheckIsValidFlash(ReadOnlySpan<byte> flash)
        {
            // The length is checked before any byte is indexed; after that only bytes 9 and 11 are
            // tested, and both must be zero.
            if (flash.Length < CommonBode100R2Definitions.CalibrationBufferSize)
                return false;
            if (flash[9] != 0)
                return false;
            if (flash[11] != 0)
                return false;
            return true;
        }

        /// <inheritdoc />
        internal override void ReadHardwareRevision(ReadOnlySpan<byte> flash)
        {
            // Byte 10 is taken unchanged as the revision, 0 to 255.
            HardwareRevision = Convert.ToInt32(flash[10]);
        }

        /// <inheritdoc />
        internal override void ReadSourceDeviationValues(ReadOnlySpan<byte> flash)
        {
            // A non-zero byte 31 replaces fQ with that many whole megahertz, e.g. 24 gives 24 MHz;
            // zero keeps the 25 MHz default. This happens before the base reads the remaining
            // deviations.
            if (flash[31] > 0)
                fQ = flash[31] * 1.MHz();
            base.ReadSourceDeviationValues(flash);
        }

        /// <summary>
        /// Initializes the attenuator frequencies from the static array of attenuator frequencies.
        /// </summary>
        protected override void DefineAttenuatorFrequencies()
        {
            // Copies the instance array, so nothing done through AttenuatorFrequencies can change
            // it.
            AttenuatorFrequencies = ImmutableList.ToImmutableList(attenuatorFrequencies);
        }

        /// <summary>
        /// Defines a static list of calibration frequencies used for SGain and FRec.
        /// </summary>
        protected override void DefineGainPhaseCalibrationFrequencies()
        {
            // ToImmutableList copies the shared static list, so later edits to that list do not
            // reach this property.
            GainPhaseCalibrationFrequencies = ImmutableList.ToImmutableList(GainPhaseCalibrationFrequenciesList);
        }

        /// <inheritdoc />
        protected override void SetDdsFrequency(MeasurementTask task, IReadOnlyDeviceConfiguration setup,
            IBode100CommandDefinition config)
        {
            var intermediateFrequency = task.FrequencyConfiguration.IntermediateFrequency;
            var outputFrequency = setup.Frequency;

            uint ddsValue;
            double actualFrequency;
            // At or below the switchover, fQ clocks the source DDS; above it, fDds does.
            // Convert.ToUInt32 rounds to the nearest integer (ties to even) and throws
            // OverflowException outside the uint range. Example at fQ = 25 MHz: 1 MHz gives
            // 171,798,691.84, which rounds to 171,798,692 and yields about 1,000,000.0009 Hz.
            if (outputFrequency <= CommonDefinitions.DdsMultiplierSwitchoverFrequency)
            {
                config.SourceDdsMultiplier = false;
                ddsValue = Convert.ToUInt32(twoTimes32DividedByFq * outputFrequency);
                actualFrequency = ddsValue * fQDividedByTwoTimes32;
            }
            else
            {
                config.SourceDdsMultiplier = true;
                // On this branch one step is fDds / 2^32, about 0.035 Hz at 150 MHz.
                ddsValue = Convert.ToUInt32(twoTimes32DividedByFDds * outputFrequency);
                actualFrequency = ddsValue * fDdsDividedByTwoTimes32;

                // DDS for higher frequencies with one or two LO's
                if (task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.TwoLO)
                {
                    // The second LO sits one intermediate frequency above the already quantized
                    // source frequency and is then quantized again on the same fDds grid.
                    var twoLO = actualFrequency + intermediateFrequency;
                    var actualLO2DdsValue = Convert.ToUInt32(twoTimes32DividedByFDds * twoLO);
                    var actualLO2Frequency = actualLO2DdsValue * fDdsDividedByTwoTimes32;

                    config.LocalOscillatorDdsFrequency = actualLO2DdsValue;
                    config.LocalOscillatorDeviceFrequency = actualLO2Frequency;
                }
                else
                {
                    // DDS does not affect anything if one LO is used
                    config.LocalOscillatorDdsFrequency = 2863;
                }
            }

            // Both branches reach here, so the source word and its actual frequency are always
            // written, while the LO fields are set only on the fDds branch.
            config.SourceDdsFrequency = ddsValue;
            config.SourceDeviceFrequency = actualFrequency;
        }

        #region R2 Calibration Data
        /// <summary>
        /// Instance field initializers run before the base constructor, so this default and the
        /// grids below are already set when overrides run during construction.
        /// </summary>
        private double _fQ = 25.MHz();

        /// <summary>
        /// 4,294,967,296: the full range of the 32-bit DDS word.
        /// </summary>
        private static readonly double TwoTimes32 = Math.Pow(2, 32);

        /// <summary>
        /// The first entry, 30000.00003, also appears in BodeCalibrationFrequenciesList, next to a
        /// separate 30000 entry.
        /// </summary>
        internal override List<double> RFCalibrationFrequencies { get; } = new()
        {
            30000.00003,
            50.kHz(),
            70.kHz(),
            100.kHz(),
            150.kHz(),
            200.kHz(),
            250.kHz(),
            300.kHz(),
            400.kHz(),
            500.kHz(),
            600.kHz(),
            700.kHz(),
            850.kHz(),
            1.MHz(),
            1.25.MHz(),
            1.5.MHz(),
            1.75.MHz(),
            2.MHz(),
            2.5.MHz(),
            3.MHz(),
            4.MHz(),
            5.MHz(),
            7.MHz(),
            8.5.MHz(),
            10.MHz(),
            12.5.MHz(),
            15.MHz(),
            17.5.MHz(),
            20.MHz(),
            22.5.MHz(),
            25.MHz(),
            27.5.MHz(),
            30.MHz(),
            32.5.MHz(),
            35.MHz(),
            37.5.MHz(),
            40.MHz(),
            45.MHz(),
            50.MHz()
        };

        internal override List<double> ImpedanceCalibrationFrequencies { get; } = new()
        {
            0,
            5.MHz(),
            10.MHz(),
            15.MHz(),
            20.MHz(),
            25.MHz(),
            30.MHz(),
            35.MHz(),
            40.MHz(),
            45.MHz(),
            50.MHz()
        };
        
        /// <summary>
        /// This list is static and mutable, so every instance shares it;
        /// GainPhaseCalibrationFrequencies gets an immutable copy.
        /// </summary>
        internal static List<double> GainPhaseCalibrationFrequenciesList { get; } = new()
        {
            0,
            1.MHz(),
            5.MHz(),
            10.MHz(),
            15.MHz(),
            20.MHz(),
            25.MHz(),
            30.MHz(),
            35.MHz(),
            40.MHz(),
            45.MHz(),
            50.MHz()
        };

        /// <summary>
        /// BodeCalibrationFrequencies returns this static list directly, so a change made through
        /// any instance is seen by all.
        /// </summary>
        internal static List<double> BodeCalibrationFrequenciesList { get; } = new()
        {
            1,
            2,
            5,
            10,
            20,
            50,
            100,
            200,
            500,
            700,
            1000,
            2000,
            3000,
            5000,
            6000,
            7000,
            10000,
            15000,
            18000,
            20000,
            22700,
            30000,
            30000.00003,
            50000,
            70000,
            100000,
            150000,
            200000,
            300000,
            500000,
            700000,
            1000000,
            1500000,
            2000000,
            3000000,
            4000000,
            5000000,
            6000000,
            7000000,
            8000000,
            9000000,
            10000000,
            11000000,
            12000000,
            13000000,
            14000000,
            15000000,
            16000000,
            17000000,
            18000000,
            19000000,
            20000000,
            21000000,
            22000000,
            23000000,
            24000000,
            25000000,
            26000000,
            27000000,
            28000000,
            29000000,
            30000000,
            31000000,
            32000000,
            33000000,
            34000000,
            35000000,
            36000000,
            37000000,
            38000000,
            39000000,
            40000000,
            41000000,
            42000000,
            43000000,
            44000000,
            45000000,
            46000000,
            47000000,
            48000000,
            49000000,
            50000000,
        };
        
        /// <summary>
        /// 30 kHz, 50 MHz, 15 kHz and 30 kHz each also appear in BodeCalibrationFrequenciesList.
        /// </summary>
        internal override double PhaseShiftFrequencyForAFAttenuators { get; } = 30000;
        
        internal override double PhaseShiftFrequencyForRFAttenuators { get; } = 50000000;

        internal override double AFGainLowDeviationFrequency { get; } = 15.kHz();

        internal override double AFGainHighDeviationFrequency { get; } = 30.kHz();

        /// <summary>
        /// 33 points from 0 to 50 MHz.
        /// </summary>
        private readonly double[] attenuatorFrequencies =
        [
            0,
            1000,
            2000,
            3000,
            5000,
            7000,
            10000,
            15000,
            20000,
            30000,
            50000,
            70000,
            100000,
            150000,
            200000,
            300000,
            500000,
            700000,
            1000000,
            1500000,
            2000000,
            3000000,
            5000000,
            7000000,
            10000000,
            15000000,
            20000000,
            25000000,
            30000000,
            35000000,
            40000000,
            45000000,
            50000000
        ];

        #endregion

        /// <summary>
        /// Starts with an empty Delays table and loads no flash; the flash constructor runs this
        /// first.
        /// </summary>
        internal Bode100R2DeviceCalibration()
        {
            Delays = new Dictionary<DelayType, double>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Bode100R2DeviceCalibration"/> class.
        /// </summary>
        /// <param name="flash">A flash memory image containing all hardware calibration data.</param>
        /// <exception cref="ArgumentException">The flash memory image does not contain valid calibration data.</exception>
        public Bode100R2DeviceCalibration(ReadOnlySpan<byte> flash) : this()
        {
            // A failed load becomes an ArgumentException, so this constructor never returns an
            // object whose image did not load.
            if (!LoadFromFlashImage(flash))
                throw new ArgumentException(Exceptions.InvalidFlashData);
        }
    }
}
