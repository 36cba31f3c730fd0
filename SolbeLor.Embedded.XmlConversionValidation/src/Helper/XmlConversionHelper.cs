/*
 * Converts objects to and from XML with XmlSerializer and reads the Version element of a settings
 * document, which XmlValidationHelper uses to pick a schema.
 */
using System.Xml;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.XmlConversionValidation.Helper;

public static class XmlConversionHelper
{
    public static string ObjectToXml<T>(T dataObject) where T : class
    {
        using var outStream = new StringWriter();
        var serializer = new XmlSerializer(typeof(T));
        serializer.Serialize(outStream, dataObject);
        return outStream.ToString();
    }

    /// <summary>
    /// Null or empty input and deserialization failures wrapped in InvalidOperationException all
    /// yield a default-constructed T. Callers can tell bad XML from absent XML only through the
    /// log.
    /// </summary>
    public static T XmlStringToObject<T>(string xml) where T : new()
    {
        if (string.IsNullOrEmpty(xml)) return new T();
        try
        {
            using var sr = new StringReader(xml);
            var xmlSerializer = new XmlSerializer(typeof(T));
            return (T)(xmlSerializer.Deserialize(sr) ?? new T());
        }
        catch (InvalidOperationException ex)
        {
            Log.Write(() => ex.Message, LogTags.Configuration, LogLevel.Error);
            return new T();
        }
    }
    
    /// <summary>
    /// Returns the text of Bode500-Settings/Version, or null when that element is absent; malformed
    /// XML makes LoadXml throw instead.
    /// </summary>
    public static string GetXmlSettingsVersion(string xml)
    {
        var xmlDocument = new XmlDocument();
        xmlDocument.LoadXml(xml);
        var versionNode = xmlDocument.SelectSingleNode("Bode500-Settings/Version");
        return versionNode?.InnerText;
    }
}
