using System;
using System.IO;
using System.Runtime.InteropServices;
using Mono.Unix;

namespace SolbeLor.Tools.Common.Helper;

public static class UnixFileHelper
{
    /// <summary>
    /// Changes the rights within the target file or if there is none in the directory.
    /// </summary>
    /// <param name="path">The file or the directory as target</param>
    /// <param name="permissions">The new permissions, not true if the target already contains these.</param>
    public static bool? ChangeUnixFileRights(string path, FileAccessPermissions permissions)
    {
        // Returns null on Windows or when the path is neither an existing file nor a directory,
        // before any Unix call is made.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
            (!File.Exists(path) && !Directory.Exists(path)))
            return null;

        var unixFileInfo = new UnixFileInfo(path);
        // Returns false without writing when the permissions already match.
        if (unixFileInfo.FileAccessPermissions == permissions)
            return false;

        unixFileInfo.FileAccessPermissions = permissions;
        return true;
    }

    /// <summary>
    /// Changes the file owner.
    /// </summary>
    /// <param name="path">The path of the file or directory.</param>
    /// <param name="user">The new user name.</param>
    public static bool? ChangeUnixFileOwner(string path, string user)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
            (!File.Exists(path) && !Directory.Exists(path)))
            return null;

        var unixFileInfo = new UnixFileInfo(path);
        // Names that differ only in letter case count as the same owner, so false is returned and
        // SetOwner is skipped.
        if (unixFileInfo.OwnerUser.UserName.Equals(user, StringComparison.OrdinalIgnoreCase))
            return false;

        unixFileInfo.SetOwner(user);
        return true;
    }

    /// <summary>
    ///  Changes the file owner.
    /// </summary>
    /// <param name="path">The path of the file or directory.</param>
    /// <param name="user">The new user name.</param>
    /// <param name="group">The new group name.</param>
    public static bool? ChangeUnixFileOwner(string path, string user, string group)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
            (!File.Exists(path) && !Directory.Exists(path)))
            return null;

        var unixFileInfo = new UnixFileInfo(path);
        // Returns false only when both user and group match, ignoring case; otherwise both are
        // set.
        if (unixFileInfo.OwnerUser.UserName.Equals(user, StringComparison.OrdinalIgnoreCase) &&
            unixFileInfo.OwnerGroup.GroupName.Equals(group, StringComparison.OrdinalIgnoreCase))
            return false;

        unixFileInfo.SetOwner(user, group);
        return true;
    }
}
