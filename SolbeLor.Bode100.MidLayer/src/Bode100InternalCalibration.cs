using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Testing;
using SolbeLor.BaseMidLayer.Attributes;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseMidLayer.SamplesProcessors;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Bode100.MidLayer;

/// <summary>
///     The <see cref="IVRmsCalibration" /> implementation for Bode 100 devices.
/// </summary>
internal class Bode100InternalCalibration : InternalCalibrationBase, IVRmsCalibration
{
    /// <summary>
    ///     Sqrt(2) - used for RMS calculation.
    /// </summary>
    private static readonly double Sqrt2;

    /// <summary>
    ///     Кʼ variable from Bode 100 Strategy.
    /// </summary>
    private static readonly double KΕ;

    /// <summary>
    ///     Intermediate storage location for internal calibration error.
    /// </summary>
    private GlobalEvent internalCalibrationErrorEvent;

    /// <summary>
    ///     Field for <see cref="MeasurementTaskHandler" />.
    /// </summary>
    private MeasurementTaskHandler measurementTaskHandler;

    /// <summary>
    ///     Field for <see cref="IsEnabled" />.
    /// </summary>
    private bool isEnabled;

    /// <summary>
    ///     <see cref="CancellationTokenSource" /> used for cancellation of calibration.
    /// </summary>
    private CancellationTokenSource cts;

    /// <summary>
    ///     <see cref="Dictionary{TKey,TValue}" /> holding calculated vRms correction values for
    ///     each <see cref="MeasurementSuiteBase{TConfiguration,TTask}" /> and each measurement point.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Dictionary<double, Dictionary<Attenuation, Tuple<double, double>>>>
        interpolatedVRmsValues = new();

    /// <summary>
    ///     Initializes a new instance of the <see cref="Bode100InternalCalibration" /> class.
    /// </summary>
    /// <param name="deviceCalibration">
    ///     The <see cref="DeviceCalibrationBase" /> instance needed for internal calibration.
    /// </param>
    public Bode100InternalCalibration(DeviceCalibrationBase deviceCalibration) : base(deviceCalibration)
    {
        InternalCalibrationErrorEvent = new GlobalEvent(this, nameof(InternalCalibrationErrorEvent));
    }

    /// <summary>
    ///     Gets the list of all frequencies used for Bode 100 calibrations.
    /// </summary>
    public static List<double> AllFrequencies { get; }

    /// <summary>
    ///     The list of all RF <see cref="Bode100InternalCalibration.AllFrequencies" />
    /// </summary>
    public ImmutableList<double> RFFrequencies =>
        AllFrequencies.Where(p => p > DeviceCalibration.MinRFFrequency).ToImmutableList();

    /// <summary>
    ///     The list of all AF <see cref="Bode100InternalCalibration.AllFrequencies" />
    /// </summary>
    public ImmutableList<double> AFFrequencies =>
        AllFrequencies.Where(p => p <= DeviceCalibration.MaxAFFrequency).ToImmutableList();

    /// <summary>
    ///     The event used to indicate an error during internal device calibration.
    /// </summary>
    public GlobalEvent InternalCalibrationErrorEvent
    {
        get => internalCalibrationErrorEvent;
        private set
        {
            if (Equals(internalCalibrationErrorEvent, value))
            {
                return;
            }

            internalCalibrationErrorEvent = value;
            OnPropertyChanged(nameof(InternalCalibrationErrorEvent));
        }
    }

    /// <summary>
    ///     Gets a value indicating whether internal device calibration has been performed.
    /// </summary>
    public override bool IsEnabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value)
            {
                return;
            }

            // Only enabling is accepted through this setter. Disabling throws, and setting true
            // raises the change notification without storing the value. The isEnabled field is set
            // directly by the run and load paths.
            if (value == false)
            {
                throw new ArgumentException(Exceptions.InternalCalibrationCantBeDisabled);
            }

            OnPropertyChanged(nameof(IsEnabled));
        }
    }

    /// <summary>
    ///     Aborts a running internal calibration.
    /// </summary>
    public void Abort()
    {
        cts?.Cancel();
    }

    /// <summary>
    ///     Run internal calibration on a Bode 100 device.
    /// </summary>
    /// <param name="taskHandler">The <see cref="MeasurementTaskHandler" /> used to connect to the device.</param>
    /// <param name="statusCallback">
    ///     Callback function to provide internal calibration status to the upper layers. It takes a double
    ///     parameter specifying the progress in percent.
    /// </param>
    /// <exception cref="InternalCalibrationException">
    ///     Is thrown when exception other than <see cref="InternalCalibrationOverflowException" /> is
    ///     encountered during calibration.
    /// </exception>
    public override void RunCalibration(MeasurementTaskHandler taskHandler, Action<double> statusCallback = null)
    {
        statusCallback ??= _ =>
        {
        };
        statusCallback(0);

        measurementTaskHandler = taskHandler;

        var suite = ((Bode100MeasurementTaskHandler)taskHandler).SuiteFactory(taskHandler, MeasurementMode.Scalar);
        suite.CheckIsInitialized = false;

        cts = new CancellationTokenSource();
        var ctsRegistration = cts.Token.Register(() => suite.Stop());

        var currentPoints = 0.0;
        var fIF = 0.0;
        var totalPoints = 0.0;

        EventHandler<EventArgs<MeasurementTask>> onTaskDone = (s, e) =>
        {
            var frequencyConfiguration = e.Value.FrequencyConfiguration;
            // FFT (AF) tasks weigh 1/frequency and every other task weighs 1/fIF, matching how
            // totalPoints is built. A change to either weighting has to be made in both places, or
            // the percentage drifts.
            currentPoints += 1.0 / (frequencyConfiguration.Algorithm == MeasurementAlgorithm.FFT
                ? frequencyConfiguration.Frequency
                : fIF);
            // Clamped at 100 because the DC and RF input-voltage checks at the end, plus rounding
            // in the estimate, can push currentPoints past totalPoints.
            statusCallback(Math.Min(100.0,
                currentPoints * 100.0 / totalPoints));
        };

        try
        {
            Finished = false;

            suite.MeasurementTaskHandler.TaskDone += onTaskDone;

            suite.SourceMode = SourceMode.Channel1;
            suite.AutoHandleErrors = true;
            // Test engines get the wider 3 MHz receiver bandwidth. Real hardware uses 100 kHz for
            // the sweeps, and ConfigureDCMeasurements later narrows it to 10 kHz for the DC steps.
            suite.DeviceConfiguration.Bandwidth = taskHandler.Engine is TestEngineBase
                ? ReceiverBandwidth.f3MHz
                : ReceiverBandwidth.f100kHz;

            // fIF has to be known before totalPoints is computed, because both the progress
            // weights and the fixed overhead divide by it. The call is blocked on synchronously
            // since RunCalibration itself is synchronous.
            fIF = Task.Run(async () =>
                    await suite.MeasurementTaskHandler.GetIntermediateFrequencyAsync(suite.DeviceConfiguration
                        .AsReadOnly()))
                .Result; //this does require a device execution if the fist run of the calibration.

            // Progress is counted in seconds of acquisition, not points: each RF point costs one
            // IF period (1/fIF) and each AF point one period of its own frequency (1/f). The sum
            // is multiplied by 4 because the open, short, load and gain sweeps each run over both
            // ranges. The onTaskDone handler adds the same per-point weights, so both sides must
            // keep the same units.
            totalPoints = (RFFrequencies.Sum(p => 1.0 / fIF) + AFFrequencies.Sum(p => 1.0 / p)) * 4.0; // *4 for 4 types
            var acquisition = 0.2; //200ms for "zeroing"
            var singleMeasurement = 1.0 / CommonExtensions.kHz(1) + 1.0 / fIF;
            // The fixed part of the estimate is 0.2 s of zeroing plus ten measurements, each
            // taking one 1 kHz period plus one IF period. With fIF = 100 kHz, for example, that
            // adds 0.2 + 10 × (0.001 + 0.00001) = 0.2101 s.
            totalPoints += acquisition + singleMeasurement * 10.0; //10 measurements with full acquisition.

            suite.DeviceConfiguration.Attenuation[Channel.Channel1] = Attenuation.a0dB;
            suite.DeviceConfiguration.Attenuation[Channel.Channel2] = Attenuation.a0dB;
            suite.DeviceConfiguration.Termination[Channel.Channel1] = Termination.Open;
            suite.DeviceConfiguration.Termination[Channel.Channel2] = Termination.Open;
            suite.DeviceConfiguration.CalibrationDC = false;
            suite.DeviceConfiguration.DdsPowerOn = true; //pre-heat the mixers
            suite.DeviceConfiguration.SourceLevel = CommonExtensions.ToVpp(0);
            suite.DeviceConfiguration.DutDelay = 0;

            // The correction tables are reset and isEnabled is cleared before any sweep runs. If
            // the run fails partway, the object is left disabled instead of holding a mix of old
            // and new values.
            PrepareCorrectionValues();

            Log.Write(() => LogMessages.InternalCalibrationAFRange, LogTopics.Calibration);
            suite.ConfigureCustomSweep(AFFrequencies);
            suite.DeviceConfiguration.CalibrationMeasurement = CalibrationMeasurement.AF;
            // The AF range has to run before the RF range and the DC step.
            // RunDCCalibrationDCMeasurements reads the GainCH1 and GainCH2 FFT correction values
            // at index 0 of the device calibration.
            RunCalibrationForAllTypes(suite, MeasurementAlgorithm.FFT);

            Log.Write(() => LogMessages.InternalCalibrationRFRange, LogTopics.Calibration);
            suite.ConfigureCustomSweep(RFFrequencies);
            suite.DeviceConfiguration.CalibrationMeasurement = CalibrationMeasurement.RF;
            RunCalibrationForAllTypes(suite, MeasurementAlgorithm.Goertzel);

            // The DC step changes the samples-processor chain. That is why the finally block calls
            // PrepareSamplesProcessors, which restores the chain whether the run succeeds or
            // fails.
            RunDCCalibration(suite);

            DeviceType = taskHandler?.DeviceType ?? default;
            DatePerformed = DateTime.UtcNow;
            SerialNumber = taskHandler?.SerialNumber;
            // The file is saved under the device serial number before isEnabled becomes true. A
            // failed save therefore goes through the catch block and leaves the calibration
            // disabled.
            AsyncPump.Run(() => SaveCalibrationAsync((string)null));
            statusCallback(100);
            isEnabled = true;
        }
        catch (Exception ex)
        {
            Log.Write(() => ex.Message, LogTopics.Calibration, LogLevel.Error);
            measurementTaskHandler.RaiseErrorDuringInternalCalibration();
            isEnabled = false;
            // Overflow exceptions are rethrown as they are, so callers can tell a signal overload
            // apart from other failures. Every other exception is wrapped in
            // InternalCalibrationException.
            if (ex is InternalCalibrationOverflowException)
            {
                throw;
            }

            throw new InternalCalibrationException(ex);
        }
        finally
        {
            ctsRegistration.Unregister();
            cts?.Dispose();
            cts = null;
            // Cached vRms factors depend on the input-voltage values from the previous run, so
            // they are dropped after every run, including failed ones.
            interpolatedVRmsValues.Clear();
            try
            {
                measurementTaskHandler?.PrepareSamplesProcessors();
            }
            catch (Exception ex)
            {
                Log.Write(() => ex.Message, LogTopics.Calibration, LogLevel.Warning, ex);
            }

            try
            {
                // Each cleanup step is wrapped in its own try/catch so that one failing step
                // cannot skip the rest. The TaskDone handler is still detached and Finished is
                // still set.
                if (measurementTaskHandler?.IsActive == true && taskHandler.Engine.IsActive)
                {
                    taskHandler.Engine.SourceOff();
                }
            }
            catch (Exception ex)
            {
                Log.Write(() => ex.Message, LogTopics.Calibration, LogLevel.Warning, ex);
            }

            suite.MeasurementTaskHandler.TaskDone -= onTaskDone;
            Finished = true;
        }
    }

    /// <summary>
    ///     Calculates Vrms for a given <see cref="MeasurementTask" />.
    /// </summary>
    /// <param name="task">For which to calculate Vrms.</param>
    public void CalculateVRms(MeasurementTask task)
    {
        // Suites that PrecalculateCorrectionValues skipped have no entry, for example when fewer
        // than 6 input-voltage values exist. Their tasks keep whatever InputLevel they already
        // had.
        if (!interpolatedVRmsValues.TryGetValue(task.MeasurementSuiteId,
                out var suiteValues))
        {
            return;
        }

        // Throws if the task's frequency was not among the measurementPoints precalculated for
        // this suite. Attenuation lookups cannot miss, because every Attenuation value is filled
        // in.
        var frequencyValues = suiteValues[task.FrequencyConfiguration.Frequency];
        task.InputLevel.VRmsChannel1 =
            task.ValueChannel1.Magnitude *
            frequencyValues[task.DeviceConfiguration.Attenuation[Channel.Channel1]].Item1;
        task.InputLevel.VRmsChannel2 =
            task.ValueChannel2.Magnitude *
            frequencyValues[task.DeviceConfiguration.Attenuation[Channel.Channel2]].Item2;
    }

    /// <summary>
    ///     Loads internal calibration values from the default location.
    /// </summary>
    /// <param name="path">The path from which to load internal calibration.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task<bool> LoadCalibrationAsync(string path)
    {
        path ??= GetInternalCalibrationPath();
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            using (var reader = XmlReader.Create(path, GetXmlReaderSettings()))
            {
                //Read root element
                reader.ReadToFollowing("InternalDeviceCalibration");
                var version = reader.GetAttribute("Version");
                // Files whose version does not match the current two-component version are
                // rejected without reading any values, so no fields are changed.
                if (version != CommonBodeDefinitions.InternalDeviceCalibrationVersion.ToString(2))
                {
                    reader.Close();
                    return false;
                }

                // A missing Performed attribute leads to a parse of an empty string, which throws.
                // The catch below then reports the error and returns false.
                DatePerformed = DateTime.Parse(reader.GetAttribute("Performed") ?? string.Empty, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind);
                DeviceType = Enum.TryParse<DeviceType>(reader.GetAttribute("DeviceType"), out var type) ? type : default;
                SerialNumber = reader.GetAttribute("SerialNumber") ?? string.Empty;

                await reader.ReadAsync().ConfigureAwait(false);
                // The reader sits on the first child of the root. Known sections are consumed and
                // then stepped past, and unknown elements are skipped whole, until the root end
                // tag or end of input is reached.
                while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
                {
                    switch (reader.Name)
                    {
                        case "CorrectionValues":
                            await LoadCalibrationValuesAsync(reader).ConfigureAwait(false);
                            await reader.ReadAsync().ConfigureAwait(false);
                            break;
                        case "InputVoltage":
                            InputVoltage = await DictionaryHelper
                                .DeserializeAsync<InputVoltageCalibration, double>(reader)
                                .ConfigureAwait(false);
                            await reader.ReadAsync().ConfigureAwait(false);
                            break;
                        default:
                            await reader.SkipAsync().ConfigureAwait(false);
                            break;
                    }
                }

                reader.Close();
            }

            // The load counts as complete only when all four correction types (Open, Short,
            // Load50, Gain) were read. A partial file leaves isEnabled unchanged and returns
            // false.
            if (CorrectionValues.Keys.Count == 4)
            {
                isEnabled = true;
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            VnaErrorHandler.OnMidLayerException(this, ExceptionDispatchInfo.Capture(ex));
            return false;
        }
    }

    /// <summary>
    ///     Saves internal calibration values to the default location.
    /// </summary>
    /// <param name="path">The path where the internal calibration information should be saved.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task<bool> SaveCalibrationAsync(string path)
    {
        path ??= GetInternalCalibrationPath();
        using var writer = XmlWriter.Create(path, GetXmlWriterSettings());
        //Save root "DeviceCalibration" element
        await writer.WriteStartElementAsync(null, "InternalDeviceCalibration", null).ConfigureAwait(false);
        var version = CommonBodeDefinitions.InternalDeviceCalibrationVersion;
        await writer.WriteAttributeStringAsync(null, "Version", null, version.ToString(2)).ConfigureAwait(false);
        // The "u" format has no fractional seconds. A reloaded DatePerformed is therefore
        // truncated to whole seconds.
        await writer.WriteAttributeStringAsync(null, "Performed", null,
            DatePerformed.ToString("u")).ConfigureAwait(false);
        await writer.WriteAttributeStringAsync(null, "DeviceType", null, DeviceType.ToString()).ConfigureAwait(false);
        await writer.WriteAttributeStringAsync(null, "SerialNumber", null, SerialNumber).ConfigureAwait(false);

        await writer.WriteStartElementAsync(null, "CorrectionValues", null).ConfigureAwait(false);
        foreach (var values in CorrectionValues)
        {
            await writer.WriteStartElementAsync(null, values.Key.ToString(), null).ConfigureAwait(false);
            // Each inner table is sorted by frequency before it is written, which keeps the file's
            // point order stable no matter how the dictionary was filled.
            await DictionaryHelper.SerializeAsync(values.Value, writer,
                async (w, v) => await DictionaryHelper.SerializeAsync(
                        v.OrderBy(p => p.Key)
                            .ToDictionary(p => p.Key, p => p.Value),
                        w)
                    .ConfigureAwait(false)).ConfigureAwait(false);
            await writer.WriteEndElementAsync().ConfigureAwait(false);
        }

        await writer.WriteEndElementAsync().ConfigureAwait(false);

        await writer.WriteStartElementAsync(null, "InputVoltage", null).ConfigureAwait(false);
        await DictionaryHelper.SerializeAsync(InputVoltage, writer).ConfigureAwait(false);
        await writer.WriteEndElementAsync().ConfigureAwait(false);

        await writer.WriteEndElementAsync().ConfigureAwait(false);
        await writer.FlushAsync().ConfigureAwait(false);
        writer.Close();
        return true;
    }

    /// <summary>
    ///     Remove a measurement suite from local caches.
    /// </summary>
    /// <param name="suiteId">
    ///     The <see cref="MeasurementSuiteBase{TConfiguration,TTask}" /> whose data should be removed.
    /// </param>
    public override void RemoveSuite(Guid suiteId)
    {
        base.RemoveSuite(suiteId);
        interpolatedVRmsValues.TryRemove(suiteId, out _);
    }

    /// <summary>
    ///     Precalculate values for measurement points.
    /// </summary>
    /// <param name="suiteId">Suite <see cref="Guid" /></param>
    /// <param name="measurementPoints">measurement points in a form of frequency to be used lated for the given suite.</param>
    /// <param name="switchoverFrequency">Switchover frequency between fft and dft.</param>
    /// <param name="shortDelayTime">Delay applied before short.</param>
    /// <param name="rLoad">The <see cref="Complex" /> value of load during calibration for cascaded correction.</param>
    /// <remarks>
    ///     Currently(06.07.2021) this is a Bode 100 only method. If another devices needs it, it can be moved to definition to
    ///     <see cref="CalibrationBase" />.
    /// </remarks>
    internal override void PrecalculateCorrectionValues(Guid suiteId, ImmutableList<double> measurementPoints,
        double switchoverFrequency, double shortDelayTime, double rLoad)
    {
        base.PrecalculateCorrectionValues(suiteId, measurementPoints, switchoverFrequency, shortDelayTime, rLoad);
        // The six values are the four DC values and the two RF values that RunDCCalibration
        // writes. If any are missing, no vRms factors are made for this suite.
        if (InputVoltage.Count < 6)
        {
            return;
        }

        var suiteValues = new Dictionary<double, Dictionary<Attenuation, Tuple<double, double>>>();
        interpolatedVRmsValues[suiteId] = suiteValues;

        foreach (var frequency in measurementPoints)
        {
            var frequencyValues = new Dictionary<Attenuation, Tuple<double, double>>();
            suiteValues[frequency] = frequencyValues;

            // At or below the switchover frequency the CH1 and CH2 gain paths come from the AF
            // deviation interpolation. Above it they come from the suite's interpolated GainPath
            // calibration values.
            var isAF = frequency <= switchoverFrequency;
            var gpCh1 = isAF
                ? GetAFGainChannel1(frequency)
                : DeviceCalibration.InterpolatedCalibrationValues[suiteId][CalibrationType.RFGainChannel1][frequency]
                    .Magnitude;
            var gpCh2 = isAF
                ? GetAFGainChannel2(frequency)
                : DeviceCalibration.InterpolatedCalibrationValues[suiteId][CalibrationType.RFGainChannel2][frequency]
                    .Magnitude;

            //lets caclulate the gain factor for each available attenuation
            foreach (Attenuation attenuation in Enum.GetValues(typeof(Attenuation)))
            {
                var (attenuatorGainFactorCH1, attenuatorGainFactorCH2) =
                    GetGainFactors(suiteId, frequency, attenuation, attenuation, isAF);

                var vRmsCh1 = attenuatorGainFactorCH1 * gpCh1;
                var vRmsCh2 = attenuatorGainFactorCH2 * gpCh2;
                if (isAF)
                {
                    // Multiplying a measured magnitude by Sqrt2 / (factor × gain) gives RMS. For
                    // example, a factor × gain of 2.0 gives a multiplier of about 0.7071.
                    frequencyValues[attenuation] =
                        new Tuple<double, double>(Sqrt2 / vRmsCh1, Sqrt2 / vRmsCh2);
                }
                else
                {
                    var inputVoltageCh1 = InputVoltage[InputVoltageCalibration.RfCalCh1];
                    var inputVoltageCh2 = InputVoltage[InputVoltageCalibration.RfCalCh2];
                    // RF points are also divided by the RF/1 kHz magnitude ratio from
                    // RunDCCalibrationRFMeasurements, which refers the RF gain to the 1 kHz level.
                    frequencyValues[attenuation] =
                        new Tuple<double, double>(Sqrt2 / (inputVoltageCh1 * vRmsCh1), Sqrt2 / (inputVoltageCh2 * vRmsCh2));
                }
            }
        }
    }

    /// <summary>
    ///     Get templated directory write path for Bode 100 calibration files.
    /// </summary>
    /// <returns>
    ///     The templated directory for calibration files
    ///     ("[Common_ApplicationData_Folder]\[CommonAppDataFolder]\[CommonBodeFolder]\[CommonCalibrationDeviceFolder]\{0}[BodeDeviceCalibrationFileNameExtension]").
    /// </returns>
    internal override string GetInternalCalibrationPath()
    {
        var serialNumber = DeviceCalibration.SerialNumber;
        var calibrationPath = Path.Combine(
            DirectoryHelper.CommonApplicationDataFolder,
            CommonPathDefinitions.CommonAppDataFolder,
            CommonPathDefinitions.CommonBodeFolder,
            CommonPathDefinitions.CommonCalibrationDeviceFolder,
            string.Format(CommonBodeDefinitions.InternalDeviceCalibrationFileName,
                serialNumber));
        // The folder is created each time the path is resolved, so a save to a new serial number
        // cannot fail because the directory is missing.
        DirectoryHelper.CreateDirectoryAllAccessRights(Path.GetDirectoryName(calibrationPath) ?? string.Empty);
        return calibrationPath;
    }

    /// <summary>
    ///     Runs the indicated internal calibration measurement type for all relevant calibration types.
    /// </summary>
    /// <param name="suite">Bode100 <see cref="MeasurementSuiteBase{TConfiguration,TTask}" /> to be used for calibration.</param>
    /// <param name="algorithm">
    ///     The <see cref="MeasurementAlgorithm" /> to determine whether to run AF or RF internal
    ///     calibrations.
    /// </param>
    internal void RunCalibrationForAllTypes(
        MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask> suite,
        MeasurementAlgorithm algorithm)
    {
        // Each table once: the other names of a table (aliases) have the same value.
        foreach (var type in Enum.GetValues<CalibrationType>().Distinct())
        {
            // Only calibration types marked with InternalCalibrationAttribute are measured. Types
            // without a case in ExecuteCalibration are passed over silently.
            if (!type.HasAttribute<InternalCalibrationAttribute>())
            {
                continue;
            }

            Log.Write(() => string.Format(LogMessages.RunningCalibrationType, type), LogTopics.Calibration);
            ExecuteCalibration(suite, type, algorithm);
        }
    }

    /// <summary>
    ///     Getting gain factors for provided attenuation states
    /// </summary>
    /// <param name="suiteId">The <see cref="Guid" /> of the <see cref="MeasurementSuiteBase{TConfiguration,TTask}" />.</param>
    /// <param name="frequency">The Frequency for which to read the deviation factor.</param>
    /// <param name="attenuationCH1">RF attenuation state for Channel 1.</param>
    /// <param name="attenuationCH2">RF attenuation state for Channel 2.</param>
    /// <param name="isAF">Is it AF or RF measurement.</param>
    /// <returns>
    ///     Attenuator Gain factors as
    ///     <see cref="Tuple{T1,T2}" />
    /// </returns>
    protected (double, double) GetGainFactors(Guid suiteId, double frequency,
        Attenuation attenuationCH1, Attenuation attenuationCH2, bool isAF)
    {
        var vRmsCh1 = 0.0;
        var vRmsCh2 = 0.0;

        //channel 1
        var deviation = DeviceCalibration.AttenuatorDeviation[isAF ? Attenuator.Channel1AFAttenuator1 : Attenuator.Channel1RFAttenuator1].Magnitude.ToDB();
        var deviationOpen = DeviceCalibration.AttenuatorDeviation[isAF ? Attenuator.Channel1AFAttenuator2 : Attenuator.Channel1RFAttenuator2]
            .Magnitude.ToDB();
        var gainOpen = DeviceCalibration.CorrectionValues[CalibrationType.GainCH1][MeasurementAlgorithm.FFT][0].Magnitude.ToDB();
        var interpolatedGainOpen =
            DeviceCalibration.InterpolatedCalibrationValues[suiteId][CalibrationType.GainCH1][frequency].Magnitude.ToDB();

        // The ratio of the gain at FFT index 0 to the interpolated gain at this frequency, both in
        // dB, is turned back into a linear factor. For example, a difference of 6 dB gives
        // 10^(6/20) ≈ 1.995.
        var vRmsCh1Coefficient = Math.Pow(10.0, (gainOpen - interpolatedGainOpen) / 20.0);
        switch (attenuationCH1)
        {
            case Attenuation.a0dB:
                //value for -40dB is already covered by correction value and attenuator deviation
                //only general offset is needed
                vRmsCh1 = InputVoltage[InputVoltageCalibration.DC0dB] * Math.Pow(10.0, (deviation + deviationOpen) / 20.0);
                break;
            case Attenuation.dB10:
                vRmsCh1 = InputVoltage[InputVoltageCalibration.DC0dB] *
                          Math.Pow(10.0, deviation / 20.0);
                break;
            case Attenuation.a20dB:
                vRmsCh1 = InputVoltage[InputVoltageCalibration.DC0dB];
                break;
            case Attenuation.a30dB:
                // 30 dB and 40 dB use the DC0V abort factor without the gain correction, so the
                // interpolation coefficient is needed to carry it to this frequency.
                vRmsCh1 = InputVoltage[InputVoltageCalibration.DC0V] *
                          Math.Pow(10.0, deviation / 20.0) * vRmsCh1Coefficient;
                break;
            case Attenuation.a40dB:
                vRmsCh1 = InputVoltage[InputVoltageCalibration.DC0V] * vRmsCh1Coefficient;
                break;
        }

        //channel 2
        deviation = DeviceCalibration.AttenuatorDeviation[isAF ? Attenuator.Channel2AFAttenuator1 : Attenuator.Channel2RFAttenuator1].Magnitude.ToDB();
        deviationOpen = DeviceCalibration.AttenuatorDeviation[isAF ? Attenuator.Channel2AFAttenuator2 : Attenuator.Channel2RFAttenuator2]
            .Magnitude.ToDB();
        gainOpen = DeviceCalibration.CorrectionValues[CalibrationType.GainCH2][MeasurementAlgorithm.FFT][0].Magnitude.ToDB();
        interpolatedGainOpen = DeviceCalibration.InterpolatedCalibrationValues[suiteId][CalibrationType.GainCH2][frequency]
            .Magnitude.ToDB();
        // Channel 2 uses the reciprocal of the coefficient because DC20dB was itself built by
        // dividing by the CH2 gain value, unlike CH1, which multiplies by it.
        var vRmsCh2Coefficient = 1.0 / Math.Pow(10.0, (gainOpen - interpolatedGainOpen) / 20.0);

        switch (attenuationCH2)
        {
            case Attenuation.a0dB:
                //value for -40dB is already covered by correction value and attenuator deviation
                //only general offset is needed
                vRmsCh2 = InputVoltage[InputVoltageCalibration.DC20dB] * Math.Pow(10.0, (deviation + deviationOpen) / 20.0);
                break;
            case Attenuation.dB10:
                vRmsCh2 = InputVoltage[InputVoltageCalibration.DC20dB] *
                          Math.Pow(10.0, deviation / 20.0);
                break;
            case Attenuation.a20dB:
                vRmsCh2 = InputVoltage[InputVoltageCalibration.DC20dB];
                break;
            case Attenuation.a30dB:
                vRmsCh2 = InputVoltage[InputVoltageCalibration.DC20dBCH2] * Math.Pow(10.0, deviation / 20.0) *
                          vRmsCh2Coefficient;
                break;
            case Attenuation.a40dB:
                vRmsCh2 = InputVoltage[InputVoltageCalibration.DC20dBCH2] * vRmsCh2Coefficient;
                break;
        }

        return (vRmsCh1, vRmsCh2);
    }

    /// <summary>
    ///     Executes the calibration for a given calibration type and measurement algorithm.
    /// </summary>
    /// <param name="suite">The measurement suite.</param>
    /// <param name="type">The calibration type.</param>
    /// <param name="algorithm">The measurement algorithm.</param>
    [ExcludeFromCodeCoverage]
    protected void ExecuteCalibration(MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask> suite,
        CalibrationType type, MeasurementAlgorithm algorithm)
    {
        switch (type)
        {
            case CalibrationType.Open:
                RunOpenCalibration(suite, algorithm);
                break;
            case CalibrationType.Short:
                RunShortCalibration(suite, algorithm);
                break;
            case CalibrationType.Load50:
                RunLoadCalibration(suite, algorithm);
                break;
            case CalibrationType.Gain:
                RunGainCalibration(suite, algorithm);
                break;
        }
    }

    /// <summary>
    ///     Throws exception if any of the measurement signals has overload <c>true</c>.
    /// </summary>
    /// <param name="suite">
    ///     Bode100 <see cref="MeasurementSuiteBase{TConfiguration,TTask}" /> to be used for calibration for
    ///     overload check.
    /// </param>
    /// <param name="algorithm">The <see cref="MeasurementAlgorithm" /> to determine whether to throw AF or RF exception.</param>
    /// <exception cref="InternalCalibrationRfOverflowException">When algorithm = Goertzel (RF) and overload is <c>true</c>.</exception>
    /// <exception cref="InternalCalibrationAfOverflowException">When algorithm = FFT (AF) and overload is <c>true</c>.</exception>
    private static void CheckOverload(IMeasurementSuite suite, MeasurementAlgorithm algorithm)
    {
        // Any overloaded channel fails the whole sweep. Exactly one of the two ThrowIf calls can
        // fire, chosen by the algorithm.
        if (!suite.InputLevel.Any(l => l.Value.IsOverloaded))
        {
            return;
        }

        InternalCalibrationAfOverflowException.ThrowIf(algorithm == MeasurementAlgorithm.FFT);
        InternalCalibrationRfOverflowException.ThrowIf(algorithm == MeasurementAlgorithm.Goertzel);
    }

    /// <summary>
    ///     Gets the Gain for Channel 1 at specified frequency based on the device calibration.
    /// </summary>
    /// <param name="frequency">The frequency for which to read the gain.</param>
    /// <returns>
    ///     CH1 gain for a given frequency.
    /// </returns>
    private double GetAFGainChannel1(double frequency)
    {
        var fMax = DeviceCalibration.AFGainDeviationFrequencies[Deviation.CH1AFGainMax];
        var fMin = DeviceCalibration.AFGainDeviationFrequencies[Deviation.CH1AFGainMin];
        var gainMax = DeviceCalibration.DeviationValues[Deviation.CH1AFGainMax];
        var gainMin = DeviceCalibration.DeviationValues[Deviation.CH1AFGainMin];
        // At or below fMax, the interpolation runs from gain 1 at 0 Hz up to gainMax at fMax.
        // Above fMax it runs between the max and min deviation points.
        if (frequency <= fMax)
        {
            fMin = fMax;
            gainMin = gainMax;
            fMax = 0;
            gainMax = 1;
        }

        return frequency.Interpolate(fMax, fMin, gainMax, gainMin);
    }

    /// <summary>
    ///     Gets the Gain for Channel 2 at specified frequency based on the device calibration.
    /// </summary>
    /// <param name="frequency">The frequency for which to read the gain.</param>
    /// <returns>
    ///     CH2 gain for a given frequency.
    /// </returns>
    private double GetAFGainChannel2(double frequency)
    {
        var fMax = DeviceCalibration.AFGainDeviationFrequencies[Deviation.CH2AFGainMax];
        var fMin = DeviceCalibration.AFGainDeviationFrequencies[Deviation.CH2AFGainMin];
        var gainMax = DeviceCalibration.DeviationValues[Deviation.CH2AFGainMax];
        var gainMin = DeviceCalibration.DeviationValues[Deviation.CH2AFGainMin];
        if (frequency <= fMax)
        {
            fMin = fMax;
            gainMin = gainMax;
            fMax = 0;
            gainMax = 1;
        }

        return frequency.Interpolate(fMax, fMin, gainMax, gainMin);
    }

    /// <summary>
    ///     Perform the Gain correction internal calibration.
    /// </summary>
    /// <param name="suite">The measurement suite to use for internal calibration.</param>
    /// <param name="algorithm">Determine whether to use AF or RF calibration.</param>
    /// <exception cref="InvalidOperationException">When suite.Execute() call fails.</exception>
    /// <exception cref="InternalCalibrationOverflowException">
    ///     When suite.InputLevel.VRmsChannel1 returns OverflowException
    ///     which indicates a signal overflow during internal calibration
    /// </exception>
    private void RunGainCalibration(MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask> suite,
        MeasurementAlgorithm algorithm)
    {
        ((IInternalMeasurementSuite)suite).UpdateMeasurementMode(MeasurementMode.Scalar);
        suite.DeviceConfiguration.CalibrationOpen = true;
        suite.DeviceConfiguration.CalibrationShort = false;
        suite.DeviceConfiguration.Calibration50Ohm = false;

        // CommonIn is on only for the gain sweep. Open, short and load are measured with it off.
        suite.DeviceConfiguration.CommonIn = true;

        if (!suite.Execute())
        {
            throw new InvalidOperationException(Exceptions.CalibrationFailed);
        }

        CheckOverload(suite, algorithm);
        CorrectionValues[CalibrationType.Gain][algorithm] =
            suite.Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Result);
    }

    /// <summary>
    ///     Perform the "Open" correction internal calibration.
    /// </summary>
    /// <param name="suite">The measurement suite to use for internal calibration.</param>
    /// <param name="algorithm">Determine whether to use AF or RF calibration.</param>
    /// <exception cref="InvalidOperationException">When suite.Execute() call fails.</exception>
    /// <exception cref="InternalCalibrationOverflowException">
    ///     When suite.InputLevel.VRmsChannel1 returns OverflowException
    ///     which indicates a signal overflow during internal calibration
    /// </exception>
    private void RunOpenCalibration(MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask> suite,
        MeasurementAlgorithm algorithm)
    {
        ((IInternalMeasurementSuite)suite).UpdateMeasurementMode(MeasurementMode.Scalar);
        suite.DeviceConfiguration.CalibrationOpen = true;
        suite.DeviceConfiguration.CalibrationShort = false;
        suite.DeviceConfiguration.Calibration50Ohm = false;

        suite.DeviceConfiguration.CommonIn = false;

        if (!suite.Execute())
        {
            throw new InvalidOperationException(Exceptions.CalibrationFailed);
        }

        CheckOverload(suite, algorithm);
        CorrectionValues[CalibrationType.Open][algorithm] =
            suite.Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Result);
    }

    /// <summary>
    ///     Perform the "Short" correction internal calibration.
    /// </summary>
    /// <param name="suite">The measurement suite to use for internal calibration.</param>
    /// <param name="algorithm">Determine whether to use AF or RF calibration.</param>
    /// <exception cref="InvalidOperationException">When suite.Execute() call fails.</exception>
    /// <exception cref="InternalCalibrationOverflowException">
    ///     When suite.InputLevel.VRmsChannel1 returns OverflowException
    ///     which indicates a signal overflow during internal calibration
    /// </exception>
    private void RunShortCalibration(MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask> suite,
        MeasurementAlgorithm algorithm)
    {
        ((IInternalMeasurementSuite)suite).UpdateMeasurementMode(MeasurementMode.Scalar);
        suite.DeviceConfiguration.CalibrationOpen = true;
        suite.DeviceConfiguration.CalibrationShort = true;
        suite.DeviceConfiguration.Calibration50Ohm = false;

        suite.DeviceConfiguration.CommonIn = false;

        if (!suite.Execute())
        {
            throw new InvalidOperationException(Exceptions.CalibrationFailed);
        }

        CheckOverload(suite, algorithm);
        CorrectionValues[CalibrationType.Short][algorithm] =
            suite.Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Result);
    }

    /// <summary>
    ///     Perform the "Load" correction internal calibration.
    /// </summary>
    /// <param name="suite">The measurement suite to use for internal calibration.</param>
    /// <param name="algorithm">Determine whether to use AF or RF calibration.</param>
    /// <exception cref="InvalidOperationException">When suite.Execute() call fails.</exception>
    /// <exception cref="InternalCalibrationOverflowException">
    ///     When suite.InputLevel.VRmsChannel1 returns OverflowException
    ///     which indicates a signal overflow during internal calibration
    /// </exception>
    private void RunLoadCalibration(MeasurementSuiteBase<Bode100DeviceConfiguration, MeasurementTask> suite,
        MeasurementAlgorithm algorithm)
    {
        ((IInternalMeasurementSuite)suite).UpdateMeasurementMode(MeasurementMode.Scalar);
        suite.DeviceConfiguration.CalibrationOpen = true;
        suite.DeviceConfiguration.CalibrationShort = false;
        suite.DeviceConfiguration.Calibration50Ohm = true;

        suite.DeviceConfiguration.CommonIn = false;

        if (!suite.Execute())
        {
            throw new InvalidOperationException(Exceptions.CalibrationFailed);
        }

        CheckOverload(suite, algorithm);
        CorrectionValues[CalibrationType.Load50][algorithm] =
            suite.Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Result);
    }

    /// <summary>
    ///     Runs the DC -&gt; 0V calibration.
    /// </summary>
    /// <param name="suite">The measurement suite.</param>
    /// <exception cref="InternalCalibrationDcOverflowException">When overload happens.</exception>
    private void RunDCCalibration(IMeasurementSuite<Bode100DeviceConfiguration> suite)
    {
        RunDCCalibrationDCMeasurements(suite);
        RunDCCalibrationRFMeasurements(suite);
    }

    /// <summary>
    ///     Runs the DC internal calibration measurements for DC to 0V.
    /// </summary>
    /// <param name="suite">The measurement suite.</param>
    /// <exception cref="InternalCalibrationDcOverflowException">When overload happens.</exception>
    private void RunDCCalibrationDCMeasurements(IMeasurementSuite<Bode100DeviceConfiguration> suite)
    {
        //first DC
        MeasurementTask lastTask = null;
        EventHandler<EventArgs<MeasurementTask>> onTaskDone = (s, e) => { lastTask = e.Value; };
        suite.MeasurementTaskHandler.TaskDone += onTaskDone;
        // ClearSamplesData is switched off so that ComplexSamples survive until lastTask is read.
        // The original value is restored in finally, because it is a static setting shared by
        // every task.
        var originalClear = MeasurementTask.ClearSamplesData;
        try
        {
            ConfigureDCMeasurements(suite);
            MeasurementTask.ClearSamplesData = false;
            suite.ConfigureSweep(new FrequencySweepSettings(10 /*Hz must be supported*/));

            suite.Execute();
            // Execute alone does not ensure the TaskDone handler has already stored the task, so
            // this waits until the handler has run.
            CommonExtensions.WaitUntil(() => lastTask != null);

            if (suite.InputLevel.Any(l => l.Value.IsOverloaded))
            {
                throw new InternalCalibrationDcOverflowException(Exceptions.InternalCalibrationOverloadDc);
            }

            var result = lastTask.ComplexSamples;
            // Only the last complex sample is used. It is taken as the settled output of the DC
            // mixer and low-pass chain.
            var ch1 = result[result.Count - 1];
            var channel1RealAbort = ch1.Channel1Real;
            var channel2RealAbort = ch1.Channel2Real;
            lastTask = null;

            // The first run is with CalibrationDC on, the second with it off. The difference
            // between the two runs divided by VRef gives the abort factor for each channel.
            suite.DeviceConfiguration.CalibrationDC = false;
            suite.ConfigureSweep(new FrequencySweepSettings(10 /*Hz must be supported*/));
            suite.Execute();
            CommonExtensions.WaitUntil(() => lastTask != null);

            if (suite.InputLevel.Any(l => l.Value.IsOverloaded))
            {
                throw new InternalCalibrationDcOverflowException(Exceptions.InternalCalibrationOverloadDc);
            }

            result = lastTask.ComplexSamples;
            ch1 = result[result.Count - 1];
            var channel1Real = ch1.Channel1Real;
            var channel2Real = ch1.Channel2Real;
            lastTask = null;

            var bode100DeviceCalibration = (Bode100DeviceCalibrationBase)((MeasurementTaskHandler)suite
                .MeasurementTaskHandler).DeviceCalibration;
            var abortFactor = Math.Abs(channel1RealAbort - channel1Real) / bode100DeviceCalibration.VRef;
            var abortFactorCh2 = Math.Abs(channel2RealAbort - channel2Real) / bode100DeviceCalibration.VRef;

            // For example, with abortFactor 0.5 and a CH1 gain magnitude of 2.0, DC0dB is 1.0. The
            // CH2 value divides by its gain instead, so with 0.5 and 2.0 DC20dB is 0.25.
            var calDC = abortFactor * bode100DeviceCalibration.CorrectionValues[CalibrationType.GainCH1][MeasurementAlgorithm.FFT][0].Magnitude;
            var denominator = bode100DeviceCalibration.CorrectionValues[CalibrationType.GainCH2][MeasurementAlgorithm.FFT][0].Magnitude;
            var denominatorInverse = 1 / denominator;
            var calDCCH2 = abortFactorCh2 * denominatorInverse;

            //we need to assume that these are abort factors - needed for AF
            InputVoltage[InputVoltageCalibration.DC0dB] = calDC;
            InputVoltage[InputVoltageCalibration.DC20dB] = calDCCH2;
            InputVoltage[InputVoltageCalibration.DC0V] = abortFactor;
            InputVoltage[InputVoltageCalibration.DC20dBCH2] = abortFactorCh2;
        }
        finally
        {
            suite.MeasurementTaskHandler.TaskDone -= onTaskDone;
            MeasurementTask.ClearSamplesData = originalClear;
        }
    }

    /// <summary>
    ///     Runs the DC internal calibration measurements for RF.
    /// </summary>
    /// <param name="suite">The measurement suite.</param>
    /// <exception cref="InternalCalibrationDcOverflowException">When overload happens.</exception>
    private void RunDCCalibrationRFMeasurements(IMeasurementSuite<Bode100DeviceConfiguration> suite)
    {
        //second AC
        MeasurementTask lastTask = null;
        EventHandler<EventArgs<MeasurementTask>> onTaskDone = (s, e) => { lastTask = e.Value; };
        suite.MeasurementTaskHandler.TaskDone += onTaskDone;
        var originalClear = MeasurementTask.ClearSamplesData;
        try
        {
            ConfigureDCMeasurements(suite, true);
            MeasurementTask.ClearSamplesData = false;
            // The same source level is used for the 1 kHz and 30 kHz runs, so their magnitude
            // ratio depends on frequency and not on level.
            suite.DeviceConfiguration.SourceLevel = CommonExtensions.ToVpp(13);
            suite.ConfigureSweep(new FrequencySweepSettings(CommonExtensions.kHz(1)));
            suite.Execute();
            CommonExtensions.WaitUntil(() => lastTask != null);

            if (suite.InputLevel.Any(l => l.Value.IsOverloaded))
            {
                throw new InternalCalibrationDcOverflowException(Exceptions.InternalCalibrationOverloadDc);
            }

            var result = lastTask.ComplexSamples;
            var ch1 = result[result.Count - 1];
            var abortFactor = new Complex(ch1.Channel1Real, ch1.Channel1Imag);
            var abortFactorCh2 = new Complex(ch1.Channel2Real, ch1.Channel2Imag);
            lastTask = null;

            // The tiny offset above 30 kHz seems intended to put this point just past the AF
            // boundary. calDcCh1 is the magnitude at that point divided by the magnitude at 1 kHz.
            suite.ConfigureSweep(new FrequencySweepSettings(CommonExtensions.kHz(30.000001)));
            suite.Execute();
            CommonExtensions.WaitUntil(() => lastTask != null);

            if (suite.InputLevel.Any(l => l.Value.IsOverloaded))
            {
                throw new InternalCalibrationDcOverflowException(Exceptions.InternalCalibrationOverloadDc);
            }

            result = lastTask.ComplexSamples;
            ch1 = result[result.Count - 1];
            var channel1Real = new Complex(ch1.Channel1Real, ch1.Channel1Imag);
            var channel2Real = new Complex(ch1.Channel2Real, ch1.Channel2Imag);
            lastTask = null;

            var calDcCh1 = channel1Real.Magnitude / abortFactor.Magnitude;
            var calDcCh2 = channel2Real.Magnitude / abortFactorCh2.Magnitude;

            InputVoltage[InputVoltageCalibration.RfCalCh1] = calDcCh1;
            InputVoltage[InputVoltageCalibration.RfCalCh2] = calDcCh2;
        }
        finally
        {
            suite.MeasurementTaskHandler.TaskDone -= onTaskDone;
            MeasurementTask.ClearSamplesData = originalClear;
        }
    }

    /// <summary>
    ///     Configures the DC measurements. Replaces standard low pass with filter for DC conditions and adds
    ///     DC mixer filter and also <see cref="OverloadDetection" /> to capture overload under the "abort" path.
    /// </summary>
    /// <param name="suite">The measurement suite.</param>
    /// <param name="isRF">if set to <c>true</c> it uses special RF configuration.</param>
    private void ConfigureDCMeasurements(IMeasurementSuite<Bode100DeviceConfiguration> suite, bool isRF = false)
    {
        var samplesProcessors = measurementTaskHandler.SamplesProcessors;
        var lowPassFilter =
            samplesProcessors.OfType<LowPassFilter>().FirstOrDefault(i =>
                i.GetType() == typeof(LowPassFilter));
        if (lowPassFilter == null)
        {
            // The plain LowPassFilter (not a subclass) is kept and put back after the new mixer.
            // Without it the DC chain cannot be built.
            throw new InvalidOperationException(nameof(lowPassFilter));
        }

        // Everything except OverloadDetection is removed, which keeps the overload flags working
        // during the DC runs. RunCalibration's finally block rebuilds the full chain.
        samplesProcessors.RemoveAll(i => i is not OverloadDetection);
        var fSAdc = suite.MeasurementTaskHandler is not MeasurementTaskHandler mth
            ? throw new NotSupportedException()
            : mth.DeviceCalibration.fSAdc;
        samplesProcessors.Add(isRF ? new MixerFilter(fSAdc) : new DCMixerFilter());
        samplesProcessors.Add(lowPassFilter);

        suite.DeviceConfiguration.Bandwidth = ReceiverBandwidth.f10kHz;
        suite.DeviceConfiguration.Channel1DC = true;
        suite.DeviceConfiguration.Channel2DC = true;
        suite.DeviceConfiguration.ForceChannel1On = false;
        suite.DeviceConfiguration.ForceChannel2On = false;

        suite.DeviceConfiguration.ForceChannel1ImpedanceBridge = isRF;
        suite.DeviceConfiguration.ForceChannel2ImpedanceBridge = isRF;

        // The DC runs use 40 dB on both channels and the RF run uses 20 dB. These match the
        // attenuation states whose factors are derived from them in GetGainFactors.
        suite.DeviceConfiguration.Attenuation[Channel.Channel1] = isRF ? Attenuation.a20dB : Attenuation.a40dB;
        suite.DeviceConfiguration.Attenuation[Channel.Channel2] = isRF ? Attenuation.a20dB : Attenuation.a40dB;

        suite.DeviceConfiguration.CommonIn = true;

        suite.DeviceConfiguration.Termination[Channel.Channel1] = Termination.Open;
        suite.DeviceConfiguration.Termination[Channel.Channel2] = Termination.Open;
        suite.DeviceConfiguration.DdsPowerOn = isRF;

        suite.DeviceConfiguration.CalibrationOpen = true;
        suite.DeviceConfiguration.CalibrationDC = true;
    }
    #region Main routine

    /// <summary>
    ///     Prepare for new internal calibration by clearing the previously stored values.
    /// </summary>
    private void PrepareCorrectionValues()
    {
        isEnabled = false;

        CorrectionValues[CalibrationType.Gain] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>();
        CorrectionValues[CalibrationType.Open] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>();
        CorrectionValues[CalibrationType.Short] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>();
        CorrectionValues[CalibrationType.Load50] = new Dictionary<MeasurementAlgorithm, Dictionary<double, Complex>>();
    }
    #endregion

    static Bode100InternalCalibration()
    {
        Sqrt2 = Math.Sqrt(2);
        // Frequencies multiplied by KΕ sit just above their integer twins. This gives them
        // distinct dictionary keys and lets the range filters count them as non-FFT points.
        KΕ = 1.000000001; //offset for kHz to mark that this measurement is not using FFT
        Span<double> frequencies = stackalloc double[] {
            1 /*AF*/,
            2 /*AF*/,
            5 /*AF*/,
            10 /*AF*/,
            20 /*AF*/,
            50 /*AF*/,
            100 /*AF*/,
            200 /*AF*/,
            500 /*AF*/,
            1000 /*AF*/,
            2000 /*AF*/,
            3000 /*AF*/,
            3000 * KΕ /*0xAF, 0xRF*/,
            5000 /*AF*/,
            5000 * KΕ /*0xAF, 0xRF*/,
            6000 /*AF*/,
            6000 * KΕ /*0xAF, 0xRF*/,
            7000 /*AF*/,
            10000 /*AF*/,
            10000 * KΕ /*0xAF, 0xRF*/,
            15000 /*AF*/,
            18000 /*AF*/,
            18000 * KΕ /*0xAF, 0xRF*/,
            20000 /*AF*/,
            22700 /*AF*/,
            22700 * KΕ /*0xAF, 0xRF*/,
            30000 /*AF*/,
            30000 * KΕ /*0xAF, 0xRF*/,
            31000 /*RF*/,
            32000 /*RF*/,
            33000 /*RF*/,
            34000 /*RF*/,
            35000 /*RF*/,
            36000 /*RF*/,
            37000 /*RF*/,
            38000 /*RF*/,
            39000 /*RF*/,
            40000 /*RF*/,
            41000 /*RF*/,
            42000 /*RF*/,
            43000 /*RF*/,
            44000 /*RF*/,
            45000 /*RF*/,
            46000 /*RF*/,
            47000 /*RF*/,
            48000 /*RF*/,
            49000 /*RF*/,
            50000 /*RF*/,
            51000 /*RF*/,
            52000 /*RF*/,
            53000 /*RF*/,
            54000 /*RF*/,
            55000 /*RF*/,
            56000 /*RF*/,
            57000 /*RF*/,
            58000 /*RF*/,
            59000 /*RF*/,
            60000 /*RF*/,
            61000 /*RF*/,
            62000 /*RF*/,
            63000 /*RF*/,
            64000 /*RF*/,
            65000 /*RF*/,
            66000 /*RF*/,
            67000 /*RF*/,
            68000 /*RF*/,
            69000 /*RF*/,
            70000 /*RF*/,
            71000 /*RF*/,
            72000 /*RF*/,
            73000 /*RF*/,
            74000 /*RF*/,
            75000 /*RF*/,
            76000 /*RF*/,
            77000 /*RF*/,
            78000 /*RF*/,
            79000 /*RF*/,
            80000 /*RF*/,
            81000 /*RF*/,
            82000 /*RF*/,
            83000 /*RF*/,
            84000 /*RF*/,
            85000 /*RF*/,
            86000 /*RF*/,
            87000 /*RF*/,
            88000 /*RF*/,
            89000 /*RF*/,
            90000 /*RF*/,
            91000 /*RF*/,
            92000 /*RF*/,
            93000 /*RF*/,
            94000 /*RF*/,
            95000 /*RF*/,
            96000 /*RF*/,
            97000 /*RF*/,
            98000 /*RF*/,
            99000 /*RF*/,
            100000 /*RF*/,
            150000 /*RF*/,
            200000 /*RF*/,
            300000 /*RF*/,
            500000 /*RF*/,
            700000 /*RF*/,
            1000000 /*RF*/,
            1500000 /*RF*/,
            2000000 /*RF*/,
            3000000 /*RF*/,
            5000000 /*RF*/,
            7000000 /*RF*/,
            10000000 /*RF*/,
            15000000 /*RF*/,
            20000000 /*RF*/,
            25000000 /*RF*/,
            30000000 /*RF*/,
            35000000 /*RF*/,
            40000000 /*RF*/,
            45000000 /*RF*/,
            50000000 /*RF*/
        };
        AllFrequencies = new List<double>(frequencies.Length);
        AllFrequencies.AddRange(frequencies);
    }
}
