/*
 * Drives one board through the engine: it turns requested output levels into attenuator bits and a
 * DAC level on the command definition, sends a measurement as a series of commands each no longer
 * than MaxCommandTime, and counts the returned samples through the SamplesReady event. It also
 * reads and writes configuration and command-definition properties by name through reflection,
 * caching the lookups. CommandDefinition is the shared state here: the level setters,
 * SendEngineCommand and ApplyNewCommandIndex change it, and WriteDefaultDeviceCalibration replaces
 * it. Those methods dereference it, so it has to be assigned first. Subclasses supply the hardware
 * constants, the frequencies and the factory methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolbeLor.BaseCalibrator.Helper;
using SolbeLor.BaseCalibrator.Interfaces;
using SolbeLor.BaseCommon;
using SolbeLor.BaseEngine.Engine.Interfaces;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.BaseCalibrator.SingleBoardTests;

/// <summary>
/// Base class for all single-board tests
/// </summary>
/// <typeparam name="TDeviceConfiguration">Device configuration type</typeparam>
/// <typeparam name="TDeviceCalibration">Device calibration type</typeparam>
/// <typeparam name="TCommandDefinition">Command definition type</typeparam>
internal abstract class SingleBoardTest<TDeviceConfiguration, TDeviceCalibration, TCommandDefinition>
    : ISingleBoardTest
    where TDeviceConfiguration : class, IDeviceConfiguration, new()
    where TDeviceCalibration : DeviceCalibrationBase
    where TCommandDefinition : class, ICommandDefinition, new()
{
    /// <summary>
    /// Number of received samples during measurement
    /// </summary>
    private int receivedSamples;

    /// <summary>
    /// Oscillator frequency
    /// </summary>
    public abstract void SetLocalOscillatorFrequency(double frequency);

    /// <summary>
    /// Oscillator frequency
    /// </summary>
    public abstract double GetLocalOscillatorFrequency();

    /// <summary>
    /// Create measurement task
    /// </summary>
    /// <returns>Measurement task</returns>
    public abstract MeasurementTask CreateMeasurementTask();

    /// <summary>
    /// Source frequency
    /// </summary>
    public abstract void SetSourceFrequency(double frequency);

    /// <summary>
    /// Source frequency
    /// </summary>
    public abstract double GetSourceFrequency();

    /// <summary>
    /// DDS reference voltage [V]
    /// </summary>
    protected abstract double VDdsRef { get; }

    /// <summary>
    /// Nominal output power [dBm]
    /// </summary>
    protected abstract double POutNom { get; }

    /// <summary>
    /// 5dB attenuator value
    /// </summary>
    protected abstract double D5Decibel { get; }

    /// <summary>
    /// 10 dB attenuator value
    /// </summary>
    protected abstract double D10Decibel { get; }

    /// <summary>
    /// 20 dB attenuator value
    /// </summary>
    protected abstract double D20Decibel { get; }

    /// <inheritdoc />
    public TDeviceConfiguration DeviceConfiguration { get; protected set; }

    /// <inheritdoc />
    public TCommandDefinition CommandDefinition { get; protected set; }

    /// <inheritdoc />
    public IEngine Engine { get; }

    /// <inheritdoc />
    public ICalibrator Calibrator { get; }

    /// <summary>
    /// Dictionary of device configuration properties
    /// </summary>
    private readonly Dictionary<string, System.Reflection.PropertyInfo> deviceConfigurationProperties = [];

    /// <summary>
    /// Dictionary of command definition properties
    /// </summary>
    private readonly Dictionary<string, System.Reflection.PropertyInfo> commandDefinitionProperties = [];

    /// <summary>
    /// Create new instance of <see cref="SingleBoardTest{TDeviceConfiguration,TDeviceCalibration,TCommandDefinition}"/>
    /// </summary>
    /// <param name="engine">Engine</param>
    /// <param name="calibrator">Calibrator</param>
    protected SingleBoardTest(IEngine engine, ICalibrator calibrator)
    {
        Engine = engine;
        Calibrator = calibrator;
    }

    /// <inheritdoc/>
    public virtual void SetOutputLevelVpp(double voltagePeakPeak)
    {
        this.SetOutputLevelDBm(voltagePeakPeak.ToDBm());
    }

    /// <inheritdoc/>
    public virtual void SetOutputLevelDBm(double dBm)
    {
        var enabledAttenuator = 0.0;
        var desiredOutputLevelDBm = dBm;

        // Calculate the required attenuator value
        var dBTotal = this.POutNom - desiredOutputLevelDBm;

        // Counts how many D5Decibel steps are needed, rounding half up. For example, with POutNom
        // 10, D5Decibel 5 and a request of -12 dBm, dBTotal is 22 and 22/5 + 0.5 = 4.9, which
        // floors to 4.
        var attenuatorValue = Convert.ToInt32(Math.Floor((dBTotal / this.D5Decibel) + 0.5));
        // Clamps the value to 0..7 so it fits three flag bits; a request above POutNom gives a
        // negative step count and ends at 0.
        attenuatorValue = Math.Max(0, Math.Min(7, attenuatorValue));
        this.CommandDefinition.SourceAttenuator = (ushort)attenuatorValue;

        // The attenuation actually applied is the sum of the configured dB values of the flags set
        // in the value. It can differ from attenuatorValue * D5Decibel when the D values are not
        // exact multiples.
        if (((SourceAttenuators)attenuatorValue).HasFlag(SourceAttenuators.dB20))
        {
            enabledAttenuator += this.D20Decibel;
        }

        if (((SourceAttenuators)attenuatorValue).HasFlag(SourceAttenuators.dB10))
        {
            enabledAttenuator += this.D10Decibel;
        }

        if (((SourceAttenuators)attenuatorValue).HasFlag(SourceAttenuators.dB5))
        {
            enabledAttenuator += this.D5Decibel;
        }

        var offset = 2;
        // This is the inverse of the formula in GetOutputLevelDBm with duty cycle 1. With VDdsRef
        // 1, a request equal to POutNom and no attenuation, it gives (2 + 1) * 1 - 1 = 2 Vpp, so a
        // 2 V DAC level is the nominal output.
        var outputVoltageVpp = ((offset + this.VDdsRef) * Math.Pow(10, (desiredOutputLevelDBm + enabledAttenuator - this.POutNom) / 20.0)) - this.VDdsRef;

        // The DAC level is written in millivolts, and 4.095 V is the ceiling checked here. When
        // this throws, SourceAttenuator has already been written, but the DAC level has not.
        if (outputVoltageVpp > 4.095)
        {
            throw new ArgumentOutOfRangeException(nameof(dBm), string.Format(BaseCommon.ResourceLibrary.Exceptions.OutputLevelToHigh, outputVoltageVpp, this.VDdsRef, dBm.ToVpp(), this.D5Decibel, this.D10Decibel, this.D20Decibel, nameof(dBm)));
        }

        // Convert.ToUInt16 rounds to the nearest millivolt, going to the even value at .5. It
        // throws OverflowException for values that round below zero.
        this.CommandDefinition.SourceDdsDacSignalLevel = Convert.ToUInt16(outputVoltageVpp / 0.001);
    }

    /// <inheritdoc/>
    public virtual double GetOutputLevelDBm()
    {
        // Turns the millivolt DAC level back into volts. The duty cycle is fixed at 1, so this
        // mirrors the setter exactly.
        var sourceDdsDacSignalLevelVpp = this.CommandDefinition.SourceDdsDacSignalLevel * 0.001;
        var dutyCycle = 1.0;

        // With DAC level 2000 (2 V) and any VDdsRef, the ratio is (2 + V) / (2 + V) = 1, so the
        // output equals POutNom before attenuation.
        var output = (20.0 * Math.Log10((sourceDdsDacSignalLevelVpp + (this.VDdsRef * dutyCycle)) / (2 + this.VDdsRef))) + this.POutNom;

        // Each attenuator flag set in the current SourceAttenuator subtracts its configured dB
        // value.
        var enabledAttenuator = 0.0;

        if (((SourceAttenuators)this.CommandDefinition.SourceAttenuator).HasFlag(SourceAttenuators.dB5))
        {
            enabledAttenuator += this.D5Decibel;
        }

        if (((SourceAttenuators)this.CommandDefinition.SourceAttenuator).HasFlag(SourceAttenuators.dB10))
        {
            enabledAttenuator += this.D10Decibel;
        }

        if (((SourceAttenuators)this.CommandDefinition.SourceAttenuator).HasFlag(SourceAttenuators.dB20))
        {
            enabledAttenuator += this.D20Decibel;
        }

        return output - enabledAttenuator;
    }

    /// <inheritdoc/>
    public virtual double GetOutputLevelVpp()
    {
        return this.GetOutputLevelDBm().ToVpp();
    }

    /// <inheritdoc />
    public virtual void SetToDefault()
    {
    }

    /// <inheritdoc />
    public void SendEngineHardwareReset()
    {
        this.Engine.Reset();
    }

    /// <inheritdoc />
    public void WriteDefaultDeviceCalibration(uint deviceRevision)
    {
        // First asks the calibrator for the default memory of the revision and writes it to the
        // engine. A NotSupportedException there switches to writing a default calibration file
        // instead.
        try
        {
            var memoryFile = this.Calibrator.ReadDefaultMemory(deviceRevision);

            this.Engine.WriteCalibrationData(memoryFile);
        }
        catch (NotSupportedException)
        {
            try
            {
                // These property reads sit inside the inner try, so an InvalidOperationException
                // from them is logged like one from the file write. Other exception types still
                // propagate.
                var serialNumber = this.Calibrator.SerialNumber;
                var hardwareRevision = this.Calibrator.HardwareRevision;
                var boardSerialNumber = this.Calibrator.BoardSerialNumber;

                CommonBodeDefinitions.CalibrationFile.WriteDefaultCalibation(serialNumber, boardSerialNumber, hardwareRevision);
            }
            catch (InvalidOperationException exception)
            {
                Log.Write(
                    () => exception.Message,
                    "Calibration",
                    LogLevel.Error,
                    this,
                    exception);
            }
        }
        finally
        {
            // Runs even when an exception escapes. Every call therefore discards the previous
            // command definition values and starts from a fresh one from the subclass factory.
            this.CommandDefinition = this.CreateCommandDefinition();
        }
    }

    /// <inheritdoc />
    public void SendEngineCommand(int commandTime, CancellationToken cancellationToken)
    {
        try
        {
            // Each send starts at index 0. The increment in the finally block then moves it to the
            // next value, or wraps it to 0 when 0 is already MaxCommandIndex.
            this.CommandDefinition.CommandIndex = 0;
            this.receivedSamples = 0;
            uint commandTimeSum = 0;

            // An engine that is not registered for measurement is reset before any command is
            // queued.
            if (!this.Engine.IsRegisteredForMeasurement)
            {
                this.SendEngineHardwareReset();
            }

            // Subscribes before queuing, so samples from the first commands are counted. The
            // finally block always unsubscribes.
            this.Engine.SamplesReady += this.Engine_SamplesReady;
            // One task serves all chunks; only its Definition is swapped per command.
            var task = this.CreateMeasurementTask(commandTime);

            // Splits the total into chunks no longer than MaxCommandTime. For example, 2500 with a
            // maximum of 1000 sends 1000, 1000 and 500. A commandTime of 0 sends nothing, and the
            // wait below succeeds at once.
            while (commandTimeSum < commandTime)
            {
                var maximumCommandTimeRemaining = (uint)Math.Min(this.CommandDefinition.MaxCommandTime, commandTime - commandTimeSum);

                var clonedCommandDefinition = this.CommandDefinition.Clone((ushort)maximumCommandTimeRemaining);
                task.Definition = clonedCommandDefinition;

                // Synchron to the SamplesReady events.
                // No blocking, since the SamplesReady event is called on the backend thread.
                this.Engine.SendMeasureCommand(clonedCommandDefinition, task);
                // commandTimeSum is a uint. Comparing it with the int commandTime widens both to
                // long, so a negative commandTime skips the loop.
                commandTimeSum += maximumCommandTimeRemaining;
            }

            var deviceCalibration = this.CreateDeviceCalibration();

            // commandTime is a sample count, since the wait compares it with receivedSamples, so
            // dividing by fSAdc and multiplying by 1000 gives milliseconds. For example, 10000
            // samples at 1 MHz gives 10 ms, doubled to 20 ms and raised to the 500 ms floor.
            var timeout = (commandTime / deviceCalibration.fSAdc) * 1000.0;
            timeout += timeout * 1.0; // add 100% of the calculated time as tolerance
            timeout = Math.Max(timeout, 500);

            // Flushes before waiting so that the queued commands are actually sent.
            this.Engine.FlushMeasureCommands();
            // Waits for exact equality with the total, which counts settling samples too. The
            // timeout is rounded up to whole milliseconds.
            CommonExtensions.WaitUntil(() => commandTime == this.receivedSamples, cancellationToken, (int)Math.Ceiling(timeout));
        }
        finally
        {
            // Runs on success, exception or cancellation alike, so the handler never stays
            // attached and the index always advances.
            this.Engine.SamplesReady -= this.Engine_SamplesReady;
            this.ApplyNewCommandIndex();
        }
    }

    /// <summary>
    /// Create device calibration
    /// </summary>
    /// <returns>Device calibration</returns>
    protected abstract TDeviceCalibration CreateDeviceCalibration();

    /// <summary>
    /// Create command definition
    /// </summary>
    /// <returns>Command definition</returns>
    protected abstract TCommandDefinition CreateCommandDefinition();

    /// <inheritdoc />
    public bool ApplyDeviceConfigurationValue(string propertyName, object propertyValue)
    {
        // Unknown names resolve to null and return false. Non-public properties are found too, so
        // a property with a private setter still counts as writable.
        var propertyInfo = this.GetDeviceConfigurationProperty(propertyName);

        if (propertyInfo != null && propertyInfo.CanWrite)
        {
            propertyInfo.SetValue(this.DeviceConfiguration, propertyValue);
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public virtual bool ApplyCommandDefinitionValue(string propertyName, object propertyValue)
    {
        var propertyInfo = this.GetCommandDefinitionProperty(propertyName);

        if (propertyInfo != null && propertyInfo.CanWrite)
        {
            // SetValue throws if propertyValue cannot be assigned to the property type.
            propertyInfo.SetValue(this.CommandDefinition, propertyValue);
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public (T Value, bool Success) ReadDeviceConfigurationValue<T>(string propertyName)
    {
        var propertyInfo = this.GetDeviceConfigurationProperty(propertyName);

        if (propertyInfo != null && propertyInfo.CanRead)
        {
            // The cast unboxes, so T must match the property type exactly. Reading a ushort
            // property as int throws InvalidCastException.
            return ((T)propertyInfo.GetValue(this.DeviceConfiguration), true);
        }

        return (default, false);
    }

    /// <inheritdoc />
    public virtual (T Value, bool Success) ReadCommandDefinitionValue<T>(string propertyName)
    {
        var propertyInfo = this.GetCommandDefinitionProperty(propertyName);

        if (propertyInfo != null && propertyInfo.CanRead)
        {
            return ((T)propertyInfo.GetValue(this.CommandDefinition), true);
        }

        return (default, false);
    }

    /// <inheritdoc />
    public virtual (ushort InA, ushort InB, ushort InR) MeasureLevels()
    {
        // Boards that support level measurement override this; the base always throws.
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public virtual void SetSourceOffset(ushort[] offsets)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public virtual int MeasureFrequencyReferenceInputState()
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc />
    public uint GetTriggerInputFrequency()
    {
        // Each call reads the trigger input state anew, so frequency and duty cycle come from
        // separate reads.
        return this.Calibrator.GetTriggerInputState().Frequency;
    }

    /// <inheritdoc />
    public uint GetTriggerInputDutyCycle()
    {
        return this.Calibrator.GetTriggerInputState().DutyCycle;
    }

    /// <inheritdoc />
    public void SetTriggerOutput(double frequency, double dutyCycle)
    {
        // Convert.ToUInt32 rounds to the nearest integer, going to even at .5, and throws
        // OverflowException for negative values.
        this.Calibrator.SetTriggerOutput(Convert.ToUInt32(frequency), Convert.ToUInt32(dutyCycle));
    }

    /// <summary>
    /// Get property of a device configuration
    /// </summary>
    /// <param name="propertyName">Name of the property</param>
    /// <returns>Object containing property data</returns>
    private System.Reflection.PropertyInfo GetDeviceConfigurationProperty(string propertyName)
    {
        if (this.deviceConfigurationProperties.TryGetValue(propertyName, out var propertyInfo))
        {
            return propertyInfo;
        }

        var properties = this.DeviceConfiguration.GetType().GetProperty(propertyName,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        // Misses are cached as null as well, so an unknown name is looked up by reflection only
        // once. The cache is keyed by name only.
        this.deviceConfigurationProperties.Add(propertyName, properties);

        return properties;
    }

    /// <summary>
    /// Get property of a command definition
    /// </summary>
    /// <param name="propertyName">Name of the property</param>
    /// <returns>Object containing property data</returns>
    private System.Reflection.PropertyInfo GetCommandDefinitionProperty(string propertyName)
    {
        if (this.commandDefinitionProperties.TryGetValue(propertyName, out var propertyInfo))
        {
            return propertyInfo;
        }

        var properties = this.CommandDefinition.GetType().GetProperty(propertyName,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        this.commandDefinitionProperties.Add(propertyName, properties);

        return properties;
    }

    /// <summary>
    /// Apply new command index to command definition
    /// </summary>
    private void ApplyNewCommandIndex()
    {
        // The index counts up to MaxCommandIndex and then wraps to 0.
        if (this.CommandDefinition.CommandIndex < CommonDefinitions.MaxCommandIndex)
        {
            this.CommandDefinition.CommandIndex++;
        }
        else
        {
            this.CommandDefinition.CommandIndex = 0;
        }
    }

    /// <summary>
    /// Engine samples ready event handler
    /// </summary>
    /// <param name="sender">Sender</param>
    /// <param name="task">Engine task</param>
    private void Engine_SamplesReady(object sender, IEngineTask task)
    {
        // Runs on the engine's backend thread for each finished task and adds regular and settling
        // samples. The wait predicate reads this field from the sending thread.
        this.receivedSamples += task.ReceivedSamplesCount + task.ReceivedSettlingSamplesCount;
    }

    /// <summary>
    /// Create measurement task with common configuration
    /// </summary>
    /// <param name="commandTime">Maximum measurement time per command</param>
    /// <returns>Measurement task</returns>
    private MeasurementTask CreateMeasurementTask(int commandTime)
    {
        var task = this.CreateMeasurementTask();
        task.DeviceConfiguration = this.DeviceConfiguration.AsReadOnly();
        // The sample arrays are sized for the whole commandTime, because the same task receives
        // every chunk.
        task.PrepareSamplesArrays(0, commandTime);

        return task;
    }
}
