using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Serializer
{
    /// <summary>
    /// Serializes and deserializes <see cref="DateTime"/> - converted to Universale Sortable DateTime Pattern -
    /// with <see cref="XmlReader"/> despite versions fo .NET 4.0 to .NET 4.6.
    /// </summary>
    [ExcludeFromCodeCoverage]  // Taken over code not tested because of its simplicity
    public class DateTimeSerializer : ISerializer<DateTime>
    {
        /// <summary>
        /// Constructs the instance without name.
        /// </summary>
        /// <param name="name">Optional name as XML element name given to this instance.</param>
        public DateTimeSerializer(string name = null)
        {
            // Default element or attribute name when none is given.
            Name = name ?? "DateTime";
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="DateTime"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public Task SerializeAsync(XmlWriter writer, DateTime value)
        {
            // Stored as UTC in the culture-independent "u" pattern yyyy-MM-dd HH:mm:ssZ.
            // Sub-second parts are dropped, and an Unspecified kind is treated as local time
            // before conversion.
            return writer.WriteState != WriteState.Element
                       ? writer.WriteElementStringAsync(null, Name, null, value.ToUniversalTime()
                                                                               .ToString("u"))
                       : writer.WriteAttributeStringAsync(null, Name, null, value.ToUniversalTime()
                                                                                 .ToString("u"));
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="DateTime"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public void Serialize(XmlWriter writer, DateTime value)
        {
            if (writer.WriteState != WriteState.Element)
                writer.WriteElementString(Name, value.ToUniversalTime()
                                                     .ToString("u"));
            else
                writer.WriteAttributeString(Name, value.ToUniversalTime()
                                                       .ToString("u"));
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="DateTime"&gt;&lt;/x&gt;&lt;x name="name"&gt;DateTime&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        public async Task<DateTime> DeserializeAsync(XmlReader reader)
        {
            string str;
            // The value is read from the attribute named Name when the current element carries it,
            // otherwise from the element content.
            str = reader.HasAttributes ? reader.GetAttribute(Name) : null;
            if (str == null)
                str = await reader.ReadElementContentAsStringAsync()
                                  .ConfigureAwait(false);
            // Parse uses the invariant culture, and the trailing Z yields a local time that
            // ToUniversalTime turns back to UTC. A round trip therefore matches only to whole
            // seconds.
            return DateTime.Parse(str, CultureInfo.InvariantCulture)
                           .ToUniversalTime();
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="DateTime"&gt;&lt;/x&gt;&lt;x name="name"&gt;DateTime&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        public DateTime Deserialize(XmlReader reader)
        {
            string str = reader.HasAttributes && reader.GetAttribute(Name) != null
                             ? reader.GetAttribute(Name)
                             : reader.ReadElementContentAsString();
            // Same parsing and UTC conversion as the asynchronous overload.
            return DateTime.Parse(str, CultureInfo.InvariantCulture)
                           .ToUniversalTime();
        }

        /// <summary>
        /// Gets the element name or attribute value in string format:
        /// <br/>
        /// <code>&lt;x name="name" value="DateTime"&gt;&lt;/x&gt;</code>
        /// </summary>
        public String Name { get; set; }
    }
}
