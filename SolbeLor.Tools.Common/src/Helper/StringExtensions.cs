namespace SolbeLor.Tools.Common.Helper
{
  #region Using Directives

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;

  #endregion

  public static class StringExtensions
  {

    /// <summary>
    /// Deletes the contents of the string given by toRemove from value.
    /// </summary>
    /// <param name="value">The value to delete contents from.</param>
    /// <param name="toRemove">A list of strings to delete from the supplied string.</param>
    /// <returns>The given string without content.</returns>
    public static string Clean(this string value, IEnumerable<string> toRemove)
    {
      // Removals apply in list order, so an earlier removal can create or destroy a match for a
      // later one; null or empty entries are skipped.
      var result = new StringBuilder(value);


      toRemove.ToList().ForEach(s =>
          result = string.IsNullOrEmpty(s) ? result : result.Replace(s, string.Empty));

      return result.ToString();
    }

    /// <summary>
    /// Determines whether the the string contains any of the values cases insensitive.
    /// </summary>
    /// <param name="value">The value to check.</param>
    /// <param name="values">The values.</param>
    public static bool Contains(this string value, IEnumerable<string> values)
    {
      // Lowercasing uses the current culture; an empty entry in values always matches.
      return values.Any(v => value
        .ToLower()
        .Contains(v.ToLower()));
    }

    public static string MultiReplace(this string value,
  IEnumerable<KeyValuePair<string, string>> replacements)
    {
      // Replacements run in sequence on the running result, so a later key can match text inserted
      // by an earlier value.
      return replacements.Aggregate(value,
          (current, kvp) =>
          current.Replace(kvp.Key, kvp.Value));
    }
    
    /// <summary>
    /// Replaces the last occurrence.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="find">The find.</param>
    /// <param name="replace">The replace.</param>
    public static string ReplaceLastOccurrence(
      this string source, 
      string find, 
      string replace)
    {
      // Ordinal comparison matches exact characters regardless of culture.
      int place = source.LastIndexOf(find, StringComparison.Ordinal);

      if(place == -1)
      {
        return source;
      }

      string result = source.Remove(place, find.Length).Insert(place, replace);
      return result;
    }

    /// <summary>
    /// Gets the random token.
    /// </summary>
    public static string GetRandomToken()
    {
      // A 16-byte Guid encodes to 24 Base64 characters ending in "=="; dropping padding and
      // symbols leaves at most 22 alphanumeric characters, fewer when '+' or '/' occur.
      string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

      token = token.Replace(@"=", string.Empty);
      token = token.Replace(@"+", string.Empty);
      token = token.Replace(@"/", string.Empty);
      token = token.Replace(@"\", string.Empty);

      return token;
    }
  }
}
