using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;
using System.Xml;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Serializer
{
    /// <summary>
    /// Serializes and deserializes <see cref="Complex"/> with <see cref="XmlReader"/>
    /// despite versions fo .NET 4.0 to .NET 4.6.
    /// </summary>
    public partial class ComplexSerializer : ISerializer<Complex>
    {
        /// <summary>
        /// Constructs the instance without name.
        /// </summary>
        /// <param name="name">Optional name as XML element name given to this instance.</param>
        public ComplexSerializer(String name = null)
        {
            // Default element or attribute name when none is given.
            Name = name ?? "complexValue";
        }

        /// <summary>
        /// Simple helper to convert a <see cref="Complex"/> type to a string representation.
        /// </summary>
        /// <param name="value">Value to be converted.</param>
        /// <returns>String representation of value in invariant culture.</returns>
        public static string ComplexToString(Complex value)
        {
            // Invariant culture keeps the decimal point a dot, so it cannot clash with the comma
            // between the parts. For example, 1.5 + 2i becomes "(1.5, 2)".
            return string.Format("({0}, {1})",
                                 value.Real.ToString(CultureInfo.InvariantCulture),
                                 value.Imaginary.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="(real, imaginary)"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public Task SerializeAsync(XmlWriter writer, Complex value)
        {
            // In Element state a start tag is still open, so the value becomes an attribute of it.
            // In any other state it is written as its own element.
            return writer.WriteState != WriteState.Element
                       ? writer.WriteElementStringAsync(null, Name, null, ComplexToString(value))
                       : writer.WriteAttributeStringAsync(null, Name, null, ComplexToString(value));
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="(real, imaginary)"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public void Serialize(XmlWriter writer, Complex value)
        {
            if (writer.WriteState != WriteState.Element)
                writer.WriteElementString(Name, ComplexToString(value));
            else
                writer.WriteAttributeString(Name, ComplexToString(value));
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="(real, imaginary)"&gt;&lt;/x&gt;&lt;x name="name"&gt;complex&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        public async Task<Complex> DeserializeAsync(XmlReader reader)
        {
            string data;
            // The value is read from the attribute named Name when the current element carries it,
            // otherwise from the element content.
            data = reader.HasAttributes ? reader.GetAttribute(Name) : null;
            if (data == null)
                data = await reader.ReadElementContentAsStringAsync()
                                   .ConfigureAwait(false);
            return ParseComplex(data);
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="(real, imaginary)"&gt;&lt;/x&gt;&lt;x name="name"&gt;complex&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        [ExcludeFromCodeCoverage]
        public Complex Deserialize(XmlReader reader)
        {
            // Same attribute-or-content rule as the asynchronous overload.
            return ParseComplex(reader.HasAttributes && reader.GetAttribute(Name) != null
                                    ? reader.GetAttribute(Name)
                                    : reader.ReadElementContentAsString());
        }

        /// <summary>
        /// Gets the element name or attribute value in string format:
        /// <br/>
        /// <code>&lt;x name="name" value="(real, imaginary)"&gt;&lt;/x&gt;</code>
        /// </summary>
        public String Name { get; set; }
    }
}
