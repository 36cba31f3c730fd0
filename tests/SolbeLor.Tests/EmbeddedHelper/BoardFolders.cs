using System.Runtime.CompilerServices;
using Mono.Unix;
using Xunit;

namespace SolbeLor.Tests.EmbeddedHelper;

/// <summary>
/// The board's folders for the tests: SOLBELOR_BOARD_ROOT puts the data flash and the run folder
/// below a temp folder, TPM_STANDIN_DIR the state of the software TPM.
/// </summary>
internal static class BoardFolders
{
    public static string Root { get; } = Environment.GetEnvironmentVariable("SOLBELOR_BOARD_ROOT") ?? string.Empty;

    public static string DataFlash => Path.Combine(Root, "mnt/board_data");

    /// <summary>
    /// Runs before any test. The USB settings are read once per process, by the first settings
    /// object; the file laid out here fails its schema, so that read replaces it with the USB
    /// defaults, the one way to make it without giving it to the board's users.
    /// </summary>
    [ModuleInitializer]
    internal static void LayOut()
    {
        if (Environment.GetEnvironmentVariable("SOLBELOR_BOARD_ROOT") != null)
            return;

        var root = Directory.CreateTempSubdirectory("solbelor-board-").FullName;
        Environment.SetEnvironmentVariable("SOLBELOR_BOARD_ROOT", root);
        Environment.SetEnvironmentVariable("TPM_STANDIN_DIR", Path.Combine(root, "var/lib/tpm-standin"));
        Directory.CreateDirectory(Path.Combine(root, "mnt/board_data"));
        Directory.CreateDirectory(Path.Combine(root, "var/run"));
        File.WriteAllText(Path.Combine(root, "mnt/board_data/usbIpSettings.xml"),
            "<Ipv4Settings><Mode>Sometimes</Mode><Ip>127.0.0.5</Ip></Ipv4Settings>");
    }
}

/// <summary>
/// A test that gives files to the board's users (root, service; group system): it runs as root where
/// they exist (the board stand-in), and is skipped elsewhere.
/// </summary>
public sealed class BoardUsersFactAttribute : FactAttribute
{
    public BoardUsersFactAttribute()
    {
        try
        {
            _ = new UnixGroupInfo("system");
            _ = new UnixUserInfo("service");
            if (UnixUserInfo.GetRealUser().UserId != 0)
                Skip = "needs root";
        }
        catch (ArgumentException)
        {
            Skip = "needs the board's users and group system (board stand-in)";
        }
    }
}
