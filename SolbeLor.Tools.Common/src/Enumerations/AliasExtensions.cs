namespace SolbeLor.Tools.Common.Enumerations;

using System;
using System.Reflection;

public static class AliasExtensions
{
   /// <summary>
   /// Gives the text of the <see cref="AliasAttribute"/> of an enum value, or null when it has none.
   /// </summary>
   public static string AliasOf(this Enum value)
   {
      return value.GetType().GetField(value.ToString())?.GetCustomAttribute<AliasAttribute>()?.Alias;
   }
}
