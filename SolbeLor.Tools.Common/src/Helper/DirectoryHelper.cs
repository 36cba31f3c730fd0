/*
 * Creates folders that everyone may use fully, and probes whether a folder accepts new files. The
 * rights are set either as Windows access rules or as Unix permission bits, depending on the
 * running platform. CreateDirectoryAllAccessRights sends non-Windows platforms through
 * CreateUnixDirectory.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Mono.Unix;

namespace SolbeLor.Tools.Common.Helper;

public static class DirectoryHelper
{
    /// <summary>
    /// On macOS a fixed shared path is used instead of the special-folder lookup. Elsewhere the
    /// value comes from the runtime's CommonApplicationData mapping. Like the other board folders,
    /// it lies below the folder that the environment variable SOLBELOR_BOARD_ROOT names, if set
    /// (tests).
    /// </summary>
    public static string CommonApplicationDataFolder =>
        Path.Join(Environment.GetEnvironmentVariable("SOLBELOR_BOARD_ROOT"),
                  RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                      ?  "/usr/local/share"
                      : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    public static void CreateDirectoryAllAccessRights(string path)
    {
        // An existing directory is left as it is, so its current permissions are not widened.
        if(Directory.Exists(path))return;
            
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            DirectoryInfo info = Directory.CreateDirectory(path);
            DirectorySecurity security = info.GetAccessControl();
            // WorldSid is the Everyone group; with NoPropagateInherit the full-control rule
            // reaches only direct child folders and files, not deeper levels.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        else//unix
        {
            CreateUnixDirectory(path, FileAccessPermissions.AllPermissions);
        }
    }
    
    public static bool IsDirectoryWritable(string dirPath, bool throwIfFails=false)
    {
        try
        {
            // The probe file gets a random name and DeleteOnClose, so disposing the stream removes
            // it and repeated calls leave nothing behind.
            using (FileStream fs = File.Create(
                       Path.Combine(
                           dirPath, 
                           Path.GetRandomFileName()), 
                       1, 
                       FileOptions.DeleteOnClose))
            {
                fs.WriteByte(0);
                return true;
            }
        }
        catch
        {
            // Any failure, such as a missing folder or denied access, yields false unless the
            // caller asks for the exception.
            if (throwIfFails)
                throw;
            else
                return false;
        }
    }
    
    private static void CreateUnixDirectory(string path, FileAccessPermissions permissions)
    {
        // Missing parent folders are created too, but only the final path receives the requested
        // permissions.
        Directory.CreateDirectory(path);
        UnixFileHelper.ChangeUnixFileRights(path, permissions);
    }
}
