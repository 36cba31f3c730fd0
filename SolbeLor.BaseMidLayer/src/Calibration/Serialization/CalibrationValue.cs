/*
 * Adds a numeric value and its default to the unit, range and description held by
 * CalibrationValueBase. When serialising, it writes its own two attributes first and then lets the
 * base write the rest.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class CalibrationValue : CalibrationValueBase
{
    #region Constructors

    public CalibrationValue()
    {
        
    }

    public CalibrationValue(double value, double defaultValue, string unit, double min, double max,
        string description) : base(unit, min, max, description)
    {
        Value = value;
        DefaultValue = defaultValue;
    }
    
    #endregion
    
    #region Properties

    public double Value { get; set; }
    
    public double DefaultValue { get; set; }

    #endregion
    
    #region IXmlSerializable members

    public override void ReadXml(XmlReader reader)
    {
        // The invariant culture keeps '.' as the decimal separator on every machine. An absent
        // attribute becomes an empty string, which double.Parse rejects with a FormatException.
        Value = double.Parse(reader.GetAttribute("Value") ?? string.Empty, CultureInfo.InvariantCulture);
        DefaultValue = double.Parse(reader.GetAttribute("DefaultValue") ?? string.Empty, CultureInfo.InvariantCulture);
        // base.ReadXml must still run, or Unit, Min, Max and Description stay unset after loading.
        base.ReadXml(reader);
    }

    public override void WriteXml(XmlWriter writer)
    {
        writer.WriteAttributeString("Value", Value.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("DefaultValue", DefaultValue.ToString(CultureInfo.InvariantCulture));
        base.WriteXml(writer);
    }

    #endregion

    #region Public members

    /// <summary>
    /// Copies DefaultValue into Value without comparing it to Min or Max.
    /// </summary>
    public void ResetToDefault()
    {
        Value = DefaultValue;
    }

    #endregion
}
