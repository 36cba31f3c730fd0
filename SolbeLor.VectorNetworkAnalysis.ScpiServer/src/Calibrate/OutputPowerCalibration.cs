/*
 * Runs an output power measurement on the calibrator at a configurable frequency with two
 * attenuator settings. It hands syncing of the stored output power values to an
 * OutputPowerCalibrationResults built over the same calibrator. Callers set Frequency, Attenuator1
 * and Attenuator2 beforehand, because PerformSet reads them only when the wrapped work runs.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
   internal class OutputPowerCalibration : IApplyCalibratorValues
   {

      /// <summary>
      /// Defaults to RefrenceFrequency, 1000, until a caller changes it.
      /// </summary>
      public double Frequency { get; set; } = RefrenceFrequency;
      public double Attenuator1 { get; set; } = 7;
      public double Attenuator2 { get; set; } = 7;

      public const double RefrenceFrequency = 1000;

      public OutputPowerCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
      {
         this.ScpiDevice = scpiDevice;
         this.Calibrator = calibrator;
         Results = new OutputPowerCalibrationResults(Calibrator);
      }

      public void PerformSetAsOpc(bool isSourceOn = true)
      {
         // The measurement is passed to ScpiDevice.AsOpc as a delegate, so isSourceOn is captured
         // now and the property values are read whenever AsOpc invokes it.
         ScpiDevice.AsOpc(() => { PerformSet(isSourceOn); });
      }

      private void PerformSet(bool isSourceOn)
      {
         Calibrator.PerformSourcePowerMeasurement(Frequency, Attenuator1, Attenuator2, isSourceOn);
      }

      public void SynchronizeToDeviceData(SolbeLor.Bode500.MidLayer.Calibration.Bode500CalibrationData deviceData)
      {
         Results.SynchronizeToDeviceData(deviceData);
      }

      public void SynchronizeFromDeviceData(SolbeLor.Bode500.MidLayer.Calibration.Bode500CalibrationData deviceData)
      {
         Results.SynchronizeFromDeviceData(deviceData);
      }

      public OutputPowerCalibrationResults Results { get; }

      private ICalibrator Calibrator { get; }
      private ScpiDevice ScpiDevice { get; }
   }
}
