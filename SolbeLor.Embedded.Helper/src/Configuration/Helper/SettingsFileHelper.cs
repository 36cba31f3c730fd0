using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper.Configuration.Helper;

/// <summary>
/// Export and import archives of settings and user data: a zip of the files with a signature entry,
/// the SHA-256 hash over the names and contents of all other entries, that the import checks before
/// it extracts anything. It finds damaged, cut or mixed archives; it holds no key.
/// </summary>
public static class SettingsFileHelper
{
    private const string SignatureEntryName = "signature.sha256";

    /// <summary>
    /// Zips the file, or every file below the folder, and signs the archive.
    /// </summary>
    /// <param name="path">The file or folder</param>
    /// <param name="archiveName">The name the archive is offered under</param>
    /// <returns>The archive, positioned at its start; null if the path does not exist</returns>
    public static MemoryStream? SignAndZipFileOrFolder(string path, string archiveName)
    {
        string[] files;
        string root;
        if (Directory.Exists(path))
        {
            files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            root = path;
        }
        else if (File.Exists(path))
        {
            files = [path];
            root = Path.GetDirectoryName(path)!;
        }
        else
        {
            Log.Write(() => $"{archiveName}: {path} does not exist", "Configuration", LogLevel.Error);
            return null;
        }

        var items = files.Select(f => (Name: Path.GetRelativePath(root, f).Replace('\\', '/'), File: f)).ToList();
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var item in items)
            {
                archive.CreateEntryFromFile(item.File, item.Name);
            }

            using var writer = new StreamWriter(archive.CreateEntry(SignatureEntryName).Open());
            writer.Write(ComputeSignature(items.Select(i => (i.Name, (Func<Stream>)(() => File.OpenRead(i.File))))));
        }

        Log.Write(() => $"{archiveName}: {files.Length} file(s) signed and zipped", "Configuration", LogLevel.Debug);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Checks the signature of the archive and, if it is valid, extracts its files into the folder.
    /// </summary>
    /// <param name="stream">The archive</param>
    /// <param name="destinationDirectory">The folder to extract to</param>
    /// <returns>True if the signature was valid and the files were extracted</returns>
    public static bool CheckSignatureAndExtract(Stream stream, string destinationDirectory)
    {
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        try
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            var signature = archive.GetEntry(SignatureEntryName);
            if (signature is null)
            {
                return false;
            }

            using (var reader = new StreamReader(signature.Open()))
            {
                var expected = Encoding.ASCII.GetBytes(ComputeSignature(archive.Entries
                    .Where(e => e.FullName != SignatureEntryName).Select(e => (e.FullName, (Func<Stream>)e.Open))));
                if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(reader.ReadToEnd().Trim())))
                {
                    return false;
                }
            }

            archive.ExtractToDirectory(destinationDirectory, true);
            File.Delete(Path.Combine(destinationDirectory, SignatureEntryName));
            return true;
        }
        catch (InvalidDataException exp)
        {
            Log.Write(() => exp.Message, "Configuration", LogLevel.Error, null, exp);
            return false;
        }
    }

    /// <summary>
    /// Hash over name and content of each item, in the order of the names.
    /// </summary>
    private static string ComputeSignature(IEnumerable<(string Name, Func<Stream> Open)> items)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (name, open) in items.OrderBy(i => i.Name, StringComparer.Ordinal))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(name + "\0"));
            using var content = open();
            var buffer = new byte[81920];
            int read;
            while ((read = content.Read(buffer)) > 0)
            {
                hash.AppendData(buffer, 0, read);
            }
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
