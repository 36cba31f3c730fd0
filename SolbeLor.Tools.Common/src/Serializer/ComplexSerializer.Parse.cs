/*
 * Turns text of the form "(real, imaginary)" back into a Complex, accepting only exactly two
 * comma-separated numbers inside parentheses.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace SolbeLor.Tools.Common.Serializer
{
    public partial class ComplexSerializer
    {
        /// <summary>
        /// Inverse of <see cref="ComplexToString"/>: reads "(real, imaginary)" in invariant culture.
        /// </summary>
        /// <exception cref="FormatException">Unexpected string representation format.</exception>
        public static Complex ParseComplex(string value)
        {
            // A null value fails here with a FormatException that carries no message.
            var text = value?.Trim() ?? throw new FormatException();
            if (!text.StartsWith('(') || !text.EndsWith(')'))
            {
                throw new FormatException(value);
            }

            // Dropping the parentheses leaves the parts, e.g. "(1.5, -2)" gives "1.5" and " -2".
            var parts = text[1..^1].Split(',');
            if (parts.Length != 2)
            {
                throw new FormatException(value);
            }

            // NumberStyles.Float accepts the space left after the comma; an unreadable number also
            // throws FormatException.
            return new Complex(double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture),
                               double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture));
        }
    }
}
