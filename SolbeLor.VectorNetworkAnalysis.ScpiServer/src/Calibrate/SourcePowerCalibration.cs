/*
 * Drives source power calibration on the calibrator in two ways: a ranged calibration between a
 * minimum and a maximum power, and a single source power measurement chosen by a nullable flag at
 * the SourceCalibration frequency. Both actions are wrapped in ScpiDevice.AsOpc.
 * SourcePowerCalibrationResults reads DdsReferenceDeviation and SourcePowerDeviation straight from
 * the calibrator's Results.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using Mono.Unix.Native;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
   internal class SourcePowerCalibration
   {
      public SourcePowerCalibrationResults Results { get; }
      public SourceCalibration SourceCalibration { get; }

      public SourcePowerCalibration(ICalibrator calibrator, ScpiDevice scpiDevice, SourceCalibration sourceCalibration)
      {
         this.SourceCalibration = sourceCalibration;
         this.ScpiDevice = scpiDevice;
         this.Calibrator = calibrator;
         Results = new SourcePowerCalibrationResults(Calibrator);
      }

      /// <summary>
      /// Execute a source power calibration
      /// </summary>
      /// <param name="minPower">The minimum power to use in calibration</param>
      /// <param name="maxPower">The maximum power to use in calibration</param>
      public void PerformExecuteAsOpc(double minPower, double maxPower)
      {
         // The lambda captures minPower and maxPower and passes them unchanged to the calibrator;
         // no range check is done here.
         ScpiDevice.AsOpc(() => { PerformExecute(minPower, maxPower); });
      }

      /// <summary>
      /// Performs a measurement of the max / min source power.
      /// </summary>
      /// <param name="minPower"></param>
      public void PerformSetAsOpc(bool? minPower)
      {
         ScpiDevice.AsOpc(() => { PerformSet(minPower); });
      }

      private ICalibrator Calibrator { get; }
      private ScpiDevice ScpiDevice { get; }

      private void PerformSet(bool? minPower)
      {
         // The nullable flag goes to the calibrator as it is, and SourceFrequency is read at call
         // time, not at construction.
         Calibrator.PerformSourcePowerMeasurement(minPower, SourceCalibration.SourceFrequency);
      }

      private void PerformExecute(double minPower, double maxPower)
      {
         Calibrator.PerformSourcePowerCalibration(minPower, maxPower);
      }
   }

   internal class SourcePowerCalibrationResults
   {
      public SourcePowerCalibrationResults(ICalibrator calibrator)
      {
         Calibrator = calibrator;
      }

      /// <summary>
      /// Neither value is cached; each access reads the calibrator's current Results.
      /// </summary>
      public double DdsReferenceDeviation { get { return this.Calibrator.Results.DdsReferenceDeviation; } }
      public double SourcePowerDeviation { get { return this.Calibrator.Results.SourcePowerDeviation; } }

      private ICalibrator Calibrator { get; }
   }
}
