using System.Numerics;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;
namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Helper
{
	/// <summary>
	/// Holds one data point before and after averaging, so the raw value stays available when
	/// averaging is recomputed.
	/// </summary>
	public class AveragingState
	{
		/// <summary>
		/// Datenpunkt vor Mittelung als Rohdatensatz
		/// </summary>
		public Complex PreAverageResult { get; set; }
		/// <summary>
		/// Datenpunkt nach Mittelung
		/// </summary>
		public Complex PostAverageResult { get; set; }
	}
}
