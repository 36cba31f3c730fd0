/*
 * Holds output power calibration values in memory and copies them to or from the DeviceCalibration
 * section of a Bode500CalibrationData. It keeps three values: a frequency response keyed by a
 * double, a per-attenuator table keyed by Bode500SourceAttenuator, and a nominal output power.
 * Reading from device data adds or overwrites local entries, while writing assigns into the
 * entries that the device data indexes.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Bode500.Engine;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
   internal class OutputPowerCalibrationResults : SynchronizeResultsBase
   {
      public OutputPowerCalibrationResults(ICalibrator calibrator)
      {
         this.OutputAttenuator = new Dictionary<Bode500SourceAttenuator, double>();
         this.OutputPowerFrequencyResponse = new Dictionary<double, double>();

         Calibrator = calibrator;
      }

      public Dictionary<double, double> OutputPowerFrequencyResponse { get; }
      public Dictionary<Bode500SourceAttenuator, double> OutputAttenuator { get; }
      public double OutputPowerNominal { get; set; }

      public override void SynchronizeToDeviceData(SolbeLor.Bode500.MidLayer.Calibration.Bode500CalibrationData deviceData)
      {
         Log.Write(() => string.Format("OutputPowerCalibrationResults.SynchronizeToDeviceData ..."));
         // Each local entry is written into the Value of the device entry with the same key, and
         // keys found only on the device side keep their device values.
         this.OutputAttenuator.ToList().ForEach(kv =>
            deviceData.DeviceCalibration.OutputAttenuator[kv.Key].Value = kv.Value);

         this.OutputPowerFrequencyResponse.ToList().ForEach(kv =>
            deviceData.DeviceCalibration.OutputPowerFrequencyResponse[kv.Key].Value = kv.Value);

         deviceData.DeviceCalibration.OutputPowerNominal.Value = this.OutputPowerNominal;
      }

      public override void SynchronizeFromDeviceData(SolbeLor.Bode500.MidLayer.Calibration.Bode500CalibrationData deviceData)
      {
         this.OutputPowerNominal = deviceData.DeviceCalibration.OutputPowerNominal.Value;

         // Dictionary indexer assignment adds missing keys and replaces existing ones, so local
         // keys that the device lacks survive from earlier syncs.
         deviceData.DeviceCalibration.OutputPowerFrequencyResponse.ToList().ForEach(kv =>
            OutputPowerFrequencyResponse[kv.Key] = kv.Value.Value);

         deviceData.DeviceCalibration.OutputAttenuator.ToList().ForEach(kv =>
            OutputAttenuator[kv.Key] = kv.Value.Value);
      }

      private ICalibrator Calibrator { get; }
   }
}
