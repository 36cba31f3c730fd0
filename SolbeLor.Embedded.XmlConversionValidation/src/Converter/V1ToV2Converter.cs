/*
 * Upgrades a settings document to version 2. It sets Version to "2", renames the log dictionary
 * item keyed measurementHost to localMeasurement, and rewrites that item's LoggerName and
 * LogFilename. Each lookup is checked in turn, and a missing element logs an error and returns an
 * empty string. The caller therefore receives either the fully edited XML or an empty string.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using SolbeLor.Embedded.ResourceLibrary;

using SolbeLor.Embedded.XmlConversionValidation.Interfaces;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.XmlConversionValidation.Converter;

/// <summary>
///     Version update from 1 to 2
///     LogSetting changes: <br />
///     - "measurementHost" set to "localMeasurement" <br />
///     - LoggerName set to "Local Measurement Logger" <br />
///     - LogFilename set to "localMeasurement.log"
/// </summary>
internal class V1ToV2Converter : ISettingsConverter
{
    public string TargetSettingsVersion => "2";

    public string Convert(string xmlObjectString)
    {
        XDocument document;
        try
        {
            Log.Write(() => LogMessages.ConvertSettingsV1_V2, LogTags.Configuration, LogLevel.Info);
            document = XDocument.Parse(xmlObjectString);

            // set version to target version
            var versionNode = document.XPathSelectElement("Bode500-Settings/Version");
            // Version is edited first, but only in the in-memory document, so an early return
            // below discards that edit.
            if (versionNode == null)
            {
                Log.Write(() => LogMessages.ConverterErrorSettingsV1toV2, LogTags.Configuration, LogLevel.Error);
                return string.Empty;
            }

            versionNode.Value = TargetSettingsVersion;

            // The item is matched by its key attribute, so a document already converted no longer
            // matches once its key is rewritten and fails at this step.
            var measurementHost = document.XPathSelectElement(
                "Bode500-Settings/LogConfiguration/Dictionary/item[@key='measurementHost']");
            var measurementHostKeyNode = measurementHost?.Attribute("key");
            if (measurementHostKeyNode == null)
            {
                Log.Write(() => LogMessages.ConverterErrorSettingsV1toV2, LogTags.Configuration, LogLevel.Error);
                return string.Empty;
            }

            measurementHostKeyNode.Value = "localMeasurement";
            // Both values sit under the same item's LogSettings element; if LogSettings or either
            // child is absent, the variable is null and the conversion stops.
            var measurementHostLoggerName =
                measurementHost?.XPathSelectElement("LogSettings")?.Element("LoggerName");
            var measurementHostLogFileName =
                measurementHost?.XPathSelectElement("LogSettings")?.Element("LogFilename");
            if (measurementHostLoggerName == null || measurementHostLogFileName == null)
            {
                Log.Write(() => LogMessages.ConverterErrorSettingsV1toV2, LogTags.Configuration, LogLevel.Error);
                return string.Empty;
            }

            measurementHostLoggerName.Value = "Local Measurement Logger";
            measurementHostLogFileName.Value = "localMeasurement.log";
        }
        catch (NullReferenceException)
        {
            // A NullReferenceException raised anywhere in the edits ends in the same empty result.
            Log.Write(() => LogMessages.ConverterErrorSettingsV1toV2, LogTags.BoardInit, LogLevel.Error,
                null, null, null);
            return string.Empty;
        }

        // XDocument.ToString writes the document indented and without an XML declaration.
        return document.ToString();
    }
}
