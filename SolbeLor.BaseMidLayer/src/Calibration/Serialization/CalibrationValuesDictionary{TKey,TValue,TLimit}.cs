/*
 * A generic observable dictionary that adds unit, limit and description metadata and serializes
 * itself as XML. Each metadata setter raises a property-change notification only when the value
 * really changes. Metadata is written when any one of KeyUnit, ValueUnit or Description is not
 * blank. Limits of type GainPhaseLimits travel as attribute text through ToString and FromString.
 * Other limit types go through the XmlSerializer that SerializationHelper returns for the names
 * ValueMin and ValueMax. After the metadata, the entries are read or written by DictionaryHelper
 * using key and value callbacks.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.BaseMidLayer.Calibration.Serialization
{
    public class CalibrationValuesDictionary<TKey, TValue, TLimit> : ObservableDictionary<TKey, TValue>, IXmlSerializable
    {
        private string keyUnit;

        private string valueUnit;

        /// <summary>
        /// TLimit may be any type. The only type given special treatment during serialization is
        /// GainPhaseLimits.
        /// </summary>
        private TLimit valueMin;

        private TLimit valueMax;

        private string description;

        public string KeyUnit
        {
            get => this.keyUnit;
            set
            {
                if (string.Equals(this.keyUnit, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.keyUnit = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.KeyUnit);
            }
        }

        public string ValueUnit
        {
            get => this.valueUnit;

            set
            {
                if (string.Equals(this.valueUnit, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.valueUnit = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.ValueUnit);
            }
        }

        public TLimit ValueMin
        {
            get => this.valueMin;

            set
            {
                // The static object.Equals is null-safe and compares boxed values with their own
                // Equals. For double this treats NaN as equal to NaN, so, unlike a plain ==,
                // reassigning NaN raises no notification.
                if (Equals(this.valueMin, value))
                {
                    return;
                }

                this.valueMin = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.ValueMin);
            }
        }

        public TLimit ValueMax
        {
            get => this.valueMax;

            set
            {
                if (Equals(this.valueMax, value))
                {
                    return;
                }

                this.valueMax = value;
                this.OnPropertyChanged(this, CalibrationValuesDictionaryProperties.ValueMax);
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

        public CalibrationValuesDictionary()
        {
        }

        public CalibrationValuesDictionary(
            ObservableDictionary<TKey, TValue> values,
            string keyUnit,
            string valueUnit,
            TLimit valueMin,
            TLimit valueMax,
            string description)
            : base(values)
        {
            // Each argument passes through its setter, so every value that differs from the
            // default raises PropertyChanged during construction.
            this.KeyUnit = keyUnit;
            this.ValueUnit = valueUnit;
            this.ValueMin = valueMin;
            this.ValueMax = valueMax;
            this.Description = description;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Any attribute triggers the metadata read. KeyUnit, ValueUnit or Description that are
            // absent become null. A table that is the value of another table's item is read from
            // its first item (the reader has stepped into the item), whose attributes are the
            // item's key and value, not metadata.
            if (reader.HasAttributes && reader.Name != DictionaryHelper.ItemNode)
            {
                this.KeyUnit = reader.GetAttribute("KeyUnit");
                this.ValueUnit = reader.GetAttribute("ValueUnit");

                // The typeof test depends only on the closed generic type, so one branch is fixed
                // for every instance. The cast through object is needed because the compiler
                // cannot convert GainPhaseLimits to an open TLimit directly.
                this.ValueMin = typeof(TLimit) == typeof(GainPhaseLimits) ?
                    (TLimit)(object)GainPhaseLimits.FromString(reader.GetAttribute("ValueMin")) :
                    SerializationHelper.GetSerializer<TLimit>("ValueMin", false).Deserialize(reader);

                // On the serializer path the reader is advanced by the first Deserialize, so
                // ValueMin must be read before ValueMax. That order matches the order WriteXml
                // uses.
                this.ValueMax = typeof(TLimit) == typeof(GainPhaseLimits) ?
                    (TLimit)(object)GainPhaseLimits.FromString(reader.GetAttribute("ValueMax")) :
                    SerializationHelper.GetSerializer<TLimit>("ValueMax", false).Deserialize(reader);

                // An absent Description becomes null. A table written without metadata reads back
                // with a null Description and default limits.
                this.Description = reader.GetAttribute("Description");
            }

            // reader.Name is taken before Deserialize moves the reader. For a nested table, this
            // is the item node named in the check above.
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
            // Any one non-blank text field triggers writing every attribute. The limits are
            // written even if they hold default values.
            if (!string.IsNullOrWhiteSpace(this.KeyUnit) ||
                !string.IsNullOrWhiteSpace(this.ValueUnit) ||
                !string.IsNullOrWhiteSpace(this.Description))
            {
                writer.WriteAttributeString("KeyUnit", this.KeyUnit);
                writer.WriteAttributeString("ValueUnit", this.ValueUnit);

                // The pattern match works on the runtime value. A null reference-type limit
                // therefore falls through to the serializer branch.
                if (this.ValueMin is GainPhaseLimits valueMin)
                {
                    writer.WriteAttributeString("ValueMin", valueMin.ToString());
                }
                else
                {
                    SerializationHelper.GetSerializer<TLimit>("ValueMin", false).Serialize(writer, this.ValueMin);
                }

                if (this.ValueMax is GainPhaseLimits valueMax)
                {
                    writer.WriteAttributeString("ValueMax", valueMax.ToString());
                }
                else
                {
                    SerializationHelper.GetSerializer<TLimit>("ValueMax", false).Serialize(writer, this.ValueMax);
                }

                writer.WriteAttributeString("Description", this.Description);
            }

            // DictionaryHelper writes the entries whether or not the metadata above was written.
            // The two false flags match those passed to Deserialize in ReadXml.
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
