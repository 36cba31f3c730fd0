/*
 * Holds channel gain calibration data for one calibrator and moves it between the calibrator's
 * memory map and Bode500 device calibration data. The frequency grids come from
 * Calibrator.Results: a Bode100 memory map supplies separate audio and radio lists, while a
 * Bode500 map supplies one list that is split at SwitchoverFrequency. Response tuples per
 * frequency and the correction factors live in this object. They are filled by the
 * ApplyCalibrationValues overloads or by SynchronizeFromDeviceData, and written back by
 * SynchronizeToDeviceData. Gain deviations for Bode100 maps are read and written straight on the
 * memory collections rather than stored here.
 */
using SolbeLor.BaseCalibrator;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.Bode100.Calibrator.MemoryMapping;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Bode500.Calibrator.MemoryMapping;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    /// <summary>
    /// Response tuples everywhere in this class are laid out as ((CH1 external, CH2 external), (CH1
    /// internal, CH2 internal)), matching the order used by both synchronize methods.
    /// </summary>
    class ChannelGainCalibrationResults : SynchronizeResultsBase
    {
        private ICalibrator Calibrator { get; }

        public ChannelGainCalibrationResults(ICalibrator calibrator)
        {
            Calibrator = calibrator;
            // The dictionaries are seeded from the frequency grids at construction, so
            // Calibrator.Results must already be set; a later change of Results does not re-key
            // them.
            AudioFrequencyRespondValues = new Dictionary<double, ((double, double), (double, double))>();
            RadioFrequencyRespondValues = new Dictionary<double, ((double, double), (double, double))>();

            // Every grid frequency starts with an all-zero tuple; if Results is neither map type
            // both dictionaries stay empty, and a repeated frequency in a grid would make Add
            // throw.
            AudioFrequencies.ToList().ForEach(f => AudioFrequencyRespondValues.Add(f, (default, default)));
            RadioFrequencies.ToList().ForEach(f => RadioFrequencyRespondValues.Add(f, (default, default)));
        }

        public double SwitchoverFrequency
        {
            get
            {
                // Only a Bode500Calibrator has a switchover, so any caller that reaches this
                // getter, including the Bode500 grid split and the frequency overload of
                // ApplyCalibrationValues, throws NotSupportedException for other calibrators.
                if (Calibrator is Bode500Calibrator convertedDevice)
                    return convertedDevice.SwitchoverFrequency;
                else
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Recomputed on every access; a frequency equal to the switchover counts as audio, e.g.
        /// with switchover 100 and list {10, 100, 1000} this yields {10, 100}.
        /// </summary>
        public IList<double> AudioFrequencies => 
            (Calibrator.Results is Bode100MemoryMappingBase bode100) ? bode100.AfChannelCalibrationFrequencies 
            : (Calibrator.Results is Bode500MemoryMapping bode500) ? FilterValues(bode500.ChannelGainCalibrationFrequencies, f => f <= SwitchoverFrequency)
            : Array.Empty<double>();

        /// <summary>
        /// The strict greater-than keeps the two Bode500 grids disjoint: for the same example list
        /// {10, 100, 1000} and switchover 100 this yields only {1000}.
        /// </summary>
        public IList<double> RadioFrequencies =>
            (Calibrator.Results is Bode100MemoryMappingBase bode100) ? bode100.RfChannelCalibrationFrequencies
            : (Calibrator.Results is Bode500MemoryMapping bode500) ?            
            FilterValues(bode500.ChannelGainCalibrationFrequencies, f => f > SwitchoverFrequency) : Array.Empty<double>();

        public Dictionary<double, ((double, double), (double, double))> AudioFrequencyRespondValues { get; private set; }
        public Dictionary<double, ((double, double), (double, double))> RadioFrequencyRespondValues { get; private set; }

        /// <summary>
        /// Set either through the MeasurementAlgorithm overload of ApplyCalibrationValues or from
        /// device data, and written out unchanged by SynchronizeToDeviceData.
        /// </summary>
        public ((double, double), (double, double)) RadioFrequencyCorrectionFactors { get; private set; }
        public ((double, double), (double, double)) AudioFrequencyCorrectionFactors { get; private set; }        

        /// <summary>
        /// The getter returns gains sorted by their frequency parameter, so list index i matches
        /// the i-th lowest frequency; the setter maps indices through ApplyDeviations, which skips
        /// the grid's first frequency. Non-Bode100 maps return an empty list and ignore
        /// assignments.
        /// </summary>
        public IList<double> AudioFrequencyValuesChannel1
        {
            get => Calibrator.Results is Bode100MemoryMappingBase memoryObject ? OrderValues(memoryObject.AfGainDeviationsCh1) : Array.Empty<double>();
            set 
            {
                if (Calibrator.Results is Bode100MemoryMappingBase memoryObject)                
                    ApplyDeviations(value, memoryObject.AfGainDeviationsCh1, AudioFrequencies);                
            }
        }

        /// <summary>
        /// Same ordering and setter rules as channel 1, applied to the channel 2 audio deviation
        /// collection.
        /// </summary>
        public IList<double> AudioFrequencyValuesChannel2
        {
            get => Calibrator.Results is Bode100MemoryMappingBase memoryObject ? OrderValues(memoryObject.AfGainDeviationsCh2) : Array.Empty<double>();
            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase memoryObject)
                    ApplyDeviations(value, memoryObject.AfGainDeviationsCh2, AudioFrequencies);
            }
        }

        /// <summary>
        /// Radio counterpart of the audio channel 1 property, using the radio grid for index
        /// mapping.
        /// </summary>
        public IList<double> RadioFrequencyValuesChannel1
        {
            get => Calibrator.Results is Bode100MemoryMappingBase memoryObject ? OrderValues(memoryObject.RfGainDeviationsCh1) : Array.Empty<double>();
            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase memoryObject)
                    ApplyDeviations(value, memoryObject.RfGainDeviationsCh1, RadioFrequencies);
            }
        }

        /// <summary>
        /// Radio counterpart for channel 2; the radio grid must have one entry more than this
        /// collection for the setter to apply anything.
        /// </summary>
        public IList<double> RadioFrequencyValuesChannel2
        {
            get => Calibrator.Results is Bode100MemoryMappingBase memoryObject ? OrderValues(memoryObject.RfGainDeviationsCh2) : Array.Empty<double>();
            set
            {
                if (Calibrator.Results is Bode100MemoryMappingBase memoryObject)
                    ApplyDeviations(value, memoryObject.RfGainDeviationsCh2, RadioFrequencies);
            }
        }

        /// <summary>
        /// Stores the values at the grid frequency closest to the given one rather than requiring
        /// an exact key, e.g. keys {10, 20} and frequency 16 gives distances 6 and 4, so key 20 is
        /// updated.
        /// </summary>
        public void ApplyCalibrationValues(double frequency, ((double, double), (double, double)) responseValues)
        {
            if (frequency <= SwitchoverFrequency)
            {
                // OrderBy is stable, so on a tie the key met first in dictionary enumeration wins;
                // an empty dictionary yields the default key 0, which is then added as a new
                // entry.
                var nearest = AudioFrequencyRespondValues.OrderBy(e => Math.Abs(e.Key - frequency)).FirstOrDefault().Key;
                AudioFrequencyRespondValues[nearest] = responseValues;
            }
            else
            {
                var nearest = RadioFrequencyRespondValues.OrderBy(e => Math.Abs(e.Key - frequency)).FirstOrDefault().Key;
                RadioFrequencyRespondValues[nearest] = responseValues;
            }            
        }

        public void ApplyCalibrationValues(MeasurementAlgorithm algorithm, ((double, double), (double, double)) correctionFactors)
        {
            // Any algorithm value other than Audio is treated as radio.
            if (algorithm == MeasurementAlgorithm.Audio)
                AudioFrequencyCorrectionFactors = correctionFactors;
            else
                RadioFrequencyCorrectionFactors = correctionFactors;
        }

        /// <summary>
        /// Unlike the nearest-match overload, this one needs an exact double match with a grid
        /// frequency; frequencies in neither grid, and calibrators without a Bode100 map, are
        /// silently ignored.
        /// </summary>
        public void ApplyCalibrationValues(double frequency, double deviationCH1, double deviationCH2)
        {
            if (Calibrator.Results is Bode100MemoryMappingBase memoryObject)
            {
                // The radio grid is checked first, so a frequency present in both grids only
                // updates the radio deviations.
                if (RadioFrequencies.Contains(frequency))
                {
                    memoryObject.RfGainDeviationsCh1[frequency].Gain = deviationCH1;
                    memoryObject.RfGainDeviationsCh2[frequency].Gain = deviationCH2;
                }
                else if (AudioFrequencies.Contains(frequency))
                {
                    memoryObject.AfGainDeviationsCh1[frequency].Gain = deviationCH1;
                    memoryObject.AfGainDeviationsCh2[frequency].Gain = deviationCH2;
                }
            }
        }

        /// <summary>
        /// Copies conversion factors and frequency responses from device data into this object; the
        /// device's lowest audio frequency is renamed to the calibrator's first audio frequency so
        /// that the two grids line up at their low end even if that point differs.
        /// </summary>
        public override void SynchronizeFromDeviceData(SolbeLor.Bode500.MidLayer.Calibration.Bode500CalibrationData deviceData)
        {
            var afCh1CorrectionFactorExternal = deviceData.DeviceCalibration.ConversionFactorCH1External[MeasurementAlgorithm.Audio].Value;
            var afCh2CorrectionFactorExternal = deviceData.DeviceCalibration.ConversionFactorCH2External[MeasurementAlgorithm.Audio].Value;
            var afCh1CorrectionFactorInternal = deviceData.DeviceCalibration.ConversionFactorCH1Internal[MeasurementAlgorithm.Audio].Value;
            var afCh2CorrectionFactorInternal = deviceData.DeviceCalibration.ConversionFactorCH2Internal[MeasurementAlgorithm.Audio].Value;
            AudioFrequencyCorrectionFactors = ((afCh1CorrectionFactorExternal, afCh2CorrectionFactorExternal), (afCh1CorrectionFactorInternal, afCh2CorrectionFactorInternal));

            var rfCh1CorrectionFactorExternal = deviceData.DeviceCalibration.ConversionFactorCH1External[MeasurementAlgorithm.Radio].Value;
            var rfCh2CorrectionFactorExternal = deviceData.DeviceCalibration.ConversionFactorCH2External[MeasurementAlgorithm.Radio].Value;
            var rfCh1CorrectionFactorInternal = deviceData.DeviceCalibration.ConversionFactorCH1Internal[MeasurementAlgorithm.Radio].Value;
            var rfCh2CorrectionFactorInternal = deviceData.DeviceCalibration.ConversionFactorCH2Internal[MeasurementAlgorithm.Radio].Value;
            RadioFrequencyCorrectionFactors = ((rfCh1CorrectionFactorExternal, rfCh2CorrectionFactorExternal), (rfCh1CorrectionFactorInternal, rfCh2CorrectionFactorInternal));

            // Keys are taken from the CH1 external collection only, so the other three response
            // collections must hold the same keys or the indexer lookups below fail.
            var deviceAudioFrequencies = deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Audio].Select(kv => kv.Key).ToList();
            // First throws if the device holds no audio responses, and AudioFrequencies.First
            // below throws if the calibrator grid is empty.
            var firstKeyDevice = deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Audio].OrderBy(kv => kv.Key).First().Key;
            var firstKeyCalibrator = AudioFrequencies.First();

            deviceAudioFrequencies.ForEach(f =>
            {
                var frequency = f;
                if (frequency == firstKeyDevice)
                    frequency = firstKeyCalibrator;

                var ch1ResponseExternal = deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Audio][f].Value;
                var ch2ResponseExternal = deviceData.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Audio][f].Value;
                var ch1ResponseInternal = deviceData.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Audio][f].Value;
                var ch2ResponseInternal = deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Audio][f].Value;

                // Indexer assignment adds device frequencies missing from the seeded grid instead
                // of failing, so the dictionary can grow beyond the calibrator grid.
                AudioFrequencyRespondValues[frequency] = ((ch1ResponseExternal, ch2ResponseExternal), (ch1ResponseInternal, ch2ResponseInternal));
            });


            var deviceRadioFrequencies = deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Radio].Select(kv => kv.Key).ToList();

            // Radio frequencies are copied with their device keys unchanged; no low-end remapping
            // is done for this range.
            deviceRadioFrequencies.ForEach(f =>
            {
                var ch1ResponseExternal = deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Radio][f].Value;
                var ch2ResponseExternal = deviceData.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Radio][f].Value;
                var ch1ResponseInternal = deviceData.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Radio][f].Value;
                var ch2ResponseInternal = deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Radio][f].Value;

                RadioFrequencyRespondValues[f] = ((ch1ResponseExternal, ch2ResponseExternal), (ch1ResponseInternal, ch2ResponseInternal));
            });
        }

        /// <summary>
        /// Reverse of SynchronizeFromDeviceData: writes factors and responses into device data,
        /// mapping the calibrator's first audio frequency back to the device's lowest audio key,
        /// then forces selected reference points to zero.
        /// </summary>
        public override void SynchronizeToDeviceData(SolbeLor.Bode500.MidLayer.Calibration.Bode500CalibrationData deviceData)
        {
            Log.Write(() => $"ChannelGainCalibrationResults.SynchronizeToDeviceData ...");

            // synchronize correction factors

            deviceData.DeviceCalibration.ConversionFactorCH1External[MeasurementAlgorithm.Audio].Value = AudioFrequencyCorrectionFactors.Item1.Item1;
            deviceData.DeviceCalibration.ConversionFactorCH2External[MeasurementAlgorithm.Audio].Value = AudioFrequencyCorrectionFactors.Item1.Item2;
            deviceData.DeviceCalibration.ConversionFactorCH1External[MeasurementAlgorithm.Radio].Value = RadioFrequencyCorrectionFactors.Item1.Item1;
            deviceData.DeviceCalibration.ConversionFactorCH2External[MeasurementAlgorithm.Radio].Value = RadioFrequencyCorrectionFactors.Item1.Item2;

            deviceData.DeviceCalibration.ConversionFactorCH1Internal[MeasurementAlgorithm.Audio].Value = AudioFrequencyCorrectionFactors.Item2.Item1;
            deviceData.DeviceCalibration.ConversionFactorCH2Internal[MeasurementAlgorithm.Audio].Value = AudioFrequencyCorrectionFactors.Item2.Item2;
            deviceData.DeviceCalibration.ConversionFactorCH1Internal[MeasurementAlgorithm.Radio].Value = RadioFrequencyCorrectionFactors.Item2.Item1;
            deviceData.DeviceCalibration.ConversionFactorCH2Internal[MeasurementAlgorithm.Radio].Value = RadioFrequencyCorrectionFactors.Item2.Item2;

            var firstKeyDevice = deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Audio].OrderBy(kv => kv.Key).First().Key;
            var firstKeyCalibrator = AudioFrequencies.First();

            // Every key written here must already exist in the device collections after remapping;
            // keys added only to this object would not be present there.
            AudioFrequencyRespondValues.ToList().ForEach(kv =>
            {
                var frequency = kv.Key;
                if (frequency == firstKeyCalibrator)
                    frequency = firstKeyDevice;

                deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Audio][frequency].Value = kv.Value.Item1.Item1;
                deviceData.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Audio][frequency].Value = kv.Value.Item1.Item2;

                deviceData.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Audio][frequency].Value = kv.Value.Item2.Item1;
                deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Audio][frequency].Value = kv.Value.Item2.Item2;
            });

            // This zeroing runs after the copy, so any response held for the lowest device
            // frequency or the audio conversion factor reference frequency is overwritten with 0
            // in all four collections.
            var zeroValueFrequench = new List<double>() { firstKeyDevice, ChannelGainCalibration.ConversionFactorReferenceFrequencyAudioMode };
            zeroValueFrequench.ForEach(f =>
            {
                deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Audio][f].Value = 0;
                deviceData.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Audio][f].Value = 0;
                deviceData.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Audio][f].Value = 0;
                deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Audio][f].Value = 0;
            });

            RadioFrequencyRespondValues.ToList().ForEach(kv =>
            {
                deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Radio][kv.Key].Value = kv.Value.Item1.Item1;
                deviceData.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Radio][kv.Key].Value = kv.Value.Item1.Item2;

                deviceData.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Radio][kv.Key].Value = kv.Value.Item2.Item1;
                deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Radio][kv.Key].Value = kv.Value.Item2.Item2;
            });

            // Same rule for radio: the radio reference frequency always ends with zero responses
            // regardless of the value copied just above.
            var zeroValueFrequenchRadio = new List<double>() { ChannelGainCalibration.ConversionFactorReferenceFrequencyRadioMode };
            zeroValueFrequenchRadio.ForEach(f =>
            {
                deviceData.DeviceCalibration.FrequencyResponseCH1External[MeasurementAlgorithm.Radio][f].Value = 0;
                deviceData.DeviceCalibration.FrequencyResponseCH2External[MeasurementAlgorithm.Radio][f].Value = 0;
                deviceData.DeviceCalibration.FrequencyResponseCH1Internal[MeasurementAlgorithm.Radio][f].Value = 0;
                deviceData.DeviceCalibration.FrequencyResponseCH2Internal[MeasurementAlgorithm.Radio][f].Value = 0;
            });
        }

        /// <summary>
        /// Writes values to the deviation collection by position, skipping the first grid
        /// frequency: with grid {f0, f1, f2}, a collection of 2 and values {a, b}, f1 gets a and f2
        /// gets b. If the grid is not exactly one longer than the collection, or the value count
        /// differs, nothing is written.
        /// </summary>
        private static void ApplyDeviations(IList<double> values, GainMemoryCollection<double> deviationCollection, IEnumerable<double> frequencies)
        {
            var calibratorFrequencies = frequencies.Skip(1).ToList();
            if (deviationCollection.Count.Equals(calibratorFrequencies.Count))
            {
                if (deviationCollection.Count.Equals(values.Count))
                {
                    for (int i = 0; i < deviationCollection.Count; i++)
                    {
                        deviationCollection[calibratorFrequencies[i]].Gain = values[i];
                    }
                }
            }
        }

        /// <summary>
        /// Materialises the filter so callers get an indexable list that does not change when the
        /// source is later modified.
        /// </summary>
        private static IList<double> FilterValues(IEnumerable<double> values, Func<double, bool> predicate)
        {
            return values.Where(predicate).ToList();
        }

        private static IList<double> OrderValues(GainMemoryCollection<double> memoryObject)
        {
            // Sorting by frequency gives the index order that ApplyDeviations expects when the
            // list is assigned back.
            return memoryObject.OrderBy(kv => kv.Parameter).Select(kv => kv.Gain).ToList();
        }
    }
}
