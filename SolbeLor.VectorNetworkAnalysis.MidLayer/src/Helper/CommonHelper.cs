/*
 * Fills a device settings object with defaults for a measurement mode, and creates a measurement
 * suite typed to the device family. ApplyDefaultSettings first runs the overall step, which sets
 * the Bode500 attenuators to dB0. It then runs one mode routine chosen by mode and sub mode. Most
 * of those routines write attenuators only for non-Bode500 devices, so the zeroed values stay on
 * Bode500. Stop frequency and short delay time come from private helpers keyed on mode and device
 * type. Settings are changed in place, and only CreateSuite returns a value.
 */
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.FRAnalyzer.MidLayer;
using SolbeLor.Tools.Common.Devices;
using static SolbeLor.Tools.Common.Helper.CommonExtensions;

namespace SolbeLor.VectorNetworkAnalysis.MidLayer.Helper
{
    /// <summary>
    /// Helper functions for internal use
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Picks the configuration type from the handler's DeviceType. Bode100, Bode100R2 and
        /// Bode100R all share Bode100DeviceConfiguration. Any other device type throws
        /// NotSupportedException.
        /// </summary>
        public static IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> CreateSuite(this IMeasurementTaskHandler measurementTaskHandler, MeasurementMode mode)
        {
            switch (measurementTaskHandler.DeviceType)
            {
                case DeviceType.Bode100:
                    return new VnaMeasurementSuite<Bode100DeviceConfiguration>(measurementTaskHandler, mode);
                case DeviceType.Bode100R2:
                    return new VnaMeasurementSuite<Bode100DeviceConfiguration>(measurementTaskHandler, mode);
                case DeviceType.Bode100R:
                    return new VnaMeasurementSuite<Bode100DeviceConfiguration>(measurementTaskHandler, mode);
                case DeviceType.Bode500:
                    return new VnaMeasurementSuite<Bode500DeviceConfiguration>(measurementTaskHandler, mode);
                case DeviceType.FRAnalyzer:
                    return new VnaMeasurementSuite<FRAnalyzerDeviceConfiguration>(measurementTaskHandler, mode);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Resets settings in place: the overall step first, then at most one mode routine, because
        /// a single mode value can match only one of the separate if blocks. For ShuntThru, the
        /// WithRs routine runs only for that sub mode and the plain one otherwise. Free needs
        /// ImpedanceAdapter, ExternalBridge or S11WithExternalCoupler. Any other Free sub mode, or
        /// a mode not listed, gets only the overall step. applyOverAllSettings matters only for the
        /// two gain-phase modes.
        /// </summary>
        public static void ApplyDefaultSettings(this MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings, MeasurementSubMode parameter = default, bool applyOverAllSettings = false)
        {
            // Has to run before the mode routine, because those routines leave Bode500 attenuators
            // alone, so the dB0 written here is what a Bode500 ends up with.
            ApplyOverallDefaults(deviceType, settings);

            // S11OnePort is tested before the plain OnePort branch, because the else-if catches
            // every other OnePort sub mode.
            if (mode == MeasurementMode.OnePort && parameter == MeasurementSubMode.S11OnePort)
            {
                ApplyS11OnePortDefaults(mode, deviceType, settings);
            }
            else if (mode == MeasurementMode.OnePort)
            {
                ApplyOnePortDefaults(mode, deviceType, settings);
            }
            if (mode == MeasurementMode.GainPhaseInternal)
            {
                ApplyGainPhaseInternalDefaults(mode, deviceType, settings, applyOverAllSettings);
            }
            if (mode == MeasurementMode.GainPhase)
            {
                ApplyGainPhaseDefaults(mode, deviceType, settings, applyOverAllSettings);
            }
            if (mode == MeasurementMode.VoltageCurrentGain)
            {
                ApplyVoltageCurrentGainDefaults(mode, deviceType, settings);
            }
            if (mode == MeasurementMode.ShuntThru)
            {
                if (parameter == MeasurementSubMode.ShuntThruWithRs)
                {
                    ApplyShuntThruWithRsDefaults(mode, deviceType, settings);
                }
                else
                {
                    ApplyShuntThruDefaults(mode, deviceType, settings);
                }
            }
            if (mode == MeasurementMode.SeriesThru)
            {
                ApplySeriesThruDefaults(mode, deviceType, settings);
            }
            if (mode == MeasurementMode.Free && parameter == MeasurementSubMode.ImpedanceAdapter)
            {
                ApplyImpedanceAdapterDefaults(settings);
            }
            if (mode == MeasurementMode.Free && parameter == MeasurementSubMode.ExternalBridge)
            {
                ApplyExternalBridgeDefaults(mode, deviceType, settings);
            }
            if (mode == MeasurementMode.Free && parameter == MeasurementSubMode.S11WithExternalCoupler)
            {
                ApplyS11ExternalCouplerDefaults(mode, deviceType, settings);
            }
        }
        /// <summary>
        /// Acts only for Bode500, where all four gain and impedance attenuators get dB0. Other
        /// devices are left untouched here and get their attenuators from the mode routine.
        /// </summary>
        private static void ApplyOverallDefaults(DeviceType deviceType, IDeviceSettings settings)
        {
            if (deviceType.IsBode500())
            {
                // set impedance and gain attenuator to nonNegative values for Bode500
                settings.GainAttenuatorChannel1 = (settings.ImpedanceAttenuatorChannel1 = Attenuation.dB0);
                settings.GainAttenuatorChannel2 = (settings.ImpedanceAttenuatorChannel2 = Attenuation.dB0);
            }
        }

        /// <summary>
        /// Gives a linear sweep starting at the kHz()-scaled 100, with a 1 kHz receiver bandwidth,
        /// channel 1 at one megohm and channel 2 at fifty ohms. OnePort is not special-cased in
        /// DefaultStopFrequency, so the stop frequency depends only on the device: 450 MHz for
        /// Bode500, 30 MHz for FRAnalyzer and 40 MHz for the Bode100 variants.
        /// </summary>
        private static void ApplyS11OnePortDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0.kHz();
            settings.StopFrequency = mode.DefaultStopFrequency(deviceType);
            settings.NumberOfPoints = 201;
            settings.SweepMode = SweepMode.Linear;
            settings.ReceiverBandwidth = ReceiverBandwidth.kHz1;
            settings.SourceLevelDBm = 0.0;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.ImpedanceTerminationChannel1 = Termination.OneMegOhm;
            settings.ImpedanceTerminationChannel2 = Termination.FiftyOhm;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = deviceType.DefaultShortDelayTime();
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            // Non-Bode500 devices get 10 dB on both impedance attenuators, while Bode500 keeps the
            // dB0 from the overall step.
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB10;
                settings.ImpedanceAttenuatorChannel2 = Attenuation.dB10;
            }
        }

        /// <summary>
        /// Differs from the S11 variant by a logarithmic sweep from an unscaled 100.0, a 300 Hz
        /// bandwidth and one megohm termination on both channels.
        /// </summary>
        private static void ApplyOnePortDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0;
            settings.StopFrequency = mode.DefaultStopFrequency(deviceType);
            settings.NumberOfPoints = 201;
            settings.SweepMode = SweepMode.Logarithmic;
            settings.ReceiverBandwidth = ReceiverBandwidth.Hz300;
            settings.SourceLevelDBm = 0.0;
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB10;
                settings.ImpedanceAttenuatorChannel2 = Attenuation.dB10;
            }
            settings.ImpedanceTerminationChannel1 = Termination.OneMegOhm;
            settings.ImpedanceTerminationChannel2 = Termination.OneMegOhm;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = deviceType.DefaultShortDelayTime();
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
        }

        /// <summary>
        /// Gives a linear sweep from the kHz()-scaled 100 with a 1 kHz bandwidth, uneven gain
        /// attenuators (10 dB on channel 1, 20 dB on channel 2) and a fifty-ohm termination on
        /// channel 2. Z0, short delay time and load resistor are written only when
        /// applyOverAllSettings is true; otherwise the values already in settings are kept.
        /// </summary>
        private static void ApplyGainPhaseInternalDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings, bool applyOverAllSettings)
        {
            settings.StartFrequency = 100.0.kHz();
            settings.StopFrequency = DefaultStopFrequency(mode, deviceType);
            settings.NumberOfPoints = 201;
            settings.SweepMode = SweepMode.Linear;
            settings.ReceiverBandwidth = ReceiverBandwidth.kHz1;
            if (!deviceType.IsBode500())
            {
                settings.GainAttenuatorChannel1 = Attenuation.dB10;
                settings.GainAttenuatorChannel2 = Attenuation.dB20;
            }
            settings.SourceLevelDBm = 0.0;
            settings.GainTerminationChannel1 = Termination.OneMegOhm;
            settings.GainTerminationChannel2 = Termination.FiftyOhm;
            settings.GainProbeFactorChannel1 = 1.0;
            settings.GainProbeFactorChannel2 = 1.0;
            if (applyOverAllSettings)
            {
                settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
                settings.ShortDelayTime = deviceType.DefaultShortDelayTime();
                settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            }
        }

        /// <summary>
        /// The only routine that starts at 10.0, and its stop frequency is a fixed 1 MHz on every
        /// device. Unlike the internal variant, it resets DutDelay and does not write
        /// SourceLevelDBm, so the source level already in settings stays.
        /// </summary>
        private static void ApplyGainPhaseDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings, bool applyOverAllSettings)
        {
            settings.StartFrequency = 10.0;
            settings.StopFrequency = DefaultStopFrequency(mode, deviceType);
            settings.NumberOfPoints = 201;
            settings.SweepMode = SweepMode.Logarithmic;
            settings.ReceiverBandwidth = ReceiverBandwidth.Hz300;
            if (!deviceType.IsBode500())
            {
                settings.GainAttenuatorChannel1 = Attenuation.dB20;
                settings.GainAttenuatorChannel2 = Attenuation.dB20;
            }
            settings.GainTerminationChannel1 = Termination.OneMegOhm;
            settings.GainTerminationChannel2 = Termination.OneMegOhm;
            settings.GainProbeFactorChannel1 = 1.0;
            settings.GainProbeFactorChannel2 = 1.0;
            settings.DutDelay = 0.0;
            if (applyOverAllSettings)
            {
                settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
                settings.ShortDelayTime = deviceType.DefaultShortDelayTime();
                settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            }
        }

        /// <summary>
        /// Uses the impedance-side channel settings with 20 dB attenuators, and its stop frequency
        /// is 10 MHz on every device. ShortDelayTime is forced to 0.0 rather than the device
        /// default.
        /// </summary>
        private static void ApplyVoltageCurrentGainDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0;
            settings.StopFrequency = DefaultStopFrequency(mode, deviceType);
            settings.NumberOfPoints = 201;
            settings.SweepMode = SweepMode.Logarithmic;
            settings.ReceiverBandwidth = ReceiverBandwidth.Hz300;
            settings.SourceLevelDBm = 0.0;
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB20;
                settings.ImpedanceAttenuatorChannel2 = Attenuation.dB20;
            }
            settings.ImpedanceTerminationChannel1 = Termination.OneMegOhm;
            settings.ImpedanceTerminationChannel2 = Termination.OneMegOhm;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = 0.0;
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            settings.DutDelay = 0.0;
        }

        /// <summary>
        /// Reuses the shunt-thru defaults unchanged. The SeriesThru mode passed on falls through to
        /// the device-keyed stop frequency, just as ShuntThru does, so the result is identical.
        /// </summary>
        private static void ApplySeriesThruDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            ApplyShuntThruDefaults(mode, deviceType, settings);
        }

        /// <summary>
        /// Gives a logarithmic sweep, 10 dB on channel 1 and 20 dB on channel 2 for non-Bode500
        /// devices, and a fifty-ohm termination on channel 2. ShortDelayTime and DutDelay are both
        /// zeroed.
        /// </summary>
        private static void ApplyShuntThruDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0;
            settings.StopFrequency = DefaultStopFrequency(mode, deviceType);
            settings.NumberOfPoints = 201;
            settings.SweepMode = SweepMode.Logarithmic;
            settings.ReceiverBandwidth = ReceiverBandwidth.Hz300;
            settings.SourceLevelDBm = 0.0;
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB10;
                settings.ImpedanceAttenuatorChannel2 = Attenuation.dB20;
            }
            settings.ImpedanceTerminationChannel1 = Termination.OneMegOhm;
            settings.ImpedanceTerminationChannel2 = Termination.FiftyOhm;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = 0.0;
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            settings.DutDelay = 0.0;
        }

        /// <summary>
        /// Order matters: the shunt-thru defaults run first, and then channel 1's attenuator is
        /// raised to 20 dB on non-Bode500 devices. In the other order, the base routine would put
        /// it back to 10 dB.
        /// </summary>
        private static void ApplyShuntThruWithRsDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            ApplyShuntThruDefaults(mode, deviceType, settings);
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB20;
            }
        }

        /// <summary>
        /// Ignores mode and device type. The stop frequency is a fixed 40 MHz, SourceLevelDBm is
        /// 13.0, and both attenuators are dB0 on every device. Short delay and load resistor use
        /// the adapter-specific constants rather than the general ones.
        /// </summary>
        private static void ApplyImpedanceAdapterDefaults(IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0;
            settings.StopFrequency = 40.0.MHz();
            settings.SweepMode = SweepMode.Logarithmic;
            settings.NumberOfPoints = 201;
            settings.SourceLevelDBm = 13.0;
            settings.ReceiverBandwidth = ReceiverBandwidth.Hz300;
            settings.ImpedanceAttenuatorChannel1 = Attenuation.dB0;
            settings.ImpedanceAttenuatorChannel2 = Attenuation.dB0;
            settings.ImpedanceTerminationChannel1 = Termination.OneMegOhm;
            settings.ImpedanceTerminationChannel2 = Termination.OneMegOhm;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = CommonDefinitions.DefaultShortDelayTimeImpedanceAdapter;
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistorImpedanceAdapter;
            settings.DutDelay = 0.0;
        }

        /// <summary>
        /// Gives a logarithmic sweep with a device-keyed stop frequency, 20 dB on both impedance
        /// attenuators for non-Bode500 devices, one megohm on both channels and the device's
        /// default short delay time.
        /// </summary>
        private static void ApplyExternalBridgeDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0;
            settings.StopFrequency = DefaultStopFrequency(mode, deviceType);
            settings.SweepMode = SweepMode.Logarithmic;
            settings.NumberOfPoints = 201;
            settings.SourceLevelDBm = 13.0;
            settings.ReceiverBandwidth = ReceiverBandwidth.Hz300;
            settings.SourceLevelDBm = 0.0;
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB20;
                settings.ImpedanceAttenuatorChannel2 = Attenuation.dB20;
            }
            settings.ImpedanceTerminationChannel1 = Termination.OneMegOhm;
            settings.ImpedanceTerminationChannel2 = Termination.OneMegOhm;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = deviceType.DefaultShortDelayTime();
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            settings.DutDelay = 0.0;
        }

        /// <summary>
        /// Follows the S11 one-port sweep (linear, kHz()-scaled 100 start, 1 kHz bandwidth), but
        /// terminates both channels at fifty ohms and uses 20 dB attenuators on non-Bode500
        /// devices.
        /// </summary>
        private static void ApplyS11ExternalCouplerDefaults(MeasurementMode mode, DeviceType deviceType, IDeviceSettings settings)
        {
            settings.StartFrequency = 100.0.kHz();
            settings.StopFrequency = DefaultStopFrequency(mode, deviceType);
            settings.SweepMode = SweepMode.Linear;
            settings.NumberOfPoints = 201;
            settings.SourceLevelDBm = 0.0;
            settings.ReceiverBandwidth = ReceiverBandwidth.kHz1;
            if (!deviceType.IsBode500())
            {
                settings.ImpedanceAttenuatorChannel1 = Attenuation.dB20;
                settings.ImpedanceAttenuatorChannel2 = Attenuation.dB20;
            }
            settings.ImpedanceTerminationChannel1 = Termination.FiftyOhm;
            settings.ImpedanceTerminationChannel2 = Termination.FiftyOhm;
            settings.ImpedanceProbeFactorChannel1 = 1.0;
            settings.ImpedanceProbeFactorChannel2 = 1.0;
            settings.NominalImpedanceZ0 = CommonDefinitions.DefaultNominalImpedanceZ0;
            settings.ShortDelayTime = deviceType.DefaultShortDelayTime();
            settings.LoadResistor = CommonDefinitions.DefaultLoadResistor;
            settings.DutDelay = 0.0;
        }

        /// <summary>
        /// Mode is checked before device: GainPhase yields 1 MHz and VoltageCurrentGain yields 10
        /// MHz. Every other mode falls through to the device check: 450 MHz for Bode500, 30 MHz for
        /// FRAnalyzer and 40 MHz otherwise. For example, ShuntThru on a Bode100R returns 40 MHz,
        /// while GainPhase on a Bode500 returns 1 MHz.
        /// </summary>
        private static double DefaultStopFrequency(this MeasurementMode measurementMode, DeviceType deviceType)
        {
            if (measurementMode == MeasurementMode.GainPhase)
            {
                return 1.0.MHz();
            }
            if (measurementMode == MeasurementMode.VoltageCurrentGain)
            {
                return 10.0.MHz();
            }
            if (deviceType.IsBode500())
            {
                return 450.0.MHz();
            }
            if (deviceType == DeviceType.FRAnalyzer)
            {
                return 30.0.MHz();
            }
            return 40.0.MHz();
        }

        /// <summary>
        /// Every device except Bode500 shares CommonDefinitions.DefaultShortDelayTime, and Bode500
        /// gets the literal 4.3E-11.
        /// </summary>
        private static double DefaultShortDelayTime(this DeviceType deviceType)
        {
            if (!deviceType.IsBode500())
            {
                return CommonDefinitions.DefaultShortDelayTime;
            }
            return 4.3E-11;
        }

        /// <summary>
        /// Both branches come down to a comparison with Bode500, so this is true only for that
        /// type, and false for the Bode100 variants and FRAnalyzer.
        /// </summary>
        private static bool IsBode500(this DeviceType deviceType)
        {
            if (deviceType != DeviceType.Bode500)
            {
                return deviceType == DeviceType.Bode500;
            }
            return true;
        }
    }
}
