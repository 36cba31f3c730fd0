/*
 * Maps a unit enum value, by its lower-cased member name, to a function that converts a reading in
 * that unit to peak-to-peak volts.
 */
using SolbeLor.Tools.Common.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeLor.BaseEngine.Extensions
{
    public static class EnumerationExtensions
    {
        #region Fields
        private static readonly Dictionary<string, Func<double, double>> Converters = new()
        {
            {"dbm", v => v.ToVpp()},
            {"vrms", v => v * 2 * Math.Sqrt(2)}
        };
        #endregion

        #region Methods

        #region Public
        public static Func<double, double>? ToVoltagePeakPeakConverter(this Enum convertibleUnit)
        {
            // Undefined values and names missing from the table yield null. A member named Vrms
            // maps to v·2√2, so 1 becomes about 2.83.
            var unit = Enum.GetName(convertibleUnit.GetType(), convertibleUnit)?.ToLower() ?? null;
            return unit == null ?
                null : 
                Converters.FirstOrDefault(c => c.Key.Equals(unit)).Value;
        }
        #endregion

        #endregion
    }
}
