/*
 * Holds gain/phase points keyed by a double and raises a property-change notification whenever one
 * of its metadata properties actually changes. The metadata covers the key unit, the gain and
 * phase units, the gain and phase limits and a description. It serializes itself as XML: the
 * metadata becomes attributes on the table's own element, and the entries are handed to
 * DictionaryHelper with per-key and per-value callbacks. Writing and reading use different tests
 * for the metadata. All eight attributes are written only when KeyUnit is not blank, and they are
 * read only when the element carries more than one attribute.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization
{
    public class CalibrationValuesDictionaryGainPhase : ObservableDictionary<double, GainPhasePoint>, IXmlSerializable
    {
        private string keyUnit;

        /// <summary>
        /// This default and the "°" below survive only until a read that finds metadata. That read
        /// overwrites both with the attribute text, or with null if the attribute is missing.
        /// </summary>
        private string gainUnit = "dB";

        private string phaseUnit = "°";

        private double gainMin;

        private double gainMax;

        private double phaseMin;

        private double phaseMax;

        private string description;

        public string KeyUnit
        {
            get => this.keyUnit;
            set
            {
                // The comparison is ordinal and null-aware, so setting null over null, or the same
                // text again, raises no notification.
                if (string.Equals(this.keyUnit, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.keyUnit = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.KeyUnit);
            }
        }

        public string GainUnit
        {
            get => this.gainUnit;

            set
            {
                if (string.Equals(this.gainUnit, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.gainUnit = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.GainUnit);
            }
        }

        public string PhaseUnit
        {
            get => this.phaseUnit;

            set
            {
                if (string.Equals(this.phaseUnit, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.phaseUnit = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.PhaseUnit);
            }
        }

        public double GainMin
        {
            get => this.gainMin;

            set
            {
                // This is exact double equality. NaN never equals itself, so assigning NaN over
                // NaN raises a notification every time.
                if (this.gainMin == value)
                {
                    return;
                }

                this.gainMin = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.GainMin);
            }
        }

        public double GainMax
        {
            get => this.gainMax;

            set
            {
                if (this.gainMax == value)
                {
                    return;
                }

                this.gainMax = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.GainMax);
            }
        }

        public double PhaseMin
        {
            get => this.phaseMin;

            set
            {
                if (this.phaseMin == value)
                {
                    return;
                }

                this.phaseMin = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.PhaseMin);
            }
        }

        public double PhaseMax
        {
            get => this.phaseMax;

            set
            {
                if (this.phaseMax == value)
                {
                    return;
                }

                this.phaseMax = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.PhaseMax);
            }
        }

        public string Description
        {
            get => this.description;

            set
            {
                if (string.Equals(this.description, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.description = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.Description);
            }
        }

        public CalibrationValuesDictionaryGainPhase()
        {
        }

        public CalibrationValuesDictionaryGainPhase(
            ObservableDictionary<double, GainPhasePoint> values,
            string keyUnit,
            double gainMin,
            double gainMax,
            double phaseMin,
            double phaseMax,
            string description)
            : base(values)
        {
            // These assignments go through the setters, so each value that differs from the field
            // default raises PropertyChanged. The constructor takes no gain or phase unit, so
            // those keep "dB" and "°".
            this.KeyUnit = keyUnit;
            this.GainMin = gainMin;
            this.GainMax = gainMax;
            this.PhaseMin = phaseMin;
            this.PhaseMax = phaseMax;
            this.Description = description;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // With zero or one attribute, all metadata keeps its current values. WriteXml writes
            // either none or all eight attributes, so a written table always passes this test.
            if (reader.AttributeCount > 1)
            {
                this.KeyUnit = reader.GetAttribute("KeyUnit");
                this.GainUnit = reader.GetAttribute("GainUnit");
                this.PhaseUnit = reader.GetAttribute("PhaseUnit");
                // An absent or unparsable attribute becomes 0. For example, "-3.5" gives -3.5, but
                // "1,000" gives 0 because NumberStyles.Float does not allow thousands separators.
                this.GainMin = double.TryParse(reader.GetAttribute("GainMin"), NumberStyles.Float, CultureInfo.InvariantCulture, out var num) ? num : 0;
                this.GainMax = double.TryParse(reader.GetAttribute("GainMax"), NumberStyles.Float, CultureInfo.InvariantCulture, out var num2) ? num2 : 0;
                this.PhaseMin = double.TryParse(reader.GetAttribute("PhaseMin"), NumberStyles.Float, CultureInfo.InvariantCulture, out var num3) ? num3 : 0;
                this.PhaseMax = double.TryParse(reader.GetAttribute("PhaseMax"), NumberStyles.Float, CultureInfo.InvariantCulture, out var num4) ? num4 : 0;
                this.Description = reader.GetAttribute("Description");
            }

            // reader.Name is read here, before DictionaryHelper moves the reader, so it is the
            // name of the table's own element.
            DictionaryHelper.Deserialize(
                reader,
                this,
                DeserializeValue,
                DeserializeKey,
                reader.Name,
                false,
                false);
        }

        public void WriteXml(XmlWriter writer)
        {
            // KeyUnit alone decides. A table with limits or a description but a blank KeyUnit
            // writes no metadata, and reading it back leaves "dB", "°", zero limits and a null
            // description.
            if (!string.IsNullOrWhiteSpace(this.KeyUnit))
            {
                writer.WriteAttributeString("KeyUnit", this.KeyUnit);
                writer.WriteAttributeString("GainUnit", this.GainUnit);
                writer.WriteAttributeString("PhaseUnit", this.PhaseUnit);
                // The invariant culture keeps "." as the decimal point, which matches the
                // invariant parse in ReadXml.
                writer.WriteAttributeString("GainMin", this.GainMin.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("GainMax", this.GainMax.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("PhaseMin", this.PhaseMin.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("PhaseMax", this.PhaseMax.ToString(CultureInfo.InvariantCulture));
                // A null Description or unit is written as an empty attribute, so it reads back as
                // an empty string rather than null.
                writer.WriteAttributeString("Description", this.Description);
            }

            DictionaryHelper.Serialize(
                this,
                writer,
                SerializeValue,
                SerializeKey,
                false,
                false);
        }
    }
}
