/*
 * Holds a complex calibration value and its default. XML handling of each is delegated to a
 * ComplexSerializer created with the name "Value" or "DefaultValue".
 */
using System.Numerics;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Serializer;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;

public class ComplexCalibrationPoint : IXmlSerializable
{
    #region Constructors

    public ComplexCalibrationPoint()
    {
        
    }

    public ComplexCalibrationPoint(Complex value, Complex defaultValue)
    {
        Value = value;
        DefaultValue = defaultValue;
    }
    
    #endregion
    
    #region Properties

    /// <summary>
    /// Значение
    /// </summary>
    public Complex Value { get; set; }
    
    /// <summary>
    /// Значение, которое устанавливается по умолчанию
    /// </summary>
    public Complex DefaultValue { get; set; }


    #endregion
    
    #region IXmlSerializable members
    
    public XmlSchema GetSchema()
    {
        return null;
    }

    public void ReadXml(XmlReader reader)
    {
        // Reads in the same order that WriteXml writes, Value first and then DefaultValue; keep
        // the two methods in step when adding members.
        Value = ValueSerializer.Deserialize(reader);
        DefaultValue = DefaultSerializer.Deserialize(reader);
    }

    public void WriteXml(XmlWriter writer)
    {
        ValueSerializer.Serialize(writer, Value);
        DefaultSerializer.Serialize(writer, DefaultValue);
    }

    #endregion

    
    #region Constant and Static Values

    /// <summary>
    /// These are static and read-only, so every instance shares the same two serializers, each
    /// created once with the name passed here.
    /// </summary>
    private static readonly ComplexSerializer ValueSerializer =  new ComplexSerializer("Value");
        
    private static readonly ComplexSerializer DefaultSerializer =
        new ComplexSerializer("DefaultValue");

    #endregion
}
