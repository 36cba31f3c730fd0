/*
 * Tests FileManager containers and RecentFilesManager in a temporary folder. xUnit makes a new
 * instance of the class for each test, so each test gets its own folder, which is deleted
 * afterwards. A container holds typed content (Points, an XML entry) and raw byte streams. The
 * tests cover saving, reopening, saving under a new path, reopening an already open path, and the
 * recent-files order and persistence.
 */
using System.Xml.Serialization;
using SolbeLor.Tools.FileManagement;
using SolbeLor.Tools.FileManagement.FileContent;
using Xunit;

namespace SolbeLor.Tests.FileManagement;

/// <summary>
/// Test content type stored in the container under the entry name given by Name. It lives in a
/// different namespace from the static Points helper used by the measurement tests.
/// </summary>
public class Points : FileContentBase
{
    private double frequency;

    public override string Name => "Points.xml";

    public double Frequency
    {
        get => frequency;
        set
        {
            frequency = value;
            // The setter reports the change through OnPropertyChanged, the notification
            // FileContentBase provides.
            OnPropertyChanged();
        }
    }
}

public class FileManagerTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder for each test instance.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("filemanager").FullName;

    /// <summary>
    /// The delete is recursive, so saved containers are removed along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task ContainerContentIsSavedToTheZipFileAndReadBack()
    {
        // The file does not exist yet. OpenFileAsync still gives a container, and SaveChangesAsync
        // later writes it.
        var path = Path.Combine(folder, "calibration.mcalx");
        var manager = new FileManager();
        var container = await manager.OpenFileAsync(path);
        container.GetOrCreateFile<Points>().Frequency = 1234.5;
        container.AddOrUpdate(new MemoryStream(new byte[] { 1, 2, 3 }), "raw.bin", true);
        Assert.True(container.HasContentChanged);

        // A successful save returns true and resets HasContentChanged.
        Assert.True(await container.SaveChangesAsync());
        Assert.False(container.HasContentChanged);
        // The container is closed first because opening a path that is already open returns the
        // same container (see OpeningAnOpenFileGivesTheSameContainer). Closing means the reopen
        // reads the zip from disk.
        Assert.True(await manager.CloseFileAsync(container));

        var reopened = await manager.OpenFileAsync(path);
        Assert.Equal(1234.5, reopened.GetFile<Points>()!.Frequency);
        // The cast depends on ReadFile returning a MemoryStream for this entry.
        Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)reopened.ReadFile("raw.bin")!).ToArray());
        Assert.Contains("Points.xml", reopened.GetFiles());
        Assert.False(reopened.HasContentChanged);

        Assert.True(reopened.Remove("raw.bin"));
        // Saving under a new path moves the container's Path to that file, as the next assertion
        // checks.
        Assert.True(await reopened.SaveChangesAsAsync(Path.Combine(folder, "copy.mcalx")));
        Assert.Equal(Path.Combine(folder, "copy.mcalx"), reopened.Path);
        await manager.CloseFileAsync(reopened);
        var copy = await manager.OpenFileAsync(Path.Combine(folder, "copy.mcalx"));
        // The removal of raw.bin was written into the copy.
        Assert.DoesNotContain("raw.bin", copy.GetFiles());
        await manager.CloseFileAsync(copy);
    }

    [Fact]
    public async Task FileContentIsReadFromAStreamAddedAsACopy()
    {
        var manager = new FileManager();
        // The folder is new for this test, so copy.mcalx does not exist and the container starts
        // empty.
        var container = await manager.OpenFileAsync(Path.Combine(folder, "copy.mcalx"));
        var xml = new MemoryStream();
        new XmlSerializer(typeof(Points)).Serialize(xml, new Points { Frequency = 50.0 });
        // The entry name matches Points.Name, so GetFile<Points> on the next line reads the added
        // XML back as typed content.
        Assert.True(container.AddOrUpdate(xml, "Points.xml", true));
        Assert.Equal(50.0, container.GetFile<Points>()!.Frequency);
        await manager.CloseFileAsync(container);
    }

    [Fact]
    public async Task OpeningAnOpenFileGivesTheSameContainer()
    {
        var manager = new FileManager();
        var path = Path.Combine(folder, "open.mcalx");
        var first = await manager.OpenFileAsync(path);
        Assert.Same(first, await manager.OpenFileAsync(path));
        // With the second argument set to true, a new container is returned even though the path
        // is already open.
        Assert.NotSame(first, await manager.OpenFileAsync(path, true));
    }

    [Fact]
    public async Task RecentFilesAreListedNewestFirstAndKeptForTheNextManager()
    {
        var older = Path.Combine(folder, "older.mcalx");
        var newer = Path.Combine(folder, "newer.mcalx");
        File.WriteAllText(older, string.Empty);
        File.WriteAllText(newer, string.Empty);
        var manager = new RecentFilesManager(".mcalx");
        manager.Clear();
        try
        {
            await manager.AddFileAsync(older);
            // Without the delay, both files could get the same timestamp, and their order would
            // not be determined.
            await Task.Delay(1100); // the list keeps whole seconds
            await manager.AddFileAsync(newer);
            await manager.AddFileAsync(Path.Combine(folder, "missing.mcalx"));

            // The list is newest first. The entry whose file does not exist is left out.
            Assert.Equal(new[] { newer, older }, manager.GenerateRecentFilesList());
            // A new manager for the same extension reads the stored list. An argument of 1 limits
            // the result to the newest entry.
            Assert.Equal(new[] { newer }, new RecentFilesManager(".mcalx").GenerateRecentFilesList(1));
        }
        finally
        {
            // The stored list is cleared even when an assertion fails, so it does not carry over
            // into later runs.
            manager.Clear();
        }
    }
}
