// Stand-in for the RAUC update service (de.pengutronix.rauc on the system bus), which this machine does
// not run: the Installer object at "/" with only what RaucDBus calls (InstallBundle, GetSlotStatus, Mark, the
// properties with Progress, the Completed signal). Its slots are files named by a RAUC system.conf, a
// bundle is a squashfs image with manifest.raucm and the slot images (as RAUC's, the signature is not
// checked), read with unsquashfs; what was installed is kept in the status file that system.conf names.
//   rauc [SYSTEM_CONF]   (default /etc/rauc/system.conf; the bus is DBUS_SYSTEM_BUS_ADDRESS or the system bus)
using System.Runtime.InteropServices;
using Tmds.DBus;

namespace Rauc;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var system = KeyFile.Read(args.Length > 0 ? args[0] : "/etc/rauc/system.conf");
        using var connection = new Connection(Address.System);
        await connection.ConnectAsync();
        await connection.RegisterObjectAsync(new Installer(system));
        await connection.RegisterServiceAsync("de.pengutronix.rauc");
        Console.WriteLine($"rauc: de.pengutronix.rauc on {Address.System}");

        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.TrySetResult(); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.TrySetResult(); });
        await stop.Task;
        return 0;
    }
}

/// <summary>
/// A key file as RAUC's configuration, manifest and status files are written: [section] lines, then
/// key=value lines; '#' starts a comment.
/// </summary>
public static class KeyFile
{
    public static Dictionary<string, Dictionary<string, string>> Read(string path)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>();
        var section = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
        {
            if (line[0] == '[' && line[^1] == ']')
                sections[line[1..^1]] = section = new Dictionary<string, string>();
            else if (line.IndexOf('=') is var equals and > 0)
                section[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return sections;
    }

    public static void Write(string path, Dictionary<string, Dictionary<string, string>> sections)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, sections.SelectMany(section =>
            section.Value.Select(pair => $"{pair.Key}={pair.Value}").Prepend($"[{section.Key}]").Append(string.Empty)));
    }
}
