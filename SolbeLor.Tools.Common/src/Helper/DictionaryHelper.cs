using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Xml;

namespace SolbeLor.Tools.Common.Helper;

/// <summary>
/// Extension helpers that compare dictionaries, write them to XML as a sequence of item elements
/// with key and value children, read them back and copy them into observable dictionaries.
/// </summary>
public static class DictionaryHelper
{
    #region Constants

    public static readonly string RootNode = "Dictionary";
    public static readonly string ItemNode = "item";
    public static readonly string KeyNode  = "key";
    public static readonly string ValueNode = "value";
    public static readonly string KeyAttribute = "TKey";
    public static readonly string ValueAttribute = "TValue";

    #endregion

    /// <summary>
    /// Two null references count as equal, while one null against a non-null counts as unequal.
    /// Values are compared with the default equality comparer, so reference-type values without an
    /// Equals override compare by identity. Key matching uses the comparer of the second
    /// dictionary.
    /// </summary>
    public static bool IsEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
    {
        if (ReferenceEquals(first, second)) return true;
        if (first is null || second is null) return false;
        // A count check is needed on top of the loop, which only proves that every key of first is
        // found in second.
        if (first.Count != second.Count) return false;

        var comparer = EqualityComparer<TValue>.Default;
        foreach (var kvp in first)
        {
            if (!second.TryGetValue(kvp.Key, out var value)) return false;
            if (!comparer.Equals(kvp.Value, value)) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns an XML string representation of the current <see cref="IDictionary{TKey,TValue}"/> instance.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="dictionary">Target dictionary</param>
    /// <param name="writeValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - serializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="writeKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - serializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="writeRootNode">
    /// If true, all items will be wrapped with a <see cref="RootNode"/> node.
    /// </param>
    /// <param name="writeTypeAttributes">Write <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/></param>
    public static async Task<string> SerializeAsync<TKey, TValue>(
        this IDictionary<TKey, TValue> dictionary,
        Func<XmlWriter, TValue, Task>? writeValue = null,
        Func<XmlWriter, TKey, Task>? writeKey = null,
        bool writeRootNode = true,
        bool writeTypeAttributes = true)
    {
        // The builder is read after the writer is flushed. Because output goes to a StringBuilder,
        // the UTF-8 encoding setting is not applied to the text, and the XML declaration, if one
        // is written, reports the encoding of the string.
        StringBuilder? xmlBuilder = new StringBuilder();
        XmlWriter? xmlWriter = XmlWriter.Create(xmlBuilder, new XmlWriterSettings { Async = true, Indent = true, IndentChars = "\t", Encoding = Encoding.UTF8 });

        await dictionary.SerializeAsync(xmlWriter, writeValue, writeKey, writeRootNode, writeTypeAttributes).ConfigureAwait(false);
        // The writer is flushed and never closed. Without the flush, buffered output would be lost
        // from the returned string.
        await xmlWriter.FlushAsync().ConfigureAwait(false);

        return xmlBuilder.ToString();
    }

    /// <summary>
    /// Writes an XML representation of the current <see cref="IDictionary{TKey,TValue}"/> instance to the specified <see cref="XmlWriter"/> instance.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="dictionary">Target dictionary</param>
    /// <param name="writer"> <see cref="XmlWriter"/> instance which would be used for serialization</param>
    /// <param name="writeValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - serializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="writeKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - serializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="writeRootNode">
    /// If true, all items will be wrapped with a <see cref="RootNode"/> node.
    /// </param>
    /// <param name="writeTypeAttributes">Write <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/></param>
    public static async Task SerializeAsync<TKey, TValue>(
        this IDictionary<TKey, TValue> dictionary,
        XmlWriter writer,
        Func<XmlWriter, TValue, Task>? writeValue = null,
        Func<XmlWriter, TKey, Task>? writeKey = null,
        bool writeRootNode = true,
        bool writeTypeAttributes = true)
    {
        // With writeRootNode false, no element is open here, so the type attributes below attach
        // to whatever element the caller has open, and the caller must close it.
        if (writeRootNode)
            await writer.WriteStartElementAsync(null, RootNode, null).ConfigureAwait(false);

        if (writeTypeAttributes)
        {
            // The names written here are the strings that DeserializeAsync and Deserialize compare
            // against GetRecursiveFullName when validateTypes is true.
            await writer.WriteAttributeStringAsync(null, KeyAttribute, null, typeof(TKey).GetRecursiveFullName() ?? string.Empty).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, ValueAttribute, null, typeof(TValue).GetRecursiveFullName() ?? string.Empty).ConfigureAwait(false);
        }

        if (writeKey == null)
        {
            // The true argument is passed only when writing keys. Reading asks for the key
            // serializer without it.
            var keySerializer = SerializationHelper.GetSerializer<TKey>(KeyNode, true);
            writeKey = (w, k) => keySerializer.SerializeAsync(w, k);
        }

        if (writeValue == null)
        {
            var valueSerializer = SerializationHelper.GetSerializer<TValue>(ValueNode);
            writeValue = (w, v) => valueSerializer.SerializeAsync(w, v);
        }

        // The live dictionary is enumerated across awaits, so changing it during serialization can
        // make the enumerator throw. The synchronous overload enumerates a copy instead.
        foreach (var kvp in dictionary)
        {
            await writer.WriteStartElementAsync(null, ItemNode, null).ConfigureAwait(false);
            await writeKey(writer, kvp.Key).ConfigureAwait(false);
            await writeValue(writer, kvp.Value).ConfigureAwait(false);
            await writer.WriteEndElementAsync().ConfigureAwait(false);
        }

        if (writeRootNode)
        {
            // A full end element forces an explicit closing tag even for an empty dictionary. Both
            // readers expect that closing tag to stop their loop.
            await writer.WriteFullEndElementAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes an XML representation of the current <see cref="IDictionary"/> instance to the specified <see cref="XmlWriter"/> instance.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="dictionary">Target dictionary</param>
    /// <param name="writer"> <see cref="XmlWriter"/> instance which would be used for serialization</param>
    /// <param name="writeValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - serializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="writeKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - serializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="writeRootNode">
    /// If true, all items will be wrapped with a <see cref="RootNode"/> node.
    /// </param>
    /// <param name="writeTypeAttributes">Write <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/></param>
    public static void Serialize<TKey, TValue>(
        this IDictionary<TKey, TValue> dictionary,
        XmlWriter writer,
        Action<XmlWriter, TValue>? writeValue = null,
        Action<XmlWriter, TKey>? writeKey = null,
        bool writeRootNode = true,
        bool writeTypeAttributes = true)
    {
        if (writeRootNode)
            writer.WriteStartElement(RootNode);

        if (writeTypeAttributes)
        {
            writer.WriteAttributeString(KeyAttribute, typeof(TKey).GetRecursiveFullName() ?? string.Empty);
            writer.WriteAttributeString(ValueAttribute, typeof(TValue).GetRecursiveFullName() ?? string.Empty);
        }

        if (writeKey == null)
        {
            var keySerializer = SerializationHelper.GetSerializer<TKey>(KeyNode, true);
            writeKey = (w, k) => keySerializer.Serialize(w, k);
        }

        if (writeValue == null)
        {
            var valueSerializer = SerializationHelper.GetSerializer<TValue>(ValueNode);
            writeValue = (w, v) => valueSerializer.Serialize(w, v);
        }

        // Items are written from a snapshot, so a custom writeKey or writeValue that modifies the
        // source does not break enumeration. The copy constructor throws if a key is null.
        var copyDictionary = new Dictionary<TKey, TValue>(dictionary);
        foreach (var kvp in copyDictionary)
        {
            writer.WriteStartElement(ItemNode);
            writeKey(writer, kvp.Key);
            writeValue(writer, kvp.Value);
            writer.WriteEndElement();
        }

        if (writeRootNode)
        {
            writer.WriteFullEndElement();
        }
    }

    /// <summary>
    /// Asynchronously initialized a new instance of the 
    /// <see cref="Dictionary{TKey,TValue}"/> class with serialized data.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>    
    /// <param name="xml"> XML with serialized data</param>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="readValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="readKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="rootNode">
    /// Name of the node which wraps all items. If null - <see cref="RootNode"/> will be used.
    /// </param>
    /// <param name="validateTypes">
    /// Compare <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/>
    /// with TKey and TValue.
    /// If true and types are incompatible returns null.
    /// </param>
    public static Task<Dictionary<TKey, TValue>?> DeserializeAsync<TKey, TValue>(
        string xml,
        Func<XmlReader, Task<TValue>>? readValue = null,
        Func<XmlReader, Task<TKey>>? readKey = null,
        string? rootNode = null,
        bool validateTypes = true)
    {
        // The reader is created here and never disposed. Whitespace is ignored, so the read loop
        // meets item elements and end elements directly rather than text nodes.
        var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { Async = true, IgnoreWhitespace = true });
        return DeserializeAsync(reader, readValue, readKey, rootNode, validateTypes);
    }

    /// <summary>
    /// Asynchronously initialized a new instance of the 
    /// <see cref="Dictionary{TKey,TValue}"/> class with serialized data.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>    
    /// <param name="reader"><see cref="XmlReader"/> instance which contains serialized data</param>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="readValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="readKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="rootNode">
    /// Name of the node which wraps all items. If null - <see cref="RootNode"/> will be used.
    /// </param>
    /// <param name="validateTypes">
    /// Compare <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/>
    /// with TKey and TValue.
    /// If true and types are incompatible returns null.
    /// </param>
    public static async Task<Dictionary<TKey, TValue>?> DeserializeAsync<TKey, TValue>(
        XmlReader reader,
        Func<XmlReader, Task<TValue>>? readValue = null,
        Func<XmlReader, Task<TKey>>? readKey = null,
        string? rootNode = null,
        bool validateTypes = true)
    {
        // isSubNode is set when the root element is nested rather than current. In that case,
        // after reading, the reader is moved one node further so that it does not stay on the
        // parent's end tag.
        var isSubNode = false;
        rootNode ??= RootNode;
        // With reader.Name checked first, a reader that is already on the root element is used as
        // it is. ReadToDescendant only searches below the current node.
        if (reader.Name != rootNode)
        {
            var foundNode = reader.ReadToDescendant(rootNode);
            // Null is returned when no root element is found, without consuming anything further.
            if (!foundNode) return null;
            isSubNode = true;
        }

        if (readKey == null)
        {
            var keySerializer = SerializationHelper.GetSerializer<TKey>(KeyNode);
            readKey = reader => keySerializer.DeserializeAsync(reader);
        }

        if (readValue == null)
        {
            var valueSerializer = SerializationHelper.GetSerializer<TValue>(ValueNode);
            readValue = reader => valueSerializer.DeserializeAsync(reader);
        }

        var result = new Dictionary<TKey, TValue>();


        if (validateTypes)
        {
            var keyType = reader.GetAttribute(KeyAttribute);
            var valueType = reader.GetAttribute(ValueAttribute);

            // When an attribute is missing, its value is null, so the check then depends on
            // IsTypeCompatible accepting null.
            if ((keyType != typeof(TKey).GetRecursiveFullName() && !SerializationHelper.IsTypeCompatible<TKey>(keyType))
                || (valueType != typeof(TValue).GetRecursiveFullName() && !SerializationHelper.IsTypeCompatible<TValue>(valueType)))
            {
                // On a type mismatch, the reader is advanced one node past the root start tag and
                // null is returned. The items themselves are left unread.
                await reader.ReadAsync().ConfigureAwait(false);
                return null;
            }
        }

        // This moves from the root start tag to the first item, or to the root end tag when the
        // dictionary is empty. An empty root written as a self-closing tag is not an EndElement,
        // so this loop would not stop correctly on it.
        await reader.ReadAsync().ConfigureAwait(false);
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            // The key reader must leave the reader on the value node, and the value reader must
            // leave it on the item's end tag. The ReadAsync below then steps to the next item.
            var key = await readKey(reader).ConfigureAwait(false);
            var value = await readValue(reader).ConfigureAwait(false);
            // Add throws on a duplicate key, so repeated keys in the XML fail the whole read.
            result.Add(key, value);

            await reader.ReadAsync().ConfigureAwait(false);
        }

        // This consumes the root end tag.
        await reader.ReadAsync().ConfigureAwait(false);


        if (isSubNode && reader.Name != ItemNode)
            await reader.ReadAsync().ConfigureAwait(false);

        return result;
    }


    /// <summary>
    /// Initialized a new instance of the 
    /// <see cref="Dictionary{TKey,TValue}"/> class with serialized data.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>    
    /// <param name="reader"><see cref="XmlReader"/> instance which contains serialized data</param>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="readValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="readKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="rootNode">
    /// Name of the node which wraps all items. If null - <see cref="RootNode"/> will be used.
    /// </param>
    /// <param name="validateTypes">
    /// Compare <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/>
    /// with TKey and TValue.
    /// If true and types are incompatible returns an empty dictionary.
    /// </param>
    [ExcludeFromCodeCoverage]
    public static Dictionary<TKey, TValue>? Deserialize<TKey, TValue>(
        XmlReader reader,
        Func<XmlReader, TValue>? readValue = null,
        Func<XmlReader, TKey>? readKey = null,
        string? rootNode = null,
        bool validateTypes = true)
    {
        // The pattern matching assumes the filling overload returns the same instance it was
        // given. When no root is found, it returns that empty dictionary rather than null.
        return Deserialize(reader, new Dictionary<TKey, TValue>(), readValue, readKey, rootNode, validateTypes) as Dictionary<TKey, TValue>;
    }

    /// <summary>
    /// Fills the specified <see cref="IDictionary{TKey,TValue}"/> instance with serialized data.
    /// TKey and TValue must have registered serializers in <see cref="SerializationHelper"/>
    /// </summary>    
    /// <param name="reader"><see cref="XmlReader"/> instance which contains serialized data</param>
    /// <param name="target">Instance of the class inherited from <see cref="IDictionary{TKey,TValue}"/> with deserialized data</param>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TValue">Dictionary value type</typeparam>
    /// <param name="readValue">
    /// Custom value handler, use it if TValue is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="readKey">
    /// Custom key handler, use it if TKey is custom or unsupported type.
    /// If null - deserializer from <see cref="SerializationHelper"/> will be used.
    /// </param>
    /// <param name="rootNode">
    /// Name of the node which wraps all items. If null - <see cref="RootNode"/> will be used.
    /// </param>
    /// <param name="validateTypes">
    /// Compare <see cref="KeyAttribute"/> and <see cref="ValueAttribute"/>
    /// with TKey and TValue.
    /// If true and types are incompatible returns target unchanged.
    /// </param>
    /// <param name="additiveDeserialization">
    /// If true - {key;value} pairs from serialized data are set by indexer and replace existing
    /// values with the same key in target. If false - {key;value} pairs are added to target.
    /// If target doesn't have any {key;value} item(s) both values of this parameter have same behavior.
    /// </param>
    [ExcludeFromCodeCoverage]
    public static IDictionary<TKey, TValue>? Deserialize<TKey, TValue>(
        XmlReader reader,
        IDictionary<TKey, TValue> target,
        Func<XmlReader, TValue>? readValue = null,
        Func<XmlReader, TKey>? readKey = null,
        string? rootNode = null,
        bool validateTypes = true,
        bool additiveDeserialization = false)
    {
        var isSubNode = false;
        rootNode ??= RootNode;
        if (reader.Name != rootNode)
        {
            var foundNode = reader.ReadToDescendant(rootNode);
            if (!foundNode) return target;
            isSubNode = true;
        }

        if (readKey == null)
        {
            var keySerializer = SerializationHelper.GetSerializer<TKey>(KeyNode);
            readKey = reader => keySerializer.Deserialize(reader);
        }

        if (readValue == null)
        {
            var valueSerializer = SerializationHelper.GetSerializer<TValue>(ValueNode);
            readValue = reader => valueSerializer.Deserialize(reader);
        }

        if (validateTypes)
        {
            var keyType = reader.GetAttribute(KeyAttribute);
            var valueType = reader.GetAttribute(ValueAttribute);

            if ((keyType != typeof(TKey).GetRecursiveFullName() && !SerializationHelper.IsTypeCompatible<TKey>(keyType))
                || (valueType != typeof(TValue).GetRecursiveFullName() && !SerializationHelper.IsTypeCompatible<TValue>(valueType)))
            {
                reader.Read();
                return target;
            }
        }

        // Unlike the async reader, this tolerates being positioned on the first item already. The
        // root start tag is skipped and later its end tag is consumed only when the reader is not
        // already on an item.
        var wasRead = reader.Name != ItemNode;
        if (wasRead) reader.Read();
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            var key = readKey(reader);
            var value = readValue(reader);
            // In additive mode the indexer lets later pairs overwrite existing keys. Otherwise Add
            // throws on a key that is already in target or repeated in the XML, leaving target
            // partly filled.
            if (additiveDeserialization)
                target[key] = value;
            else
                target.Add(key, value);

            reader.Read();
        }

        if (wasRead) reader.Read();

        if (isSubNode && reader.Name != ItemNode)
            reader.Read();

        return target;
    }
   
    /// <summary>
    /// Creates a new <see cref="ObservableDictionary{TKey,TValue}"/> from an <see cref="IDictionary{TKey,TValue}"/>.
    /// </summary>
    /// <param name="source"><see cref="IDictionary{TKey,TValue}"/> whose keys and values are copied.</param>
    /// <typeparam name="TKey">Dictionary key type</typeparam>
    /// <typeparam name="TElement">Dictionary value type</typeparam>
    /// <returns>A new <see cref="ObservableDictionary{TKey,TValue}"/> that contains keys and values.</returns>
    public static ObservableDictionary<TKey, TElement> ToObservableDictionary<TKey, TElement>(this IDictionary<TKey, TElement> source) where TKey : notnull
    {
        // A null source is rejected explicitly, because extension methods can be called on null.
        if (source == null) throw new ArgumentNullException(nameof(source));
        ObservableDictionary<TKey, TElement> observableDictionary = new();
        foreach (var keyValue in source)
        {
            observableDictionary.Add(keyValue.Key, keyValue.Value);
        }

        return observableDictionary;
    }

    /// <summary>
    /// Creates a new <see cref="ObservableDictionary{TKey,TValue}"/> from an <see cref="IEnumerable{T}"/>
    /// according to specified key and element selector functions.
    /// </summary>
    /// <param name="source"><see cref="IEnumerable{T}"/>.</param>
    /// <param name="keySelector">A function to extract a key from each element.</param>
    /// <param name="elementSelector">A function to extract a element from each element.</param>
    /// <typeparam name="TSource">The type of the elements of source</typeparam>
    /// <typeparam name="TKey">The type of the key returned by keySelector</typeparam>
    /// <typeparam name="TElement">the type of the key returned by elementSelector</typeparam>
    /// <returns>A new <see cref="ObservableDictionary{TKey,TValue}"/> that contains values of type TElement selected from the input key sequence.</returns>
    public static ObservableDictionary<TKey, TElement> ToObservableDictionary<TSource, TKey, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector) where TKey : notnull
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));
        if (elementSelector == null) throw new ArgumentNullException(nameof(elementSelector));

        var observableDictionary = new ObservableDictionary<TKey, TElement>();
        foreach (var element in source)
        {
            // Each key is added with Add. Whether a duplicate selected key throws depends on
            // ObservableDictionary.Add.
            observableDictionary.Add(keySelector(element), elementSelector(element));
        }

        return observableDictionary;
    }
}
