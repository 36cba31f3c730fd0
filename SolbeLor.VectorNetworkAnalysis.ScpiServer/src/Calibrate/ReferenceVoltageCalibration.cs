/*
 * Reads reference voltage calibration data from the calibrator. It provides per-channel internal
 * measurements, an external measurement for a given channel, and a reference voltage deviation
 * exposed through ReferenceVoltageCalibrationResults. Every value comes from a call on ICalibrator
 * or from its Results object, and nothing is cached here.
 */
using System;
using System.Collections.Generic;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
   internal class ReferenceVoltageCalibration
   {
      public ReferenceVoltageCalibration(ICalibrator calibrator, ScpiDevice scpiDevice)
      {
         this.ScpiDevice = scpiDevice;
         this.Calibrator = calibrator;
         Results = new ReferenceVoltageCalibrationResults(Calibrator);
      }

      public Tuple<double, double> MeasureInternal(Channel channel)
      {
         var results = MeasureInternal();
         // A channel missing from the calibrator's dictionary yields null instead of a
         // KeyNotFoundException, so callers must null-check the returned Tuple.
         if (!results.ContainsKey(channel))
            return null;

         return MeasureInternal()[channel];
      }

      public double MeasureExternal(Channel channel)
      {
         return Calibrator.MeasureExternalCalReferenceVoltage(channel);
      }

      public ReferenceVoltageCalibrationResults Results { get; }

      /// <summary>
      /// Measure the internal calibration refrence voltages
      /// </summary>
      /// <returns>
      /// A pair of double [Value, Deviation]
      /// </returns>
      private Dictionary<Channel, Tuple<double, double>> MeasureInternal()
      {  
         return Calibrator.MeasureInternalCalReferenceVoltage();
      }

      private ICalibrator Calibrator { get; }
      private ScpiDevice ScpiDevice { get; }

   }

   internal class ReferenceVoltageCalibrationResults
   {
      public ReferenceVoltageCalibrationResults(ICalibrator calibrator)
      {
         Calibrator = calibrator;
      }

      public double Deviation
      {
         get
         {
            // The deviation is reachable only when the calibrator's Results is a
            // Bode100MemoryMappingBase; any other result type, or null, gives NaN.
            var mm = this.Calibrator.Results as Bode100MemoryMappingBase;
            if (mm != null) return mm.ReferenceVoltageDeviation;
            return double.NaN;
         }
         set
         {
            // With any other result type the assignment is dropped without notice, so a later get
            // still returns NaN.
            var mm = this.Calibrator.Results as Bode100MemoryMappingBase;
            if (mm != null) mm.ReferenceVoltageDeviation = value;
         }
      }

      private ICalibrator Calibrator { get; }
   }
}
