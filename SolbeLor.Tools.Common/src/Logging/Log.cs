/*
 * Routes log entries through one replaceable sink delegate. Write drops entries below the global
 * Level and passes the message factory and caller details to Action. Until a sink is assigned, the
 * default sink traces each entry and queues it, so the first sink assigned receives that backlog
 * in order. On Unix, a level read once from a board file also mirrors entries at or above that
 * level to a serial console device.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using SolbeLor.Tools.Common.Properties;
using SolbeLor.Tools.ResourceLibrary;

namespace SolbeLor.Tools.Common.Logging
{
    public static class Log
    {
        /// <summary>
        /// The source of entries that belong to no part in particular.
        /// </summary>
        public const string GenericLog = LogTags.Generic;

        /// <summary>
        /// Holds the entries seen by the default sink, with member, path and line packed into the
        /// nested tuple; it grows until a non-null Action is assigned.
        /// </summary>
        private static readonly ConcurrentQueue<Tuple<Func<string>, string, LogLevel, object, Exception, Tuple<string, string, int>>> CachedLogs = new ConcurrentQueue<Tuple<Func<string>, string, LogLevel, object, Exception, Tuple<string, string, int>>>();
        /// <summary>
        /// Traces level, source, member and message, adds the exception text when there is one,
        /// then queues the entry for replay.
        /// </summary>
        private static readonly Action<Func<string>, string, LogLevel, object, Exception, string, string, int> DefaultAction = (m, src, l, s, exp, mb, fp, ln) =>
        {
            Trace.WriteLine($"{l}@{src}#{mb}: {m()}");
            if (exp != null)
            {
                Trace.WriteLine(exp.ToString());
            }
            CachedLogs.Enqueue(new Tuple<Func<string>, string, LogLevel, object, Exception, Tuple<string, string, int>>(m, src, l, s, exp, new Tuple<string, string, int>(mb, fp, ln)));
        };

        private static LogLevel logLevel = LogLevel.Info;
        private static Action<Func<string>, string, LogLevel, object, Exception, string, string, int> action = DefaultAction;

        public static LogLevel Level
        {
            get => logLevel;
            set
            {
                // Setting the same level writes nothing.
                if (logLevel == value) return;
                StackFrame frame = new StackFrame(true);
                String message = String.Format(LogMessages.LogLevelChanged, logLevel , value);
                // Calls the sink directly, so the change notice skips the level filter and is sent
                // at the new level before that level takes effect.
                action(() => message,
                    "Generic",
                    value,
                    null,
                    null,
                    "Log.Level",
                    frame.GetFileName(),
                    frame.GetFileLineNumber() + 2
                );
                logLevel = value;
            }
        }
        public static Action<Func<string>, string, LogLevel, object, Exception, string, string, int> Action
        {
            get => action;
            set
            {
                // Null restores the default sink, which starts queuing again.
                if (value == null)
                {
                    action = DefaultAction;
                }
                else
                {
                    action = value;
                    // Drains the queue into the new sink in the order the entries were written.
                    while (CachedLogs.TryDequeue(out Tuple<Func<string>, string, LogLevel, object, Exception, Tuple<string, string, int>> cachedLog))
                    {
                        action(cachedLog.Item1, cachedLog.Item2, cachedLog.Item3, cachedLog.Item4, cachedLog.Item5, cachedLog.Item6.Item1, cachedLog.Item6.Item2, cachedLog.Item6.Item3);
                    }
                }
            }
        }
        private static Lazy<LogLevel?> LogToConsoleLevel { get; } = new Lazy<LogLevel?>(() =>
        {
            // Runs once, on first use; a non-Unix platform, a missing file or text that is not a
            // level name gives null.
            if (Environment.OSVersion.Platform != PlatformID.Unix || !File.Exists("/mnt/board_data/logToDebugConsole"))
                return null;
            if (!Enum.TryParse<LogLevel>(File.ReadAllText("/mnt/board_data/logToDebugConsole"), true, out var result))
                return null;
            return result;
        });
        public static void Write(Func<string> message, string source = "Generic", LogLevel level = LogLevel.Info, object sender = null, Exception exception = null, [CallerMemberName] string method = null, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0)
        {
            // A comparison with a null level is false, so console output happens only when the
            // board file parsed; the message factory can run here and again in the sink.
            if (level >= LogToConsoleLevel.Value)
                File.WriteAllText("/dev/ttymxc2", message() + Environment.NewLine);


            if (level >= logLevel)
            {
                action(message, source, level, sender, exception, method, filePath, lineNumber);
            }

        }

        /// <summary>
        /// Writes to the generic source; for callers that name only the level.
        /// </summary>
        public static void Write(Func<string> message, LogLevel level, Exception exception = null, [CallerMemberName] string method = null, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0)
        {
            // The sender is null on this path.
            Write(message, "Generic", level, null, exception, method, filePath, lineNumber);
        }
    }
}
