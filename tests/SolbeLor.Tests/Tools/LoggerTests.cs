/*
 * Attaches the NLog logger at Warning to a temporary file and checks that only messages from
 * Warning upward reach it, with WARN as the level text.
 */
using SolbeLor.Tools.Common.Logging;
using Xunit;

namespace SolbeLor.Tests.Tools;

public class LoggerTests
{
    [Fact]
    public void LoggerWritesToItsFileFromTheConfiguredLevelOn()
    {
        var file = Path.Combine(Path.GetTempPath(), $"logger-{Guid.NewGuid():N}.log");
        try
        {
            StandardLogger.AttachNLogLogger(LogLevel.Warning, file, logToConsole: false, title: "LoggerTests");
            Log.Write(() => "below the level", "Test", LogLevel.Info);
            Log.Write(() => "at the level", "Test", LogLevel.Warning);
            Log.Write(() => "above the level", "Test", LogLevel.Fatal);
            // Flushing writes pending entries to the file before it is read.
            NLog.LogManager.Flush();

            var text = File.ReadAllText(file);
            Assert.DoesNotContain("below the level", text);
            Assert.Contains("|WARN|", text);
            Assert.Contains("at the level", text);
            Assert.Contains("above the level", text);
        }
        finally
        {
            NLog.LogManager.Shutdown();
            // Clears the process-wide Log.Action so later tests do not log into the shut-down
            // logger.
            Log.Action = null;
            File.Delete(file);
        }
    }
}
