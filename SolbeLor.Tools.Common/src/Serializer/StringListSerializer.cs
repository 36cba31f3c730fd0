/*
 * Extension methods that turn a List<TItem> into an XML string with XmlSerializer and parse such a
 * string back into a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SolbeLor.Tools.Common.Serializer;

public static class StringListSerializer
{
   public static string SerializeToXml<TItem>(this List<TItem> list)
   {
      if (list is null)
         throw new ArgumentNullException(nameof(list));

      var serializer = new XmlSerializer(typeof(List<TItem>));
      using var writer = new StringWriter();
      serializer.Serialize(writer, list);
      return writer.ToString();
   }

   public static List<TItem> DeserializeFromXml<TItem>(this string xml)
   {
      // Null, empty or whitespace-only input yields an empty list instead of reaching the
      // deserializer.
      if (string.IsNullOrWhiteSpace(xml))
         return [];

      var serializer = new XmlSerializer(typeof(List<TItem>));
      using var reader = new StringReader(xml);
      return (List<TItem>)serializer.Deserialize(reader);
   }
}
