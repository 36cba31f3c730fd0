/*
 * Validates settings XML or UsbIp XML against XSD schemas held as string resources. For settings,
 * the document's Version is read first to choose a schema. The XML is then streamed through a
 * validating XmlReader, whose event handler records the outcome in the static IsValid and
 * ErrorMessage properties. Every call shares those properties, so ErrorMessage describes only the
 * most recent validation, and concurrent calls overwrite each other's outcome.
 */
using System.Xml;
using System.Xml.Schema;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Embedded.XmlConversionValidation.Properties;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.XmlConversionValidation.Helper;

public static class XmlValidationHelper
{
    /// <summary>
    ///     Validation error message
    /// </summary>
    public static string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Set to false by the event handler on a schema error and checked by the read loops to stop
    /// early.
    /// </summary>
    private static bool IsValid { get; set; }

    /// <summary>
    ///     Settings Xml string will be validate with the Xsd Validation schema
    /// </summary>
    /// <param name="xml">Settings Xml as string</param>
    /// <returns>Validation result</returns>
    public static bool ValidateXml(string xml)
    {
        // Both values are reset on every run because the handler only ever clears IsValid and
        // overwrites ErrorMessage.
        ErrorMessage = string.Empty;
        IsValid = true;

        var xmlVersion = XmlConversionHelper.GetXmlSettingsVersion(xml);
        if (xmlVersion == null)
        {
            ErrorMessage = ErrorHandling.NoValidXmlFormat;
            return IsValid = false;
        }

        var xsd = GetXsdFileByVersion(xmlVersion);
        if (xsd == null)
        {
            ErrorMessage = ErrorHandling.NoXmlFileVersion;
            return IsValid = false;
        }

        var validationSettings = new XmlReaderSettings();

        using var stringReader = new StringReader(xsd);
        using var xmlReader = XmlReader.Create(stringReader);
        // A null target namespace makes the schema set take the namespace from the schema's own
        // targetNamespace.
        validationSettings.Schemas.Add(null, xmlReader);
        validationSettings.ValidationType = ValidationType.Schema;
        validationSettings.ValidationEventHandler += SettingsValidationEventHandler;

        using var stringReaderXml = new StringReader(xml);
        using var xmlReaderFile = XmlReader.Create(stringReaderXml, validationSettings);
        // Reading is what triggers validation. The loop stops after the first error, so
        // ErrorMessage holds that error and later ones are not reported.
        while (xmlReaderFile.Read())
            if (!IsValid)
                break;

        Log.Write(() => $"{nameof(ValidateXml)} => {IsValid}", LogTags.Configuration, LogLevel.Debug,
            nameof(XmlValidationHelper));
        return IsValid;
    }

    /// <summary>
    ///     UsbIp Xml string will be validate with the Xsd Validation schema
    /// </summary>
    /// <param name="xml">Settings UsbIp as string</param>
    /// <returns>Validation result</returns>
    public static bool ValidateUsbIpXml(string xml)
    {
        ErrorMessage = string.Empty;
        IsValid = true;

        var xsd = GetUsbIpXsdFile();

        var validationSettings = new XmlReaderSettings();
        using var stringReader = new StringReader(xsd);
        using var xmlReader = XmlReader.Create(stringReader);
        validationSettings.Schemas.Add(null, xmlReader);
        validationSettings.ValidationType = ValidationType.Schema;
        validationSettings.ValidationEventHandler += SettingsValidationEventHandler;

        using var stringReaderXml = new StringReader(xml);
        using var xmlReaderFile = XmlReader.Create(stringReaderXml, validationSettings);
        while (xmlReaderFile.Read())
            if (!IsValid)
                break;

        Log.Write(() => $"{nameof(ValidateXml)} => {IsValid}", LogTags.Configuration, LogLevel.Debug,
            nameof(XmlValidationHelper));
        return IsValid;
    }

    /// <summary>
    /// Any version other than "1" or "2" returns null, which ValidateXml reports as
    /// NoXmlFileVersion.
    /// </summary>
    private static string GetXsdFileByVersion(string version)
    {
        return version switch
        {
            "1" => Resources.SettingsXmlValidation_Version_1,
            "2" => Resources.SettingsXmlValidation_Version_1,
            _ => null
        };
    }

    private static string GetUsbIpXsdFile()
    {
        return Resources.UsbIpSettingsXmlValidation_Version_1;
    }

    /// <summary>
    /// Warnings only log and set ErrorMessage, leaving IsValid true, so a document with warnings
    /// still passes while ErrorMessage is non-empty. Errors are wrapped in an InvalidCastException
    /// only to attach it to the log entry; it is never thrown.
    /// </summary>
    private static void SettingsValidationEventHandler(object sender, ValidationEventArgs e)
    {
        if (e.Severity == XmlSeverityType.Warning)
        {
            Log.Write(() => ErrorHandling.ValidationSchemaWarning + e.Message, LogTags.WebInterface,
                LogLevel.Warning, nameof(XmlValidationHelper));
            ErrorMessage = ErrorHandling.ValidationSchemaWarning + e.Message;
            return;
        }

        var exp = new InvalidCastException(ErrorHandling.ValidationSchemaError + e.Message);
        Log.Write(() => exp.Message, LogTags.WebInterface, LogLevel.Error,
            nameof(XmlValidationHelper), exp);
        IsValid = false;
        ErrorMessage = ErrorHandling.ValidationSchemaError + e.Message;
    }
}
