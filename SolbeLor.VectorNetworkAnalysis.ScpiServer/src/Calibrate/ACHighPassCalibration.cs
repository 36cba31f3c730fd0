/*
 * Runs the calibrator's AC input time measurement at a settable frequency (5 by default) through
 * the SCPI device's AsOpc call. Calibration data passes to and from the device through a results
 * object built on the same calibrator. A frequency of 0 or NaN is refused with a settings conflict
 * error instead of measuring.
 */
using SolbeLor.Bode500.Calibrator;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
  internal class ACHighPassCalibration: IApplyCalibratorValues
  {
    public void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
    {
      this.Results.SynchronizeToDeviceData(deviceData);
    }

    public void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
    {
      this.Results.SynchronizeFromDeviceData(deviceData);
    }

    public ACHighPassCalibrationResults Results { get; }
    public ACHighPassCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
    {
      this.ScpiDevice = scpiDevice;
      this.Calibrator = calibrator;
      
      this.Results = new ACHighPassCalibrationResults(this.Calibrator);
      
    }

    public double Frequency { get; set; } = 5;

    public void PerformExecuteAsOpc()
    {
      this.ScpiDevice.AsOpc(this.PerformExecute);
    }

    private ICalibrator Calibrator { get; }

    private ScpiDevice ScpiDevice { get; }

    private void PerformExecute()
    {
      if (!CheckExecuteParameters()) return;

      this.Calibrator.PerformAcInputTimeMeasurement(this.Frequency);
    }
    private bool CheckExecuteParameters()
    {
      // Only 0 and NaN are refused; negative or infinite frequencies reach the calibrator
      // unchanged.
      if (this.Frequency.Equals(0) || double.IsNaN(this.Frequency))
      {
        this.ScpiDevice.AddError(new SettingsConflictError(ErrorMessages.MissingACHighPassFrequency));
        return false;
      }
      
      return true;
    }
  }
}
