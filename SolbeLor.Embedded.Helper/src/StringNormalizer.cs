namespace SolbeLor.Embedded.Helper;

using System.Text;

public static class StringNormalizer
{
    /// <summary>
    /// Normalize a string to remove diacritics (accents) and convert special characters.
    /// </summary>
    /// <param name="value">The string to be normalized.</param>
    /// <param name="forbiddenChars">Characters that should not appear in the final normalized string. If specified, any forbidden character is left out of the normalized string.</param>
    /// <returns>The normalized string.</returns>
    /// <remarks>
    /// This method decomposes the input string and removes combining marks (like accents). It also handles the German "ß",
    /// which is converted to "ss". If forbiddenChars are specified, these characters are removed.
    /// </remarks>
    public static string NormalizeString(this string value, params char[] forbiddenChars)
    {
        // Decomposing first splits accented letters into a base letter plus combining marks, e.g.
        // "é" becomes "e" followed by U+0301, so the marks can be dropped one by one.
        var normalizedString = value.Normalize(NormalizationForm.FormD);
        var stringBuilder = new StringBuilder();

        foreach (char c in normalizedString)
        {
            // Forbidden characters are tested after decomposition, so a forbidden base letter is
            // also removed from its accented forms.
            if (forbiddenChars == null || !forbiddenChars.Any(f => f == c))
            {
                var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);

                // Remove combining marks (accents, diacritics)
                if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark
                    && c != 'ß')
                {
                    // Spacing marks and enclosing marks are kept; only NonSpacingMark is dropped.
                    stringBuilder.Append(c);
                }
                else if (c == 'ß')
                {
                    // Prepend to undo German eszett
                    stringBuilder.Append('s', 2);
                }
            }
        }

        // Create the final cleaned string
        var normalized = stringBuilder.ToString().Normalize(NormalizationForm.FormC);

        // Recomposing with FormC joins any marks that are left, so "Straße" comes back as
        // "Strasse" and "Café" as "Cafe".
        return normalized;
    }
}
