/*
 * Keeps calibration points keyed by a double, with the change notifications of
 * ObservableDictionary. Reading and writing of its entries are handed to DictionaryHelper.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization;
public class CalibrationValuesDictionary : ObservableDictionary<double, DoubleCalibrationPoint>, IXmlSerializable
{
    public void ReadXml(XmlReader reader)
    {
        // Fills this same instance and passes the name of the element the reader is on when
        // ReadXml is entered.
        DictionaryHelper.Deserialize(reader, this, DeserializeValue, DeserializeKey, reader.Name, false, false);
    }

    public void WriteXml(XmlWriter writer)
    {
        DictionaryHelper.Serialize(this, writer, SerializeValue, SerializeKey, false, false);
    }
}
