/*
 * Writes a nullable value as a named XML element and reads it back, handing the name and
 * underlying type to ValueSerializerBase; null values write nothing.
 */
using System.Xml;
using SolbeLor.Tools.Common.Interfaces;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.Tools.Common.Serializer;

public class NullableSerializer<T> : ISerializer<T>
{
   private static readonly Type SerializationType = Nullable.GetUnderlyingType(typeof(T));

   public string Name { get; }

   public NullableSerializer(string name = null)
   {
      // Rejects a non-nullable T such as int, for which SerializationType would be null; int?
      // passes.
      if (Nullable.GetUnderlyingType(typeof(T)) == null)
         throw new ArgumentException(Exceptions.OnlyNullableTypesAreSupported);

      // The default element name comes from the underlying type, so int? gives "Int32Value".
      Name = name ?? SerializationType.Name + "Value";
   }

   public Task SerializeAsync(XmlWriter writer, T value)
   {
      // Only null matches default(T), so a value of 0 is not skipped and is still written.
      return Equals(value, default(T))
         ? Task.CompletedTask
         : ValueSerializerBase.SerializeValueAsync(writer, Name, value, SerializationType);
   }

   public void Serialize(XmlWriter writer, T value)
   {
      if (Equals(value, default(T)))
         return;

      ValueSerializerBase.SerializeValue(writer, Name, value, SerializationType);
   }

   public Task<T> DeserializeAsync(XmlReader reader)
   {
      return ValueSerializerBase.DeserializeValueAsync<T>(reader, Name, SerializationType);
   }

   public T Deserialize(XmlReader reader)
   {
      return ValueSerializerBase.DeserializeValue<T>(reader, Name, SerializationType);
   }
}
