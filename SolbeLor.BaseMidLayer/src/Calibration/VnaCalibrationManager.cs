using System.Numerics;
using System.Xml;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.FileManagement;
using SolbeLor.Tools.FileManagement.Interfaces;

namespace SolbeLor.BaseMidLayer.Calibration
{
    /// <summary>
    /// The user calibrations of a suite: a full-range calibration, measured at the calibration
    /// frequencies of the device and interpolated for any sweep, and a user-range calibration,
    /// measured at the points of the present sweep. Each holds the open, short, load and thru
    /// standards that were measured into it; both are saved to and loaded from one calibration
    /// file.
    /// </summary>
    public class VnaCalibrationManager : IDisposable
    {
        #region Constructor

        public VnaCalibrationManager(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite)
        {
            Suite = suite;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Fixed id of the full-range calibration in the calibrations of a suite.
        /// </summary>
        public static Guid FullRangeCalibrationId { get; } = Guid.Parse("0C0F1C7E-3E44-4A0B-9B51-5A3C1E1D2F01");

        /// <summary>
        /// Fixed id of the user-range calibration in the calibrations of a suite.
        /// </summary>
        public static Guid UserRangeCalibrationId { get; } = Guid.Parse("0C0F1C7E-3E44-4A0B-9B51-5A3C1E1D2F02");

        public IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> Suite { get; }

        public CalibrationBase? FullRangeCalibration => GetCalibration(FullRangeCalibrationId);

        public CalibrationBase? UserRangeCalibration => GetCalibration(UserRangeCalibrationId);

        public bool IsFullRangeCalibrationAvailable => FullRangeCalibration?.CorrectionValues.Count > 0;

        public bool IsUserRangeCalibrationAvailable => UserRangeCalibration?.CorrectionValues.Count > 0;

        /// <summary>
        /// Whether a standard is being measured.
        /// </summary>
        public bool IsCalibrating => measuringSuite != null;

        public CalibrationMultiMode FullCalibrationMultiMode
        {
            get => FullRangeCalibration?.CalibrationMultiMode ?? CalibrationMultiMode.Auto;
            set
            {
                if (FullRangeCalibration is { } calibration)
                    calibration.CalibrationMultiMode = value;
            }
        }

        public CalibrationMultiMode UserCalibrationMultiMode
        {
            get => UserRangeCalibration?.CalibrationMultiMode ?? CalibrationMultiMode.Auto;
            set
            {
                if (UserRangeCalibration is { } calibration)
                    calibration.CalibrationMultiMode = value;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised when a channel was overloaded while a standard was measured; the values are not
        /// taken then.
        /// </summary>
        public event EventHandler? OverloadDetected;

        /// <summary>
        /// Raised with the reason and the path when a calibration file cannot be used.
        /// </summary>
        public event EventHandler<EventArgs<(CalibrationLoadingState, string)>>? CalibrationLoadingFailed;

        /// <summary>
        /// Raised with the new state when the state of the suite that measures a standard changes.
        /// </summary>
        public event EventHandler<EventArgs<MeasurementSuiteState>>? SuiteStateChanged;

        #endregion

        #region Measuring

        /// <summary>
        /// Measures the standard <paramref name="type"/> (open, short, load, or thru as gain/phase)
        /// that is connected now and stores it in the calibration of <paramref name="mode"/>. The
        /// standard is measured by a copy of the suite that carries only the device and internal
        /// calibrations, so the present user calibrations do not alter it.
        /// </summary>
        /// <returns>True when the standard was measured without overload.</returns>
        public bool ExecuteCalibration(CalibrationMode mode, CalibrationType type)
        {
            if (!Suite.IsConfigured && mode == CalibrationMode.UserRange)
                throw new InvalidOperationException(Exceptions.SuiteMustBeConfigured);

            using var suite = (IMeasurementSuite<DeviceConfigurationBase, MeasurementTask>)Suite.Clone();
            // The standards are taken as corrected by the device, before any post-processing.
            foreach (var processor in suite.PostProcessors.ToList())
                suite.RemovePostProcessor(processor);
            measuringSuite = suite;
            suite.StateChanged += OnMeasuringSuiteStateChanged;
            try
            {
                if (mode == CalibrationMode.FullRange)
                {
                    var frequencies = Task.Run(async () => await Suite.MeasurementTaskHandler.GetCalibrationFrequenciesAsync().ConfigureAwait(false)).Result;
                    suite.ConfigureCustomSweep(frequencies.Distinct().OrderBy(f => f).ToList());
                }

                if (!suite.Execute())
                    return false;

                if (suite.InputLevel.Values.Any(l => l.IsOverloaded))
                {
                    OverloadDetected?.Invoke(this, EventArgs.Empty);
                    return false;
                }

                var values = suite.Results.ToDictionary(r => r.Key, r => r.Value.Result);
                var calibration = GetCalibration(mode == CalibrationMode.FullRange ? FullRangeCalibrationId : UserRangeCalibrationId)
                                  ?? new ExternalCalibration(mode == CalibrationMode.FullRange ? FullRangeCalibrationId : UserRangeCalibrationId) { Mode = mode };

                // The same values serve both ranges; the interpolation joins them at the
                // switchover frequency.
                calibration.CorrectionValues[type] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>
                {
                    [MeasurementAlgorithm.AudioFrequencyMode] = values,
                    [MeasurementAlgorithm.RadioFrequencyMode] = new(values)
                };
                calibration.ExtrapolatedLowerFrequencies[type] = values.Keys.Min();
                calibration.ExtrapolatedUpperFrequencies[type] = values.Keys.Max();
                calibration.DeviceType = Suite.MeasurementTaskHandler.DeviceType;
                calibration.SerialNumber = Suite.SerialNumber;
                calibration.DatePerformed = DateTime.UtcNow;
                calibration.ResetInterpolation();
                Activate(calibration);
                return true;
            }
            finally
            {
                suite.StateChanged -= OnMeasuringSuiteStateChanged;
                measuringSuite = null;
            }
        }

        /// <summary>
        /// Stops a standard being measured.
        /// </summary>
        public virtual bool Stop() => measuringSuite?.Stop() ?? true;

        /// <summary>
        /// Stops a standard being measured; the calibrations stay with the suite.
        /// </summary>
        public void Dispose()
        {
            Stop();
            GC.SuppressFinalize(this);
        }

        private void OnMeasuringSuiteStateChanged(object? sender, ValueChangedEventArgs<MeasurementSuiteState> args) =>
            SuiteStateChanged?.Invoke(this, new EventArgs<MeasurementSuiteState>(args.NewValue));

        #endregion

        #region Loading and saving

        /// <summary>
        /// Loads every calibration of the file into its range.
        /// </summary>
        public Task<bool> LoadCalibrationAsync(string path) => LoadAsync(path, null);

        /// <summary>
        /// Loads the full-range calibration of the file.
        /// </summary>
        public Task<bool> LoadFullRangeCalibrationAsync(string path) => LoadAsync(path, CalibrationMode.FullRange);

        /// <summary>
        /// Loads the user-range calibration of the file; its frequencies must be the points of the
        /// present sweep.
        /// </summary>
        public Task<bool> LoadUserRangeCalibrationAsync(string path) => LoadAsync(path, CalibrationMode.UserRange);

        /// <summary>
        /// Saves the available calibrations to one calibration file.
        /// </summary>
        /// <param name="path">Path of the file; the calibration file extension is added when missing.</param>
        /// <param name="overwrite">False keeps an existing file and fails.</param>
        public async Task<bool> SaveCalibrationAsync(string path, bool overwrite)
        {
            var calibrations = new[] { FullRangeCalibration, UserRangeCalibration }.Where(c => c?.CorrectionValues.Count > 0).ToList();
            if (string.IsNullOrWhiteSpace(path) || calibrations.Count == 0)
                return false;

            if (Path.GetExtension(path).ToLower() != Common.MeasurementCalibrationFileExtension)
                path += Common.MeasurementCalibrationFileExtension;

            if (File.Exists(path))
            {
                if (!overwrite)
                    return false;
                File.Delete(path);
            }

            IFileContainer? file = null;
            using var stream = new MemoryStream();
            try
            {
                using (var writer = XmlWriter.Create(stream, CalibrationBase.GetXmlWriterSettings()))
                {
                    await writer.WriteStartElementAsync(null, "Calibrations", null).ConfigureAwait(false);
                    await CalibrationBase.WriteCalibrationVersionAsync(writer).ConfigureAwait(false);
                    foreach (var calibration in calibrations)
                        await calibration!.SaveCalibrationValuesAsync(writer).ConfigureAwait(false);
                    await writer.WriteEndElementAsync().ConfigureAwait(false);
                }

                stream.Seek(0, SeekOrigin.Begin);
                file = await new FileManager().OpenFileAsync(path).ConfigureAwait(false);
                file.AddOrUpdate(stream, Common.McalxContentFileName);
                return await file.SaveChangesAsync().ConfigureAwait(false);
            }
            finally
            {
                file?.Dispose();
            }
        }

        private async Task<bool> LoadAsync(string path, CalibrationMode? mode)
        {
            if (!File.Exists(path))
                return Fail(CalibrationLoadingState.PathNotFound, path);

            if (Path.GetExtension(path)?.ToLower() != Common.MeasurementCalibrationFileExtension)
                return Fail(CalibrationLoadingState.WrongExtension, path);

            var loaded = new List<CalibrationBase>();
            IFileContainer? file = null;
            try
            {
                file = await new FileManager().OpenFileAsync(path).ConfigureAwait(false);
                using var reader = XmlReader.Create(file.ReadFile(Common.McalxContentFileName), CalibrationBase.GetXmlReaderSettings());

                // The first calibration is read with the version check of the file, the others
                // follow it.
                do
                {
                    var calibration = new ExternalCalibration();
                    if (!await calibration.LoadCalibrationAsync(reader).ConfigureAwait(false))
                        return Fail(CalibrationLoadingState.WrongVersion, path);
                    loaded.Add(calibration);
                } while (reader.ReadToFollowing("Calibration"));
            }
            finally
            {
                file?.Dispose();
            }

            var deviceType = Suite.MeasurementTaskHandler.DeviceType;
            if (loaded.Any(c => c.DeviceType != default && c.DeviceType != deviceType))
                return Fail(CalibrationLoadingState.DifferentBodeDeviceTypes, path);

            if (mode != null)
                loaded = loaded.Where(c => c.Mode == mode).ToList();
            if (loaded.Count == 0)
                return Fail(CalibrationLoadingState.DifferentMeasurementModes, path);

            // A user-range calibration has values only at the points it was measured at.
            var userRange = loaded.FirstOrDefault(c => c.Mode == CalibrationMode.UserRange);
            if (userRange != null && userRange.CorrectionValues.Values.SelectMany(v => v.Values).Any(v => !v.Keys.OrderBy(f => f).SequenceEqual(Suite.MeasurementPoints.OrderBy(f => f))))
                return Fail(CalibrationLoadingState.FrequenciesMustMatchCalibrationFrequencies, path);

            loaded.ForEach(Activate);
            return true;
        }

        private bool Fail(CalibrationLoadingState state, string path)
        {
            Log.Write(() => $"{state} @ {path}", "Calibration", LogLevel.Warning, this);
            CalibrationLoadingFailed?.Invoke(this, new EventArgs<(CalibrationLoadingState, string)>((state, path)));
            return false;
        }

        #endregion

        #region Helpers

        private CalibrationBase? GetCalibration(Guid id) => Suite.Calibrations.OfType<CalibrationBase>().FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Puts the calibration into the suite in place of the one with its id and switches it on.
        /// Adding it makes the suite precalculate its values for the sweep.
        /// </summary>
        private void Activate(CalibrationBase calibration)
        {
            calibration.IsEnabled = true;
            calibration.IsActive = true;

            var existing = GetCalibration(calibration.Id);
            if (existing != null)
                Suite.Calibrations.Remove(existing);
            Suite.Calibrations.Add(calibration);
        }

        #endregion

        private IMeasurementSuite<DeviceConfigurationBase, MeasurementTask>? measuringSuite;
    }
}
