using Mono.Unix;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper.Enumerations;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// Files the board programs share: the serial number file, and owner and rights of the files and
/// folders that programs of different users (group system) write.
/// </summary>
public static class FileAccess
{
    /// <summary>rw-rw-r--</summary>
    private const FileAccessPermissions GroupWritable = FileAccessPermissions.UserRead | FileAccessPermissions.UserWrite |
                                                        FileAccessPermissions.GroupRead | FileAccessPermissions.GroupWrite |
                                                        FileAccessPermissions.OtherRead;

    /// <summary>rwxrwxr-x</summary>
    private const FileAccessPermissions GroupWritableFolder = GroupWritable | FileAccessPermissions.UserExecute |
                                                              FileAccessPermissions.GroupExecute | FileAccessPermissions.OtherExecute;

    /// <summary>
    /// The serial number of the device; empty if the file is missing.
    /// </summary>
    public static string ReadSerial() => DeviceInformation.ReadText(CommonBodeDefinitions.SerialNumberFile);

    /// <summary>
    /// Writes the serial number file.
    /// </summary>
    public static void WriteSerial(string serialNumber)
    {
        Directory.CreateDirectory(CommonBodeDefinitions.PathToVariablesFolder);
        File.WriteAllText(CommonBodeDefinitions.SerialNumberFile, serialNumber);
    }

    /// <summary>
    /// Gives the settings, the log files of the programs and the shared folders the owner and rights
    /// with which every program can use them. Missing files are skipped.
    /// </summary>
    public static void SetUserRightsForFilesAndFolders()
    {
        SetRights(CommonBodeDefinitions.DeviceSettingsFile, GroupWritable, LinuxUser.Root, LinuxGroup.System);
        SetRights(CommonBodeDefinitions.OldDeviceSettingsFile, GroupWritable | FileAccessPermissions.OtherWrite, LinuxUser.Root, LinuxGroup.System);
        SetRights(CommonBodeDefinitions.UsbIp4DefaultSettingsFile, GroupWritable, LinuxUser.Service, LinuxGroup.System);

        foreach (var logFileName in new[]
                 {
                     CommonBodeDefinitions.BoardInitLogFileName, CommonBodeDefinitions.ProcessWatcherLogFileName,
                     CommonBodeDefinitions.SystemConfigurationLogFileName, CommonBodeDefinitions.UpdateWatcherLogFileName,
                     CommonBodeDefinitions.ManagementHostLogFileName, CommonBodeDefinitions.WebInterfaceLogFileName,
                     CommonBodeDefinitions.LogBackupLogFileName, CommonBodeDefinitions.LocalMeasurementLogFileName,
                     CommonBodeDefinitions.RemoteMeasurementLogFileName
                 })
        {
            SetRights(Path.Combine(CommonBodeDefinitions.PathToLog, logFileName), GroupWritable, LinuxUser.Root, LinuxGroup.System);
        }

        SetRights(CommonBodeDefinitions.WebKeyFolder, GroupWritableFolder, LinuxUser.Web, LinuxGroup.System);
        SetRights(CommonBodeDefinitions.PathToLogFileBackup, GroupWritableFolder, LinuxUser.Root, LinuxGroup.System);
        SetRights(CommonBodeDefinitions.PathToSharedUserCalibration, GroupWritableFolder, LinuxUser.Root, LinuxGroup.System);
        SetUserRightsForUserDataFiles(CommonBodeDefinitions.PathToSharedUserCalibration);
    }

    /// <summary>
    /// Gives the user data files of the folder to the SCPI runner (group system may write them).
    /// </summary>
    public static void SetUserRightsForUserDataFiles(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            SetRights(file, GroupWritable, LinuxUser.Scpi, LinuxGroup.System);
        }
    }

    private static void SetRights(string path, FileAccessPermissions rights, string user, string group)
    {
        UnixFileHelper.ChangeUnixFileRights(path, rights);
        UnixFileHelper.ChangeUnixFileOwner(path, user, group);
    }
}
