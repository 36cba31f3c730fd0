/*
 * Holds a minimum and a maximum power with their default values and maps all four to XML
 * attributes. Neither constructor checks that MinPower is below MaxPower.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class PowerLimitsPoint : IXmlSerializable
{
    #region Constructors

    public PowerLimitsPoint()
    {
    }

    /// <summary>
    /// Leaves MinPowerDefaultValue and MaxPowerDefaultValue at 0.
    /// </summary>
    public PowerLimitsPoint(double minPower, double maxPower)
    {
        MinPower = minPower;
        MaxPower = maxPower;
    }

    /// <summary>
    /// Chains to the two-argument constructor first, so MinPower and MaxPower are set before the
    /// defaults.
    /// </summary>
    public PowerLimitsPoint(double minPower, double maxPower, double minPowerDefaultValue, double maxPowerDefaultValue) : this(minPower, maxPower)
    {
        MinPowerDefaultValue = minPowerDefaultValue;
        MaxPowerDefaultValue = maxPowerDefaultValue;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Минимальная мощность (дБм)
    /// </summary>
    public double MinPower { get; set; }
    
    /// <summary>
    /// Максимальная мощность (дБм)
    /// </summary>
    public double MaxPower { get; set; }

    /// <summary>
    /// Значение минимальной мощности (дБм), которое устанавливается по умолчанию
    /// </summary>
    public double MinPowerDefaultValue { get; set; }

    /// <summary>
    /// Значение максимальной мощности (дБм), которое устанавливается по умолчанию
    /// </summary>
    public double MaxPowerDefaultValue { get; set; }
    
    #endregion
    
    #region IXmlSerializable members
    
    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // Each attribute must be present: GetAttribute yields null when one is absent, ?? turns
        // that into an empty string, and double.Parse throws FormatException. Any properties read
        // before the failure stay assigned.
        MinPower = double.Parse(reader.GetAttribute("MinPower") ?? string.Empty, CultureInfo.InvariantCulture);
        MaxPower = double.Parse(reader.GetAttribute("MaxPower") ?? string.Empty, CultureInfo.InvariantCulture);
        MinPowerDefaultValue = double.Parse(reader.GetAttribute("MinPowerDefaultValue") ?? string.Empty, CultureInfo.InvariantCulture);
        MaxPowerDefaultValue = double.Parse(reader.GetAttribute("MaxPowerDefaultValue") ?? string.Empty, CultureInfo.InvariantCulture);
    }

    public void WriteXml(XmlWriter writer)
    {
        // Values are rounded to four decimals with the invariant culture, so -10.123456 is written
        // as "-10.1235" and reads back as that rounded value.
        writer.WriteAttributeString("MinPower", MinPower.ToString("0.0000", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("MaxPower", MaxPower.ToString("0.0000", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("MinPowerDefaultValue", MinPowerDefaultValue.ToString("0.0000", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("MaxPowerDefaultValue", MaxPowerDefaultValue.ToString("0.0000", CultureInfo.InvariantCulture));
        
    }

    #endregion
}
