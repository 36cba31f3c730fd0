/*
 * Sets up a suite for a measurement mode: mode defaults, calibration values for impedance modes,
 * and the probe pre-processor for gain-phase modes. With keepSettings true, the defaults and
 * calibration values are left alone, but the probe pre-processor replacement still runs.
 */
using System.Linq;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.TaskProcessors;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseMidLayer.Measurement;

public static class ModeConfigurator<T> where T : class, IDeviceConfiguration, new()
{
    public static void ConfigureMode(IMeasurementSuite<T> bodeSuite, MeasurementMode mode, bool keepSettings = false)
    {
        // Impedance modes are recognised by an attribute on the enum value; for other modes
        // calibrationConfiguration stays null and is only touched behind isImpedanceMode checks.
        bool isImpedanceMode = mode.HasAttribute<ImpedanceMeasurementModeAttribute>();
        CalibrationConfiguration calibrationConfiguration = isImpedanceMode ? bodeSuite.CalibrationConfiguration : null;

        if (isImpedanceMode && !keepSettings)
        {
            // Shared impedance defaults that some modes below override; for example,
            // ImpedanceShuntThru ends with ShortDelayTime 0 and RLoad 50.
            calibrationConfiguration.ShortDelayTime = 50;
            calibrationConfiguration.RLoad = 50;
        }

        if (!keepSettings)
            bodeSuite.DeviceConfiguration.ApplyDefaults(mode);

        switch (mode)
        {
            // double port modes
            case MeasurementMode.GainPhase:
                //remove all probe pre processors
                if (bodeSuite.PreProcessors.Any(p => p is ProbePreProcessor))
                {
                    // ToList snapshots the matching processors first, so removing them does not
                    // change the sequence being enumerated. All of them are replaced by one
                    // ProbePreProcessor(1, 1); if none existed, none is added.
                    bodeSuite.PreProcessors.Where(p => p is ProbePreProcessor).ToList().ForEach(bodeSuite.RemovePreProcessor);

                    bodeSuite.AddPreProcessor(new ProbePreProcessor(1, 1));
                }
                break;
            case MeasurementMode.GainPhaseInternal:
                //remove all probe pre processors
                if (bodeSuite.PreProcessors.Any(p => p is ProbePreProcessor))
                {
                    bodeSuite.PreProcessors.Where(p => p is ProbePreProcessor).ToList().ForEach(bodeSuite.RemovePreProcessor);

                    bodeSuite.AddPreProcessor(new ProbePreProcessor(1, 1));
                }
                break;
            //impedance modes
            case MeasurementMode.ImpedanceShuntThru:
                // Keeping settings also leaves ShuntThruSeriesResistor unchanged.
                if (keepSettings) break;
                if (isImpedanceMode)
                {
                    calibrationConfiguration.ShortDelayTime = 0;
                }
                
                bodeSuite.ResultsConfiguration.ShuntThruSeriesResistor = 0;
                break;
            case MeasurementMode.ImpedanceSeriesThru:
                if (!keepSettings && isImpedanceMode)
                    calibrationConfiguration.ShortDelayTime = 0;
                
                break;
            case MeasurementMode.ImpedanceVoltageCurrentGain:
                if (!keepSettings && isImpedanceMode)
                    calibrationConfiguration.ShortDelayTime = 0;

                break;
            case MeasurementMode.ImpedanceOnePort:
            case MeasurementMode.ImpedanceExternalCoupler:
            default:
                break;
        }
    }
}
