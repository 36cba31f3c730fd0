/*
 * Stores a calibration value and its default, each of which may be null, and moves them to and
 * from XML attributes. A null is written as a fixed marker string and read back as null. All other
 * values are written and parsed as invariant-culture numbers. Each override handles its own two
 * attributes first and then passes the same reader or writer to the base class.
 */
using System.Globalization;
using System.Xml;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization
{
    public class CalibrationValueNullable : CalibrationValueBase
    {
        /// <summary>
        /// The marker is ordinary attribute text such as Value="xsi:nil=true". It is not a real XML
        /// nil attribute, so only a string comparison can recognise it.
        /// </summary>
        private const string NullString = "xsi:nil=true";

        public double? Value
        {
            get;
            set;
        }

        public double? DefaultValue
        {
            get;
            set;
        }

        public CalibrationValueNullable()
        {
        }

        public CalibrationValueNullable(double? value, double? defaultValue, string unit, double min, double max, string description)
            : base(unit, min, max, description)
        {
            this.Value = value;
            this.DefaultValue = defaultValue;
        }

        public override void ReadXml(XmlReader reader)
        {
            var str = reader.GetAttribute("Value") ?? string.Empty;
            // Only the exact marker yields null. Any other text goes to double.Parse, which throws
            // on it, and that includes the empty string used when the attribute is absent.
            this.Value = str != NullString ?
                (double?)double.Parse(str, System.Globalization.CultureInfo.InvariantCulture) :
                null;

            str = reader.GetAttribute("DefaultValue") ?? string.Empty;
            this.DefaultValue = str != NullString ?
                (double?)double.Parse(str, System.Globalization.CultureInfo.InvariantCulture) :
                null;

            base.ReadXml(reader);
        }

        public override void WriteXml(XmlWriter writer)
        {
            // With the invariant culture, 1.5 is written as "1.5" on every machine, which matches
            // the invariant parse in ReadXml.
            writer.WriteAttributeString("Value", this.Value?.ToString(CultureInfo.InvariantCulture) ?? NullString);
            writer.WriteAttributeString("DefaultValue", this.DefaultValue?.ToString(CultureInfo.InvariantCulture) ?? NullString);

            base.WriteXml(writer);
        }
    }
}
