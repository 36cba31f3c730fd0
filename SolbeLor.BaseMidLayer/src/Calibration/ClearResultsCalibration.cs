/*
 * A calibration that, when enabled, replaces each measurement task's result with NaN in both
 * complex parts instead of correcting it. Its mode and multi-mode are fixed and their setters
 * throw. It offers no correction values or impedance, and every instance shares one fixed GUID.
 */
using System.Collections.Concurrent;
using System.Numerics;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Calibration;

internal class ClearResultsCalibration : ICalibration
{
	public Guid Id { get; } = ClearResultsId;


	public CalibrationMode Mode { get => CalibrationMode.FullRange; set => throw new NotSupportedException(); }


	public bool IsEnabled { get; set; }


	public CalibrationMultiMode CalibrationMultiMode
	{
		get => CalibrationMultiMode.Auto;
		set => throw new NotSupportedException();
	}


	public DateTime DatePerformed => default;


	public Dictionary<CalibrationType, Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>>
		CorrectionValues => null;


	public bool IsImpedanceAvailable => false;


	public void ApplyCalibration(IMeasurementTask task)
	{
		// When disabled, the task's result is left as it was.
		if ( IsEnabled )
			task.Result = new Complex(double.NaN, double.NaN);
	}


	public ConcurrentDictionary<Guid, Dictionary<CalibrationType, Dictionary<double, Complex>>>
		InterpolatedCalibrationValues { get; } = new();


	public static Guid ClearResultsId { get; } = Guid.Parse("5E5B28E2-332D-4F54-B5EF-FC01CE830EEE");
}
