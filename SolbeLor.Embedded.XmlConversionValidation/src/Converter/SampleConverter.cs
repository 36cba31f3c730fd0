/*
 * Replaces the UserConfiguration element under the Bode500-Settings root with a new one that holds
 * only IsFirstLogin set to true, and returns the rewritten document as a string. The Version
 * element is left as it is.
 */
using System.Xml;
using SolbeLor.Embedded.XmlConversionValidation.Interfaces;

namespace SolbeLor.Embedded.XmlConversionValidation.Converter;

/// <summary>
///     Conversion to version 1
///     Resets the user configuration to first login
/// </summary>
internal class SampleConverter : ISettingsConverter
{
    public string TargetSettingsVersion => "1";

    public string Convert(string xmlObjectString)
    {
        var xmlDoc = new XmlDocument();
        // Null input yields an empty string, but malformed XML makes LoadXml throw rather than
        // return empty.
        if (xmlObjectString == null)
            return string.Empty;

        xmlDoc.LoadXml(xmlObjectString);
        var node = xmlDoc.SelectSingleNode("Bode500-Settings/UserConfiguration");
        var xmlRootNode = xmlDoc.SelectSingleNode("Bode500-Settings");
        // If either the root or the existing UserConfiguration is missing, the result is an empty
        // string, not the unchanged input.
        if (node == null || xmlRootNode == null)
            return string.Empty;

        xmlRootNode.RemoveChild(node);

        var userConfig = xmlDoc.CreateElement("UserConfiguration");
        var firstLogin = xmlDoc.CreateElement("IsFirstLogin");
        var value = xmlDoc.CreateTextNode("true");

        userConfig.AppendChild(firstLogin);
        // The text node is attached through a lookup of the child just appended, giving
        // IsFirstLogin the content true.
        userConfig.SelectSingleNode("IsFirstLogin")?.AppendChild(value);
        xmlRootNode.AppendChild(userConfig);

        return xmlDoc.InnerXml;
    }
}
