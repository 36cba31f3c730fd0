/*
 * Serializes any ReadOnlyDeviceConfiguration polymorphically with MessagePack by writing a type
 * name string ahead of the data. For null, the base formatter's Serialize writes a NULL tag;
 * otherwise it hands the value to the subclass formatter registered under value.Type. Its
 * Deserialize reads the tag and calls that subclass's DeserializeValue for the remaining values.
 * The protected Serialize and Deserialize helpers write and read the block common to all
 * configurations, in identical order, and the subclasses build on them. The resolver hands out one
 * cached formatter per exact configuration type and none for other types.
 */
using MessagePack;
using MessagePack.Formatters;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.Bode500.MidLayer;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.FRAnalyzer.MidLayer;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Formatter;

internal class ReadOnlyDeviceConfigurationFormatter : IMessagePackFormatter<ReadOnlyDeviceConfiguration>
{
    /// <summary>
    /// Keys must match both value.Type of the instances being written and the Type tag each
    /// subclass writes; otherwise one direction of the round trip fails with NotSupportedException.
    /// These formatter instances are separate from those in the resolver's map.
    /// </summary>
    public static Dictionary<string, ReadOnlyDeviceConfigurationFormatter> Serializer { get; } = new()
    {
        
        { nameof(Bode100ReadOnlyDeviceConfiguration), new Bode100ReadOnlyDeviceConfigurationFormatter() },
        { nameof(Bode500ReadOnlyDeviceConfiguration), new Bode500ReadOnlyDeviceConfigurationFormatter() },
        { nameof(FRAnalyzerReadOnlyDeviceConfiguration), new FRAnalyzerReadOnlyDeviceConfigurationFormatter() },
  
    };

    /// <summary>
    /// Compared ignoring case on read, so a tag of "null" also yields a null configuration.
    /// </summary>
    private static readonly string NullTypeName = "NULL";
    protected virtual string Type { get; } = nameof(ReadOnlyDeviceConfiguration);
    public virtual void Serialize(ref MessagePackWriter writer, ReadOnlyDeviceConfiguration value, MessagePackSerializerOptions options)
    {
        if (value is null)
        {
            // Null still produces a string, so a reader can always start by reading the tag.
            options.Resolver.GetFormatterWithVerify<string>().Serialize(ref writer, NullTypeName, options);
            return;
        }
        
        // The chosen formatter's Serialize is the subclass override, so this call does not recurse
        // into this base method.
        if(Serializer.TryGetValue(value.Type, out ReadOnlyDeviceConfigurationFormatter formatter))
            formatter.Serialize(ref writer, value, options);
        else
            throw new NotSupportedException(nameof(ReadOnlyDeviceConfigurationFormatter));
    }

    public virtual ReadOnlyDeviceConfiguration Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // A nil tag gives null here. It fails the NULL comparison and is replaced by an empty
        // string below, because a null key would make TryGetValue throw ArgumentNullException
        // instead of the NotSupportedException raised for unknown tags.
        string type = options.Resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
        if (NullTypeName.Equals(type, StringComparison.InvariantCultureIgnoreCase))
            return default;
        
        if(Serializer.TryGetValue(type ?? string.Empty, out ReadOnlyDeviceConfigurationFormatter formatter))
            return formatter.DeserializeValue(ref reader, options);
        
        throw new NotSupportedException(type);

    }

    /// <summary>
    /// Reads the common block in the order the protected Serialize writes it: source level,
    /// frequency, bandwidth, two terminations, two attenuations, dut delay, overflow flag,
    /// calibration measurement and type, then the four timing factors.
    /// </summary>
    protected static (double 
        SourceLevel, 
        double Frequency,
        ReceiverBandwidth Bandwidth,
        IReadOnlyDictionary<Channel, Termination> Termination,
        IReadOnlyDictionary<Channel, Attenuation> Attenuation,
        double DutDelay,
        bool DisableOverflowDetection,
        (CalibrationMeasurement CalibrationMeasurement,
        CalibrationType? CalibrationType,
        double HardwareSettlingTimeFactor,
        double FilterPeriods,
        double TransientFactor,
        double DetectorTimeFactor)) Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options, IMessagePackFormatter<double> doubleFormatter, IMessagePackFormatter<bool> boolFormatter)
    {
        double sourceLevel = doubleFormatter.Deserialize(ref reader, options);
        double frequency = doubleFormatter.Deserialize(ref reader, options);
        ReceiverBandwidth bandwidth = options.Resolver.GetFormatterWithVerify<ReceiverBandwidth>().Deserialize(ref reader, options);
        var terminationFormatter = options.Resolver.GetFormatterWithVerify<Termination>();
        // Collection initializer entries are evaluated in order, so Channel1's value is read
        // before Channel2's, matching the writer.
        var termination = new Dictionary<Channel, Termination>
        {
            { Channel.Channel1, terminationFormatter.Deserialize(ref reader, options) },
            { Channel.Channel2, terminationFormatter.Deserialize(ref reader, options) }
        }.AsReadOnly();
        var attenuationFormatter = options.Resolver.GetFormatterWithVerify<Attenuation>();
        var attenuation = new Dictionary<Channel, Attenuation>
        {
            { Channel.Channel1, attenuationFormatter.Deserialize(ref reader, options) },
            { Channel.Channel2, attenuationFormatter.Deserialize(ref reader, options) }
        }.AsReadOnly();

        double dutDelay = doubleFormatter.Deserialize(ref reader, options);
        bool disableOverflowDetection = boolFormatter.Deserialize(ref reader, options);

        var calibrationMeasurementFormatter = options.Resolver.GetFormatterWithVerify<CalibrationMeasurement>();
        var calibrationTypeFormatter = options.Resolver.GetFormatterWithVerify<CalibrationType?>();
        CalibrationMeasurement calibrationMeasurement = calibrationMeasurementFormatter.Deserialize(ref reader, options);
        CalibrationType? calibrationType = calibrationTypeFormatter.Deserialize(ref reader, options);
        double hardwareSettlingTimeFactor = doubleFormatter.Deserialize(ref reader, options);
        double filterPeriods = doubleFormatter.Deserialize(ref reader, options);
        double transientFactor = doubleFormatter.Deserialize(ref reader, options);
        double detectorTimeFactor = doubleFormatter.Deserialize(ref reader, options);

        return (sourceLevel, frequency, bandwidth,
            termination, attenuation, dutDelay, disableOverflowDetection,
            (calibrationMeasurement, calibrationType,
                hardwareSettlingTimeFactor, filterPeriods, transientFactor, detectorTimeFactor));
    }

    /// <summary>
    /// Every formatter in Serializer must override this; otherwise the base Deserialize dispatch
    /// throws even for a registered tag.
    /// </summary>
    protected virtual ReadOnlyDeviceConfiguration DeserializeValue(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        throw new NotSupportedException(nameof(ReadOnlyDeviceConfigurationFormatter));
    }

    /// <summary>
    /// Type is virtual, so the tag written is the calling subclass's name, for example
    /// Bode500ReadOnlyDeviceConfiguration.
    /// </summary>
    protected void Serialize(ref MessagePackWriter writer, MessagePackSerializerOptions options, ReadOnlyDeviceConfiguration value, IMessagePackFormatter<double> doubleFormatter, IMessagePackFormatter<bool> boolFormatter)
    {
        options.Resolver.GetFormatterWithVerify<string>().Serialize(ref writer, Type, options);
        
        //核心参数
        doubleFormatter.Serialize(ref writer, value.SourceLevel, options);
        doubleFormatter.Serialize(ref writer, value.Frequency, options);
        options.Resolver.GetFormatterWithVerify<ReceiverBandwidth>().Serialize(ref writer, value.Bandwidth, options);

        var terminationFormatter = options.Resolver.GetFormatterWithVerify<Termination>();
        // Only Channel1 and Channel2 are written, in that order, so both entries must exist in
        // each dictionary, and entries for any other channel are not carried over.
        terminationFormatter.Serialize(ref writer, value.Termination[Channel.Channel1], options);
        terminationFormatter.Serialize(ref writer, value.Termination[Channel.Channel2], options);

        var attenuationFormatter = options.Resolver.GetFormatterWithVerify<Attenuation>();
        attenuationFormatter.Serialize(ref writer, value.Attenuation[Channel.Channel1], options);
        attenuationFormatter.Serialize(ref writer, value.Attenuation[Channel.Channel2], options);

        doubleFormatter.Serialize(ref writer, value.DutDelay, options);
        boolFormatter.Serialize(ref writer, value.DisableOverflowDetection, options);

        
        //校准
        var calibrationMeasurementFormatter = options.Resolver.GetFormatterWithVerify<CalibrationMeasurement>();
        var calibrationTypeFormatter = options.Resolver.GetFormatterWithVerify<CalibrationType?>();
        calibrationMeasurementFormatter.Serialize(ref writer, value.CalibrationMeasurement, options);
        calibrationTypeFormatter.Serialize(ref writer, value.CalibrationType, options);
        
        //一些高级参数
        doubleFormatter.Serialize(ref writer, value.HardwareSettlingTimeFactor, options);
        doubleFormatter.Serialize(ref writer, value.FilterPeriods, options);
        doubleFormatter.Serialize(ref writer, value.TransientFactor, options);
        doubleFormatter.Serialize(ref writer, value.DetectorTimeFactor, options);
    }
}

/// <summary>
/// Returns formatters only for the four configuration types and null for any other T. It must
/// therefore be combined with a resolver that covers the string, double, bool and other value types
/// that the formatters fetch from options.Resolver.
/// </summary>
internal class ReadOnlyDeviceConfigurationFormatterResolver : IFormatterResolver
{
    private ReadOnlyDeviceConfigurationFormatterResolver()
    {
    }

    public static IFormatterResolver Instance { get; } = new ReadOnlyDeviceConfigurationFormatterResolver();

    public IMessagePackFormatter<T> GetFormatter<T>()
    {
        return FormatterCache<T>.Formatter;
    }


    /// <summary>
    /// A static generic class gives one field per T, so the map lookup and cast run once per type,
    /// on first use.
    /// </summary>
    private static class FormatterCache<T>
    {
        // ReSharper disable once StaticMemberInGenericType
        public static readonly IMessagePackFormatter<T> Formatter =
            (IMessagePackFormatter<T>)ReadOnlyDeviceConfigurationFormatterResolverHelper.GetFormatter(typeof(T))!;
    }

    private static class ReadOnlyDeviceConfigurationFormatterResolverHelper
    {
        /// <summary>
        /// Lookup is by exact type, so a type derived from one of these keys gets no formatter
        /// here. Mapping the base type to the dispatching formatter lets members declared as
        /// ReadOnlyDeviceConfiguration keep their concrete type through the tag.
        /// </summary>
        private static readonly Dictionary<Type, object> FormatterMap = new()
        {
            { typeof(Bode100ReadOnlyDeviceConfiguration), new Bode100ReadOnlyDeviceConfigurationFormatter() },
            { typeof(Bode500ReadOnlyDeviceConfiguration), new Bode500ReadOnlyDeviceConfigurationFormatter() },
            { typeof(FRAnalyzerReadOnlyDeviceConfiguration), new FRAnalyzerReadOnlyDeviceConfigurationFormatter() },
            { typeof(ReadOnlyDeviceConfiguration), new ReadOnlyDeviceConfigurationFormatter() }
        };

        internal static object? GetFormatter(Type t)
        {
            return FormatterMap.GetValueOrDefault(t);
        }
    }
}
