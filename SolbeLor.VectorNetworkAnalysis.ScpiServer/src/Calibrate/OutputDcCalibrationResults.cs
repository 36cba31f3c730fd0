/*
 * Copies the output DC calibration (base offset, correction values and offset-3 fine adjustments)
 * between the calibrator's results and the device record, and exposes parts of it as lists. Going
 * to the device, each correction value is reduced to its real part and then rounded or converted
 * depending on its kind. Coming back, the device values are assigned straight into the calibrator
 * entries. Values rounded on the way out therefore stay rounded after a round trip. The
 * DcCalibrationOffset property reads and writes the calibrator's value directly;
 * OutputDcCalibration sets it.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    using System.Collections.Generic;
    using System.Linq;
    using Bode500.MidLayer.Calibration;
    using Bode500.MidLayer.Calibration.Enumerations;
    using BaseCalibrator.Interfaces;
    using Tools.Common.Logging;

    internal class OutputDcCalibrationResults : SynchronizeResultsBase
    {
        public override void SynchronizeToDeviceData(Bode500CalibrationData deviceData)
        {
            Log.Write(() => $"{nameof(OutputDcCalibrationResults)}.{nameof(SynchronizeToDeviceData)} ...");
            deviceData.DeviceCalibration.DcCalibrationOffset.Value = Calibrator.Results.DcCalibrationOffset;
            // ToList copies the entries first so ForEach can be used. Each Parameter must already
            // exist as a key in the device's DcCalibration, because the indexer is assigned, not
            // added to.
            Calibrator.Results.DcCorrectionValues.ToList()
                .ForEach(kv =>
                         {
                             var key = kv.Parameter;
                             switch (key)
                             {
                                 // Convert.ToInt32 rounds to the nearest whole number, with halves
                                 // going to the even number. For example, 2.5 becomes 2 and 3.5
                                 // becomes 4. Values outside the int range throw.
                                 case DcCalibrationValue.CalibrationValueOffset1:
                                 case DcCalibrationValue.CalibrationValueOffset2:
                                 case DcCalibrationValue.CalibrationValueOffset3:
                                     deviceData.DeviceCalibration.DcCalibration[kv.Parameter]
                                        .Value =
                                         System.Convert.ToInt32(kv.ComplexValue.Real);
                                     break;
                                 // Math.Round to two decimals also rounds halves to even by
                                 // default.
                                 case DcCalibrationValue.CalibrationValueGainFactor:
                                     deviceData.DeviceCalibration.DcCalibration[kv.Parameter]
                                        .Value = System.Math.Round(kv.ComplexValue.Real, 2);
                                     break;
                                 default:
                                     // Every other kind of correction value keeps four decimal
                                     // places.
                                     deviceData.DeviceCalibration.DcCalibration[kv.Parameter]
                                        .Value = System.Math.Round(kv.ComplexValue.Real, 4);
                                     break;
                             }
                         });
            // Fine adjustments are keyed by Parameter and rounded to two decimals.
            Calibrator.Results.DcCorrectionFineAdjustmentValues.ToList()
                .ForEach(kv =>
                         {
                             deviceData.DeviceCalibration.DcCalibrationOffset3FineAdjustment[
                                     kv.Parameter]
                                .Value = System.Math.Round(kv.ComplexValue.Real, 2);
                         });
        }

        public override void SynchronizeFromDeviceData(Bode500CalibrationData deviceData)
        {
            // The cast to uint drops any fraction of the stored value.
            Calibrator.Results.DcCalibrationOffset =
                (uint)deviceData.DeviceCalibration.DcCalibrationOffset.Value;
            deviceData.DeviceCalibration.DcCalibration.ToList()
                .ForEach(kv =>
                         {
                             // The entries are looked up by the device's keys. Each device key
                             // must already be present in DcCorrectionValues.
                             Calibrator.Results.DcCorrectionValues[kv.Key].ComplexValue =
                                 kv.Value.Value;
                         });
            deviceData.DeviceCalibration.DcCalibrationOffset3FineAdjustment.ToList()
                .ForEach(kv =>
                         {
                             // The same rule holds here: every device key must already exist in
                             // DcCorrectionFineAdjustmentValues.
                             Calibrator.Results.DcCorrectionFineAdjustmentValues[kv.Key]
                                     .ComplexValue =
                                 kv.Value.Value;
                         });
        }

        /// <summary>
        /// OutputDcCalibration uses the internal setter to write a computed offset. The execute
        /// steps then read it back here.
        /// </summary>
        public uint DcCalibrationOffset
        {
            get => Calibrator.Results.DcCalibrationOffset;
            internal set => Calibrator.Results.DcCalibrationOffset = value;
        }

        /// <summary>
        /// Each read builds a new list from the calibrator's current values.
        /// </summary>
        public List<double> DcCalibrationOffsetList => PrepareDcCalibrationOffsetList();

        public List<double> DcCalibrationOffset3FineAdjustmentLevelList =>
            PrepareDcCalibrationOffsetAdjustmentLevelList();

        /// <summary>
        /// The level list and this value list walk the same collection in the same order, so their
        /// indices correspond if nothing changes between the two reads.
        /// </summary>
        public List<double> DcCalibrationOffset3FineAdjustmentValueList =>
            PrepareDcCalibrationOffsetAdjustmentValueList();

        public OutputDcCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        private ICalibrator Calibrator { get; }

        private List<double> PrepareDcCalibrationOffsetList()
        {
            // The fixed order is gain factor, gain offset, offset 2, offset 3. A key missing from
            // DcCorrectionValues makes the indexer fail.
            return new List<double>
                   {
                       Calibrator.Results.DcCorrectionValues[DcCalibrationValue.CalibrationValueGainFactor].ComplexValue
                        .Real,
                       Calibrator.Results.DcCorrectionValues[DcCalibrationValue.CalibrationValueGainOffset].ComplexValue
                        .Real,
                       Calibrator.Results.DcCorrectionValues[DcCalibrationValue.CalibrationValueOffset2].ComplexValue
                        .Real,
                       Calibrator.Results.DcCorrectionValues[DcCalibrationValue.CalibrationValueOffset3].ComplexValue
                        .Real
                   };
        }

        private List<double> PrepareDcCalibrationOffsetAdjustmentLevelList()
        {
            // Each level is the entry's Parameter, and the real part of the same entry is what the
            // value list returns at the same index.
            return Calibrator.Results.DcCorrectionFineAdjustmentValues.Select(v => v.Parameter)
                .ToList();
        }

        private List<double> PrepareDcCalibrationOffsetAdjustmentValueList()
        {
            return Calibrator.Results.DcCorrectionFineAdjustmentValues
                .Select(v => v.ComplexValue.Real)
                .ToList();
        }
    }
}
