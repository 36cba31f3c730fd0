/*
 * Converts a Bode500ReadOnlyDeviceConfiguration to and from MessagePack as an unframed sequence.
 * The base class writes the type tag and the shared block, then eight device values follow: seven
 * booleans or nullable booleans and a final double for the path switch settling time. The untyped
 * Serialize override casts and forwards to the typed overload. Both Deserialize and the base
 * dispatcher's DeserializeValue end in DeserializeFields, which reads the values in the order they
 * were written.
 */
using MessagePack;
using MessagePack.Formatters;
using SolbeLor.Bode500.MidLayer;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Formatter;

internal class Bode500ReadOnlyDeviceConfigurationFormatter : ReadOnlyDeviceConfigurationFormatter,
    IMessagePackFormatter<Bode500ReadOnlyDeviceConfiguration>
{
    /// <summary>
    /// This is the key under which the base Serializer table holds this formatter, and it is also
    /// written as the leading tag.
    /// </summary>
    protected override string Type { get; } = nameof(Bode500ReadOnlyDeviceConfiguration);

    /// <summary>
    /// Another configuration type yields null from the cast, and the typed overload then throws
    /// ArgumentNullException.
    /// </summary>
    public override void Serialize(ref MessagePackWriter writer, BaseMidLayer.Configuration.ReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        Serialize(ref writer, value as Bode500ReadOnlyDeviceConfiguration, options);
    }

    public void Serialize(ref MessagePackWriter writer, Bode500ReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }
        var doubleFormatter = options.Resolver.GetFormatterWithVerify<double>();
        var boolFormatter = options.Resolver.GetFormatterWithVerify<bool>();
        var nullableBoolFormatter = options.Resolver.GetFormatterWithVerify<bool?>();
        Serialize(ref writer, options, value, doubleFormatter, boolFormatter);
        
        // These eight writes define the device part of the format, and DeserializeFields reads
        // them back in the same order, so any change has to be made on both sides.
        boolFormatter.Serialize(ref writer, value.SourceOn, options);
        nullableBoolFormatter.Serialize(ref writer, value.ForceChannel1ImpedanceBridge, options);
        boolFormatter.Serialize(ref writer, value.Channel1DC, options);
        nullableBoolFormatter.Serialize(ref writer, value.ForceChannel2ImpedanceBridge, options);
        boolFormatter.Serialize(ref writer, value.Channel2DC, options);
        nullableBoolFormatter.Serialize(ref writer, value.Channel1Linear, options);
        nullableBoolFormatter.Serialize(ref writer, value.Channel2Linear, options);
        doubleFormatter.Serialize(ref writer, value.PathSwitchSettlingTime, options);
    }

    /// <summary>
    /// Reads the type tag written by Serialize, then the fields.
    /// </summary>
    public override Bode500ReadOnlyDeviceConfiguration Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The tag's value is discarded without being compared with Type.
        reader.ReadString();
        return DeserializeFields(ref reader, options);
    }

    /// <summary>
    /// Expects the type tag to have been read already.
    /// </summary>
    private Bode500ReadOnlyDeviceConfiguration DeserializeFields(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        var doubleFormatter = options.Resolver.GetFormatterWithVerify<double>();
        var boolFormatter = options.Resolver.GetFormatterWithVerify<bool>();
        var nullableBoolFormatter = options.Resolver.GetFormatterWithVerify<bool?>();
        var (sourceLevel, frequency, bandwidth,
                termination, attenuation,
                dutDelay, disableOverflowDetection,
                (calibrationMeasurement, calibrationType, hardwareSettlingTimeFactor,
                    filterPeriods, transientFactor, detectorTimeFactor))
            = Deserialize(ref reader, options, doubleFormatter, boolFormatter);
        bool sourceOn = boolFormatter.Deserialize(ref reader, options);
        bool? forceChannel1ImpedanceBridge = nullableBoolFormatter.Deserialize(ref reader, options);
        bool channel1DC = boolFormatter.Deserialize(ref reader, options); 
        bool? forceChannel2ImpedanceBridge = nullableBoolFormatter.Deserialize(ref reader, options); 
        bool channel2DC = boolFormatter.Deserialize(ref reader, options); 
        bool? channel1Linear = nullableBoolFormatter.Deserialize(ref reader, options); 
        bool? channel2Linear = nullableBoolFormatter.Deserialize(ref reader, options); 
        double pathSwitchSettlingTime = doubleFormatter.Deserialize(ref reader, options);


        // Arguments bind by position, and their order differs from the wire order:
        // calibrationMeasurement and calibrationType come before sourceOn, and the four timing
        // factors from the shared block come after pathSwitchSettlingTime.
        return new Bode500ReadOnlyDeviceConfiguration(sourceLevel, frequency, bandwidth, termination, attenuation,
            dutDelay, disableOverflowDetection, calibrationMeasurement, calibrationType, sourceOn, 
            forceChannel1ImpedanceBridge, channel1DC, forceChannel2ImpedanceBridge, channel2DC, channel1Linear,  
            channel2Linear, pathSwitchSettlingTime, hardwareSettlingTimeFactor, filterPeriods, transientFactor, detectorTimeFactor);
    }

    protected override BaseMidLayer.Configuration.ReadOnlyDeviceConfiguration DeserializeValue(ref MessagePackReader reader,
        MessagePackSerializerOptions options)
    {
        // Reached from the base Deserialize once the tag has been read and matched to this
        // formatter.
        return DeserializeFields(ref reader, options);
    }
}
