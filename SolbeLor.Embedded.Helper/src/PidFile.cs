using SolbeLor.BaseCommon;

namespace SolbeLor.Embedded.Helper;

public static class PidFile
{
    /// <summary>
    /// Erstellt ein pid file für den angegebenen Prozess
    /// </summary>
    /// <param name="processName">Name des Prozesses</param>
    /// <param name="pid">process ID</param>
    public static void Create(string processName, int pid)
    {
        using StreamWriter sw = new StreamWriter(string.Format(CommonBodeDefinitions.PidFileName, processName));
        // Only the number and a newline are written, and the file is truncated first, so a stale
        // PID from an earlier run never remains.
        sw.WriteLine(pid);
    }

    /// <summary>
    /// Löscht das pid file
    /// </summary>
    /// <param name="processName"></param>
    public static void Delete(string processName)
    {
        // A missing file is not an error, so calling Delete twice or before Create does nothing.
        if (File.Exists(string.Format(CommonBodeDefinitions.PidFileName, processName)))
        {
            File.Delete(string.Format(CommonBodeDefinitions.PidFileName, processName));
        }
    }

    /// <summary>
    /// Prüft ob das PidFile für den angegebenen Prozess existiert
    /// </summary>
    /// <param name="processName"></param>
    /// <returns>true - wenn vorhanden; false - sonst</returns>
    public static bool Exist(string processName)
    {
        if(File.Exists(string.Format(CommonBodeDefinitions.PidFileName, processName)))
        {
            return true;
        }

        return false;
    }
}
