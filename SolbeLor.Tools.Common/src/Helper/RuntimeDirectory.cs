using System;
using System.IO;

namespace SolbeLor.Tools.Common.Helper;

/// <summary>
/// The directory that all programs of the board share for their system-wide objects (event
/// sockets, lock files): the value of <see cref="EnvironmentVariable"/> when set, else
/// /run/solbelor, else /tmp/solbelor when /run is not writable.
/// </summary>
/// <remarks>
/// The programs run as different users, so every directory made here is open to all of them.
/// </remarks>
internal static class RuntimeDirectory
{
    /// <summary>
    /// Names the base directory instead of the default, e.g. for tests.
    /// </summary>
    public const string EnvironmentVariable = "SOLBELOR_RUN_DIRECTORY";

    private const UnixFileMode AllAccess = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                           UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                                           UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    /// <summary>
    /// Chosen once per process, so all objects of a process meet in the same place.
    /// </summary>
    private static readonly Lazy<string> BasePath = new(() =>
    {
        var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrEmpty(path))
        {
            return CreateOpen(path);
        }

        try
        {
            return CreateOpen("/run/solbelor");
        }
        catch (Exception exp) when (exp is UnauthorizedAccessException or IOException)
        {
            return CreateOpen("/tmp/solbelor");
        }
    });

    /// <summary>
    /// Gives the named subdirectory of the base directory, created when missing.
    /// </summary>
    /// <param name="subdirectories">The path below the base directory, one name per level.</param>
    public static string Create(params string[] subdirectories)
    {
        var path = BasePath.Value;
        foreach (var subdirectory in subdirectories)
        {
            path = CreateOpen(Path.Combine(path, subdirectory));
        }

        return path;
    }

    private static string CreateOpen(string path)
    {
        if (Directory.Exists(path))
        {
            return path;
        }

        Directory.CreateDirectory(path);
        try
        {
            // The umask narrows the mode of a new directory, so it is opened afterwards.
            File.SetUnixFileMode(path, AllAccess);
        }
        catch (UnauthorizedAccessException)
        {
            // Another user created it at the same moment; its creator opens it.
        }

        return path;
    }
}
