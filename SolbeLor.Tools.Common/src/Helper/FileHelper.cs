/*
 * Creates read-write file streams that other handles may also read and write, and widens the
 * file's permissions the platform's way. On Windows it adds an access rule giving the Everyone
 * group full control; elsewhere it passes permission and owner changes to UnixFileHelper. The
 * public Unix setters act only on Linux and only when the file already exists.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Mono.Unix;

namespace SolbeLor.Tools.Common.Helper;

/// <summary>
///     文件处理相关辅助类。
/// </summary>
public static class FileHelper
{
    /// <summary>
    ///     创建一个文件流，该文件流具有所有访问权限。
    /// </summary>
    /// <param name="filePath">文件流的路径。</param>
    public static FileStream CreateFileStreamAllAccessRights(string filePath, string linuxUser = null!,
        string linuxGroup = null!)
    {
        // A null path returns null instead of throwing, so callers must check the result.
        if (filePath == null) return null!; // 如果文件路径为null，则返回null

        // 检查操作系统是否不是Windows，如果不是，则调用CreateUnixFileStream方法创建文件流
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // 创建对所有人可读可写的文件
            return CreateUnixFileStream(filePath, FileAccessPermissions.DefaultPermissions, linuxUser, linuxGroup);
        }

        //如果没有该文件则先创建并关闭
        if (!File.Exists(filePath))
        {
            // The access control list can only be read and changed on an existing file. A missing
            // file is therefore created and its handle closed before SetAllAccessRights runs, and
            // the returned stream is opened afterwards.
            var file = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            file.Close();
        }

        // 在Windows系统中，设置文件流的所有访问权限
        SetAllAccessRights(filePath);

        // 创建并返回文件流实例，打开或创建指定路径的文件，具有读写权限和共享模式
        return new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
    }

    /// <summary>
    ///     设置文件的完全访问权限。
    /// </summary>
    /// <param name="filePath">文件的路径。</param>
    public static void SetAllAccessRights(string filePath)
    {
        // 创建FileInfo对象，该对象与指定的文件路径相关联
        var fileInfo = new FileInfo(filePath);

        // 获取当前文件的安全性信息
        var fileSecurity = fileInfo.GetAccessControl();

        // 创建一个表示Everyone用户组的SecurityIdentifier对象
        var userGroup = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        // 创建一个文件系统访问规则，允许特定用户组具有文件的完全控制权
        var fileSysRule =
            new FileSystemAccessRule(userGroup, FileSystemRights.FullControl, AccessControlType.Allow);

        // 将新的访问规则添加到文件的安全设置中
        fileSecurity.AddAccessRule(fileSysRule);

        // 应用修改后的安全设置到文件
        fileInfo.SetAccessControl(fileSecurity);
    }

    /// <summary>
    ///     设置Unix系统下文件的权限。
    /// </summary>
    /// <param name="filePath">文件的路径。</param>
    /// <param name="permissions">要设置的文件访问权限。</param>
    public static void SetUnixFileRights(string filePath, FileAccessPermissions permissions)
    {
        // 检查当前操作系统是否为Linux，并且文件是否存在
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && File.Exists(filePath))
            UnixFileHelper.ChangeUnixFileRights(filePath, permissions);
    }

    /// <summary>
    /// Same guard as SetUnixFileRights: on other platforms, or when the file is missing, the call
    /// does nothing and reports nothing.
    /// </summary>
    public static void SetUnixFileOwner(string filePath, string user, string group)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && File.Exists(filePath))
            UnixFileHelper.ChangeUnixFileOwner(filePath, user, group);
    }


    /// <summary>
    ///     创建一个Unix文件流，并设置文件的访问权限。
    /// </summary>
    /// <param name="filePath">文件流的路径。</param>
    /// <param name="permissions">要设置的文件访问权限。</param>
    /// <returns>返回一个FileStream对象，表示已创建的文件流。</returns>
    private static FileStream CreateUnixFileStream(string filePath, FileAccessPermissions permissions,
        string linuxUser = null!,
        string linuxGroup = null!)
    {
        // 创建或打开指定路径的文件，并指定文件打开模式和访问权限
        var stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

        // 调用设置Unix文件权限的方法
        UnixFileHelper.ChangeUnixFileRights(filePath, permissions);

        // 更改Unix文件所属用户和用户组
        if (!string.IsNullOrWhiteSpace(linuxUser) && !string.IsNullOrWhiteSpace(linuxGroup))
            UnixFileHelper.ChangeUnixFileOwner(filePath, linuxUser, linuxGroup);
        else if (!string.IsNullOrWhiteSpace(linuxUser)) UnixFileHelper.ChangeUnixFileOwner(filePath, linuxUser);

        // The stream was opened before the permission and owner changes, which also creates a
        // missing file first. It is returned still open, and disposing it is up to the caller. A
        // group given without a user leaves ownership unchanged.
        return stream;
    }
}
