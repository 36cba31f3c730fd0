using System.Diagnostics;

namespace SolbeLor.Embedded.Helper.Common;

/// <summary>
/// Output and exit code of a shell command.
/// </summary>
public record ShellReturn(string StandardOutput, string ErrorOutput, int ExitCode);

/// <summary>
/// Runs commands in the board's shell.
/// </summary>
public static class Shell
{
    /// <summary>
    /// Runs the command line with <c>ash -c</c> and waits for it to end.
    /// </summary>
    /// <param name="command">The command line</param>
    /// <returns>What the command printed and its exit code</returns>
    public static ShellReturn Ash(string command)
    {
        var startInfo = new ProcessStartInfo("ash")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(command);

        using var process = Process.Start(startInfo)!;
        // Both streams are read at once, so a command that fills one of them cannot block.
        var errorOutput = process.StandardError.ReadToEndAsync();
        var standardOutput = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new ShellReturn(standardOutput, errorOutput.Result, process.ExitCode);
    }
}
