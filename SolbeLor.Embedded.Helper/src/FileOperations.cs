using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Logging;
using System;
using System.IO;

namespace SolbeLor.Embedded.Helper
{
    /// <summary>
    /// Contains methods for handling files
    /// </summary>
    public static class FileOperations
    {
        /// <summary>
        /// Examines path to decide if path specifies a folder
        /// </summary>
        /// <param name="path"><see cref="string"/> that specifies path in filesystem</param>
        /// <param name="assumeDneLookAlike"><see cref="bool"/> that specifies whether paths which look lile folders but does not exist should be considered as a folder.  Default <code>true</code></param>
        /// <returns><see cref="bool"/> that specifies whether <paramref name="path"/> specifies a folder</returns>
        public static bool IsFolder(string path, bool assumeDneLookAlike = true)
        {
            // An existing directory, or a path ending in either separator, counts as a folder
            // whether or not it exists on disk.
            if (Directory.Exists(path) ||
                path.EndsWith(string.Empty + Path.DirectorySeparatorChar) ||
                path.EndsWith(string.Empty + Path.AltDirectorySeparatorChar))
            {
                return true;
            }

            // An existing file is never a folder, even without an extension.
            if (File.Exists(path))
            {
                return false;
            }

            // A path that does not exist is judged by its extension alone: "logs" counts as a
            // folder, "logs.txt" does not.
            if (!Path.HasExtension(path) && assumeDneLookAlike)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies files and directories from <paramref name="sourcePath"/> to <paramref name="targetPath"/>
        /// </summary>
        /// <param name="sourcePath"><see cref="string"/> that specifies source filepath to copy from.  All files and subdirectories will be copied by default.</param>
        /// <param name="targetPath"><see cref="string"/> that specifies destination filepath to copy to.  All directories that do not exists will be created.</param>
        /// <param name="allowEmptyDirectories"><see cref="bool"/>, optional, that specifies whether the method can proceed when any empty directory was encountered.  Default is <code>false</code></param>
        /// <exception cref="UnauthorizedAccessException">The caller does not have Read rights for destination path.
        /// -or-
        /// I/O error or specified path is invalid</exception>
        /// <exception cref="IOException">An I/O error occurred while copying</exception>
        /// <exception cref="DirectoryNotFoundException">One of the specified directories was not found.</exception>
        public static bool CopyFilesRecursively(string sourcePath, string targetPath, bool allowEmptyDirectories = false)
        {
            try
            {
                var allFiles = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);
                // Empty directories are not copied when the tree holds no files; the return value
                // tells the caller whether to proceed.
                if (allFiles.Length == 0)
                {
                    Log.Write(() => ErrorHandling.NoFilesToCopyWarning, "WebInterface", LogLevel.Warning);

                    // If allowed: continue
                    return allowEmptyDirectories;
                }

                // Directories are created before any file is copied so every target folder exists
                // when File.Copy runs.
                var allDirectories = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
                foreach (var dirPath in allDirectories)
                {
                    // Only the leading sourcePath prefix is swapped for targetPath; the rest of the
                    // subpath is kept as is.
                    string newDirPath = targetPath + dirPath.Substring(sourcePath.Length);
                    Directory.CreateDirectory(newDirPath);
                }

                foreach (var newPath in allFiles)
                {
                    string toPath = targetPath + newPath.Substring(sourcePath.Length);
                    // Existing target files are overwritten.
                    File.Copy(newPath, toPath, true);
                }
            }
            catch (Exception e)
            {
                // The error is logged and rethrown unchanged, so callers still receive the
                // original exception.
                Log.Write(() => e.Message, "WebInterface", LogLevel.Error);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Clears targeted <paramref name="directory"/> or creates it if it doesn't exist
        /// </summary>
        /// <param name="directory"><see cref="string"/> that specifies path to cleanup or create</param>
        public static void CreateAndCleanUpDirectory(string directory)
        {
            // Deleting recursively and recreating leaves an empty directory regardless of prior
            // contents.
            if (Directory.Exists(directory))
            {
                // WebInterface directory exists, clean up
                Directory.Delete(directory, true);
            }

            Directory.CreateDirectory(directory);
        }
    }
}
