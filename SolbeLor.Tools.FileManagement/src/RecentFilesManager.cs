/*
 * Tracks files by the UTC time each was last added, accepts only the configured extensions, and
 * stores the whole map as one serialized string in the RecentFiles user setting. Each constructor
 * records the extensions and icon keys, then loads the stored map. Adding a file updates its
 * timestamp, raises FileAdded and saves again; listing returns paths newest first and drops those
 * no longer on disk.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Tools.FileManagement;

public class RecentFilesManager
{
    #region Events

    public event EventHandler FileAdded;

    #endregion

    #region Constructors

    public RecentFilesManager(string allowedExtension) : this(new List<string>(1){allowedExtension})
    {
    }

    #endregion

    #region Properties

    public List<string> ValidExtensions { get; } = new();

    public Dictionary<string, DateTime> RecentFiles { get; private set; } = new();
    public Dictionary<string, string> RecentFilesIcons { get; } = new();

    [ExcludeFromCodeCoverage]
    public RecentFilesManager(List<string> allowedExtensions)
    {
        // A null list leaves ValidExtensions empty, which makes AddFileInternal accept any
        // extension; a repeated extension makes RecentFilesIcons.Add throw.
        allowedExtensions?.ForEach(e =>
        {
            ValidExtensions.Add(e);
            RecentFilesIcons.Add(e, "Icons.Colored.New");
        });
            
        AsyncPump.Run(LoadListAsync);
    }

    [ExcludeFromCodeCoverage]
    public RecentFilesManager(string allowedExtensions, string recentFilesIcon) : this(new Dictionary<string, string>
        { { allowedExtensions, recentFilesIcon } })
    {
    }

    [ExcludeFromCodeCoverage]
    public RecentFilesManager(Dictionary<string, string> allowedExtensionsAndIcons)
    {
        foreach (var e in allowedExtensionsAndIcons.Keys)
        {
            ValidExtensions.Add(e);
        }
            
        // Replaces the initializer dictionary with the caller's own instance, so later changes the
        // caller makes to it show here.
        RecentFilesIcons = allowedExtensionsAndIcons;

        AsyncPump.Run(LoadListAsync);
    }
    #endregion

    #region Methods

    public Task AddFileAsync(string filePath)
    {
        // FileAdded is raised and the list is saved even when AddFileInternal ignores the path.
        AddFileInternal(filePath);
            
        FileAdded?.Invoke(this, EventArgs.Empty);
        return SaveListAsync();
    }

    public List<string> GenerateRecentFilesList(int? count = null)
    {
        // Sort
        var result = new List<string>();

        if (RecentFiles.Count <= 0)
        {
            return result;
        }

        var sortedList = RecentFiles.OrderByDescending(f => f.Value).ToList();
            
        // Remove all without existing files 
        result.AddRange(sortedList.Where(f => File.Exists(f.Key)).Select(f => f.Key));

        if (!count.HasValue)
        {
            return result;
        }

        return result.Take(count.Value).ToList();
    }
        
    public void Clear()
    {
        RecentFiles.Clear();
        // LoadListAsync reads a null setting back as an empty list.
        Properties.Settings.Default.RecentFiles = null;
        Properties.Settings.Default.Save();
    }
        
    private async Task SaveListAsync()
    {
        var settings = Properties.Settings.Default;
        var data = await DictionaryHelper.SerializeAsync(RecentFiles).ConfigureAwait(false);
        settings.RecentFiles = data;
        Properties.Settings.Default.Save();
    }
        
    private async Task LoadListAsync()
    {
        if (string.IsNullOrWhiteSpace(Properties.Settings.Default.RecentFiles))
        {
            return;
        }

        try
        {
            var data = await DictionaryHelper.DeserializeAsync<string, DateTime>(Properties.Settings.Default.RecentFiles).ConfigureAwait(false);
            // Unreadable or null stored data gives an empty map instead of failing the
            // constructor.
            RecentFiles = data ?? new Dictionary<string, DateTime>();
        }
        catch (Exception)
        {
            RecentFiles = new Dictionary<string, DateTime>();
        }
    }

    [ExcludeFromCodeCoverage]
    private void AddFileInternal(string filePath)
    {
        if (ValidExtensions.Count > 0 && !Path.GetExtension(filePath).Contains(ValidExtensions))
        {
            return;
        }

        if (File.Exists(filePath))
        {
            // Re-adding a path overwrites its timestamp, so each path appears only once.
            RecentFiles[filePath] = DateTime.UtcNow;
        }
    }

    #endregion
}
