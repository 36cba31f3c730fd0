/*
 * Stores a numeric calibration value with its default and writes both as "Value" and
 * "DefaultValue" attributes. This is the same layout CalibrationValue uses for its first two
 * attributes, but without a unit or range.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;
public class DoubleCalibrationPoint : IXmlSerializable
{
    #region Constructors

    public DoubleCalibrationPoint()
    {
        
    }

    public DoubleCalibrationPoint(double value, double defaultValue)
    {
        Value = value;
        DefaultValue = defaultValue;
    }
    
    #endregion
    
    #region Properties

    /// <summary>
    /// Значение
    /// </summary>
    public double Value { get; set; }
    
    /// <summary>
    /// Значение, которое устанавливается по умолчанию
    /// </summary>
    public double DefaultValue { get; set; }

    #endregion
    
    #region IXmlSerializable members
    
    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // Parsed with the invariant culture, so "1.25" reads the same everywhere. A missing
        // attribute reaches double.Parse as an empty string and throws FormatException.
        Value = double.Parse(reader.GetAttribute("Value") ?? string.Empty, CultureInfo.InvariantCulture);
        DefaultValue = double.Parse(reader.GetAttribute("DefaultValue") ?? string.Empty, CultureInfo.InvariantCulture);
    }

    public void WriteXml(XmlWriter writer)
    {
        // Writes the invariant-culture text with no fixed number of decimals, unlike
        // GainPhasePoint and PowerLimitsPoint.
        writer.WriteAttributeString("Value", Value.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("DefaultValue", DefaultValue.ToString(CultureInfo.InvariantCulture));
    }

    #endregion
}
