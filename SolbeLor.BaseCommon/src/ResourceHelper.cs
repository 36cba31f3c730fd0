/*
 * Reads embedded manifest resources, as bytes or as text, from the assembly that defines T. It
 * also reads a static property of a resource class by name, with a type check. A missing resource
 * throws InvalidEnumArgumentException, whose message lists the resource names the assembly does
 * hold.
 */
using SolbeLor.BaseCommon.ResourceLibrary;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace SolbeLor.BaseCommon;

public static class ResourceHelper
{
    public static byte[] GetBytes<T>(string name)
    {
        // T is used only to pick the assembly; name must be the exact manifest resource name.
        Assembly assembly = typeof(T).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidEnumArgumentException(string.Format(Exceptions.ResourceNotFound, name, assembly.FullName, string.Join(", ", assembly.GetManifestResourceNames())));
        using MemoryStream ms = new();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public static string GetString<T>(string name)
    {
        Assembly assembly = typeof(T).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidEnumArgumentException(string.Format(Exceptions.ResourceNotFound, name, assembly.FullName, string.Join(", ", assembly.GetManifestResourceNames())));
        using StreamReader sr = new(stream);
        // A StreamReader with no encoding given reads UTF-8 and honours a byte-order mark.
        return sr.ReadToEnd();
    }

    public static T GetResourceLookup<T>(Type resourceType, string resourceName)
    {
        // A null type or name yields default(T) instead of an exception.
        if ((resourceType == null) || (resourceName == null))
        {
            return default;
        }

        PropertyInfo resourceProperty = resourceType.GetProperty(resourceName,
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new InvalidEnumArgumentException(string.Format(Exceptions.ResourceDoesNotHaveProperty, resourceType, resourceName));

        // The property type must equal T exactly; a derived or convertible type is rejected.
        if (resourceProperty.PropertyType != typeof(T))
        {
            throw new InvalidEnumArgumentException(string.Format(Exceptions.ResourcePropertyHasWrongType, resourceName, typeof(T)));
        }

        // Because resource is localized static property, therefore it can be null
        return (T) resourceProperty.GetValue(null, null);
    }
}
