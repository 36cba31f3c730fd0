namespace SolbeLor.Tools.Common.Enumerations;

using System;

/// <summary>
/// Attribute used to set an alias for Enum's values. This is needed as .NET doesn't allow for multiple
/// <see cref="System.ComponentModel.DescriptionAttribute"/>s on Enums.<br/>
/// The alias format is usually:
/// <example>
/// [Alias("Task1,OurTask,First TASK,FTASK")]
/// </example>
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
public class AliasAttribute : Attribute
{
   /// <summary>
   /// The string is stored unsplit. Since AllowMultiple is false, all aliases go into this one
   /// string, comma-separated as in the example.
   /// </summary>
   public AliasAttribute(string alias)
   {
      Alias = alias;
   }

   public string Alias { get; private set; }
}
