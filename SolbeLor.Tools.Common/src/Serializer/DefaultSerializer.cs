using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Serializer
{
    /// <summary>
    /// Default serializer implementation for system serializable types.
    /// </summary>
    /// <remarks>Intentionally serves instance container type as well for instances of new instances.</remarks>
    /// <typeparam name="T">System serializable type to be serialized and deserialized.</typeparam>
    public class DefaultSerializer<T> : ISerializer<T>
    {
        /// <summary>
        /// The system serializable type to be serialized.
        /// </summary>
        private static readonly Type SerializationType = typeof (T);

        /// <summary>
        /// The root element name the system serializer uses for <typeparamref name="T"/>.
        /// </summary>
        private static readonly string RootElementName = new XmlReflectionImporter().ImportTypeMapping(SerializationType).ElementName;

        /// <summary>
        /// Flag to prepend with subnode, default is false.
        /// </summary>
        private readonly bool forceSubNode;

        /// <summary>
        /// The name space to be used on serialize operator.
        /// </summary>
        private readonly XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();

        /// <summary>
        /// Serializer instance is readonly and created on construction.
        /// </summary>
        private readonly XmlSerializer serializer;


        /// <summary>
        /// Creates serializer instance with optional name or compose it from type namem and optional flag
        /// to insert intermediate node in case the serializable object must be embedded into other nodes.
        /// </summary>
        /// <remarks>
        /// The option <paramref name="forceSubNode"/> is valuable for inserting blanks.
        /// </remarks>
        /// <param name="name">Optional name given to serializable content.</param>
        /// <param name="forceSubNode">If <c>true</c> the serializable content is embedded in an intermediate node, default behavior is <c>false</c>.</param>
        public DefaultSerializer(string name = null,
                                 bool forceSubNode = false)
        {
            this.forceSubNode = forceSubNode;
            // The empty prefix and namespace pair stops XmlSerializer from adding its default xsi
            // and xsd namespace declarations.
            namespaces.Add(String.Empty,
                           String.Empty);
            serializer = new XmlSerializer(SerializationType);
            // For example, Int32 gives "Int32Value".
            Name = name ?? SerializationType.Name + "Value";
        }

        /// <summary>
        /// Serializes content with a system serializer instance depending on configuration 
        /// either as an attribute (<code>name="value"</code>) or as an "inner text" 
        /// to a named element (<code>&lt;name&gt;value&lt;/name&gt;</code>
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public async Task SerializeAsync(XmlWriter writer,
                                         T value)
        {
            // With a start tag open and no forced sub-node, the serializer's root element is
            // written directly as its child. Otherwise it is wrapped in an element named Name.
            if (!forceSubNode && (writer.WriteState == WriteState.Element))
                serializer.Serialize(writer,
                                     value,
                                     namespaces);
            else
            {
                await writer.WriteStartElementAsync(null,
                                                    Name,
                                                    null)
                            .ConfigureAwait(false);
                // XmlSerializer writes synchronously; only the wrapper tags are written
                // asynchronously.
                serializer.Serialize(writer,
                                     value,
                                     namespaces);
                await writer.WriteEndElementAsync()
                            .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Serializes content with a system serializer instance depending on configuration 
        /// either as an attribute (<code>name="value"</code>) or as an "inner text" 
        /// to a named element (<code>&lt;name&gt;value&lt;/name&gt;</code>
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public void Serialize(XmlWriter writer,
                              T value)
        {
            if (!forceSubNode && (writer.WriteState == WriteState.Element))
                serializer.Serialize(writer,
                                     value,
                                     namespaces);
            else
            {
                writer.WriteStartElement(Name);
                serializer.Serialize(writer,
                                     value,
                                     namespaces);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Deserializes the value of the current node and finds a subnode that matches it's name
        /// and the type of the underlying system serializer instance <typeparamref name="T"/>.
        /// </summary>
        /// <paramref name="reader">Xml Reader to read from.</paramref>
        /// <returns>Deserialized Content.</returns>
        public async Task<T> DeserializeAsync(XmlReader reader)
        {
            // The current element name is kept so the reader's final position can be checked
            // against it.
            String value = reader.Name;
            // The search uses the root element name the serializer writes for the type.
            if (reader.Name != RootElementName)
                reader.ReadToDescendant(RootElementName);
            var result = (T)serializer.Deserialize(reader);
            // After deserializing, the reader may still sit inside a wrapper. One more read is
            // expected to reach the wrapper's end tag.
            if (reader.Name != value)
            {
                await reader.ReadAsync()
                            .ConfigureAwait(false);
                // Debug.Assert is compiled only into debug builds, so release builds do not verify
                // the position.
                Debug.Assert(reader.Name == value);
            }
            return result;
        }

        /// <summary>
        /// Deserializes the value of the current node and finds a subnode that matches it's name
        /// and the type of the underlying system serializer instance <typeparamref name="T"/>.
        /// </summary>
        /// <paramref name="reader">Xml Reader to read from.</paramref>
        /// <returns>Deserialized Content.</returns>
        public T Deserialize(XmlReader reader)
        {
            String value = reader.Name;
            if (reader.Name != RootElementName)
                reader.ReadToDescendant(RootElementName);
            var result = (T)serializer.Deserialize(reader);
            if (reader.Name != value)
                reader.Read();
            // Unlike the asynchronous overload, the position is asserted even when no extra read
            // was needed.
            Debug.Assert(reader.Name == value);
            return result;
        }

        /// <summary>
        /// Name of node where content is serialized into or attribute name itself.
        /// </summary>
        /// <remarks>Only <c>get</c> implemented.</remarks>
        public string Name { get; }
    }
}
