/*
 * Writes and reads a T that implements IXmlSerializable by handing the XML to its own WriteXml and
 * ReadXml. Writing goes straight into the current element when its start tag is still open;
 * otherwise, or with forceSubNode, the value is wrapped in an element called Name. Reading steps
 * past the current start tag unless the element is empty, then creates a fresh T and lets ReadXml
 * consume the rest.
 */
using SolbeLor.Tools.Common.Interfaces;
using System;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolbeLor.Tools.Common.Serializer
{
    public class XmlSerializableSerializer<T> : ISerializer<T>
    {
        private static readonly Type SerializationType = typeof(T);
        private readonly bool forceSubNode;

        public string Name { get; }

        public XmlSerializableSerializer(string? name = null, bool forceSubNode = false)
        {
            this.forceSubNode = forceSubNode;
            // The default name appends "Value" to the type name, for example "Int32Value" for T =
            // int.
            Name = name ?? $"{SerializationType.Name}Value";
        }

        public async Task SerializeAsync(XmlWriter writer, T value)
        {
            // WriteState.Element means a start tag is open, so the value's content lands inside
            // the caller's element; the cast throws InvalidCastException when T does not implement
            // IXmlSerializable.
            if (!forceSubNode && writer.WriteState == WriteState.Element)
            {
                ((IXmlSerializable)value).WriteXml(writer);
            }
            else
            {
                // Null prefix and namespace give an unqualified element named Name.
                await writer.WriteStartElementAsync(null, Name, null!).ConfigureAwait(false);
                ((IXmlSerializable)value).WriteXml(writer);
                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }
        }

        public void Serialize(XmlWriter writer, T value)
        {
            if (!forceSubNode && writer.WriteState == WriteState.Element)
            {
                ((IXmlSerializable)value).WriteXml(writer);
            }
            else
            {
                writer.WriteStartElement(Name);
                ((IXmlSerializable)value).WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        public async Task<T> DeserializeAsync(XmlReader reader)
        {
            // An empty element has no content to step into, so ReadXml receives the reader still
            // on it, as in Deserialize.
            if (!reader.IsEmptyElement)
            {
                await reader.ReadAsync().ConfigureAwait(false);
            }
            
            var result = DeserializeValue(reader);

            return result;
        }
        public T Deserialize(XmlReader reader)
        {
            if (!reader.IsEmptyElement)
            {
                reader.Read();
            }

            var result = DeserializeValue(reader);

            return result;
        }

        private static T DeserializeValue(XmlReader reader)
        {
            // Needs T to have a public parameterless constructor; each read fills a new instance.
            var result = Activator.CreateInstance<T>();
            ((IXmlSerializable)result!).ReadXml(reader);

            return result;
        }
    }
}
