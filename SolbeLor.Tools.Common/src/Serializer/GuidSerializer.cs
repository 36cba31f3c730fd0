using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Xml;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Serializer
{
    /// <summary>
    /// Serializes and deserializes <see cref="Guid"/> with <see cref="XmlReader"/>
    /// despite versions fo .NET 4.0 to .NET 4.6.
    /// </summary>
    [ExcludeFromCodeCoverage]  // Taken over code not tested because of its simplicity
    public class GuidSerializer : ISerializer<Guid>
    {
        /// <summary>
        /// Constructs the instance without name.
        /// </summary>
        /// <param name="name">Optional name as XML element name given to this instance.</param>
        public GuidSerializer(string name = null)
        {
            // Default element or attribute name when none is given.
            Name = name ?? "Guid";
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="Guid"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public Task SerializeAsync(XmlWriter writer, Guid value)
        {
            // Guid.ToString() gives the hyphenated 36-character form, which does not depend on
            // culture, so writing and reading agree in any culture.
            return writer.WriteState != WriteState.Element
                       ? writer.WriteElementStringAsync(null, Name, null, value.ToString())
                       : writer.WriteAttributeStringAsync(null, Name, null, value.ToString());
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="Guid"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public void Serialize(XmlWriter writer, 
                              Guid value)
        {
            if (writer.WriteState != WriteState.Element)
                writer.WriteElementString(Name, value.ToString());
            else
                writer.WriteAttributeString(Name, value.ToString());
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="Guid"&gt;&lt;/x&gt;&lt;x name="name"&gt;Guid&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        public async Task<Guid> DeserializeAsync(XmlReader reader)
        {
            string str;
            // The value is read from the attribute named Name when the current element carries it,
            // otherwise from the element content.
            str = reader.HasAttributes ? reader.GetAttribute(Name) : null;
            if (str == null)
                str = await reader.ReadElementContentAsStringAsync()
                                  .ConfigureAwait(false);
            return new Guid(str ?? string.Empty);
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="Guid"&gt;&lt;/x&gt;&lt;x name="name"&gt;Guid&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        public Guid Deserialize(XmlReader reader)
        {
            string str = reader.HasAttributes && reader.GetAttribute(Name) != null
                             ? reader.GetAttribute(Name)
                             : reader.ReadElementContentAsString();
            return new Guid(str ?? string.Empty);
        }

        /// <summary>
        /// Gets the element name or attribute value in string format:
        /// <br/>
        /// <code>&lt;x name="name" value="Guid"&gt;&lt;/x&gt;</code>
        /// </summary>
        public String Name { get; set; }
    }
}
