/*
 * Picks a serializer for a type and checks whether a stored type name fits a type argument.
 * GetSerializer tests the type in a fixed order, returns the first match, and falls back to
 * DefaultSerializer. IsTypeCompatible first compares generic names with assembly details stripped,
 * then consults the shared CompatibleTypes map that callers fill.
 */
using System.Xml.Serialization;

namespace SolbeLor.Tools.Common.Helper
{
  #region Using Directives

  using System;
  using System.Collections.Generic;
  using System.Numerics;
  using System.Text.RegularExpressions;
  using System.Xml.Serialization;

  using SolbeLor.Tools.Common.Interfaces;
  using SolbeLor.Tools.Common.Serializer;
  #endregion
  public static class SerializationHelper
  {
    private static readonly Type ComplexType = typeof(Complex);
    private static readonly Type DateTimeType = typeof(DateTime);
    private static readonly Type GuidType = typeof(Guid);
    private static readonly Type StringType = typeof(string);
    private static readonly Type SerializableType = typeof(IXmlSerializable);
    private static readonly Regex OldFullNameRegex = new Regex(@"\[(System\.[\w\d.]+), [\w.]*, Version=[\d.]*, Culture=neutral, PublicKeyToken=[\w\d]{16}\]");

    /// <summary>
    /// Keyed by the stored type-name string; a key with a null list counts as having no compatible
    /// types.
    /// </summary>
    public static Dictionary<string, List<Type>> CompatibleTypes { get; } =
      new Dictionary<string, List<Type>>();

    public static bool IsTypeCompatible<TValue>(string typeToCheck)
    {
      Type type = typeof(TValue);

      if (type.IsGenericType && typeToCheck.Contains("[["))
      {

        // List`1[[System.Int32, mscorlib, Version=..., ...]] becomes List`1[System.Int32]; on a
        // mismatch the map lookup below still runs.
        string oldFullName = OldFullNameRegex.Replace(typeToCheck, "$1");

        if (type.GetRecursiveFullName() == oldFullName)
        {
          return true;
        }
      }


      if(!CompatibleTypes.ContainsKey(typeToCheck))
      {
        return false;
      }

      var compats = CompatibleTypes[typeToCheck];

      return compats != null && compats.Contains(type);
    }

    /// <summary>
    /// Gets the serializer.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="name">The name.</param>
    /// <param name="forceSubNode">if set to <c>true</c> [force sub node].</param>
    public static ISerializer<T> GetSerializer<T>(this T value, string name = null, bool forceSubNode = false)
    {
      return GetSerializer<T>(name, forceSubNode);
    }

    /// <summary>
    /// Gets a serializer. If no specific serializer can be found the DefaultSerializer is returned.
    /// </summary>
    /// <param name="name">The name.</param>
    public static ISerializer<T> GetSerializer<T>(string name = null, bool forceSubNode = false)
    {
      Type type = typeof(T);

      // The checks run in this order and the first match wins, so the three exact types come
      // before the primitive, IXmlSerializable and Nullable tests.
      if (type == ComplexType)
      {
        return new ComplexSerializer(name) as ISerializer<T>;
      }
      if (type == DateTimeType)
      {
        return new DateTimeSerializer(name) as ISerializer<T>;
      }
      if (type == GuidType)
      {
        return new GuidSerializer(name) as ISerializer<T>;
      }
      if (type.IsPrimitive || type.IsEnum || type == StringType)
      {
        return new ValueSerializer<T>(name);
      }
      if (SerializableType.IsAssignableFrom(type))
      {
        return new XmlSerializableSerializer<T>(name, forceSubNode);
      }
      if (Nullable.GetUnderlyingType(type) != null)
      {
        return new NullableSerializer<T>(name);
      }

      // Reached by any type that matches none of the checks above.
      return new DefaultSerializer<T>(name, forceSubNode);
    }
  }
}
