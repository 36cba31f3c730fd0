using System;
using SolbeLor.Tools.Common.Enumerations;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Tools.Common.Units
{
    /// <summary>
    /// Encapsultates double value and represents scientific and engineering symbols as approbriate.
    /// </summary>
    public class DoubleWithUnit
    {
        /// <summary>
        /// Creates instance with given double <paramref name="value"/>,
        /// associated <paramref name="unit"/>,
        /// optional <paramref name="displayResolution"/> and an optional flag to
        /// show exponent symbol at display events.
        /// </summary>
        /// <remarks>
        /// The <paramref name="displayResolution"/> will determine the maximum number of digits after decimal
        /// point to be displayed. Consecutive zero digits are being suppressed as well as the decimal
        /// point if possibe. If omitted, the maximum number of digits is omitted as well.
        /// </remarks>
        /// <param name="value">Value to be represented.</param>
        /// <param name="unit">Unit of measurement to be shown.</param>
        /// <param name="displayResolution">Maximum digits after desimal point.</param>
        /// <param name="showExponentSymbols">Show exponent symbol at display events.</param>
        public DoubleWithUnit(double? value,
                              String unit,
                              int? displayResolution = null,
                              bool showExponentSymbols = true)
        {
            Unit = unit;
            Value = value;
            DisplayResolution = displayResolution;
            ShowExponentSymbols = showExponentSymbols;
            // Parts is built once from the constructor values, and all later display uses these
            // settings.
            Parts = new DoubleRepresentation(Value,
                                             Unit,
                                             DisplayResolution,
                                             showExponentSymbols);
        }

        /// <summary>
        /// Creates instance with given double <paramref name="stringRepresentation"/> 
        /// of double with included exponent symbol,
        /// the associated <paramref name="unit"/>,
        /// optional <paramref name="displayResolution"/> and an optional flag to
        /// show exponent symbol at display events.
        /// </summary>
        /// <remarks>
        /// The <paramref name="displayResolution"/> will determine the maximum number of digits after decimal
        /// point to be displayed. Consecutive zero digits are being suppressed as well as the decimal
        /// point if possibe. If omitted, the maximum number of digits is omitted as well.
        /// </remarks>
        /// <param name="stringRepresentation">String representation of a double with included exponent symbol.</param>
        /// <param name="unit">Unit of measurement to be shown.</param>
        /// <param name="displayResolution">Maximum digits after desimal point.</param>
        /// <param name="showExponentSymbols">Show exponent symbol at display events.</param>
        public DoubleWithUnit(string stringRepresentation,
                              String unit,
                              int? displayResolution = null,
                              bool showExponentSymbols = true)
            : this(ConvertToDouble(stringRepresentation),
                   unit,
                   displayResolution,
                   showExponentSymbols)
        {
        }

        /// <summary>
        /// Converts string representation of a double optional with exponent symbol
        /// into a double.
        /// </summary>
        /// <param name="stringRepresentation">String to be converted into double.</param>
        /// <returns>The double value of the given string. <c>null</c> in case this double is not well formed.</returns>
        private static double? ConvertToDouble(string stringRepresentation)
        {
            try
            {
                // All blanks are removed, so a blank between number and symbol makes no
                // difference. A null input throws here and ends in the catch below, giving null.
                string str = stringRepresentation.Trim().Replace(" ", string.Empty);
                // Compared after blank removal, so the infinity symbols also match when they
                // contain inner spaces.
                if (str == DoubleRepresentation.NegativeInfinity)
                    return Double.NegativeInfinity;
                if (str == DoubleRepresentation.PositiveInfinity)
                    return Double.PositiveInfinity;
                string last = string.Empty;
                // Empty input leaves last empty, matches no symbol and then fails TryParse, giving
                // null.
                if (!string.IsNullOrEmpty(str))
                    last = str.Substring(str.Length - 1);
                // Only a one-character suffix is tested as an exponent symbol.
                if (DoubleRepresentation.IsExponentSymbol(last, out var exponent))
                {
                    string data = str.Clean(new[] { exponent.ToString(), exponent.AliasOf() });
                    double value = Convert.ToDouble(data);
                    // Example: a number part of 4.7 and an exponent value of 3 give 4700.
                    return value*Math.Pow(10, (int) exponent);
                }
                // Also parsed with the current culture. Text that still carries a unit fails here
                // and yields null.
                if (Double.TryParse(str, out double def))
                    return def;
                return null;
            }
            catch (Exception exp)
            {
                // Parse failures are logged as warnings and reported as null, never thrown to the
                // caller.
                Log.Write(() => exp.Message, 
                          "FileManagement", 
                          LogLevel.Warning,
                          null, exp);
                return null;
            }
        }

        /// <summary>
        /// Defines the representation of this instance as string for current thread culture.
        /// </summary>
        /// <remarks>
        /// The string representation will include the exponent symbol in case <see cref="ShowExponentSymbols"/>
        /// is <c>true</c> and <see cref="Value"/> is not <c>null</c>.
        /// </remarks>
        /// <returns>This instance as displayable string.</returns>
        public string ToString(IFormatProvider provider)
        {
            return Parts.ToString(provider);
        }

        /// <summary>
        /// Defines the representation of this instance as string for current thread culture.
        /// </summary>
        /// <remarks>
        /// The string representation will include the exponent symbol in case <see cref="ShowExponentSymbols"/>
        /// is <c>true</c> and <see cref="Value"/> is not <c>null</c>.
        /// </remarks>
        /// <returns>This instance as displayable string.</returns>
        public override String ToString()
        {
            return Parts.ToString();
        }

        /// <summary>
        /// Defines the representation of this instance as string for current thread culture.
        /// </summary>
        /// <remarks>
        /// The string representation will include the exponent symbol in case <see cref="ShowExponentSymbols"/>
        /// is <c>true</c> and <see cref="Value"/> is not <c>null</c>.
        /// </remarks>
        /// <param name="stringFormat">Number format according to <see cref="IFormatProvider"/>.</param>
        /// <returns>This instance as displayable string.</returns>
        public String ToString(string stringFormat)
        {
            return Parts.ToString(stringFormat);
        }

        /// <summary>
        /// Gets the double represented by this unit.
        /// </summary>
        public double? Value { get; }

        /// <summary>
        /// Gets the physic unit like <c>m</c> (metre) as <see cref="String"/>
        /// represented by this unit.
        /// </summary>
        public String Unit { get; }

        /// <summary>
        /// Gets the parts of double representation for display and calculus.
        /// </summary>
        private DoubleRepresentation Parts { get; }

        /// <summary>
        /// Gets the maximum number of digits after decimal point to be displayed.
        /// </summary>
        public int? DisplayResolution { get; }

        /// <summary>
        /// Gets the optional flag to show exponent symbol at display events.
        /// </summary>
        public bool ShowExponentSymbols { get; private set; }
    }
}
