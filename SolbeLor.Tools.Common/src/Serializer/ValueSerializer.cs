using System;
using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;
using System.Xml;
using SolbeLor.Tools.Common.Interfaces;

namespace SolbeLor.Tools.Common.Serializer
{
    /// <summary>
    /// Manages serialization and deserialization of value types which do not support
    /// high performance string conversion.
    /// </summary>
    /// <remarks>Serialization mode - element or attribute - depends on the state of the XML writer/reader object.</remarks>
    public static class ValueSerializerBase
    {
        /// <summary>
        /// Serializes the given object (content) either to an element or to an attribute 
        /// of supplied XML writer instance dependent of its state.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public static Task SerializeValueAsync(XmlWriter writer,
                                               string name,
                                               object value,
                                               Type conversionType)
        {
            value = EnumNames.Canonical(value);
            // In Element state a start tag is open, so the value becomes its attribute. Otherwise
            // a separate element is written.
            if (writer.WriteState == WriteState.Element)
                return writer.WriteAttributeStringAsync(null,
                                                        name,
                                                        null,
                                                        string.Format(CultureInfo.InvariantCulture,
                                                                             GetSerializationFormat(conversionType),
                                                                             value));
            // Both paths use the invariant culture and the same format. A double of 1234.5 is
            // written "1234.5" whatever the current culture, and a null value becomes an empty
            // string.
            return writer.WriteElementStringAsync(null,
                                                  name,
                                                  null,
                                                  string.Format(CultureInfo.InvariantCulture,
                                                                GetSerializationFormat(conversionType),
                                                                value));
        }

        /// <summary>
        /// Serializes the given object (content) either to an element or to an attribute 
        /// of supplied XML writer instance dependent of its state.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public static void SerializeValue(XmlWriter writer,
                                          string name,
                                          object value,
                                          Type conversionType)
        {
            value = EnumNames.Canonical(value);
            // Same element-or-attribute rule as the asynchronous overload.
            if (writer.WriteState == WriteState.Element)
                writer.WriteAttributeString(name,
                                            string.Format(CultureInfo.InvariantCulture,
                                                          GetSerializationFormat(conversionType),
                                                          value));
            else
                writer.WriteElementString(name,
                                          string.Format(CultureInfo.InvariantCulture,
                                                        GetSerializationFormat(conversionType),
                                                        value));
        }

        /// <summary>
        /// Deserializes content from either supplied XML Reader element, attribute.<br/>
        /// Takes supplied type for serialization and conversion into account.
        /// </summary>
        /// <paramref name="reader">Xml Reader to read from.</paramref>
        /// <returns>Deserialized Content.</returns>
        public static async Task<T> DeserializeValueAsync<T>(XmlReader reader, 
                                                        string name,
                                                        Type conversionType)
        {
            // Any attribute on the element selects attribute mode, even if the attribute named
            // Name is missing; GetAttribute then returns null.
            if (reader.HasAttributes)
                if (conversionType.IsPrimitive)
                    return (T) Convert.ChangeType(reader.GetAttribute(name),
                                             conversionType,
                                             CultureInfo.InvariantCulture);
                else
                {
                    // Enum.Parse is case-sensitive and also accepts numeric strings and
                    // comma-separated flag names. A missing attribute becomes an empty string,
                    // which Enum.Parse rejects with ArgumentException.
                    if (conversionType.IsEnum)
                        return (T)Enum.Parse(conversionType,
                                             reader.GetAttribute(name) ?? string.Empty);
                    else
                        return (T)Convert.ChangeType(reader.GetAttribute(name),
                                                     conversionType,
                                                     CultureInfo.InvariantCulture);
                }
            // Element mode reads the content as text and moves the reader past the end tag.
            string str = await reader.ReadElementContentAsStringAsync()
                                     .ConfigureAwait(false);

            // Char conversion needs exactly one character, and a number too large for the type
            // throws OverflowException.
            if (conversionType.IsPrimitive)
                return (T) Convert.ChangeType(str,
                                         conversionType,
                                         CultureInfo.InvariantCulture);
            else if (conversionType.IsEnum)
                return (T) Enum.Parse(conversionType,
                                      str);
            else
                return (T) Convert.ChangeType(str,
                                              conversionType,
                                              CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deserializes content from either supplied XML Reader element, attribute.<br/>
        /// Takes supplied type for serialization and conversion into account.
        /// </summary>
        /// <paramref name="reader">Xml Reader to read from.</paramref>
        /// <returns>Deserialized Content.</returns>
        public static T DeserializeValue<T>(XmlReader reader,
                                            string name,
                                            Type conversionType)
        {
            // Same attribute rule as the asynchronous overload.
            if (reader.HasAttributes)
                if (conversionType.IsPrimitive)
                    return (T)Convert.ChangeType(reader.GetAttribute(name),
                                                 conversionType,
                                                 CultureInfo.InvariantCulture);
                else
                {
                    if (conversionType.IsEnum)
                        return (T) Enum.Parse(conversionType,
                                              reader.GetAttribute(name) ?? string.Empty);
                    else
                        return (T) Convert.ChangeType(reader.GetAttribute(name),
                                                      conversionType,
                                                      CultureInfo.InvariantCulture);
                }
            // Element mode reads the content as text and moves the reader past the end tag.
            string str = reader.ReadElementContentAsString();

            if (conversionType.IsPrimitive)
                return (T) Convert.ChangeType(str,
                                              conversionType,
                                              CultureInfo.InvariantCulture);
            // Enum names are matched case-sensitively. Numeric strings are accepted as well.
            if (conversionType.IsEnum)
                return (T) Enum.Parse(conversionType,
                                      str);
            return (T) Convert.ChangeType(str,
                                          conversionType,
                                          CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns format information used to convert object (content) to string format.
        /// Format information is finest precision for standard floating point types and
        /// general (culture specific) format for non standard floating point types.
        /// </summary>
        /// <param name="conversionType">Type of content to be converted.</param>
        /// <returns>.NET valid format specifier for CultureInfo.InvariantCulture.</returns>
        public static string GetSerializationFormat(Type conversionType)
        {
            // "r" asks for a round-trippable form: a double of 0.1 is written "0.1" and reads back
            // as the identical value.
            return (SupportsRoundTrip(conversionType)) ? "{0:r}" : "{0}";
        }

        /// <summary>
        /// Decides whether the type supports serialization with finest precision:<br/>
        /// The flaged rounding trip supports serialization with finest precision.
        /// </summary>
        /// <param name="conversionType">Type of content to be converted.</param>
        /// <returns><value>true</value> in case of double, single or BigInteger.</returns>
        public static bool SupportsRoundTrip(Type conversionType)
        {
            // Only these three types get the "r" format. All others use the plain invariant
            // default.
            return (typeof (Double) == conversionType) ||
                   (typeof (Single) == conversionType) ||
                   (typeof (BigInteger) == conversionType);
        }
    }

    /// <summary>
    /// Names enum values by their first declared name. An enum whose members share a value (aliases,
    /// the names the parts read) would otherwise be written under whichever name ToString picks;
    /// every alias is still read back by Enum.Parse.
    /// </summary>
    internal static class EnumNames
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, System.Collections.Generic.Dictionary<object, string>> FirstNames = new();

        /// <summary>
        /// The first declared name of an enum value that is a member, else the value unchanged
        /// (no enum, or a combination of flags).
        /// </summary>
        public static object Canonical(object value)
        {
            if (value is not Enum)
                return value;
            var names = FirstNames.GetOrAdd(value.GetType(), type =>
            {
                var result = new System.Collections.Generic.Dictionary<object, string>();
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                    result.TryAdd(field.GetValue(null)!, field.Name);
                return result;
            });
            return names.TryGetValue(value, out var name) ? name : value;
        }
    }

    /// <summary>
    /// Serializes and deserializes value type in invariant culture primitive:
    /// <li>Byte</li>
    /// <li>SByte</li>
    /// <li>Char</li>
    /// <li>Int16</li>
    /// <li>Int32</li>
    /// <li>Int64</li>
    /// <li>Double</li>
    /// <li>Single</li>
    /// </summary>
    /// <typeparam name="T">Type to with hight performance string conversion.</typeparam>
    /// <remarks>There are <code>Enums</code> also, which are serialized and parsed by name.</remarks>
    public class ValueSerializer<T>: ISerializer<T>
    {
        /// <summary>
        /// The system serializable type to be serialized.
        /// </summary>
        private static readonly Type SerializationType = typeof(T);

        /// <summary>
        /// Constructs the instance without name.
        /// </summary>
        /// <param name="name">Optional name as XML element name given to this instance.</param>
        public ValueSerializer(string name = null)
        {
            // For example, Int32 gives "Int32Value".
            Name = name ?? SerializationType.Name + "Value";
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="objvalue"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public Task SerializeAsync(XmlWriter writer,
                                   T value)
        {
            // The static type T, not the runtime type of value, selects the format.
            return ValueSerializerBase.SerializeValueAsync(writer, 
                                                           Name,
                                                           value, 
                                                           SerializationType);
        }

        /// <summary>
        /// Write start element, attribute and end element:
        /// <para>eg. &lt;x name="name" value="objValue"&gt;&lt;/x&gt;</para>
        /// <br/>
        /// Invariant Culture Info is used.
        /// </summary>
        /// <paramref name="writer">Xml Writer to write to.</paramref>
        /// <paramref name="value">Value to be serialized.</paramref>
        /// <returns>None.</returns>
        public void Serialize(XmlWriter writer,
                              T value)
        {
            // The static type T selects the format here as well.
            ValueSerializerBase.SerializeValue(writer,
                                               Name, 
                                               value,
                                               SerializationType);
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="objValue"&gt;&lt;/x&gt;&lt;x name="name"&gt;objValue&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// <note type="implementnotes">Supported content types are: Byte, SByte, Char, Int16, Int32, Int64, Double, Single</note>
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="InvalidCastException">Content format invalid.</exception>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        /// <exception cref="OverflowException">Serialized value larger than max. value of type.</exception>
        public Task<T> DeserializeAsync(XmlReader reader)
        {
            // The conversion target is T's type, so enums are read by name and numbers in
            // invariant culture.
            return ValueSerializerBase.DeserializeValueAsync<T>(reader,
                                                      Name,
                                                      SerializationType);
        }

        /// <summary>
        /// Xml Deserializer of content of one of two formats:
        /// <para>&lt;?xml version="1.0" encoding="utf-8"&gt;&lt;x name="name" value="objValue"&gt;&lt;/x&gt;&lt;x name="name"&gt;objValue&lt;/x&gt;</para>
        /// The deserialized content are actual value of the named element or actual value of the named attribute.
        /// <br/>
        /// Invariant Culture Info is used.
        /// <note type="implementnotes">Supported content types are: Byte, SByte, Char, Int16, Int32, Int64, Double, Single</note>
        /// </summary>
        /// <param name="reader">Xml Reader to read from.</param>
        /// <returns>Deserialized Content.</returns>
        /// <exception cref="InvalidCastException">Content format invalid.</exception>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        /// <exception cref="OverflowException">Serialized value larger than max. value of type.</exception>
        public T Deserialize(XmlReader reader)
        {
            // Same conversion rules as the asynchronous overload.
            return ValueSerializerBase.DeserializeValue<T>(reader,
                                                 Name,
                                                 SerializationType);
        }

        /// <summary>
        /// Gets the element name or attribute value in string format:
        /// <br/>
        /// <code>&lt;x name="name" value="objValue"&gt;&lt;/x&gt;</code>
        /// </summary>
        /// <remarks>Only <c>get</c> supported because constructor overloading is not possible.</remarks>
        public string Name { get; }
    }
}
