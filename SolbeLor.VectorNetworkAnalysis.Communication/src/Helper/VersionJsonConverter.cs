/*
 * Converts Version values to JSON strings and back, falling back to version 0.0 with a warning log
 * when a string can't be parsed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

public class VersionJsonConverter : JsonConverter<Version>
{
    public override Version Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        
        if (Version.TryParse(value, out Version? version))
        {
            return version;
        }
        
        Log.Write(() => $"{nameof(VersionJsonConverter)}: {value}", "Generic", LogLevel.Warning, this);

        // A JSON null or malformed text such as "1.x" yields 0.0 here instead of failing
        // deserialization.
        return new Version(0, 0);
    }

    public override void Write(Utf8JsonWriter writer, Version value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
