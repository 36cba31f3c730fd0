/*
 * Wraps an ICalibrator for the attenuator calibration. ChannelAttenuatorCalibration starts the
 * calibration inside ScpiDevice.AsOpc. ChannelAttenuatorCalibrationResults looks up stored
 * deviations per channel and attenuator. Both classes use the same calibrator instance. Each
 * lookup reads Calibrator.Results afresh, so this code holds no copy of the deviations.
 */
using SolbeLor.BaseCalibrator.Interfaces;
using System.Linq;
using JetBrains.Annotations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.BaseCalibrator.Collections;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.Bode500.Calibrator;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.BaseMidLayer.Calibration.Serialization;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Calibrate
{
    internal class ChannelAttenuatorCalibration
    {
        public ChannelAttenuatorCalibrationResults Results { get; }

        [NotNull]
        private ICalibrator Calibrator { get; }
        [NotNull]
        private ScpiDevice ScpiDevice { get; }

        public ChannelAttenuatorCalibration([NotNull] ICalibrator calibrator, [NotNull] ScpiDevice scpiDevice)
        {
            ScpiDevice = scpiDevice;
            Calibrator = calibrator;
            // The results object shares this calibrator, so no separate hand-over of values is
            // done here.
            Results = new ChannelAttenuatorCalibrationResults(Calibrator);
        }

        public void PerformExecuteAsOpc(bool internalPath)
        {
            // internalPath is passed through unchanged to PerformAttenuatorCalibration.
            ScpiDevice.AsOpc(() => PerformExecute(internalPath));
        }

        private void PerformExecute(bool internalPath)
        {
            Calibrator.PerformAttenuatorCalibration(internalPath);
        }
    }

    internal class ChannelAttenuatorCalibrationResults
    {
        [NotNull]
        private ICalibrator Calibrator { get; }

        public ChannelAttenuatorCalibrationResults([NotNull] ICalibrator calibrator)
        {
            Calibrator = calibrator;
        }

        /// <summary>
        /// Returns null when the deviation collection is null or when no entry matches. If several
        /// entries match, the first one is returned.
        /// </summary>
        public System.Numerics.Complex? AudioFrequencyDeviation(ushort channel, ushort attenuator)
        {
            GainPhaseMemoryCollection<Attenuator> deviations = Calibrator.Results.AttenuatorDeviations;
            return deviations?.FirstOrDefault(a => a.Parameter.IsMatch(false, channel, attenuator))?.ComplexValue;
        }

        /// <summary>
        /// Differs from AudioFrequencyDeviation only in passing true instead of false as the first
        /// IsMatch argument.
        /// </summary>
        public System.Numerics.Complex? RadioFrequencyDeviation(ushort channel, ushort attenuator)
        {
            GainPhaseMemoryCollection<Attenuator> deviations = Calibrator.Results.AttenuatorDeviations;
            return deviations?.FirstOrDefault(a => a.Parameter.IsMatch(true, channel, attenuator))?.ComplexValue;
        }
    }
}
