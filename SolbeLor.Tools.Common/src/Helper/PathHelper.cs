namespace SolbeLor.Tools.Common.Helper
{
  #region Using Directives

  using System;
  using System.IO;

  using static System.Environment;

  #endregion
  /// <summary>
  /// Extension helpers that turn placeholder and environment variable paths into concrete ones.
  /// </summary>
  public static class PathHelper
  {

    /// <summary>
    /// Resolves the %APPBASE% placeholder and environment variables in the path.
    /// </summary>
    /// <param name="path">The path to resolve.</param>
    /// <param name="createDir">if set to <c>true</c> the directory of a rooted path is created.</param>
    /// <returns>
    /// The resolved path
    /// </returns>
    public static string ResolvePath(this string path, bool createDir = false)
    {
      if (string.IsNullOrWhiteSpace(path))
      {
        return null;
      }

      // The trailing backslash is trimmed so "%APPBASE%\data" does not yield a doubled separator.
      path = path.Replace("%APPBASE%", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'));
      path = ExpandEnvironmentVariables(path);

      if (createDir && Path.IsPathRooted(path))
      {
        // A path with an extension is taken as a file, so only its folder is created; relative
        // paths never create anything.
        DirectoryHelper.CreateDirectoryAllAccessRights(Path.HasExtension(path)
          ? Path.GetDirectoryName(path)
          : path);
      }

      return path;
    }

  }
}
