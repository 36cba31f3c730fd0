/*
 * Keeps a gain and phase pair with their default values, turns the pair into a complex number, and
 * maps all four numbers to XML attributes. ToComplex passes Gain through ToMagnitude and the
 * adjusted phase through ToRadian.
 */
using System.Globalization;
using System.Numerics;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class GainPhasePoint : IXmlSerializable
{
    #region Constructors

    public GainPhasePoint()
    {
    }

    /// <summary>
    /// Both defaults are optional and fall back to 0, so new GainPhasePoint(3, 45) has
    /// GainDefaultValue and PhaseDefaultValue of 0.
    /// </summary>
    public GainPhasePoint(double gain, double phase, double gainDefaultValue = 0, double phaseDefaultValue = 0)
    {
        Gain = gain;
        Phase = phase;
        GainDefaultValue = gainDefaultValue;
        PhaseDefaultValue = phaseDefaultValue;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Усиление (дБ)
    /// </summary>
    public double Gain { get; set; }
    
    /// <summary>
    /// Фаза (градусы)
    /// </summary>
    public double Phase { get; set; }
    
    /// <summary>
    /// Значение усиления (дБ), которое устанавливается по умолчанию
    /// </summary>
    public double GainDefaultValue { get; set; }
    
    /// <summary>
    /// Значение фазы (градусы), которое устанавливается по умолчанию
    /// </summary>
    public double PhaseDefaultValue { get; set; }

    

    #endregion
    
    #region Public members

    /// <summary>
    /// The phase is reduced by 360 * frequency * delay degrees. For example, frequency 1e6 and
    /// delay 1e-9 give 0.36, so a Phase of 45 becomes 44.64. With either argument at 0, only Gain
    /// and Phase count.
    /// </summary>
    public Complex ToComplex(double frequency = 0, double delay = 0)
    {
        return Complex.FromPolarCoordinates(Gain.ToMagnitude(), (Phase + (-360 * frequency * delay)).ToRadian());
    }

    #endregion
    

    #region IXmlSerializable members

    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // An absent attribute becomes an empty string and double.Parse throws FormatException, so
        // all four attributes must be present.
        Gain = double.Parse(reader.GetAttribute("Gain") ?? string.Empty, CultureInfo.InvariantCulture);
        Phase = double.Parse(reader.GetAttribute("Phase") ?? string.Empty, CultureInfo.InvariantCulture);
        GainDefaultValue = double.Parse(reader.GetAttribute("GainDefaultValue") ?? string.Empty, CultureInfo.InvariantCulture);
        PhaseDefaultValue = double.Parse(reader.GetAttribute("PhaseDefaultValue") ?? string.Empty, CultureInfo.InvariantCulture);
    }

    public void WriteXml(XmlWriter writer)
    {
        // The "0.0000" format rounds to four decimals, so 1.23456 is stored as 1.2346 and reads
        // back changed.
        writer.WriteAttributeString("Gain", Gain.ToString("0.0000", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Phase", Phase.ToString("0.0000", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("GainDefaultValue", GainDefaultValue.ToString("0.0000", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("PhaseDefaultValue", PhaseDefaultValue.ToString("0.0000", CultureInfo.InvariantCulture));
        
    }
    
    #endregion
}
