using SolbeLor.BaseCommon;
using SolbeLor.Embedded.ResourceLibrary;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SolbeLor.Embedded.Helper
{
    /// <summary>
    /// The calibration file class
    /// </summary>
    public static class CalibrationFile
    {
        /// <summary>
        /// Get the date from the calibration file
        /// </summary>
        /// <returns>The date from the calibration file or a default string if unavailable</returns>
        public static string GetDate()
        {
            if (!File.Exists(CommonBodeDefinitions.CalibrationFile))
            {
                return ResourceLibrary.Configuration.NoDateString;
            }

            // A missing element or attribute yields null, which TryParse rejects, so the caller
            // gets the placeholder rather than an exception.
            var calibrationDate = XElement.Load(CommonBodeDefinitions.CalibrationFile)
                                                   ?.Descendants("CalibrationDateTime")
                                                   ?.Attributes()
                                                   ?.FirstOrDefault(x => x.Name == "Value")?.Value;
            // The file holds invariant ISO 8601 text, so it is parsed with the invariant culture.
            if (!DateTime.TryParse(calibrationDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime calDate))
            {
                return ResourceLibrary.Configuration.NoDateString;
            }

            // Drops any offset and fractional seconds.
            return calDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
