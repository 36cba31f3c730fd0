/*
 * Starts a source attenuator calibration at the frequency held by a SourceCalibration. It then
 * reads back the 5, 10 and 20 dB attenuator deviations from the calibrator's Results.
 * SourceFrequency is read when the wrapped work runs, so a change made to the passed
 * SourceCalibration before execution takes effect.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.BaseCalibrator.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
   internal class SourceAttenuatorCalibration
   {
      public SourceCalibration SourceCalibration { get; }
      public SourceAttenuatorCalibrationResults Results { get; }

      public SourceAttenuatorCalibration(ICalibrator calibrator, ScpiDevice scpiDevice,
         SourceCalibration sourceCalibration)
      {
         this.SourceCalibration = sourceCalibration;
         this.ScpiDevice = scpiDevice;
         this.Calibrator = calibrator;
         Results = new SourceAttenuatorCalibrationResults(Calibrator);
      }

      /// <summary>
      /// Execute a source attenuator calibration 
      /// </summary>
      public void PerformExecuteAsOpc()
      {
         // PerformExecute is passed to ScpiDevice.AsOpc as a method group rather than called here.
         ScpiDevice.AsOpc(PerformExecute);
      }

      private void PerformExecute()
      {
         Calibrator.PerformSourceAttenuatorCalibration(SourceCalibration.SourceFrequency);
      }

      private ICalibrator Calibrator { get; }
      private ScpiDevice ScpiDevice { get; }
   }

   internal class SourceAttenuatorCalibrationResults
   {
      public SourceAttenuatorCalibrationResults(ICalibrator calibrator)
      {
         Calibrator = calibrator;
      }

      /// <summary>
      /// Each getter reads the calibrator's current Results on access, so the values change
      /// whenever a later calibration updates them.
      /// </summary>
      public double Deviation5Decibel { get { return this.Calibrator.Results.SourceAttenuatorDeviation5dB; } }
      public double Deviation10Decibel { get { return this.Calibrator.Results.SourceAttenuatorDeviation10dB; } }
      public double Deviation20Decibel { get { return this.Calibrator.Results.SourceAttenuatorDeviation20dB; } }

      private ICalibrator Calibrator { get; }
   }

}
