/*
 * Holds the calibration constants of an R1 Bode 100 and turns requested frequencies into DDS
 * numbers. CheckIsValidFlash validates a flash image and stores the device revision from it.
 * PrepareBaseValues converts deviation values read from flash into corrected clock, attenuator and
 * reference values, and caches two ratios. SetDdsFrequency uses those ratios to quantize the
 * source frequency and, for the RF mixer algorithm, a local oscillator offset from it. Fixed
 * frequency tables define the calibration and attenuator sample points.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode.Engine.Interfaces;
using SolbeLor.Tools.Common.Helper;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace SolbeLor.Bode100.MidLayer
{
    internal class Bode100R1DeviceCalibration : Bode100DeviceCalibrationBase
    {
        /// <summary>
        /// 2^32 = 4294967296, the scale used in both cached DDS ratios.
        /// </summary>
        private static readonly double TwoTimes32 = Math.Pow(2, 32);

        private double fDdsDividedByTwoTimes32;
        private double twoTimes32DividedByFDds;
        private int deviceRevision;

        /// <summary>
        /// Some points come in pairs 0.001 apart, such as 3000 and 3000.001, so two entries sit at
        /// nearly the same frequency. These lists are static and mutable, so a change affects every
        /// instance.
        /// </summary>
        internal static List<double> BodeCalibrationFrequenciesList { get; } = new()
        {
            1, 2, 5, 10, 20, 50, 100, 200, 500, 700, 
            1000, 2000, 3000, 3000.001, 5000, 5000.001, 6000, 6000.001, 7000, 10000,
            10000.001, 15000, 18000, 18000.001, 20000, 22700, 22700.001, 30000, 50000, 70000,
            100000, 150000, 200000, 300000, 500000, 700000, 1000000, 1500000, 2000000, 3000000,
            4000000, 5000000, 6000000, 7000000, 8000000, 9000000, 10000000, 11000000, 12000000, 13000000,
            14000000, 15000000, 16000000, 17000000, 18000000, 19000000, 20000000, 21000000, 22000000, 23000000,
            24000000, 25000000, 26000000, 27000000, 28000000, 29000000, 30000000, 31000000, 32000000, 33000000,
            34000000, 35000000, 36000000, 37000000, 38000000, 39000000, 40000000, 41000000, 42000000, 43000000,
            44000000, 45000000, 46000000, 47000000, 48000000, 49000000, 50000000
        };

        internal static List<double> RFCalibrationFrequenciesList { get; } = new List<double>
        {
            20000.001, 50000, 70000, 100000, 150000, 200000, 250000, 300000, 400000, 500000,
            600000, 700000, 850000, 1000000, 1250000, 1500000, 1750000, 2000000, 2500000, 3000000,
            4000000, 5000000, 7000000, 8500000, 10000000, 12500000, 15000000, 17500000, 20000000, 22500000,
            25000000, 27500000, 30000000, 32500000, 35000000, 37500000, 40000000, 45000000, 50000000
        };

        /// <summary>
        /// Both lists start at 0 and step by 5000000 up to 50000000; the gain/phase list also has a
        /// 1000000 point.
        /// </summary>
        internal static List<double> ImpedanceCalibrationFrequenciesList { get; } = new List<double> { 0, 5000000, 10000000, 15000000, 20000000, 25000000, 30000000, 35000000, 40000000, 45000000, 50000000 };

        internal static List<double> GainPhaseCalibrationFrequenciesList { get; } = new List<double> { 0, 1000000, 5000000, 10000000, 15000000, 20000000, 25000000, 30000000, 35000000, 40000000, 45000000, 50000000 };

        /// <summary>
        /// The default is 25 MHz until the setter changes it; PrepareBaseValues multiplies it by
        /// six to get fDds.
        /// </summary>
        private double fQValue = CommonExtensions.MHz(25);
        /// <summary>
        /// DefineAttenuatorFrequencies copies this array into an immutable list, so later reads do
        /// not see the array itself.
        /// </summary>
        private readonly double[] attenuatorFrequencies = {
            0, 1000, 2000, 3000, 5000, 7000, 10000, 15000, 20000, 30000, 50000
            , 70000, 100000, 150000, 200000, 300000, 500000, 700000, 1000000, 1500000
            , 2000000, 3000000, 5000000, 7000000, 10000000, 15000000, 20000000, 25000000, 30000000, 35000000
            , 40000000, 45000000, 50000000
        };
        internal override double PhaseShiftFrequencyForAFAttenuators { get; } = CommonExtensions.kHz(20.0);
        internal override double PhaseShiftFrequencyForRFAttenuators { get; } = CommonExtensions.MHz(40.0);
        internal override double AFGainLowDeviationFrequency { get; } = CommonExtensions.kHz(10);
        internal override double AFGainHighDeviationFrequency { get; } = CommonExtensions.kHz(20);
        public override ReceiverBandwidth MaxSwitchoverRangeBandwidth => (ReceiverBandwidth)CommonBode100R1Definitions.MaxSwitchoverRangeBandwidth;

        public override double fQ
        {
            get => fQValue;
            protected set
            {
                // Notifies only on a real change, so assigning the same value raises no event.
                if (fQValue == value) return;
                fQValue = value;
                OnPropertyChanged();
            }
        }
        public override double MaxAFFrequency => CommonBode100R1Definitions.MaxAFFrequency;
        public override double MinRFFrequency => CommonBode100R1Definitions.MinRFFrequency;
        public override ReceiverBandwidth MaxBandwidth => ReceiverBandwidth.Bandwidth3MHz;

        public int DeviceRevision
        {
            get => deviceRevision;
            set
            {
                if (deviceRevision == value) return;
                deviceRevision = value;
                // RequiresAcCouplingCorrection is derived from this value, so its change is
                // announced too.
                OnPropertyChanged(nameof(RequiresAcCouplingCorrection));
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Correction is needed for every revision except 0x10, which is the lowest value
        /// CheckIsValidFlash accepts.
        /// </summary>
        internal override bool RequiresAcCouplingCorrection => !(DeviceRevision == 0x10);

        /// <summary>
        /// Delays starts empty, and the flash constructor chains here before loading.
        /// </summary>
        internal Bode100R1DeviceCalibration()
      => Delays = new Dictionary<DelayType, double>();

        public Bode100R1DeviceCalibration(ReadOnlySpan<byte> flash) : this()
        {
            // If LoadFromFlashImage rejects the image, the constructor throws rather than
            // returning a partly loaded calibration.
            if (!LoadFromFlashImage(flash))
                throw new ArgumentException(Exceptions.InvalidFlashData);
        }

        internal override FrequencyConfiguration CreateFrequencyConfiguration(IReadOnlyDeviceConfiguration setup, IEnumerable<ISamplesProcessor> filterQueue) => new Bode100R1FrequencyConfiguration(setup, filterQueue, fSAdc);

        internal override List<double> BodeCalibrationFrequencies => BodeCalibrationFrequenciesList;
        internal override List<double> RFCalibrationFrequencies => RFCalibrationFrequenciesList;
        internal override List<double> ImpedanceCalibrationFrequencies => ImpedanceCalibrationFrequenciesList;

        internal override void ReadMinMaxValues(ReadOnlySpan<byte> flash)
        {
            base.ReadMinMaxValues(flash);
            // The frequency limits and minimum power from the base reader are replaced by R1
            // constants.
            MinMaxValues[MinMaxValue.MinFrequency] = CommonBode100R1Definitions.MinFrequency;
            MinMaxValues[MinMaxValue.MaxFrequency] = CommonBode100R1Definitions.MaxFrequency;
            MinMaxValues[MinMaxValue.MinPower] = CommonBode100R1Definitions.OutputLevelMin;
        }

        protected override void PrepareBaseValues()
        {
            // Deviation0 and Deviation1 are parts per million. With fQ 25 MHz and Deviation0 = 10,
            // fDds = 150 MHz × 1.00001 = 150.0015 MHz. The dB values are additive offsets, and the
            // reference voltages use relative factors.
            fDds = fQ * 6.0 * (1.0 + DeviationValues[Deviation.Deviation0] * 1.0e-6);
            fSAdc = CommonExtensions.kHz(50) * (1.0 + DeviationValues[Deviation.Deviation1] * 1.0e-6);
            D5dB = 5.0 + DeviationValues[Deviation.Deviation2];
            D10dB = 10.0 + DeviationValues[Deviation.Deviation3];
            D20dB = 20.0 + DeviationValues[Deviation.Deviation4];
            VRef = 2.5 * (1.0 + DeviationValues[Deviation.Deviation5]);
            VRefDds1 = 1.25 * (1.0 + DeviationValues[Deviation.Deviation6]);
            PNom = 11.0 + DeviationValues[Deviation.Deviation7];
            // The AC input time base is 0.47 for revision 0x10 and 0.22 otherwise, so
            // DeviceRevision must be set before this runs.
            ACInputTimeChannel1 = (DeviceRevision == 0x10 ? 0.47 : 0.22) * (1.0 + DeviationValues[Deviation.Deviation8]);
            ACInputTimeChannel2 = (DeviceRevision == 0x10 ? 0.47 : 0.22) * (1.0 + DeviationValues[Deviation.Deviation9]);

            // Cached for SetDdsFrequency. Until this runs both ratios are zero, and every DDS
            // number would come out as 0.
            fDdsDividedByTwoTimes32 = fDds / TwoTimes32;
            twoTimes32DividedByFDds = TwoTimes32 / fDds;
        }

        internal override bool CheckIsValidFlash(ReadOnlySpan<byte> flash)
        {
            // Accepts an image of at least 2047 bytes whose bytes 9 and 11 are zero and whose byte
            // 10 lies in 16..31.
            if (flash.Length < 2047)
            {
                return false;
            }

            if (flash[9] != (byte)0)
            {
                return false;
            }
            
            byte b = flash[10];
            if (b < 16 || b > 31)
            {
                return false;
            }
            
            if (flash[11] != (byte)0)
            {
                return false;
            }
            
            // Although this is a check, success stores byte 10 as DeviceRevision, which also
            // changes RequiresAcCouplingCorrection.
            DeviceRevision = b;
            
            return true;
        }

        internal override void ReadHardwareRevision(ReadOnlySpan<byte> flash)
        {
            // The flash argument is unused and the value comes from SerialNumber, which must
            // already be filled; e.g. a character code of 68 gives revision 2.
            HardwareRevision = SerialNumber[5] - 66;
        }

        internal override void ReadSourceDeviationValues(ReadOnlySpan<byte> flash)
        {
            // The byte is reinterpreted as signed, so 0xFF becomes -1 ppm. It is set before the
            // base reader runs.
            DeviationValues[Deviation.Deviation1] = (sbyte)flash[33];
            base.ReadSourceDeviationValues(flash);
        }

        protected override void DefineAttenuatorFrequencies() => AttenuatorFrequencies = attenuatorFrequencies.ToImmutableList();
        protected override void DefineGainPhaseCalibrationFrequencies() => GainPhaseCalibrationFrequencies = GainPhaseCalibrationFrequenciesList.ToImmutableList();

        protected override void SetDdsFrequency(MeasurementTask task, IReadOnlyDeviceConfiguration setup, IBode100CommandDefinition config)
        {
            double frequency = setup.Frequency;
            // DDS number = round(f × 2^32 / fDds). Convert.ToUInt32 rounds to nearest and throws
            // OverflowException outside the uint range. With fDds 150 MHz and f 1 MHz, 28633115.31
            // becomes 28633115, and deviceFrequency comes back as about 999999.99 Hz.
            uint ddsNumber = Convert.ToUInt32(twoTimes32DividedByFDds * frequency);
            double deviceFrequency = ddsNumber * fDdsDividedByTwoTimes32;

            config.SourceDdsFrequency = ddsNumber;
            config.SourceDeviceFrequency = deviceFrequency;

            if (task.FrequencyConfiguration.Algorithm == MeasurementAlgorithm.MixerForRF)
            {
                double intermediateFrequency = task.FrequencyConfiguration.IntermediateFrequency;
                // The local oscillator is offset from the quantized device frequency rather than
                // the requested one, so it sits one intermediate frequency above the actual source
                // output before its own quantization.
                double localOscillatorFrequency = deviceFrequency + intermediateFrequency;

                uint localOscillatorDdsNumber = Convert.ToUInt32(twoTimes32DividedByFDds * localOscillatorFrequency);
                double localOscillatorDeviceFrequency = localOscillatorDdsNumber * fDdsDividedByTwoTimes32;

                config.LocalOscillatorDdsFrequency = localOscillatorDdsNumber;
                config.LocalOscillatorDeviceFrequency = localOscillatorDeviceFrequency;
            }
            else
            {
                // Without the mixer, the local oscillator number is a fixed constant and
                // LocalOscillatorDeviceFrequency is left unchanged.
                config.LocalOscillatorDdsFrequency = 0xB2F;
            }
        }
    }
}
