/*
 * Checks that the device's persistent files exist and creates default content for some of those
 * that are missing. The settings and calibration files are only touched when the data-flash
 * directory exists. The device type, management port and image version files are written into the
 * variables folder, which is prepared first. The existence checks that return a value give false
 * when the file was missing, and each outcome is logged under one component name: missing or
 * created files at Trace, existing ones at Debug.
 */
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.Embedded.Helper.Properties;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.EmbeddedDevice.FileResources;
using SolbeLor.Tools.Common.Logging;
using System.IO;
using System.Linq;
using System.Text;

namespace SolbeLor.Embedded.BoardInit
{
    internal static class FileHandling
    {
        /// <summary>
        /// Component name passed with every log entry written by this class.
        /// </summary>
        private const string LogComponentText = "BoardInit";

        /// <summary>
        /// Only reports whether the serial number file exists. Unlike the other checks, it never
        /// creates the file and does not require the data flash to be mounted.
        /// </summary>
        internal static bool CheckSerialNumberFile()
        {
            if (File.Exists(CommonBodeDefinitions.SerialNumberFile) == false)
            {
                Log.Write(() => string.Format(Resources.FileCheck_FileDoesNotExist, CommonBodeDefinitions.SerialNumberFile), LogComponentText, LogLevel.Trace);
                return false;
            }

            Log.Write(() => string.Format(Resources.FileCheck_FileExist, CommonBodeDefinitions.SerialNumberFile), LogComponentText, LogLevel.Debug);
            return true;
        }

        /// <summary>
        /// Returns false both when the data flash is not mounted and when the settings file was
        /// missing, so false does not say which case happened. When the file is missing,
        /// SettingsContainer.Deserialize is called with false and the event is logged as a created
        /// file. When it exists, Deserialize(true) runs only if the caller passes true, so the
        /// default call just checks for the file.
        /// </summary>
        internal static bool CheckSettingsFile(bool deserialize = false)
        {
            if (!CheckIfDataFlashIsMounted())
            {
                return false;
            }
            if (File.Exists(CommonBodeDefinitions.DeviceSettingsFile) == false)
            {
                SettingsContainer.Deserialize(false);
                Log.Write(() => string.Format(Resources.FileCheck_FileCreated, CommonBodeDefinitions.DeviceSettingsFile), LogComponentText, LogLevel.Trace);
                return false;
            }
            else
            {
                if (deserialize)
                {
                    SettingsContainer.Deserialize(true);
                }
            }

            Log.Write(() => string.Format(Resources.FileCheck_FileExist, CommonBodeDefinitions.DeviceSettingsFile), LogComponentText, LogLevel.Debug);
            return true;
        }

        /// <summary>
        /// Fills a missing calibration file with the built-in test calibration bytes; an existing
        /// file is left untouched.
        /// </summary>
        internal static void CheckCalibrationFile()
        {
            if (!CheckIfDataFlashIsMounted())
            {
                return;
            }
            if (File.Exists(CommonBodeDefinitions.CalibrationFile) == false)
            {
                File.WriteAllBytes(CommonBodeDefinitions.CalibrationFile, Files.TestCalibrationData);
                Log.Write(() => string.Format(Resources.FileCheck_FileCreated, CommonBodeDefinitions.CalibrationFile), LogComponentText, LogLevel.Trace);
            }
            else
            {
                Log.Write(() => string.Format(Resources.FileCheck_FileExist, CommonBodeDefinitions.CalibrationFile), LogComponentText, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Returns false when the device type file had to be written, and true when it was already
        /// present.
        /// </summary>
        internal static bool CheckDeviceTypeFile()
        {
            if (!File.Exists(CommonBodeDefinitions.DeviceTypeFile))
            {
                // The variables folder is prepared before each write into it, because
                // File.WriteAllText does not create missing directories.
                CreateEtcVariablesDirectory();
                File.WriteAllText(CommonBodeDefinitions.DeviceTypeFile, CommonBode500Definitions.Bode500DeviceType, Encoding.ASCII);
                Log.Write(() => string.Format(Resources.FileCheck_FileCreated, CommonBodeDefinitions.DeviceTypeFile), LogComponentText, LogLevel.Trace);

                return false;
            }
            else
            {
                Log.Write(() => string.Format(Resources.FileCheck_FileExist, CommonBodeDefinitions.DeviceTypeFile), LogComponentText, LogLevel.Debug);

                return true;
            }
        }

        internal static void CheckManagementPortFile()
        {
            if (!File.Exists(CommonBodeDefinitions.ManagementPortFile))
            {
                CreateEtcVariablesDirectory();
                // Stores the default port as ASCII text, the same encoding used for the device
                // type file.
                File.WriteAllText(CommonBodeDefinitions.ManagementPortFile, CommonBodeDefinitions.DefaultManagementPort.ToString(), Encoding.ASCII);
                Log.Write(() => string.Format(Resources.FileCheck_FileCreated, CommonBodeDefinitions.ManagementPortFile), LogComponentText, LogLevel.Trace);
            }
            else
            {
                Log.Write(() => string.Format(Resources.FileCheck_FileExist, CommonBodeDefinitions.ManagementPortFile), LogComponentText, LogLevel.Debug);
            }
        }

        internal static void CheckSoftwareVersionFiles()
        {
            if (!File.Exists(CommonBodeDefinitions.ImageVersionFile))
            {
                CreateEtcVariablesDirectory();
                // Seeds the version file by copying the one produced at build time. Overwrite is
                // set, although the target was just found missing.
                File.Copy(CommonBodeDefinitions.ImageVersionFileAfterBuild, CommonBodeDefinitions.ImageVersionFile, true);
                Log.Write(() => string.Format(Resources.FileCheck_FileCreated, CommonBodeDefinitions.ImageVersionFile), LogComponentText, LogLevel.Trace);
            }
            else
            {
                Log.Write(() => string.Format(Resources.FileCheck_FileExist, CommonBodeDefinitions.ImageVersionFile), LogComponentText, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Returns true when the udhcpd config is absent or any line contains the compare string,
        /// and false only when the file exists without it. The whole file is read into memory, and
        /// Contains does a case-sensitive ordinal match.
        /// </summary>
        internal static bool CheckIfUdhcpConfigIsUnModified()
        {
            {
                if (!File.Exists(CommonBodeDefinitions.PathToUdhcpdConfigFile))
                {
                    return true;
                }

                var fileContent = File.ReadAllLines(CommonBodeDefinitions.PathToUdhcpdConfigFile);
                var lineContainingCompString = fileContent.FirstOrDefault(l => l.Contains(CommonBode500Definitions.UdhcpCompareString));
                if (lineContainingCompString != null)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true only when a settings file was actually deleted; an unmounted data flash or
        /// an absent file both give false.
        /// </summary>
        internal static bool DeleteSettingsFile()
        {
            if (!CheckIfDataFlashIsMounted())
            {
                return false;
            }
            if (File.Exists(CommonBodeDefinitions.DeviceSettingsFile))
            {
                File.Delete(CommonBodeDefinitions.DeviceSettingsFile);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats the data-flash directory existing as the mount check. It gates every settings and
        /// calibration file access in this class.
        /// </summary>
        private static bool CheckIfDataFlashIsMounted()
        {
            if (!Directory.Exists(CommonBodeDefinitions.PathToDataFlash))
            {
                Log.Write(() => Resources.DataFlashDoesNotExist, LogComponentText, LogLevel.Trace);
                return false;
            }
            return true;
        }
        private static void CreateEtcVariablesDirectory()
        {
            if (!File.Exists(CommonBodeDefinitions.PathToVariablesFolder))
            {
                Directory.CreateDirectory(CommonBodeDefinitions.PathToVariablesFolder);
            }
        }
    }
}
