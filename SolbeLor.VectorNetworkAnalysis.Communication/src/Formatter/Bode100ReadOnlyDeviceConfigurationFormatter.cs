/*
 * Converts a Bode100ReadOnlyDeviceConfiguration to and from MessagePack as a flat run of values
 * with no array or map header around them. On writing, the base class first writes the type tag
 * and the shared block, and then twelve device-specific values follow in a fixed order. The
 * untyped Serialize override only casts and forwards to the typed one. Reading has two entry
 * points: Deserialize consumes the tag itself, while DeserializeValue is reached from the base
 * dispatcher after the tag is read. Both end in DeserializeFields, which must read the values in
 * exactly the order they were written.
 */
using MessagePack;
using MessagePack.Formatters;
using SolbeLor.Bode100.MidLayer;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Formatter;

internal class Bode100ReadOnlyDeviceConfigurationFormatter : ReadOnlyDeviceConfigurationFormatter,
    IMessagePackFormatter<Bode100ReadOnlyDeviceConfiguration>
{

    /// <summary>
    /// This name is written as the leading tag and equals this formatter's key in the base
    /// Serializer table, which is how the base Deserialize finds this class again.
    /// </summary>
    protected override string Type { get; } = nameof(Bode100ReadOnlyDeviceConfiguration);
    /// <summary>
    /// A configuration of any other type becomes null through the cast, so the typed overload
    /// throws ArgumentNullException before writing anything.
    /// </summary>
    public override void Serialize(ref MessagePackWriter writer, BaseMidLayer.Configuration.ReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        Serialize(ref writer, value as Bode100ReadOnlyDeviceConfiguration, options);
    }

    public void Serialize(ref MessagePackWriter writer, Bode100ReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }
        var doubleFormatter = options.Resolver.GetFormatterWithVerify<double>();
        var boolFormatter = options.Resolver.GetFormatterWithVerify<bool>();
        var nullableBoolFormatter = options.Resolver.GetFormatterWithVerify<bool?>();
        // The shared block has to come first because DeserializeFields reads it before the
        // device-specific values.
        Serialize(ref writer, options, value, doubleFormatter, boolFormatter);
        // From here on, the write order is the wire format: nothing labels the values, so swapping
        // two writes without swapping the matching reads silently exchanges their values.
        boolFormatter.Serialize(ref writer, value.DdsPowerOn, options);
        boolFormatter.Serialize(ref writer, value.CalibrationDC, options);
        boolFormatter.Serialize(ref writer, value.CommonIn, options);
        boolFormatter.Serialize(ref writer, value.CalibrationShort, options);
        boolFormatter.Serialize(ref writer, value.CalibrationOpen, options);
        boolFormatter.Serialize(ref writer, value.Calibration50Ohm, options);
        nullableBoolFormatter.Serialize(ref writer, value.ForceChannel1On, options);
        nullableBoolFormatter.Serialize(ref writer, value.ForceChannel1ImpedanceBridge, options);
        boolFormatter.Serialize(ref writer, value.Channel1DC, options);
        nullableBoolFormatter.Serialize(ref writer, value.ForceChannel2On, options);
        nullableBoolFormatter.Serialize(ref writer, value.ForceChannel2ImpedanceBridge, options);
        boolFormatter.Serialize(ref writer, value.Channel2DC, options);
    }

    /// <summary>
    /// Reads the type tag written by Serialize, then the fields.
    /// </summary>
    public override Bode100ReadOnlyDeviceConfiguration Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The tag is not compared with Type; reading it only moves the reader to the first shared
        // value.
        reader.ReadString();
        return DeserializeFields(ref reader, options);
    }

    /// <summary>
    /// Reads only what follows the type tag; the tag has already been consumed by the dispatch or by
    /// Deserialize.
    /// </summary>
    private Bode100ReadOnlyDeviceConfiguration DeserializeFields(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        var doubleFormatter = options.Resolver.GetFormatterWithVerify<double>();
        var boolFormatter = options.Resolver.GetFormatterWithVerify<bool>();
        var nullableBoolFormatter = options.Resolver.GetFormatterWithVerify<bool?>();
        // The base reader returns the shared block as a nested tuple, with the calibration and
        // timing values grouped in the inner one.
        var (sourceLevel, frequency, bandwidth,
                termination, attenuation,
                dutDelay, disableOverflowDetection,
                (calibrationMeasurement, calibrationType, hardwareSettlingTimeFactor,
                    filterPeriods, transientFactor, detectorTimeFactor))
            = Deserialize(ref reader, options, doubleFormatter, boolFormatter);
        bool ddsPowerOn = boolFormatter.Deserialize(ref reader, options);
        bool calibrationDC = boolFormatter.Deserialize(ref reader, options);
        bool commonIn = boolFormatter.Deserialize(ref reader, options);
        bool calibrationShort = boolFormatter.Deserialize(ref reader, options);
        bool calibrationOpen = boolFormatter.Deserialize(ref reader, options);
        bool calibration50Ohm = boolFormatter.Deserialize(ref reader, options);
        bool? forceChannel1On = nullableBoolFormatter.Deserialize(ref reader, options);
        bool? forceChannel1ImpedanceBridge = nullableBoolFormatter.Deserialize(ref reader, options);
        bool channel1DC = boolFormatter.Deserialize(ref reader, options);
        bool? forceChannel2On = nullableBoolFormatter.Deserialize(ref reader, options);
        bool? forceChannel2ImpedanceBridge = nullableBoolFormatter.Deserialize(ref reader, options);
        bool channel2DC = boolFormatter.Deserialize(ref reader, options);


        // The constructor order differs from the wire order. For example, ddsPowerOn is read first
        // among the device values but is passed after calibrationType, and the four timing factors
        // go last. Arguments bind by position, so reordering can mix up values of the same type
        // without a compile error.
        return new Bode100ReadOnlyDeviceConfiguration(sourceLevel, frequency, bandwidth, termination, attenuation,
            dutDelay, disableOverflowDetection, calibrationDC, commonIn, calibrationShort, calibrationOpen,
            calibration50Ohm, calibrationMeasurement, calibrationType, ddsPowerOn, forceChannel1On, forceChannel1ImpedanceBridge,
            channel1DC, forceChannel2On, forceChannel2ImpedanceBridge, channel2DC,
            hardwareSettlingTimeFactor, filterPeriods, transientFactor, detectorTimeFactor);
    }

    /// <summary>
    /// Reached from the base Deserialize once it has read the tag and picked this formatter from
    /// Serializer by name.
    /// </summary>
    protected override BaseMidLayer.Configuration.ReadOnlyDeviceConfiguration DeserializeValue(ref MessagePackReader reader,
        MessagePackSerializerOptions options)
    {
        return DeserializeFields(ref reader, options);
    }
}
