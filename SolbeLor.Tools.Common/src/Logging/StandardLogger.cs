/*
 * Switches the process-wide logging sink by assigning a delegate to Log.Action and a minimum level
 * to Log.Level. Each Attach method picks one destination: a queued file, nothing, the Windows
 * event log, Trace, the console, or an NLog configuration with console, rolling-file and UDP
 * targets. All state is static. closePreviousLogger holds the teardown for a file or NLog sink,
 * and the Attach methods invoke it before installing their own delegate. AddNLogUdpLogger extends
 * the configuration built by AttachNLogLogger, so it needs that call first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks.Dataflow;

using SolbeLor.Tools.Common.Logging.NLogHelper;
using SolbeLor.Tools.Common.Properties;

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

using NLogException = System.Exception;
using NLogLogger = NLog.Logger;

namespace SolbeLor.Tools.Common.Logging
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class StandardLogger
    {
        /// <summary>
        /// Queues formatted lines for the file sink, so callers of Log.Action do not wait on disk
        /// I/O. An ActionBlock handles one item at a time by default, so lines keep their posting
        /// order and the writer is never written concurrently.
        /// </summary>
        private static ActionBlock<string>? writerBlock;

        /// <summary>
        /// Append-mode writer for the current file sink. The ActionBlock delegate reads this field
        /// on each write instead of keeping its own copy.
        /// </summary>
        private static StreamWriter? writer;

        /// <summary>
        /// Path of the open file sink. AttachFileLogger compares against it, so attaching the same
        /// path again only changes the level.
        /// </summary>
        private static string? writerPath;

        private delegate void ClosePreviousLoggerDelegate();

        /// <summary>
        /// Teardown for the file or NLog sink, or null before one has been attached.
        /// </summary>
        private static ClosePreviousLoggerDelegate closePreviousLogger;

        /// <summary>
        /// Logger named after the title given to AttachNLogLogger. It is null until then, and the
        /// NLog delegate reads its Name for every event.
        /// </summary>
        public static NLogLogger NLogLogger { get; private set; }

        /// <summary>
        /// Built by AttachNLogLogger and null until then. AddNLogUdpLogger reads
        /// ConfiguredNamedTargets from it, so that method must not run earlier.
        /// </summary>
        public static LoggingConfiguration NLogConfiguration { get; private set; }

        static StandardLogger()
        {
            // Registers the callsiteslim renderer once per process, before any layout string in
            // this class refers to ${callsiteslim}.
            LogManager.Setup().SetupExtensions(ext => ext.RegisterLayoutRenderer<CallSiteLayoutRendererSlim>());
        }

        /// <summary>
        /// Attachs the file logger.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="level">The level.</param>
        public static void AttachFileLogger(string path, LogLevel level = LogLevel.Info)
        {
            // With the same path, the writer and the queue are left untouched and only the level
            // below is applied.
            if (path != writerPath)
            {
                // Drains and closes an earlier file, or shuts NLog down, before the new file is
                // opened.
                closePreviousLogger?.Invoke();

                // Completes the queue and waits for it to empty before closing the writer, so
                // lines already posted are written rather than lost.
                closePreviousLogger = delegate 
                    {
                        if (writerBlock != null)
                        {
                            writerBlock.Complete();
                            writerBlock.Completion.Wait();
                            writerBlock = null;
                        }

                        writer?.Close();
                        writer = null;
                        writerPath = null;
                    };

                writerPath = path;

                writer?.Close();

                // Opens with append set to true, so an existing file keeps its content and new
                // lines go to its end.
                writer = new StreamWriter(path, true);
                // The teardown run above sets writerBlock to null, so a new block is normally
                // created here.
                if (writerBlock == null )
                {
                    writerBlock = new ActionBlock<string>(
                        async s =>
                        {
                            await writer.WriteLineAsync(s).ConfigureAwait(false);
                            await writer.FlushAsync().ConfigureAwait(false);
                        });
                }

                // Produces lines such as "dd.MM.yyyy - HH:mm:ss-Info@Parser#Load (Parser.cs:42):
                // done" with a UTC time. m() is evaluated on the caller's thread, and the fourth
                // argument is discarded.
                Log.Action = (m, src, l, _, exp, mb, fp, ln) =>
                {
                    try
                    {
                        writerBlock?.Post($"{DateTime.UtcNow:dd.MM.yyyy - HH:mm:ss}-{l}@{src}#{mb} ({fp}:{ln}): {m()}");
                        if (exp != null)
                        {
                            // The exception text is queued as its own line directly after its
                            // message line.
                            writerBlock?.Post(exp.ToString());
                        }
                    }
                    catch (NLogException ex)
                    {
                        // NLogException is an alias for System.Exception, so any failure here,
                        // including one thrown by m(), goes to Trace instead of reaching the code
                        // that logged.
                        System.Diagnostics.Trace.WriteLine(ex.ToString());
                    }
                };
            }

            // Applied on every call, including a repeated path.
            Log.Level = level;
        }

        /// <summary>
        /// Attachs the debug log logger.
        /// </summary>
        /// <param name="level">The level.</param>
        public static void AttachDebugLogLogger(LogLevel level = LogLevel.Info)
        {
            // Closes whatever file or NLog sink was attached. The empty delegate then discards
            // every event.
            closePreviousLogger?.Invoke();

            Log.Action = (_, _, _, _, _, _, _, _) =>{ };

            Log.Level = level;
        }

        /// <summary>
        /// Attachs the event log logger.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <exception cref="System.PlatformNotSupportedException"></exception>
        public static void AttachEventLogLogger(LogLevel level = LogLevel.Info)
        {
            // EventLog is Windows-only. The check runs before any teardown, so on other platforms
            // the current sink stays in place.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }

            closePreviousLogger?.Invoke();

            // Uses src as the event source name. A non-null exception is appended after a newline
            // in the same entry.
            Log.Action = (m, src, l, _, exp, mb, fp, ln) => System.Diagnostics.EventLog.WriteEntry(src,
                $"{l}@{src}#{mb} ({fp}:{ln}): {m()}{(exp == null ? string.Empty: $"{Environment.NewLine}{exp}")}");

            Log.Level = level;
        }

        /// <summary>
        /// Attachs the trace log logger.
        /// </summary>
        /// <param name="level">The level.</param>
        public static void AttachTraceLogLogger(LogLevel level = LogLevel.Info)
        {
            closePreviousLogger?.Invoke();

            // Lets each Trace.WriteLine reach the listeners without an explicit Flush.
            System.Diagnostics.Trace.AutoFlush = true;

            Log.Action = (m, src, l, _, exp, mb, fp, ln) =>
            {
                System.Diagnostics.Trace.WriteLine(
                    $"{l}@{src}#{mb} ({fp}:{ln}): {m()}");

                if (exp != null)
                {
                    System.Diagnostics.Trace.WriteLine(exp.ToString());
                }
            };

            Log.Level = level;
        }

        /// <summary>
        /// Attachs the console log logger.
        /// </summary>
        /// <param name="level">The level.</param>
        public static void AttachConsoleLogLogger(LogLevel level = LogLevel.Info)
        {
            closePreviousLogger?.Invoke();

            Log.Action = (m, src, l, _, exp, mb, fp, ln) =>
            {
                Console.WriteLine($"{l}@{src}#{mb} ({fp}:{ln}): {m()}");
                // The exception goes on its own console line after the message.
                if (exp != null) Console.WriteLine(exp.ToString());
            };

            Log.Level = level;
        }

        /// <summary>
        /// Convert the LogLevel from SolbeLor.Tools.Common.Logging to NLog.
        /// </summary>
        /// <param name="level">The level.</param>
        public static NLog.LogLevel ConvertToNLogLevel(LogLevel level)
        {
            // Maps the six levels one to one, for example Verbose to Trace and Critical to Fatal.
            // Any other value, such as an undefined cast, throws ArgumentOutOfRangeException.
            return level switch
            {
                LogLevel.Verbose => NLog.LogLevel.Trace,
                LogLevel.Debug => NLog.LogLevel.Debug,
                LogLevel.Info => NLog.LogLevel.Info,
                LogLevel.Warning => NLog.LogLevel.Warn,
                LogLevel.Error => NLog.LogLevel.Error,
                LogLevel.Critical => NLog.LogLevel.Fatal,
                _ => throw new ArgumentOutOfRangeException(nameof(level), level, null),
            };
        }

        /// <summary>
        /// Attachs the NLog logger.
        /// </summary>
        /// <param name="level">Minimal Level to log.</param>
        /// <param name="fileName">Filename for logfile. |null| will not add filelogger.</param>
        /// <param name="udpPort">Udp port for UDPLogViewer. |null| will not add UDP logger.</param>
        /// <param name="udpAddress">Udp IPAddress for UDPLogViewer. |null| will use localhost.</param>
        /// <param name="includeSourceInfo">Include callsite information.</param>
        /// <param name="logToConsole">Also log to console.</param>
        /// <param name="title">Title to be used in the UDP message (FileInfo.Name etc.).</param>
        public static void AttachNLogLogger(
            LogLevel level = LogLevel.Info,
            string? fileName = null,
            int? udpPort = null,
            IPAddress? udpAddress = null,
            bool? includeSourceInfo = true,
            bool logToConsole = true,
            string? title = null)
        {
            // If anything throws before Log.Action is reassigned below, the previous delegate
            // stays active and only a warning is written.
            try
            {
                // The title names the NLog logger and, by default, the log file.
                title ??= Helper.CommonExtensions.GetAssemblyTitle();
                
                // Starts from an empty configuration on each call, so targets added by earlier
                // calls, including UDP targets, are gone once this one is applied.
                NLogConfiguration = new LoggingConfiguration();

                // Console logger
                if (logToConsole)
                {
                    Log.Write(() => "logToConsole", nameof(AttachNLogLogger), LogLevel.Verbose);
                    var consoleTarget = new ColoredConsoleTarget();

                    // true renders the call site with file and line, and null renders only
                    // method@class. false leaves the ColoredConsoleTarget default layout
                    // unchanged.
                    if (includeSourceInfo ?? false)
                    {
                        consoleTarget.Layout = @"${longdate}|${level:uppercase=true}|${message}|${callsiteslim:true}";
                    }
                    else if (includeSourceInfo == null)
                    {
                        consoleTarget.Layout = @"${longdate}|${level:uppercase=true}|${message}|${callsiteslim:false}";
                    }

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // On Linux the process name is appended to whichever layout was chosen.
                        consoleTarget.Layout = consoleTarget.Layout + "|${processname}";
                    }

                    Log.Write(() => "AddTarget", nameof(AttachNLogLogger), LogLevel.Verbose);
                    NLogConfiguration.AddTarget("ColoredConsoleTarget", consoleTarget);
                    // The rule runs from the requested level up to Fatal; for example, Warning
                    // gives Warn through Fatal.
                    NLogConfiguration.AddRule(
                        ConvertToNLogLevel(level),
                        ConvertToNLogLevel(LogLevel.Critical),
                        consoleTarget);
                }

                // File logger
                if (fileName != null)
                {
                    Log.Write(() => "fileName", nameof(AttachNLogLogger), LogLevel.Verbose);
                    // Archives daily and keeps seven files. On Linux keepFileOpen is false, so
                    // NLog reopens the file for each write.
                    FileArchivePeriod archivePeriod = FileArchivePeriod.Day;
                    var maxArchiveFiles = 7;
                    var keepFileOpen = true;

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        archivePeriod = FileArchivePeriod.Day;
                        keepFileOpen = false;
                    }

                    // For title "Tool" this is the expanded LogPath setting joined with
                    // "Tool.log". It is used only when fileName is empty or whitespace; any other
                    // fileName gets its environment variables expanded instead.
                    var fileDefPath = Path.Combine(Environment.ExpandEnvironmentVariables(Settings.Default.LogPath),
                        title + ".log");

                    var fileTarget = new FileTarget
                    {
                        FileName = string.IsNullOrWhiteSpace(fileName)
                            ? (Layout)fileDefPath
                            : (Layout)Environment.ExpandEnvironmentVariables(fileName),
                        KeepFileOpen = keepFileOpen,
                        ConcurrentWrites = true,
                        MaxArchiveFiles = maxArchiveFiles,
                        ArchiveEvery = archivePeriod,
                        ArchiveNumbering = ArchiveNumberingMode.Date
                    };

                    // The same three cases as the console layout, except that false still sets a
                    // layout, just one without a call site.
                    if (includeSourceInfo ?? false)
                    {
                        fileTarget.Layout = @"${longdate:universalTime=true}|${level:uppercase=true}|${callsiteslim:true}|${message}|${exception:format=toString,Data}";
                    }
                    else if (includeSourceInfo == null)
                    {
                        fileTarget.Layout = @"${longdate:universalTime=true}|${level:uppercase=true}|${callsiteslim:false}|${message}|${exception:format=toString,Data}";
                    }
                    else
                    {
                        fileTarget.Layout = @"${longdate:universalTime=true}|${level:uppercase=true}|${message}|${exception:format=toString,Data}";
                    }

                    // Wrapping lets NLog write to the file on a background thread rather than the
                    // caller's thread.
                    var asyncFileWrapper = new AsyncTargetWrapper();
                    asyncFileWrapper.WrappedTarget = fileTarget;

                    Log.Write(() => "AddTarget", nameof(AttachNLogLogger), LogLevel.Verbose);
                    NLogConfiguration.AddTarget("FileTarget", asyncFileWrapper);
                    NLogConfiguration.AddRule(
                        ConvertToNLogLevel(level),
                        ConvertToNLogLevel(LogLevel.Critical),
                        asyncFileWrapper);
                }

                // UDP logger
                if (udpPort is { } port)
                {
                    // Passing false adds the UDP target to this configuration only, and it is
                    // applied together with the others below.
                    AddNLogUdpLogger(level, udpAddress, port, includeSourceInfo, false);
                }

                Log.Write(() => "closePreviousLogger", nameof(AttachNLogLogger), LogLevel.Verbose);
                // The old sink is closed only after the new targets are built. From here on, the
                // teardown is an NLog shutdown.
                closePreviousLogger?.Invoke();
                closePreviousLogger = LogManager.Shutdown;

                Log.Write(() => "Configuration", nameof(AttachNLogLogger), LogLevel.Verbose);
                LogManager.Configuration = NLogConfiguration;
                // Applies the new rules to loggers that were obtained before this call.
                LogManager.ReconfigExistingLoggers();

                Log.Write(() => "GetLogger", nameof(AttachNLogLogger), LogLevel.Verbose);
                NLogLogger = LogManager.GetLogger(title);

                // Only at Verbose is NLog's internal logger pointed at DebugTextWriter. A
                // MissingMethodException from that step is logged as a warning and does not stop
                // the setup.
                if (Log.Level <= LogLevel.Verbose)
                {
                    Log.Write(() => "LogWriter", nameof(AttachNLogLogger), LogLevel.Verbose);
                    try
                    {
                        NLog.Common.InternalLogger.LogWriter = new DebugTextWriter();
                    }
                    catch (MissingMethodException exp)
                    {
                        Log.Write(() => exp.Message, "InternalLogger", LogLevel.Warning, null, exp);
                    }
                }

                Log.Action = (m, src, l, _, exp, mb, fp, ln) =>
                {
                    // Each event becomes a LogEventInfoSlim whose call-site fields feed
                    // ${callsiteslim}. The level is converted, so a value outside the six known
                    // levels throws inside the delegate.
                    var messageLog = new LogEventInfoSlim(ConvertToNLogLevel(l), NLogLogger.Name, m())
                    {
                        Exception = exp,
                        ClassName = src,
                        MethodName = mb,
                        FilePath = fp,
                        LineNumber = ln
                    };
                    // typeof(Log) is passed as the wrapper type of this logging call.
                    NLogLogger.Log(typeof(Log), messageLog);
                };

                Log.Level = level;
            }
            catch (NLogException exp)
            {
                // Goes through Log.Write, so the warning reaches whatever Log.Action is current at
                // that point.
                Log.Write(() => exp.Message, "InternalLogger", LogLevel.Warning, null, exp);
            }
        }

        /// <summary>
        /// Adds the NLog UDP logger.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="udpAddress">The udp address.</param>
        /// <param name="udpPort">The udp port.</param>
        /// <param name="includeSourceInfo">if set to <c>true</c> [include source information].</param>
        /// <param name="reconfigureNLog">if set to <c>true</c> [reconfigure n log].</param>
        public static bool AddNLogUdpLogger(
            LogLevel level,
            IPAddress? udpAddress,
            int udpPort,
            bool? includeSourceInfo = true,
            bool reconfigureNLog = true)
        {
            Log.Write(() => "udpPort", nameof(AttachNLogLogger), LogLevel.Verbose);
            var targetNamePostfix = $"{(udpAddress?.ToString() ?? IPAddress.Loopback.ToString())}:{udpPort}";

            // If an existing UdpTarget address ends with the same key, nothing is added and false
            // is returned, so registering one endpoint twice has no effect.
            if (NLogConfiguration.ConfiguredNamedTargets
                .OfType<UdpTarget>()
                .Any(i => (i.Address as SimpleLayout)?.Text?.EndsWith(targetNamePostfix) ?? false))
            {
                return false;
            }

            var udpTarget = new UdpTarget
            {
                Address = "udp://" + (udpAddress?.ToString() ?? IPAddress.Loopback.ToString()) + ":" + udpPort,

                IncludeCallSite = includeSourceInfo != false,
                IncludeSourceInfo = includeSourceInfo ?? false,
            };

            Log.Write(() => "AddTarget", nameof(AttachNLogLogger), LogLevel.Verbose);
            NLogConfiguration.AddTarget("UdpTarget_" + targetNamePostfix, udpTarget);
            NLogConfiguration.AddRule(ConvertToNLogLevel(level), ConvertToNLogLevel(LogLevel.Critical), udpTarget);

            // AttachNLogLogger passes false because it applies the whole configuration itself
            // afterwards.
            if (!reconfigureNLog)
            {
                return true;
            }

            // Reapplies the shared configuration, so existing loggers start sending to the new UDP
            // target right away.
            LogManager.Configuration = NLogConfiguration;
            LogManager.ReconfigExistingLoggers();

            return true;
        }
    }
}
