/*
 * Holds the source frequency that the source attenuator and source power calibrations read,
 * defaulting to 1.kHz().
 */
using static SolbeLor.Tools.Common.Helper.CommonExtensions;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
   internal class SourceCalibration
   {
      /// <summary>
      /// The source frequency
      /// </summary>
      public double SourceFrequency { get; set; } = 1.kHz();

   }
}
