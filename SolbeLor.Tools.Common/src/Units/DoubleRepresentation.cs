using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolbeLor.Tools.Common.Enumerations;

namespace SolbeLor.Tools.Common.Units
{
    /// <summary>
    /// Encapsulates the double value as displayable value and exponent
    /// as display prefix for example as SI prefix symbol.
    /// </summary>
    public class DoubleRepresentation
    {
        /// <summary>
        /// Positive infinity symbol – displayed instead of infinite numerical value.
        /// </summary>
        public const string PositiveInfinity = "∞";

        /// <summary>
        /// Negative infinity symbol - displayed instead of negaitive infinite value.
        /// </summary>
        public const string NegativeInfinity = "-∞";

        /// <summary>
        /// Represents a multiply table for a displayable exponent symbol.
        /// </summary>
        private static readonly Lazy<SortedDictionary<int, ExponentSymbol>> MultiplierStore =
            new Lazy<SortedDictionary<int, ExponentSymbol>>(PrepareMultipliers);

        /// <summary>
        /// Determines if the given string represents a known third part -
        /// as an unit - as an known exponent symbol.
        /// </summary>
        /// <remarks>
        /// Method supports both symbols and aliases.
        /// </remarks>
        /// <param name="symbol">Symbol in question.</param>
        /// <param name="symbolPrefix">Requested exponent symbol output.</param>
        /// <returns><c>true</c> – symbol represents a known exponent symbol.</returns>
        public static Boolean IsExponentSymbol(String symbol, out ExponentSymbol symbolPrefix)
        {
            // Only surrounding blanks are ignored. The match itself is exact and case-sensitive
            // against the enum name or its alias.
            symbol = symbol.Trim();
            // The table is sorted by exponent, so if several entries match, the one with the
            // smallest exponent is taken.
            List<KeyValuePair<int, ExponentSymbol>> symbolNotation = (from c in Multiplier
                                                                      where Equals(c.Value, symbol)
                                                                      select c).ToList();
            // When nothing matches, ExponentSymbol.None is reported together with false.
            symbolPrefix = (symbolNotation.Count == 0
                                ? ExponentSymbol.None
                                : symbolNotation[0].Value);
            return symbolNotation.Count != 0;
        }

        /// <summary>
        /// Prepares a precalculated mulitplier sorted dictionary. The index represents the exponent of basic number ten and the
        /// resulting value <see cref="ExponentSymbol"/> represents its beaviour as log10 exponent and adjacent SI units.
        /// </summary>
        /// <returns>Exponent mutliplier table.</returns>
        private static SortedDictionary<int, ExponentSymbol> PrepareMultipliers()
        {
            // Keys are the enum's integer values, read as powers of ten. Members that share a
            // value fold into one entry.
            SortedDictionary<int, ExponentSymbol> table = new SortedDictionary<int, ExponentSymbol>();
            foreach (ExponentSymbol symbol in Enum.GetValues(typeof(ExponentSymbol)))
                table[(int)symbol] = symbol;
            return table;
        }

        /// <summary>
        /// Compares a string en exponent mulitplier
        /// </summary>
        /// <param name="key">Multiplier to be compared against <paramref name="symbol"/></param>
        /// <param name="symbol">String to be compared against the <paramref name="key"/></param>
        /// <returns><c>true</c> in case of <paramref name="symbol"/> represents given <paramref name="key"/> exponent.</returns>
        private static bool Equals(ExponentSymbol key,
                                   String symbol)
        {
            // string.Equals compares ordinally here, so case matters and culture plays no part.
            return string.Equals(key.ToString(), symbol) || EqualsAlias(key, symbol);
        }

        /// <summary>
        /// Compares a string with exponent aliases.
        /// </summary>
        /// <param name="key">Exponent used for compariosn.</param>
        /// <param name="symbol">String used for comparison.</param>
        /// <returns><c>true</c> if the strings equals.</returns>
        private static bool EqualsAlias(ExponentSymbol key,
                                        string symbol)
        {
            return string.Equals(key.AliasOf(), symbol);
        }

        /// <summary>
        /// Constructor creates instance with given double <paramref name="value"/>,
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
        /// <param name="unit">Unit of measurement.</param>
        /// <param name="displayResolution">Optional maximal digits after decimal point.</param>
        /// <param name="showExponentSymbols">Optional show exponent symbol at display events.</param>
        public DoubleRepresentation(double? value,
                                    String unit,
                                    int? displayResolution = null,
                                    bool showExponentSymbols = true)
        {
            Value = value;
            Unit = unit;
            DisplayResolution = displayResolution;
            ShowExponentSymbols = showExponentSymbols;
            // Runs last because it reads ShowExponentSymbols, which must already be set.
            CalculateParts(value);
        }

        /// <summary>
        /// Does conversion of represented double back to value.
        /// </summary>
        /// <remarks>
        /// No check on infinity representation takes place because internal double property is private.
        /// </remarks>
        /// <returns>Represented value or <c>null</c> in case this representation contains no double value.</returns>
        public double? ToDouble()
        {
            // Example: a mantissa of 4.7 with an exponent symbol whose value is 3 gives 4700,
            // subject to floating-point rounding.
            return Mantissa == null
                       ? null
                       : (double?)(Mantissa*Math.Pow(10, (int)ExponentSymbol));
        }

        /// <summary>
        /// Does representation of instance as string value.
        /// </summary>
        /// <remarks>
        /// Parameterless <code>ToString</code> use currenct thread culture settings.
        /// </remarks>
        /// <returns>Instance value display string representation.</returns>
        public override string ToString()
        {
            return ToString(Thread.CurrentThread.CurrentCulture);
        }

        /// <summary>
        /// Does representation of instance as string value.
        /// </summary>
        /// <remarks> 
        /// <c>ToString</c> with parameter: allows to specify the <see cref="IFormatProvider"/> explicitly.
        /// </remarks>
        /// <returns>Instance value display string representation.</returns>
        public string ToString(IFormatProvider provider)
        {
            // Checked before Mantissa because an infinite value also has an infinite mantissa. A
            // null value counts as 0 here and falls through to the empty result.
            if (Double.IsInfinity((Value ?? 0)))
                return ((Value ?? 0) < 0)
                           ? NegativeInfinity
                           : PositiveInfinity;
            if (Mantissa == null)
                return string.Empty;
            double present = Mantissa.Value;
            // The limit is compared with the unscaled Value, not the mantissa. With a limit of
            // 1e-9 for the unit, 5e-10 shows as "0" plus the unit. Limits are process-wide and
            // keyed by the exact unit string.
            if ((Unit != null) && ZeroRoundingLimits.TryGetValue(Unit, out double limit))
                if (Math.Abs(Value ?? limit) < limit)
                    return ("0 " + Unit).TrimEnd();
            // Rounding applies to the scaled mantissa. For example, 1234.5678 with an exponent
            // value of 3 and resolution 2 becomes 1.23.
            if (DisplayResolution != null)
                present = Math.Round(present, DisplayResolution.Value);
            // An exponent value of zero shows no symbol, only the unit.
            string symbol = ((int)ExponentSymbol == 0)
                                ? string.Empty
                                : ExponentSymbol.ToString();
            // TrimEnd drops the separating blank when both symbol and unit are empty.
            return (present.ToString(provider) + " " + symbol + Unit).TrimEnd();
        }

        /// <summary>
        /// Does representation of instance as string value.
        /// </summary>
        /// <remarks>
        /// <c>ToString</c> using given format, will use current thread culture information. <br/>
        /// If display resolution is given, it will override any value of format string.
        /// </remarks>
        /// <param name="format">Format string to be used for any decimal number in <see cref="IFormatProvider"/> format.</param>
        /// <returns>Instance value display string representation.</returns>
        public string ToString(string format)
        {
            if (Double.IsInfinity((Value ?? 0)))
                return ((Value ?? 0) < 0)
                           ? NegativeInfinity
                           : PositiveInfinity;
            if (Mantissa == null)
                return string.Empty;
            double present = Mantissa.Value;
            if ((Unit != null) && ZeroRoundingLimits.TryGetValue(Unit, out double limit) && Math.Abs(Value ?? limit) < limit)
                return (((double)0).ToString(format) + " " + Unit).TrimEnd();
            if (DisplayResolution != null)
                present = Math.Round(present, DisplayResolution.Value);
            string symbol = ((int)ExponentSymbol == 0)
                                ? string.Empty
                                : ExponentSymbol.ToString();
            // Scientific notation produced by the format is written with a lowercase e.
            return (present.ToString(format).Replace('E', 'e') + " " + symbol + Unit).TrimEnd();
        }

        /// <summary>
        /// Checks given <paramref name="value"/> for <c>null</c> in case it is <c>null</c>,
        /// nothing is calculated; results are <c>null</c> for <see cref="Mantissa"/>
        /// and <see cref="ExponentSymbol"/> with no exponent.
        /// </summary>
        /// <param name="value">Value to calculate components for.</param>
        private void CalculateParts(double? value)
        {
            // Zero is excluded because its base-ten logarithm is negative infinity. Null and zero
            // both keep no exponent.
            if ((value != null) && ((double)value != 0))
            {
                if (ShowExponentSymbols)
                {
                    // Example: 4700 gives 3.67, floored to 3; 0.0047 gives -2.33, floored to -3.
                    double n = Math.Log10(Math.Abs((double)value));
                    n = Math.Floor(n);
                    // Values below the smallest key use the smallest entry. Otherwise the largest
                    // key not above n is taken: with keys 0 and 3 and none between, 47000 (n = 4)
                    // picks 3 and gives mantissa 47.
                    KeyValuePair<int, ExponentSymbol> exponent = n <= Multiplier.First()
                                                                             .Key
                                                                     ? Multiplier.First()
                                                                     : Multiplier.LastOrDefault(c => c.Key <= (int)n);
                    ExponentSymbol = exponent.Value;
                    // The mantissa keeps the sign of the value.
                    Mantissa = ((double)value)/Math.Pow(10, exponent.Key);
                }
                else
                {
                    Mantissa = value;
                    ExponentSymbol = ExponentSymbol.None;
                }
            }
            else
            {
                Mantissa = value;
                ExponentSymbol = ExponentSymbol.None;
            }
        }

        /// <summary>
        /// Exposes mulitplier value from multiplier store.
        /// </summary>
        /// <remarks>
        /// This property is <c>internal</c> for test purpose only and should be considered <c>private</c>. Use as read-only!
        /// </remarks>
        internal static SortedDictionary<int, ExponentSymbol> Multiplier => MultiplierStore.Value;

        /// <summary>
        /// Gets <c>true</c> in case the property <see cref="Value"/> is not <c>null</c>
        /// and the exponent should be displayed if not zero.
        /// </summary>
        public bool ShowExponentSymbols { get; }

        /// <summary>
        /// Gets the value to be formatted and exponent symbol.
        /// </summary>
        public double? Mantissa { get; private set; }

        /// <summary>
        /// Gets the value to be formatted.
        /// </summary>
        public double? Value { get; }

        /// <summary>
        /// Gets the associated SI unit (like 'm' - for metre) or <c>null</c>.
        /// </summary>
        public string Unit { get; }

        /// <summary>
        /// Gets and sets the number of decimal digits after commata to be displayed or <c>null</c>.
        /// </summary>
        public int? DisplayResolution { get; set; }

        /// <summary>
        /// Gets the symbol for exponent or <see cref="SolbeLor.Tools.Common.Units.ExponentSymbol.None"/> in case it shouldn't be displayed.
        /// </summary>
        public ExponentSymbol ExponentSymbol { get; private set; }

        /// <summary>
        /// All values between these limits will be displayed as zero including units.
        /// No decimal digits are displayed either.
        /// </summary>
        public static ConcurrentDictionary<string,double> ZeroRoundingLimits { get; } = new ConcurrentDictionary<string, double>();
    }
}
