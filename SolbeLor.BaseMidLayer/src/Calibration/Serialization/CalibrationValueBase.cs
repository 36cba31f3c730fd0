/*
 * Shared part of numeric calibration settings: a unit, a Min/Max range and a description, written
 * to and read from XML attributes. Its constructors are protected, so only derived types such as
 * CalibrationValue create instances. Its ReadXml and WriteXml are virtual, so a derived type
 * handles its own attributes and then calls these.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class CalibrationValueBase : IXmlSerializable
{
    #region Constructors

    protected CalibrationValueBase()
    {
        
    }

    protected CalibrationValueBase(string unit, double min, double max, string description)
    {
        Unit = unit;
        Min = min;
        Max = max;
        Description = description;
    }
    
    #endregion
    
    #region Properties

    public string Unit { get; set; }
    
    public double Min { get; set; }

    public double Max { get; set; }
    
    public string Description { get; set; }

    #endregion
    
    #region IXmlSerializable members

    public XmlSchema GetSchema()
    {
        return null;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        Unit = reader.GetAttribute("Unit");
        // Parsing through the invariant culture makes "0.5" read the same on any locale. A missing
        // Min or Max throws FormatException, while a missing Unit or Description just yields null.
        Min = double.Parse(reader.GetAttribute("Min") ?? string.Empty, CultureInfo.InvariantCulture);
        Max = double.Parse(reader.GetAttribute("Max") ?? string.Empty, CultureInfo.InvariantCulture);
        Description = reader.GetAttribute("Description");
    }

    public virtual void WriteXml(XmlWriter writer)
    {
        writer.WriteAttributeString("Unit", Unit);
        writer.WriteAttributeString("Min", Min.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Max", Max.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Description", Description);
    }

    #endregion
}
