/*
 * Converts FRAnalyzer read-only device configurations to and from MessagePack, reusing the base
 * formatter's helpers for the shared fields. Serialize writes the shared block through the base
 * helper and appends DdsPowerOn. Deserialize reads the type string, then DeserializeFields reads
 * the shared block and the flag in the same order and builds the object. DeserializeValue runs the
 * same field read for a caller that has already consumed the tag.
 */
using MessagePack;
using MessagePack.Formatters;
using SolbeLor.FRAnalyzer.MidLayer;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Formatter;

/// <summary>
/// Record layout: type tag, shared fields, then a single DdsPowerOn flag.
/// </summary>
internal class FRAnalyzerReadOnlyDeviceConfigurationFormatter : ReadOnlyDeviceConfigurationFormatter,
    IMessagePackFormatter<FRAnalyzerReadOnlyDeviceConfiguration>
{
    /// <summary>
    /// The tag text comes from nameof, so renaming the class changes the tag that is written.
    /// </summary>
    protected override string Type { get; } = nameof(FRAnalyzerReadOnlyDeviceConfiguration);
    public override void Serialize(ref MessagePackWriter writer, BaseMidLayer.Configuration.ReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        // Any other configuration class arrives as null and throws ArgumentNullException.
        Serialize(ref writer, value as FRAnalyzerReadOnlyDeviceConfiguration, options);
    }

    public void Serialize(ref MessagePackWriter writer, FRAnalyzerReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }
        var doubleFormatter = options.Resolver.GetFormatterWithVerify<double>();
        var boolFormatter = options.Resolver.GetFormatterWithVerify<bool>();
        Serialize(ref writer, options, value, doubleFormatter, boolFormatter);
        // DdsPowerOn goes after the shared block because DeserializeFields reads it there; moving
        // it on one side only shifts every later read.
        boolFormatter.Serialize(ref writer, value.DdsPowerOn, options);
     
    }

    /// <summary>
    /// Reads the type tag written by Serialize, then the fields.
    /// </summary>
    public override FRAnalyzerReadOnlyDeviceConfiguration Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The string is read only to advance the reader past the tag; it is not compared with
        // Type.
        reader.ReadString();
        return DeserializeFields(ref reader, options);
    }

    /// <summary>
    /// Reads the fields after the type tag, that is the shared block and then DdsPowerOn.
    /// </summary>
    private FRAnalyzerReadOnlyDeviceConfiguration DeserializeFields(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        var doubleFormatter = options.Resolver.GetFormatterWithVerify<double>();
        var boolFormatter = options.Resolver.GetFormatterWithVerify<bool>();
        var (sourceLevel, frequency, bandwidth,
                termination, attenuation,
                dutDelay, disableOverflowDetection,
                (calibrationMeasurement, calibrationType, hardwareSettlingTimeFactor,
                    filterPeriods, transientFactor, detectorTimeFactor))
            = Deserialize(ref reader, options, doubleFormatter, boolFormatter);
        bool ddsPowerOn = boolFormatter.Deserialize(ref reader, options);       

        // ddsPowerOn is read last but passed tenth, after the calibration values and before the
        // four timing factors.
        return new FRAnalyzerReadOnlyDeviceConfiguration(sourceLevel, frequency, bandwidth, termination, attenuation,
            dutDelay, disableOverflowDetection, calibrationMeasurement, calibrationType, ddsPowerOn,
            hardwareSettlingTimeFactor, filterPeriods, transientFactor, detectorTimeFactor);
    }

    /// <summary>
    /// Unlike Deserialize, this reads no tag, so the reader must already be past it.
    /// </summary>
    protected override BaseMidLayer.Configuration.ReadOnlyDeviceConfiguration DeserializeValue(ref MessagePackReader reader,
        MessagePackSerializerOptions options)
    {
        return DeserializeFields(ref reader, options);
    }
}
