namespace SolbeLor.Embedded.Helper.Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Logging;

/// <summary>
/// Reads one log file of the log folder for the log viewer of the web interface: the newest lines
/// first, then older parts of the file on demand, and the lines written since the last read while
/// the viewer follows the file.
/// </summary>
public static class LogViewer
{
	/// <summary>
	/// Bytes read for one part of older lines.
	/// </summary>
	private const int ChunkSize = 64 * 1024;

	private static readonly object SyncRoot = new();

	/// <summary>
	/// Position up to which the file has been read forwards (the end of the last complete line).
	/// </summary>
	private static long autoScrollPosition;

	/// <summary>
	/// Path of the file that is read.
	/// </summary>
	public static string LogFilePath { get; private set; } = string.Empty;

	/// <summary>
	/// Size of the file at the last read.
	/// </summary>
	public static long LogFileSize { get; private set; }

	/// <summary>
	/// Position down to which the file has been read going back from its end: the bytes before it
	/// are not read yet.
	/// </summary>
	public static long LogFilePositionReadFromBottom { get; private set; }

	/// <summary>
	/// True once the file has been read back to its beginning.
	/// </summary>
	public static bool FileReadFully => LogFilePositionReadFromBottom <= 0;

	/// <summary>
	/// Message of the last failed read.
	/// </summary>
	public static string ErrorMessage { get; private set; } = string.Empty;

	/// <summary>
	/// Called after a read failed; <see cref="ErrorMessage"/> tells why.
	/// </summary>
	public static Action? ErrorMessageChanged { get; set; }

	/// <summary>
	/// Makes the given file of the log folder the one that is read, from its end.
	/// </summary>
	/// <param name="fileName">Name of the file in the log folder</param>
	/// <param name="readFirstBuffer">Whether to read the newest part of the file at once</param>
	/// <returns>The newest lines of the file, or none when readFirstBuffer is false</returns>
	public static List<string> DefineNewLogFileReadFirstLogBuffer(string fileName, bool readFirstBuffer)
	{
		lock (SyncRoot)
		{
			LogFilePath = Path.Combine(CommonBodeDefinitions.PathToLog, fileName);
			long length = 0;
			TryRead(stream => length = stream.Length);
			LogFileSize = length;
			LogFilePositionReadFromBottom = LogFileSize;
			autoScrollPosition = LogFileSize;
			return readFirstBuffer ? ReadLogFileFromBottom().ToList() : new List<string>();
		}
	}

	/// <summary>
	/// Reads the part of the file before the part read so far, going back from the end.
	/// </summary>
	/// <returns>The lines of that part, oldest first</returns>
	public static IEnumerable<string> ReadLogFileFromBottom()
	{
		lock (SyncRoot)
		{
			if (FileReadFully)
			{
				return Array.Empty<string>();
			}

			var end = LogFilePositionReadFromBottom;
			var start = Math.Max(0, end - ChunkSize);
			string text = string.Empty;
			if (!TryRead(stream => text = ReadText(stream, start, Math.Min(end, stream.Length))))
			{
				return Array.Empty<string>();
			}

			// A part that starts inside a line leaves that line to the next part.
			var firstLineEnd = text.IndexOf('\n');
			if (start > 0 && firstLineEnd >= 0)
			{
				start += Encoding.UTF8.GetByteCount(text[..(firstLineEnd + 1)]);
				text = text[(firstLineEnd + 1)..];
			}

			LogFilePositionReadFromBottom = start;
			return SplitLines(text);
		}
	}

	/// <summary>
	/// Reads the complete lines written since the last read forwards. A file that became shorter
	/// (cleared) is read again from its beginning.
	/// </summary>
	/// <returns>The new lines</returns>
	public static IEnumerable<string> ReadLogFileAutoScroll()
	{
		lock (SyncRoot)
		{
			string text = string.Empty;
			if (!TryRead(stream =>
			    {
				    if (stream.Length < autoScrollPosition)
				    {
					    autoScrollPosition = 0;
					    LogFilePositionReadFromBottom = 0;
				    }

				    LogFileSize = stream.Length;
				    text = ReadText(stream, autoScrollPosition, stream.Length);
			    }))
			{
				return Array.Empty<string>();
			}

			var lastLineEnd = text.LastIndexOf('\n');
			if (lastLineEnd < 0)
			{
				return Array.Empty<string>();
			}

			text = text[..(lastLineEnd + 1)];
			autoScrollPosition += Encoding.UTF8.GetByteCount(text);
			return SplitLines(text);
		}
	}

	/// <summary>
	/// Whether the text contains one of the words.
	/// </summary>
	public static bool ContainsAny(string text, string[] words) => words.Any(text.Contains);

	/// <summary>
	/// Runs the read on the file, opened so that its writer can go on writing; a failure is
	/// reported through <see cref="ErrorMessage"/> and gives false.
	/// </summary>
	private static bool TryRead(Action<FileStream> read)
	{
		try
		{
			using var stream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			read(stream);
			return true;
		}
		catch (Exception exp) when (exp is IOException or UnauthorizedAccessException)
		{
			Log.Write(() => exp.Message, "WebInterface", LogLevel.Warning, nameof(LogViewer), exp);
			ErrorMessage = exp.Message;
			ErrorMessageChanged?.Invoke();
			return false;
		}
	}

	private static string ReadText(FileStream stream, long start, long end)
	{
		var buffer = new byte[end - start];
		stream.Position = start;
		stream.ReadExactly(buffer);
		return Encoding.UTF8.GetString(buffer);
	}

	private static List<string> SplitLines(string text)
		=> text.Length == 0 ? new List<string>() : text.TrimEnd('\n').Split('\n').Select(line => line.TrimEnd('\r')).ToList();
}
