/*
 * Bridges ExternalCalibration's async load and save to a synchronous serializer interface by
 * blocking on each through AsyncPump.
 */
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.FileManagement.Interfaces;

namespace SolbeLor.BaseMidLayer.Calibration;

public class CalibrationSerializer : IFileContentSerializer<ExternalCalibration>
{
	public ExternalCalibration Read(Stream source)
	{
		ExternalCalibration calibration = new();

		if ( AsyncPump.Run(async () => await calibration.LoadCalibrationAsync(source)) )
			return calibration;

		// Reached when LoadCalibrationAsync reports false, so a failed load never hands back the
		// calibration object.
		throw new InvalidDataException();
	}

	/// <summary>
	/// The cast throws InvalidCastException when content is not an ExternalCalibration.
	/// </summary>
	public bool Write(IFileContent content, Stream target) =>
		AsyncPump.Run(async () => await ((ExternalCalibration)content).SaveCalibrationAsync(target));
}
