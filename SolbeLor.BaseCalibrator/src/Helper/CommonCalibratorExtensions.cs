/*
 * Extension helpers for device calibration: passing calibration setup to handlers that support it,
 * chaining delegates, turning a requested frequency into a 32-bit DDS tuning code and the
 * frequency that code really gives, and naming timestamped zip archives. Writing a default
 * calibration file first checks the Linux user, then fills in defaults, timestamp, revision and
 * serial numbers, and serializes the result as XML.
 */
using SolbeLor.BaseCalibrator.Properties;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Bode500.MidLayer.Calibration;
using SolbeLor.Embedded.Helper.Enumerations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolbeLor.BaseCalibrator.Helper
{
    internal static class CommonCalibratorExtensions
    {
        public static void ConfigureForCalibration(this IMeasurementTaskHandler handler, Func<MeasurementTaskHandler, IDeviceCalibratorSettings> calibratorSettingsFactory)
        {
            // Handlers that do not implement the internal interface are left as they are, with no
            // error.
            if (handler is IMeasurementTaskHandlerInternal internalHandler)
            {
                internalHandler.ConfigureForCalibration(calibratorSettingsFactory);
            }
        }

        public static Action<T>? AddPreActions<T>(this Action<T>? action, Action<T>? preAction)
        {
            // Combining the delegates runs preAction first and then action; if either is null the
            // other is returned unchanged, and null results when both are null.
            if (action != null && preAction != null) // Both layers defined: return a fine-granular action
                return preAction + action;
            else                                     // Otherwise the result is basic sufficient
                return preAction ?? action;
        }

        public static (bool useMultiplier, ulong DDSCodeSource, double actualSourceFrequency) CalculateSourceFrequency(this double frequency, double ddsMultiplierSwitchoverFrequency, double fQ)
        {
            var useMultiplier = frequency > ddsMultiplierSwitchoverFrequency;
            // Above the switchover the output is multiplied sixfold, so the DDS only has to
            // produce a sixth of the target frequency.
            var ddsMultiplier = useMultiplier ? 6 : 1;
            // With multipliert frequency raise to the sixfold.
            // 2^32 = 4294967296.0000000000000000

            var DDS_FREQUENCY_MASK = Math.Pow(2, 32); // Because DDS  32-Bit Register
             
            // The tuning code is 2^32 * frequency / fQ / multiplier, truncated to an integer; for
            // example frequency = fQ / 4 without the multiplier gives 1073741824.
            uint milliUnits = (uint)(DDS_FREQUENCY_MASK * frequency / fQ / ddsMultiplier);
            // Converting the truncated code back gives the frequency actually produced, which is
            // at or just below the request by less than one step of fQ * multiplier / 2^32.
            var devFrequency =  milliUnits * fQ * ddsMultiplier / DDS_FREQUENCY_MASK;
            return (useMultiplier, (ulong)milliUnits, devFrequency);
        }

        /// <summary>
        /// A null source gives an empty list, an empty source stays empty, and otherwise only the
        /// first element of the copy is replaced.
        /// </summary>
        public static List<T> ToList<T>(this IEnumerable<T>? source, T zeroCorrectionValue)
        {
            if (source is null) return [];
            var resultInArray = source.ToList();
            if (resultInArray.Any())
                resultInArray[0] = zeroCorrectionValue;
            return resultInArray;
        }

        /// <summary>
        /// The archive path keeps the file's directory and base name, adds the local-time suffix
        /// and uses ".zip"; the second value is the bare file name with its original extension.
        /// </summary>
        public static (string Archive, string File) ZipArchiveName(this string fileName, string dateTimeSuffix = "_yyyy_MM_dd_HH_mm_ss")
        {
            var dir = Path.GetDirectoryName(fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            var suffix = DateTime.Now.ToString(dateTimeSuffix);
            return (Path.Combine(dir, name + suffix + ".zip"), name + ext);
        }
        
        public static void WriteDefaultCalibation(this string fileName, string serialNumber, string boardSerialNumber, int hardwareRevision)
        {
            // Any user other than the service user gets an exception before anything is written.
            if (Environment.UserName != LinuxUser.Service)
            {
                throw new InvalidOperationException(Resources.UserNotAllowedToWriteCalibration);
            }
            var bode500CalibrationData = new Bode500CalibrationData();
            // Defaults are set first so the following calls overwrite only their specific fields.
            bode500CalibrationData.DefaultInitialization();
            bode500CalibrationData.CurrentCalibrationDateTime();
            bode500CalibrationData.CurrentDeviceRevision(hardwareRevision);
            bode500CalibrationData.DeviceProperties!.DeviceSerial!.Value = serialNumber;
            bode500CalibrationData.DeviceProperties!.BoardSerial!.Value = boardSerialNumber;

            using var writer = System.Xml.XmlWriter.Create(fileName, CalibrationBase.GetXmlWriterSettings());
            var ser = new System.Xml.Serialization.XmlSerializer(typeof(Bode500CalibrationData));
            ser.Serialize(writer, bode500CalibrationData);
            writer.Close();
        }

        public static void CurrentCalibrationDateTime(this Bode500CalibrationData calibrationData)
        {
            // The "s" format writes UTC as sortable yyyy-MM-ddTHH:mm:ss.
            calibrationData.DeviceCalibration!.CalibrationDateTime!.Value = DateTime.UtcNow.ToString("s");
        }

        public static void CurrentDeviceRevision(this Bode500CalibrationData calibrationData, int hardwareRevision)
        {
#pragma warning disable CS8604 // Possible null reference argument.
            // The default revision is parsed as hex and the hardware revision is added; for
            // example "0x10" plus 3 is written back as "0x13", with at least two uppercase hex
            // digits.
            calibrationData.DeviceProperties!.DeviceRevision!.Value = $"0x{Convert.ToInt32(calibrationData.DeviceProperties!.DeviceRevision!.DefaultValue, 16) + hardwareRevision:X2}";
#pragma warning restore CS8604 // Possible null reference argument.
        }

        
    }
}
