/*
 * Checks that a filename is non-blank and has none of the platform's invalid file-name characters,
 * and otherwise throws ArgumentException naming the parameter.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.Tools.FileManagement;

public static class Extensions
{
    public static void ValidateFilename(this string filename)
    {
        if (!filename.IsValid())
        {
            throw new ArgumentException(null, nameof(filename));
        }
    }

    private static bool IsValid(this string filename) =>
        !string.IsNullOrWhiteSpace(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
