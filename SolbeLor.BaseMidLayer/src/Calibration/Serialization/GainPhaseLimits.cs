/*
 * Pairs a gain limit and a phase limit and converts them to and from text such as "(Gain: 1.500,
 * Phase: -2.000)". FromString and ToString are the only conversion path, because both XML methods
 * throw NotSupportedException.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class GainPhaseLimits : IXmlSerializable
{
    #region Constructors

    public GainPhaseLimits(double gainDefaultValue, double phaseDefaultValue)
    {
        Gain = gainDefaultValue;
        Phase = phaseDefaultValue;
    }
    
    #endregion

    #region Properties

    public double Gain { get; set; }
    public double Phase { get; set; }
    
    #endregion
    
    #region Methods
    
    /// <summary>
    /// Returns null for null or empty input. Otherwise, splitting "(Gain: 1.500, Phase: -2.000)" on
    /// brackets, colons, spaces and commas gives Gain, 1.500, Phase, -2.000, so parts[1] and
    /// parts[3] are the numbers. Only those positions are used; the labels are not checked.
    /// </summary>
    public static GainPhaseLimits FromString(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        var parts = value.Split(['(', ':', ' ', ',', ')'], StringSplitOptions.RemoveEmptyEntries);
        return new GainPhaseLimits(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture));
    }
    
    public override string ToString()
    {
        // The fixed three decimals mean a gain of 1.23456 comes back from FromString as 1.235.
        return
            $"({nameof(Gain)}: {Gain.ToString("0.000", CultureInfo.InvariantCulture)}, {nameof(Phase)}: {Phase.ToString("0.000", CultureInfo.InvariantCulture)})";
    }
    
    #endregion
    
    #region IXmlSerializable members

    public XmlSchema GetSchema()
    {
        return null;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        throw new NotSupportedException();
    }

    public virtual void WriteXml(XmlWriter writer)
    {
        throw new NotSupportedException();
    }
    
    #endregion
}
