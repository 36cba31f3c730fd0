/*
 * Holds a text calibration setting with its default, a validation pattern and a description, and
 * maps all four to and from same-named XML attributes on one element. ReadXml and WriteXml use
 * identical attribute names, so renaming one side stops existing files from round-tripping.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class CalibrationInformationValue : IXmlSerializable
{
    #region Constructors

    public CalibrationInformationValue()
    {
        
    }

    /// <summary>
    /// Stores the arguments as given without checking them; ValidationRegex is kept as plain text
    /// and is neither compiled nor applied here.
    /// </summary>
    public CalibrationInformationValue(string value, string defaultValue, string validationRegex, string description)
    {
        Value = value;
        DefaultValue = defaultValue;
        ValidationRegex = validationRegex;
        Description = description;
    }
    
    #endregion
    
    #region Properties

    public string Value { get; set; }
    
    public string DefaultValue { get; set; }
    
    public string ValidationRegex { get; set; }
    
    public string Description { get; set; }

    #endregion
    
    #region IXmlSerializable members
    
    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // GetAttribute returns null for an absent attribute, so a missing attribute leaves its
        // property null instead of failing.
        Value = reader.GetAttribute("Value");
        DefaultValue = reader.GetAttribute("DefaultValue");
        ValidationRegex = reader.GetAttribute("ValidationRegex");
        Description = reader.GetAttribute("Description");
    }

    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttributeString("Value", Value);
        writer.WriteAttributeString("DefaultValue", DefaultValue);
        writer.WriteAttributeString("ValidationRegex", ValidationRegex);
        writer.WriteAttributeString("Description", Description);
    }

    #endregion
}
