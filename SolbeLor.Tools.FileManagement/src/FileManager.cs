/*
 * Keeps a registry of open zip file containers and, when a backup folder and interval are both
 * set, writes throttled backup copies of changed containers into that folder. Each open container
 * maps to its current backup path, or null when it has none. One async lock guards that map, the
 * per-container backup subscriptions and the read handles held on written backups. Opening a
 * container registers save and dispose handlers plus a backup subscription. Saving deletes the
 * backup, closing or disposing tears everything down and deletes it, and changing the folder or
 * interval rebuilds every subscription.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Nito.AsyncEx;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.FileManagement.Container.Zip;
using SolbeLor.Tools.FileManagement.Helper;
using SolbeLor.Tools.FileManagement.Interfaces;
using SolbeLor.Tools.ResourceLibrary;
using System.Reactive.Linq;
using Timer = System.Timers.Timer;

namespace SolbeLor.Tools.FileManagement;

public class FileManager
{
    #region Properties

    private string backupPath;
    private int? backupInterval;

    public string BackupPath
    {
        get => backupPath;
        set
        {
            if (backupPath == value)
            {
                return;
            }

            backupPath = value;

            // Every real change rebuilds the backup subscriptions of all open containers so the
            // new value takes effect; assigning the current value does nothing.
            UpdateBackup();
        }
    }
        
    public int? MinimalBackupInterval
    {
        get => backupInterval;
        set
        {
            if (backupInterval == value)
            {
                return;
            }

            backupInterval = value;

            UpdateBackup();
        }
    }

    /// <summary>
    /// These are static, so every FileManager instance shares them; nothing in this class reads or
    /// writes them.
    /// </summary>
    public static Dictionary<Type, IFileContentSerializer<IFileContent>> FileContentSerializers { get; } = new();
    public static Dictionary<Type, XmlSerializer> XmlSerializerCache { get; } = new();
    /// <summary>
    /// The key is each open container and the value is the path of its current backup file, which
    /// is null until a backup is written and again after that backup is deleted.
    /// </summary>
    private readonly Dictionary<IFileContainer, string> openFiles = new();
    /// <summary>
    /// Returns a snapshot copy, so later opens and closes don't change a list already handed out.
    /// </summary>
    public IReadOnlyList<IFileContainer> OpenFiles => openFiles.Keys.ToList().AsReadOnly();
        
    #endregion

    #region Fields

    /// <summary>
    /// Guards openFiles, openFileLocks and openFileSubscribers. The lock is not reentrant, so code
    /// running under it must not call OpenFileAsync or CloseFileAsync.
    /// </summary>
    private readonly AsyncLock lockObj = new();
    /// <summary>
    /// Read handles held on finished backup files, keyed by backup path; each must be disposed
    /// before its file is rewritten or deleted.
    /// </summary>
    private readonly Dictionary<string,FileStream> openFileLocks = new();
    private readonly Dictionary<IFileContainer,IDisposable> openFileSubscribers = new();

    #endregion

    #region Constructors

    /// <summary>
    /// A blank path leaves both settings unset, so no backups are made. Setting the path first runs
    /// UpdateBackup while the interval is still null, which returns early; setting the interval
    /// then runs it again with both values present.
    /// </summary>
    public FileManager(string backupPath = null, int backupInterval = 10)
    {
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            return;
        }
            
        BackupPath = backupPath;
        MinimalBackupInterval = backupInterval;
    }

    #endregion

    #region Methods

    [ExcludeFromCodeCoverage]
    public static bool CheckFileIsLocked(string path)
    {
        try
        {
            // A blank path counts as unlocked, and an existing read-only file counts as locked,
            // the same as one held by another process.
            return !string.IsNullOrWhiteSpace(path)
                   && (FileUtil.WhoIsLocking(path).Count > 0 ||
                       (new FileInfo(path).Exists && new FileInfo(path).IsReadOnly));
        }
        catch (Exception exp)
        {
            // Any failure while checking is logged as a warning and treated as locked, so callers
            // skip that file.
            Log.Write(() => exp.Message, "FileManagement", LogLevel.Warning, exception:exp);
            return true;
        }
    }

    public virtual async Task<IFileContainer> OpenFileAsync(string path, bool isTemplate = false)
    {
        using var _ = await lockObj.LockAsync().ConfigureAwait(false);

        // Template opens and blank paths always get a new container, even when the same path is
        // already open.
        if (!isTemplate && !string.IsNullOrWhiteSpace(path))
        {
            // Get the already opened file ... create a new one if not opened
            var result = openFiles.FirstOrDefault(f => f.Key.Path == path).Key;

            if (result != null)
            {
                return result;
            }
        }

        var checkFile = FileManager.CheckFileIsLocked(path);
        var file = new ZipFileContainer(path, this, isTemplate, checkFile);
        // The container starts with no backup; BackupFileAsync fills in the path on its first
        // backup.
        openFiles.Add(file,null);

        // Register the container event handlers
        file.ContainerSaved += File_ContainerSaved;
        file.ContainerDisposed += File_ContainerDisposed;

        // Register the backup
        RegisterFileForBackup(file);
        return file;
    }

    public virtual async Task<bool> CloseFileAsync(IFileContainer file)
    {
        if (file == null)
        {
            return false;
        }
            
        using var _ = await lockObj.LockAsync().ConfigureAwait(false);

        // Unknown containers, including ones already closed, return false, so a second close does
        // nothing.
        if (!openFiles.ContainsKey(file))
        {
            return false;
        }

        if (openFileSubscribers.ContainsKey(file))
        {
            openFileSubscribers[file].Dispose();
            openFileSubscribers.Remove(file);
        }

        var backupFile = openFiles[file];
        openFiles.Remove(file);

        // If exists: close backup file handle
        if (!string.IsNullOrWhiteSpace(backupFile) && openFileLocks.ContainsKey(backupFile))
        {
            openFileLocks[backupFile]?.Dispose();
        }

        // Unhooked before Dispose so the container's dispose event does not call back into this
        // method. ContainerSaved stays hooked and is removed by File_ContainerSaved the next time
        // it fires for this untracked container.
        file.ContainerDisposed -= File_ContainerDisposed;
        file.Dispose();

        // Backup ?
        if (string.IsNullOrWhiteSpace(backupFile))
        {
            return true;
        }

        // Runs after the read handle above is released, because that handle was opened without
        // delete sharing.
        File.Delete(backupFile);
            
        return true;
    }

    public async Task<IFileContainer> GetLastBackupFileAsync()
    {
        // No backup path defined
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            return null;
        }

        string file = null;

        // Takes the first file that is not locked, in the order Directory.GetFiles returns them.
        foreach (var backup in Directory.GetFiles(backupPath))
        {
            if (CheckFileIsLocked(backup))
            {
                continue;
            }

            file = backup;
            break;
        }

        // No backup file
        if (string.IsNullOrWhiteSpace(file))
        {
            return null;
        }

        // Opened as a template, so it becomes a new container even if that path is already open.
        var backupContainer = await OpenFileAsync(file, true).ConfigureAwait(false);
        // Mapping the container to its own file means that closing or saving it deletes the backup
        // it was restored from.
        openFiles[backupContainer] = file;

        return backupContainer;
    }

    #endregion

    #region Event Management

    private async void File_ContainerSaved(object sender, EventArgs e)
    {
        // Get the file
        if (sender is not IFileContainer file)
        {
            return;
        }

        using var _ = await lockObj.LockAsync().ConfigureAwait(false);

        // A container that was already closed no longer belongs here, so the handler detaches
        // itself from it.
        if (!openFiles.ContainsKey(file))
        {
            file.ContainerSaved -= File_ContainerSaved;
            return;
        }

        // If backup file exists: delete it
        if (string.IsNullOrWhiteSpace(openFiles[file]))
        {
            return;
        }

        Log.Write(() => string.Format(LogMessages.DeletingBackupFile, openFiles[file]), "FileManagement", LogLevel.Info, this);
            
        // Delete the backup file (stream may still be in use) 
        if (openFileLocks.ContainsKey(openFiles[file]))
        {
            openFileLocks[openFiles[file]]?.Dispose();
        }

        File.Delete(openFiles[file]);
        // Clearing the path makes the next backup of this container create a new file name.
        openFiles[file] = null;
    }

    /// <summary>
    /// This is an async void event handler. A sender that isn't a container becomes null, which
    /// CloseFileAsync rejects.
    /// </summary>
    private async void File_ContainerDisposed(object sender, EventArgs eventArgs)
    {
        await CloseFileAsync(sender as IFileContainer).ConfigureAwait(false);
    }

    #endregion
        
    #region Backup

    private void UpdateBackup()
    {
        // Dispose all
        foreach (var subscription in openFileSubscribers)
        {
            // Disposing stops each throttle, so a pending backup that hasn't fired yet is dropped.
            subscription.Value.Dispose();
        }
            
        openFileSubscribers.Clear();

        // Skip setup
        if (string.IsNullOrWhiteSpace(backupPath) || !backupInterval.HasValue)
        {
            // With backups off, existing backup files and their mappings are left in place.
            return;
        }

        // Waits synchronously on the async lock because property setters can't await, which blocks
        // the setter's thread until the lock is free.
        using (lockObj.Lock())
        {
            // Add all backup handlers
            foreach (var file in openFiles)
            {
                RegisterFileForBackup(file.Key);
            }
        }
    }

    /// <summary>
    /// Callers hold lockObj, since this method reads and writes openFileSubscribers.
    /// </summary>
    private void RegisterFileForBackup(IFileContainer file)
    {
        // No backup path defined
        if (string.IsNullOrWhiteSpace(BackupPath) || !MinimalBackupInterval.HasValue)
        {
            return;
        }

        // Already registered
        if (openFileSubscribers.ContainsKey(file))
        {
            return;
        }

        // Wraps PropertyChanged as an observable; subscribing adds the handler and disposing the
        // subscription removes it.
        var observable = Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(
            h => (_, e) => h(e),
            h => file.PropertyChanged += h,
            h => file.PropertyChanged -= h);

        // Throttle emits only after the interval passes with no further change: with 10 seconds,
        // changes at 0, 3 and 8 seconds give one backup at about 18 seconds. The task
        // BackupFileAsync returns is not awaited.
        var subscription = observable
            .Throttle(TimeSpan.FromSeconds(MinimalBackupInterval ?? 10))
            .Subscribe(_ => BackupFileAsync(file));

        openFileSubscribers[file] = subscription;
    }

    private async Task BackupFileAsync(IFileContainer file)
    {
        // Skips null containers and ones with no unsaved changes, so a save that clears the change
        // flag before the throttle fires means no backup is written.
        if (file?.HasContentChanged != true)
        {
            return;
        }

        string backupFile;
        using (await lockObj.LockAsync().ConfigureAwait(false))
        {
            backupFile = this.openFiles[file];
            if (string.IsNullOrWhiteSpace(backupFile))
            {
                // The name is the backup folder, then ~, a random token and §, then the
                // container's file name; for a container whose path ends in report.zip it becomes
                // backupPath/~<token>§report.zip.
                backupFile = Path.Combine(this.backupPath, "~" + StringExtensions.GetRandomToken() + "§") + Path.GetFileName(file.Path ?? string.Empty);
                this.openFiles[file] = backupFile;
            }
            else if (this.openFileLocks.ContainsKey(backupFile))
            {
                // An earlier backup of this container is about to be overwritten, so its read
                // handle is released first.
                this.openFileLocks[backupFile]?.Dispose();
            }
        }

        Log.Write(() => string.Format(LogMessages.CreatingBackupFile, backupFile), "FileManagement", LogLevel.Info, this);

        // Written outside the lock so that opens, closes and saves aren't held up during the copy.
        await file.SaveCopyAsAsync(backupFile).ConfigureAwait(false);

        using (await lockObj.LockAsync().ConfigureAwait(false))
        {
            // Keep the file handle to not allow anyone to change the file, but only while the
            // file is still open and still mapped to this backup.
            if (this.openFiles.TryGetValue(file, out var currentBackup) && currentBackup == backupFile)
            {
                // FileShare.Read lets others read the backup but not write or delete it while this
                // handle is open.
                this.openFileLocks[backupFile] = new FileStream(backupFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }
    }

    #endregion
}
