/*
 * Runs as a background process that zips every file under the log folder into a timestamped
 * archive in the backup folder whenever a system-wide trigger event fires, and once more at
 * shutdown. Main sets up logging, follows log-setting changes, then blocks on AppRunning until a
 * POSIX signal handler or a CLR shutdown hook sets it. Both shutdown paths share the
 * shutdownStarted flag, so only the first to arrive runs the final backup. A backup attempt raises
 * the done event even when zipping fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Ionic.Zip;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Logging;
using FileAccess = System.IO.FileAccess;
#pragma warning disable ERP022
namespace SolbeLor.Embedded.LogBackup;
public static class Program
{
    /// <summary>
    /// The cleanup keeps this many of the newest files by last write time, counting any file in the
    /// backup folder.
    /// </summary>
    private const int NumberOfBackupFilesToKeep = 2;

    /// <summary>
    /// Stays 0 until shutdown begins; Interlocked.Exchange to 1 lets only the first signal or CLR
    /// handler proceed.
    /// </summary>
    private static int shutdownStarted;
    private static readonly GlobalSystemEvent LogFileBackupDoneEvent = new(CommonBodeDefinitions.LogFilesBackupDoneEventId);
    private static readonly ManualResetEvent AppRunning = new(false);
    public static void Main(string[] args)
    {
        Logging.SetupLogger(CommonBodeDefinitions.LogBackupLogFileName);
        var systemLogSettingsChangedEvent = new GlobalSystemEvent<LogSettings>(CommonBodeDefinitions.SystemLogSettingsChangedEventId);
        systemLogSettingsChangedEvent.Raised += (_, settings) =>
        {
            Logging.UpdateLoggerSettings(settings, CommonBodeDefinitions.LogBackupLogFileName);
        };

        Log.Write(() => LogMessages.LogBackup_Started);

        Directory.CreateDirectory(CommonBodeDefinitions.PathToLogFileBackup);

        var logFilesBackupTriggerEvent = new GlobalSystemEvent(CommonBodeDefinitions.LogFilesBackupTriggerEventId);
        logFilesBackupTriggerEvent.Raised += (_, _) =>
        {
            BackupLogFiles();
        };

        using (RegisterSignal(PosixSignal.SIGTERM)) {
        using (RegisterSignal(PosixSignal.SIGINT)) {
        using (RegisterSignal(PosixSignal.SIGQUIT)) {
            RegisterClrHandlers();
            // Main stays blocked here until a shutdown path calls Set; the signal registrations
            // are disposed after it returns.
            AppRunning.WaitOne();
            AppRunning.Dispose();
        }}}
    }

    /* -------- signal + clr handlers ---------------------------- */

    private static PosixSignalRegistration RegisterSignal(PosixSignal signal) =>
        PosixSignalRegistration.Create(signal, ctx =>
        {
            if (Interlocked.Exchange(ref shutdownStarted, 1) != 0) return; // already triggered
            Log.Write(() => $"{signal} → graceful shutdown");
            // Cancelling stops the runtime's default termination so the backup can finish; setting
            // AppRunning then lets Main return.
            ctx.Cancel = true;
            BackupLogFiles();
            AppRunning.Set();
        });

    private static void RegisterClrHandlers()
    {
        // ProcessExit also fires after Main returns from a signal-driven shutdown; the shared flag
        // makes that call do nothing.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => TryShutdown("ProcessExit");
        AppDomain.CurrentDomain.UnhandledException += (_, _) => TryShutdown("UnhandledException");
        Console.CancelKeyPress += (_, _) => TryShutdown("CancelKeyPress");
    }

    private static void TryShutdown(string source)
    {
        if (Interlocked.Exchange(ref shutdownStarted, 1) != 0) return; // skip if signal path ran
        Log.Write(() => $"{source} → graceful shutdown");
        BackupLogFiles();
        AppRunning.Set();
    }

    private static void BackupLogFiles()
    {
        var zipFilePath = CreateZipFile();
        if (!string.IsNullOrEmpty(zipFilePath))
        {
            Log.Write(() => string.Format(LogMessages.LogFileBackupCreated_, zipFilePath), "Embedded");
            CleanUpBackupFolder();
        }
        LogFileBackupDoneEvent.Raise();
    }

    private static string CreateZipFile()
    {
        var zip = new ZipFile();
        try
        {
            foreach (var filePath in Directory.EnumerateFiles(CommonBodeDefinitions.PathToLog, "*.*", SearchOption.AllDirectories))
            {
                // FileShare.ReadWrite lets files still open for writing by loggers be read.
                using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var content = new MemoryStream();
                // SetLength sizes the buffer to the file, so GetBuffer exposes exactly the bytes
                // ReadExactly fills, and the position stays at 0 for the zip entry.
                content.SetLength(file.Length);
                file.ReadExactly(content.GetBuffer(), 0, (int)file.Length);
                // Entries use the bare file name; a name already taken keeps its path relative to
                // the log folder, so equal names in different subfolders do not clash.
                var entryName = Path.GetFileName(filePath);
                // With log/a/x.log and log/b/x.log, the first becomes "x.log" and the second
                // "b/x.log".
                if (zip.ContainsEntry(entryName))
                    entryName = Path.GetRelativePath(CommonBodeDefinitions.PathToLog, filePath);
                zip.AddEntry(entryName, content);
            }

            // The name has one-second resolution, so a second backup in the same second makes
            // File.Copy fail, which the catch turns into an empty result.
            var zipFileName = $"logfileBackup.{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip";
            // The archive is saved to /tmp first, then copied into the backup folder, and the
            // temporary copy is deleted.
            var zipFilePath = Path.Combine("/tmp/", zipFileName);
            zip.Save(zipFilePath);

            var backupZipFilePath = Path.Combine(CommonBodeDefinitions.PathToLogFileBackup, zipFileName);
            File.Copy(zipFilePath, backupZipFilePath);
            File.Delete(zipFilePath);
            return backupZipFilePath;
        }
#pragma warning disable ERP022
        catch (Exception ex)
#pragma warning restore ERP022
        {
            Console.WriteLine(ex);
            Log.Write(() => "Error saving Log file export " + ex.Message);
        }
        // An empty result makes BackupLogFiles skip the success log and the cleanup.
        return string.Empty;
    }

    private static void CleanUpBackupFolder()
    {
        Console.WriteLine("CleanUP LOG BACKUP");
        var dir = new DirectoryInfo(CommonBodeDefinitions.PathToLogFileBackup);
        // With four files present, the two newest are kept and the other two are deleted.
        var files = dir.GetFiles().OrderByDescending(x => x.LastWriteTime).Skip(NumberOfBackupFilesToKeep);
        foreach (FileInfo file in files)
        {
            Console.WriteLine("Delete: " + file.Name);
            file.Delete();
        }
    }
}
