// Stand-in for the RAUC update service: its Installer interface (see Program.cs).
using System.Diagnostics;
using System.Security.Cryptography;
using Tmds.DBus;

namespace Rauc;

[DBusInterface("de.pengutronix.rauc.Installer")]
public interface IInstaller : IDBusObject
{
    Task InstallBundleAsync(string source, IDictionary<string, object> args);

    Task<(string, IDictionary<string, object>)[]> GetSlotStatusAsync();

    Task<(string, string)> MarkAsync(string state, string slotIdentifier);

    Task<IDisposable> WatchCompletedAsync(Action<int> handler, Action<Exception>? onError = null);

    Task<object> GetAsync(string prop);

    Task<IDictionary<string, object>> GetAllAsync();

    Task SetAsync(string prop, object val);

    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

/// <summary>
/// Installs a bundle into the slots that are not booted (the slot with index 0 of each class is the
/// booted one: nothing reboots here), one installation at a time, and reports its steps through the
/// Progress property and its end through Completed (0 done, 1 failed, the reason in LastError).
/// </summary>
public class Installer(Dictionary<string, Dictionary<string, string>> system) : IInstaller
{
    private readonly Dictionary<string, object> properties = new()
    {
        ["Operation"] = "idle",
        ["LastError"] = string.Empty,
        ["Progress"] = (0, string.Empty, 0),
        ["Compatible"] = system["system"]["compatible"],
        ["Variant"] = string.Empty,
        ["BootSlot"] = system.Where(s => s.Key.StartsWith("slot.") && s.Key.EndsWith(".0")).Select(s => s.Value.GetValueOrDefault("bootname", string.Empty)).FirstOrDefault(string.Empty),
    };

    private int installing;

    public event Action<int>? Completed;

    public event Action<PropertyChanges>? PropertiesChanged;

    public ObjectPath ObjectPath => ObjectPath.Root;

    private string StatusFile => system["system"].GetValueOrDefault("statusfile", "/var/lib/rauc/central.raucs");

    /// <summary>Slots by name (class.index) with their system.conf keys.</summary>
    private IEnumerable<(string Name, Dictionary<string, string> Keys)> Slots =>
        system.Where(s => s.Key.StartsWith("slot.")).Select(s => (s.Key["slot.".Length..], s.Value));

    /// <summary>
    /// The args dictionary is ignored here, so options that RAUC's InstallBundle reads from it,
    /// such as ignore-compatible, change nothing and the compatible check always runs.
    /// </summary>
    public Task InstallBundleAsync(string source, IDictionary<string, object> args)
    {
        if (Interlocked.Exchange(ref installing, 1) == 1)
            throw new DBusException("org.freedesktop.DBus.Error.Failed", "Already processing a different method");
        Console.WriteLine($"rauc: InstallBundle {source}");
        Set("Operation", "installing");
        _ = Task.Run(() => Install(source));
        return Task.CompletedTask;
    }

    public Task<(string, IDictionary<string, object>)[]> GetSlotStatusAsync()
    {
        var status = File.Exists(StatusFile) ? KeyFile.Read(StatusFile) : [];
        return Task.FromResult(Slots.Select(slot =>
        {
            IDictionary<string, object> values = new Dictionary<string, object>
            {
                ["class"] = slot.Name[..slot.Name.LastIndexOf('.')],
                ["device"] = slot.Keys["device"],
                ["bootname"] = slot.Keys.GetValueOrDefault("bootname", string.Empty),
                ["state"] = slot.Name.EndsWith(".0") ? "booted" : "inactive",
            };
            foreach (var pair in status.GetValueOrDefault("slot." + slot.Name, []))
                values[pair.Key] = pair.Value;
            return (slot.Name, values);
        }).ToArray());
    }

    /// <summary>
    /// Marks a slot ("booted", "other" or its name) good, bad or active; the mark is kept in the status file.
    /// </summary>
    public Task<(string, string)> MarkAsync(string state, string slotIdentifier)
    {
        if (state is not ("good" or "bad" or "active"))
            throw new DBusException("org.freedesktop.DBus.Error.Failed", $"Unknown state '{state}'");
        var slot = Slots.Select(s => s.Name).FirstOrDefault(name => slotIdentifier switch
        {
            "booted" => name.EndsWith(".0"),
            "other" => !name.EndsWith(".0"),
            _ => name == slotIdentifier,
        }) ?? throw new DBusException("org.freedesktop.DBus.Error.Failed", $"No slot '{slotIdentifier}'");
        var status = File.Exists(StatusFile) ? KeyFile.Read(StatusFile) : [];
        if (!status.TryGetValue("slot." + slot, out var keys))
            status["slot." + slot] = keys = [];
        // Only this key in the status file changes, unlike RAUC, which records good, bad or active
        // in the bootloader's state for the slot; no boot order or boot attempt count is touched
        // here.
        keys["mark"] = state;
        KeyFile.Write(StatusFile, status);
        Console.WriteLine($"rauc: Mark {slot} {state}");
        return Task.FromResult((slot, $"marked slot {slot} as {state}"));
    }

    public Task<IDisposable> WatchCompletedAsync(Action<int> handler, Action<Exception>? onError = null) =>
        SignalWatcher.AddAsync(this, nameof(Completed), handler);

    public Task<object> GetAsync(string prop)
    {
        lock (properties)
            return Task.FromResult(properties[prop]);
    }

    public Task<IDictionary<string, object>> GetAllAsync()
    {
        lock (properties)
            return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(properties));
    }

    public Task SetAsync(string prop, object val) =>
        throw new DBusException("org.freedesktop.DBus.Error.PropertyReadOnly", $"{prop} is read-only");

    public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler) =>
        SignalWatcher.AddAsync(this, nameof(PropertiesChanged), handler);

    private void Set(string name, object value)
    {
        lock (properties)
            properties[name] = value;
        PropertiesChanged?.Invoke(PropertyChanges.ForProperty(name, value));
    }

    private void Step(int percentage, string message, int depth)
    {
        Console.WriteLine($"rauc: {percentage}% {message}");
        Set("Progress", (percentage, message, depth));
    }

    private void Install(string source)
    {
        var result = 0;
        var error = string.Empty;
        var bundle = Directory.CreateTempSubdirectory("rauc-bundle-");
        try
        {
            Step(0, "Installing", 1);
            Step(10, "Checking bundle", 2);
            using (var unsquashfs = Process.Start(new ProcessStartInfo("unsquashfs", ["-q", "-n", "-no-xattrs", "-f", "-d", bundle.FullName, source]) { RedirectStandardError = true })!)
            {
                var message = unsquashfs.StandardError.ReadToEnd();
                unsquashfs.WaitForExit();
                if (unsquashfs.ExitCode != 0)
                    throw new InvalidDataException($"Failed to mount bundle {source}: {message.Trim()}");
            }
            var manifest = KeyFile.Read(Path.Combine(bundle.FullName, "manifest.raucm"));
            var update = manifest.GetValueOrDefault("update", []);
            var compatible = update.GetValueOrDefault("compatible", string.Empty);
            if (compatible != (string)properties["Compatible"])
                throw new InvalidDataException($"Compatible mismatch: Expected '{properties["Compatible"]}' but bundle manifest has '{compatible}'");
            var images = manifest.Where(s => s.Key.StartsWith("image.")).ToArray();
            if (images.Length == 0)
                throw new InvalidDataException("Bundle manifest names no image");
            Step(20, "Checking bundle done.", 2);

            var status = File.Exists(StatusFile) ? KeyFile.Read(StatusFile) : [];
            var share = 70 / images.Length;
            foreach (var (image, step) in images.Select((image, index) => (image, 20 + index * share)))
            {
                var slotClass = image.Key["image.".Length..];
                var slot = Slots.FirstOrDefault(s => s.Name.StartsWith(slotClass + ".") && !s.Name.EndsWith(".0"));
                if (slot.Name == null)
                    throw new InvalidDataException($"No target slot of class {slotClass}");
                // The SHA-256 that Copy returns is only stored in the status file and never
                // compared with the image's sha256 key in the manifest, unlike RAUC, which refuses
                // an image whose checksum does not match.
                var (size, sha256) = Copy(Path.Combine(bundle.FullName, image.Value["filename"]), slot.Keys["device"],
                    percent => Step(step + percent * share / 100, $"Copying image to {slot.Name}", 2));
                var slotStatus = status.GetValueOrDefault("slot." + slot.Name, []);
                status["slot." + slot.Name] = new Dictionary<string, string>
                {
                    ["bundle.compatible"] = compatible,
                    ["bundle.version"] = update.GetValueOrDefault("version", string.Empty),
                    ["bundle.description"] = update.GetValueOrDefault("description", string.Empty),
                    ["status"] = "ok",
                    ["sha256"] = sha256,
                    ["size"] = size.ToString(),
                    ["installed.timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["installed.count"] = (int.Parse(slotStatus.GetValueOrDefault("installed.count", "0")) + 1).ToString(),
                };
            }
            // The installed slots are not made the next boot target here, unlike RAUC, which marks
            // the updated slot group active in the bootloader after a successful install.
            KeyFile.Write(StatusFile, status);
            Step(100, "Installing done.", 1);
        }
        catch (Exception exception)
        {
            result = 1;
            error = exception.Message;
            Step(100, "Installing failed.", 1);
        }
        finally
        {
            bundle.Delete(true);
        }
        Set("LastError", error);
        Set("Operation", "idle");
        Volatile.Write(ref installing, 0);
        Console.WriteLine($"rauc: Completed {result} {error}");
        Completed?.Invoke(result);
    }

    /// <summary>
    /// Copies an image into a slot in tenths, reporting the percentage done after each.
    /// </summary>
    private static (long Size, string Sha256) Copy(string image, string device, Action<int> progress)
    {
        using var input = File.OpenRead(image);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(device))!);
        using var output = File.Create(device);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Math.Max(4096, input.Length / 10 + 1)];
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            output.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
            progress((int)(100 * output.Length / Math.Max(1, input.Length)));
        }
        return (input.Length, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }
}
