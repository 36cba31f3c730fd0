using System.Diagnostics;

namespace SolbeLor.Tools.Common.Helper
{
    public static class FileUtil
    {
        /// <summary>
        /// Finds the processes, this one included, that hold the file open (from the descriptors in /proc).
        /// </summary>
        /// <param name="path">Path of the file.</param>
        /// <returns>The processes holding the file; empty when none does or the system does not tell.</returns>
        public static List<Process> WhoIsLocking(string path)
        {
            var result = new List<Process>();
            var fullPath = Path.GetFullPath(path);
            if (!Directory.Exists("/proc") || !File.Exists(fullPath))
            {
                return result;
            }

            foreach (var processFolder in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(processFolder), out var processId))
                {
                    continue;
                }

                try
                {
                    if (new DirectoryInfo(Path.Combine(processFolder, "fd")).EnumerateFileSystemInfos()
                        .Any(descriptor => descriptor.LinkTarget == fullPath))
                    {
                        result.Add(Process.GetProcessById(processId));
                    }
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or ArgumentException)
                {
                    // The process ended or its descriptors may not be read.
                }
            }

            return result;
        }
    }
}
