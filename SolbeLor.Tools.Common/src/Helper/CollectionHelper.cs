/*
 * Writes a sequence to XML as one element with Count and value-type attributes and one Item child
 * per non-default entry, and reads that shape back into an existing collection by index. Both
 * directions take the element name from the runtime type without its generic suffix, so writer and
 * reader collections must share that type name. Values go through SerializationHelper serializers
 * unless the caller passes its own delegates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.ResourceLibrary;
using SolbeLor.Tools.ResourceLibrary.Helper;
using sX = System.Xml;

namespace SolbeLor.Tools.Common.Helper
{
    public static class CollectionHelper
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out _))
            {
                // dequeue all
            }
        }

        private static readonly string IndexName = "Index";

        public static void Serialize<TValue>(this IEnumerable<TValue> items, sX.XmlWriter writer, 
            Action<sX.XmlWriter, TValue>? writeValue = default)
        {
            // Materialise once so Count and indexed access do not enumerate the source again.
            var collectionList = items as IList<TValue> ?? items.ToList();

            // A generic type name such as "List`1" becomes "List"; Deserialize derives its node
            // name the same way from the target.
            writer.WriteStartElement(items.GetType().Name.Split('`').First());

            // Count is the full length, default entries included, so the reader can size arrays to
            // match.
            writer.WriteAttributeString("Count", collectionList.Count.ToString());

            writer.WriteAttributeString(DictionaryHelper.ValueAttribute, typeof(TValue).GetRecursiveFullName() ?? string.Empty);

            if (writeValue == default)
            {
                var valueSerializer = SerializationHelper.GetSerializer<TValue>(DictionaryHelper.ValueNode, polimorphic: false);
                writeValue = (w, v) => valueSerializer.Serialize(w, v);
            }

            var comparer = EqualityComparer<TValue>.Default;

            // Default entries (null, 0) are skipped but every written item keeps its original
            // Index: [5, 0, 7] writes items 0 and 2 with Count 3.
            for (var i = 0; i < collectionList.Count; i++)
            {
                if (!comparer.Equals(collectionList[i], default!))
                {
                    writer.WriteStartElement(DictionaryHelper.ItemNode);

                    writer.WriteAttributeString(IndexName, i.ToString());

                    writeValue(writer, collectionList[i]);

                    writer.WriteEndElement();
                }
            }
            
            writer.WriteFullEndElement();
        }

        public static void Deserialize<TValue>(sX.XmlReader reader, IEnumerable<TValue> target, 
            Func<sX.XmlReader, TValue>? readValue = default,  Action<int, TValue>? addAction = default)
        {
            var nodeName = target.GetType().Name.Split('`').First();
            var found = false;

            // Moves to the collection element when the reader is not already on it; found records
            // this for the extra read at the end.
            if (reader.Name != nodeName)
            {
                if (!reader.ReadToDescendant(nodeName))
                {
                    return;
                }

                found = true;
            }

            if (readValue == default)
            {
                var serializer = SerializationHelper.GetSerializer<TValue>(DictionaryHelper.ValueNode, polimorphic: false);
                readValue = r => serializer.Deserialize(r);
            }

            if (addAction == default)
            {
                // Arrays are resized to the written Count before filling, so indexes from skipped
                // default entries stay in range.
                if (target is ObservableArray<TValue> oa)
                {
                    var size = int.Parse(reader.GetAttribute("Count") ?? string.Empty);
                    oa.Resize(size);
                }

                if (target is IList<TValue> list)
                {
                    // The default adder assigns by index; it adds no new elements.
                    addAction = (i, v) => list[i] = v;
                }
                else
                {
                    throw new NotSupportedException(Exceptions.SupplyActionToAddNewValues);
                }
            }

            var valueTypeName = reader.GetAttribute(DictionaryHelper.ValueAttribute);

            // On a type mismatch the reader advances one node and nothing is added.
            if (valueTypeName != typeof(TValue).GetRecursiveFullName() && !SerializationHelper.IsTypeCompatible<TValue>(valueTypeName))
            {
                reader.Read();

                return;
            }

            reader.Read();

            // Each pass reads one Item's Index, its value, then advances, until the collection's
            // end element.
            while (reader.NodeType != sX.XmlNodeType.EndElement)
            {
                var index = Convert.ToInt32(reader.GetAttribute(IndexName));

                var value = readValue(reader);

                addAction(index, value);

                reader.Read();
            }

            reader.Read();

            if (found && reader.Name != DictionaryHelper.ValueNode)
            {
                reader.Read();
            }
        }

    }
}
