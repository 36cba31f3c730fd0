/*
 * Shows the log files of CommonBodeDefinitions.PathToLog in a Blazor component: the user picks a
 * file from three groups, reads it in chunks, filters and colors lines, exports it, zips the
 * latest backups or clears it. All reading goes through the shared HelperConfiguration.LogViewer
 * reader. Older chunks are prepended when JavaScript reports a scroll to the top or a load button
 * is pressed. Newer lines are appended when the FileSystemWatcher sees the active file change
 * while auto-scroll is on. Handlers share logEntriesList, blockScrollLoading and
 * scrollBottomAfterRender, and the JavaScript scroll hook is registered only after the first
 * render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SolbeLor.BaseCommon;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using HelperConfiguration = SolbeLor.Embedded.Helper.Configuration;
using FileAccess = System.IO.FileAccess;

namespace SolbeLor.Embedded.WebInterface.Components;

public class LogViewerSection : ComponentBase, IDisposable
{
	/// <summary>
	/// Named global event that carries file-change notifications from OnFileChanged and
	/// ClearLogFile to handleFileChangeHandler, which then calls OnFileChangeReadAutoScroll. It is
	/// created and subscribed in OnInitializedAsync and is null before that, hence the ?. at its
	/// raise sites.
	/// </summary>
	private GlobalEvent handleFileChange;

	private GlobalEventHandler handleFileChangeHandler;

	/// <summary>
	/// Document height read just before older lines are prepended in HandleOnScroll; the growth
	/// measured afterwards gives the offset that keeps the same line in view.
	/// </summary>
	private int scrollHeight;

	/// <summary>
	/// Reference to the output div, captured by AddElementReferenceCapture while rendering; it only
	/// has a value after the first render, which is why OnAfterRenderAsync is where it gets passed
	/// to onThrottleScroll.
	/// </summary>
	private ElementReference logScrollBox;

	private DotNetObjectReference<LogViewerSection> selfReference;

	/// <summary>
	/// One-shot request to scroll the page to the bottom; set by code that appends or reloads
	/// lines, then consumed and reset in OnAfterRenderAsync after the next render.
	/// </summary>
	private bool scrollBottomAfterRender;

	/// <summary>
	/// When true, HandleOnScroll ignores a scroll-to-top report. Actions that move the view
	/// themselves (filtering, coloring, scroll to top, file change) set it, and the next report
	/// that is not at the top clears it.
	/// </summary>
	private bool blockScrollLoading;

	/// <summary>
	/// Lines shown in the output box, oldest first: chunks from ReadLogFileFromBottom are inserted
	/// at index 0 and auto-scroll reads are appended at the end.
	/// </summary>
	private List<string> logEntriesList = new ();

	/// <summary>
	/// Every file name found in the log directory at initialization, mapped to the display name
	/// shown in the select; the three dictionaries below are filtered and sorted subsets of it, one
	/// per select group.
	/// </summary>
	private Dictionary<string, string> logFilesDictionary = new ();

	private Dictionary<string, string> logFilesDictionaryActive = new ();

	private Dictionary<string, string> logFilesDictionaryArchived = new ();

	private Dictionary<string, string> logFilesDictionaryInit = new ();

	/// <summary>
	/// File name, relative to CommonBodeDefinitions.PathToLog, that the reader, the watcher filter,
	/// export and clear all work on; it starts as the system log.
	/// </summary>
	private string ActiveLogFile { get; set; } = CommonBodeDefinitions.SystemLogFileName;

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Called from JavaScript through the hook registered in OnAfterRenderAsync. A chunk is loaded
	/// only when the view is at the top, the file is not fully read and loading is not blocked; any
	/// report away from the top re-enables loading.
	/// </summary>
	[JSInvokable]
	public async Task HandleOnScroll(bool isAtTop)
	{
		if (!isAtTop || HelperConfiguration.LogViewer.FileReadFully || blockScrollLoading)
		{
			if (!isAtTop)
			{
				blockScrollLoading = false;
			}

			return;
		}

		// The watcher is paused while older lines are prepended, so an append from
		// OnFileChangeReadAutoScroll cannot run in between; at the end it is restored to match
		// autoScrollEnabled.
		watcher.EnableRaisingEvents = false;
		scrollHeight = await JsRuntimeService.InvokeAsync<int>("GetWindowHeight").ConfigureAwait(continueOnCapturedContext: false);
		LoadMoreLines();
		await InvokeAsync(StateHasChanged).ConfigureAwait(continueOnCapturedContext: false);
		// Keeps the same line in view: with a height of 2000 before and 3500 after loading, the
		// page scrolls to 1500, which is the height added above the old top.
		var newHeight = await JsRuntimeService.InvokeAsync<int>("GetWindowHeight").ConfigureAwait(continueOnCapturedContext: false);
		await JsRuntimeService.InvokeVoidAsync("ScrollToPosition", newHeight - scrollHeight).ConfigureAwait(continueOnCapturedContext: false);
		Log.Write(() => "HandleOnScroll: isAtTop = " + isAtTop, "WebInterface", LogLevel.Debug, this);
		watcher.EnableRaisingEvents = autoScrollEnabled;
	}

	[Inject]
	private IJSRuntime JsRuntimeService { get; set; }

	private string SelectedLogFile { get; set; }

	private bool LogViewerZipButtonLockState { get; set; }

	private LogFilesSelectionHelper CurrentLogFiles { get; set; }

	private async Task FilterChanged(ChangeEventArgs e)
	{
		// Filtering can shrink the list so the view lands at the top; blocking stops that from
		// loading older lines until the user scrolls away from the top.
		blockScrollLoading = true;
		// A null value becomes an empty filter, which matches every line because string.Contains
		// with an empty string returns true.
		logFilterValue = e.Value?.ToString() ?? string.Empty;
		await InvokeAsync(StateHasChanged).ConfigureAwait(continueOnCapturedContext: false);
	}

	private async Task ChangeColoredEntries()
	{
		// The position is read before toggling and written back after the re-render, so switching
		// colors leaves the view where it was; the block then stops this scroll, made by the code
		// itself, from loading lines.
		var currentHeight = await JsRuntimeService.InvokeAsync<double>("GetScrollPosition").ConfigureAwait(continueOnCapturedContext: false);
		coloredEntriesEnabled = !coloredEntriesEnabled;
		await InvokeAsync(StateHasChanged).ConfigureAwait(continueOnCapturedContext: false);
		await JsRuntimeService.InvokeVoidAsync("ScrollToPosition", currentHeight).ConfigureAwait(continueOnCapturedContext: false);
		blockScrollLoading = true;
		Log.Write(() => "coloredEntriesEnabled = " + coloredEntriesEnabled, "WebInterface", LogLevel.Verbose, this);
	}

	private async Task HandleScrollToTop()
	{
		// Set before scrolling so the top-scroll report that follows does not prepend a chunk.
		blockScrollLoading = true;
		await JsRuntimeService.InvokeVoidAsync("ScrollToPosition", 0).ConfigureAwait(continueOnCapturedContext: false);
	}

	[Inject]
	private SolbeLor.Embedded.WebInterface.Helper.IUpdateService UpdateService { get; set; }

	[Inject]
	private Blazorise.INotificationService NotificationService { get; set; }

	[Inject]
	private SolbeLor.Embedded.WebInterface.Helper.SettingsService SettingsService { get; set; }

	/// <summary>
	/// Builds a display name for a file that none of the fixed names in OnInitializedAsync matched.
	/// It looks for a LogConfiguration entry whose LogFilename has the same first dot segment and
	/// returns its LoggerName. When the file's second segment is exactly eight digits, that segment
	/// is added as a date in yyyy-MM-dd form. With no matching entry, or on any exception, the file
	/// name itself is returned.
	/// </summary>
	string GetLogName(string logfile)
	{
		try
		{
			var regPattern = new Regex("^\\d{8}$");
			var LogSettings = (from l in this.SettingsService.CurrentSettings.LogConfiguration.Values
			where l.LogFilename.Split('.').First() == logfile.Split('.').First()
			select l).ToArray();

			if (LogSettings.Length == 0)
			{
				return logfile;
			}

			var loggerName = LogSettings.First().LoggerName;
			// For 'app.3.log' the second segment '3' is not eight digits, so the logger name
			// stands alone. For a name without a dot, Skip(1).First() throws, and eight digits
			// that do not form a valid date make ParseExact throw; both cases end in the catch,
			// which returns the file name.
			if (regPattern.IsMatch(logfile.Split('.').Skip(1).First()))
			{
				var date = DateTime.ParseExact(logfile.Split('.').Skip(1).First(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
				loggerName += $" ({date:yyyy-MM-dd})";
			}

			return loggerName;
		}
		catch (Exception ex)
		{
			Log.Write(() => "GetLogName : " + logfile + " has no LoggerName", "WebInterface", LogLevel.Debug, this, ex);
			return logfile;
		}
	}

	private bool clearLogFileConfirm;

	private bool autoScrollEnabled;

	/// <summary>
	/// Fraction of the active file already read, counting from its end: with LogFileSize 1000 and
	/// LogFilePositionReadFromBottom 400 it is 0.6; how it is displayed depends on the
	/// _ofLogFileLoaded format.
	/// </summary>
	static double LoadedPercentage
	{
		get
		{
			return (double)(HelperConfiguration.LogViewer.LogFileSize - HelperConfiguration.LogViewer.LogFilePositionReadFromBottom) / (double)HelperConfiguration.LogViewer.LogFileSize;
		}
	}

	/// <summary>
	/// Wires the file-change path (watcher, then handleFileChange, then
	/// OnFileChangeReadAutoScroll). It then names and groups the files in the log directory and
	/// loads the first buffer of ActiveLogFile. Finally it calls ChangeAutoScroll, which turns
	/// auto-scroll and the watcher on because the flag starts false.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		handleFileChange = new GlobalEvent(this, "handleFileChange");
		handleFileChangeHandler = new GlobalEventHandler(this, _ =>
		{
			OnFileChangeReadAutoScroll();
		}, 100, false);
		handleFileChange.Subscribe(handleFileChangeHandler);
		watcher.NotifyFilter = (NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.Size);
		watcher.Changed += new FileSystemEventHandler(OnFileChanged);
		// Events stay off until ChangeAutoScroll enables them at the end of this method; the
		// filter limits notifications to the active file.
		watcher.EnableRaisingEvents = false;
		watcher.Filter = ActiveLogFile ?? string.Empty;
		// Grouping patterns: 'name.log' is current and 'name.3.log' is archived. A name containing
		// syslog as a whole word is also current unless it fits the archive pattern. Any name
		// containing boardinit as a whole word goes only to the startup group.
		var patternActive = "^[A-Za-z0-9]+\\.log$";
		var patternArchive = "^[A-Za-z0-9]+\\.\\d+\\.log$";
		var patternSyslog = "\\bsyslog\\b";
		var patternInit = "\\bboardinit\\b";
		// Fixed files get display names from CommonBode500Definitions, checked in this order with
		// the first match winning. The system log and system error log must match exactly, the
		// others only need to contain the defined name, and anything else falls back to
		// GetLogName.
		foreach (var text in Directory.GetFiles(CommonBodeDefinitions.PathToLog).Select(Path.GetFileName).Where(s => s != null)
			.ToList())
		{
			if (text != null)
			{
				string name;
				if (text.Equals(CommonBodeDefinitions.SystemLogFileName))
				{
					name = CommonBode500Definitions.SystemLogFileNameLogViewer;
				}
				else if (text.Equals(CommonBodeDefinitions.SystemErrorLogFileName))
				{
					name = CommonBode500Definitions.SystemErrorLogFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.BoardInitLogFileName))
				{
					name = CommonBode500Definitions.BoardInitResultsFileNameLogViewerPart1;
				}
				else if (text.Contains(CommonBodeDefinitions.BoardInitLogFileNameStartup))
				{
					name = CommonBode500Definitions.BoardInitResultsFileNameLogViewerPart2;
				}
				else if (text.Contains(CommonBodeDefinitions.RemoteMeasurementLogFileName))
				{
					name = CommonBode500Definitions.RemoteMeasurementFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.LogBackupLogFileName))
				{
					name = CommonBode500Definitions.LogBackupFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.ManagementHostLogFileName))
				{
					name = CommonBode500Definitions.ManagementHostFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.ProcessWatcherLogFileName))
				{
					name = CommonBode500Definitions.ProcessWatcherFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.SystemConfigurationLogFileName))
				{
					name = CommonBode500Definitions.SystemConfigurationFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.WebInterfaceLogFileName))
				{
					name = CommonBode500Definitions.WebInterfaceFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.LocalMeasurementLogFileName))
				{
					name = CommonBode500Definitions.LocalMeasurementFileNameLogViewer;
				}
				else if (text.Contains(CommonBodeDefinitions.UpdateWatcherLogFileName))
				{
					name = CommonBode500Definitions.UpdateWatcherFileNameLogViewer;
				}
				else
				{
					name = this.GetLogName(text);
				}

				// Directory.GetFiles returns each name in the folder once, so Add never meets a
				// duplicate key here.
				logFilesDictionary.Add(text, name);
			}
		}

		// A name that fits none of the patterns, such as 'my-app.log' with its hyphen, lands in no
		// group and is not offered in the select, although it stays in CurrentLogFiles.Files.
		this.logFilesDictionaryActive = this.logFilesDictionary
			.Where(i => (Regex.IsMatch(i.Key, patternActive, RegexOptions.IgnoreCase) || Regex.IsMatch(i.Key, patternSyslog, RegexOptions.IgnoreCase)) && !Regex.IsMatch(i.Key, patternInit, RegexOptions.IgnoreCase) && !Regex.IsMatch(i.Key, patternArchive, RegexOptions.IgnoreCase))
			.OrderBy(i => i.Value, StringComparer.InvariantCultureIgnoreCase)
			.ToDictionary(i => i.Key, i => i.Value);
		this.logFilesDictionaryArchived = this.logFilesDictionary
			.Where(i => Regex.IsMatch(i.Key, patternArchive, RegexOptions.IgnoreCase) && !Regex.IsMatch(i.Key, patternInit, RegexOptions.IgnoreCase))
			.OrderBy(i => i.Value, StringComparer.InvariantCultureIgnoreCase)
			.ToDictionary(i => i.Key, i => i.Value);
		logFilesDictionaryInit = logFilesDictionary
			.Where(i => Regex.IsMatch(i.Key, patternInit, RegexOptions.IgnoreCase))
			.OrderBy(i => i.Value, StringComparer.InvariantCultureIgnoreCase)
			.ToDictionary(i => i.Key, i => i.Value);
		// CurrentLogFiles keeps the unsorted, ungrouped list; BuildRenderTree binds only its
		// SelectedId.
		var list = new List<(string Key, string Value)>();
		foreach (var logfile in logFilesDictionary)
		{
			list.Add((logfile.Key, logfile.Value));
		}

		CurrentLogFiles = new LogFilesSelectionHelper
		{
			SelectedId = ActiveLogFile,
			Files = list
		};
		// Replaces the shown lines with the first buffer the shared reader returns for this file;
		// LoadedPercentage and FileReadFully then refer to it.
		logEntriesList = HelperConfiguration.LogViewer.DefineNewLogFileReadFirstLogBuffer(ActiveLogFile, true);
		// HandleError is chained onto the shared callback and removed in Dispose; Delegate.Remove
		// matches on target and method, so the new Action created there removes this one.
		HelperConfiguration.LogViewer.ErrorMessageChanged = (Action)Delegate.Combine(HelperConfiguration.LogViewer.ErrorMessageChanged, new Action(HandleError));
		// autoScrollEnabled starts false, so this toggle turns auto-scroll on, appends any newer
		// lines and enables the watcher.
		await ChangeAutoScroll().ConfigureAwait(continueOnCapturedContext: false);
		Log.Write(() => string.Format(Configuration._ComponentInitialized, nameof(LogViewerSection)), "WebInterface", LogLevel.Verbose, this);
	}

	private void HandleError()
	{
		// Raised through LogViewer.ErrorMessageChanged; shows the reader's current ErrorMessage as
		// an error notification.
		NotificationService.Error(HelperConfiguration.LogViewer.ErrorMessage, ErrorHandling.LogViewerError);
	}

	/// <summary>
	/// On the first render this registers the JavaScript scroll hook. The hook needs logScrollBox,
	/// captured during rendering, and a DotNetObjectReference so the script can call
	/// HandleOnScroll. Later renders only carry out a pending scroll to the bottom.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			await JsRuntimeService.InvokeVoidAsync("ScrollToBottom").ConfigureAwait(continueOnCapturedContext: false);
			selfReference = DotNetObjectReference.Create(this);
			await JsRuntimeService.InvokeVoidAsync("onThrottleScroll", logScrollBox, selfReference, 500).ConfigureAwait(continueOnCapturedContext: false);
			Log.Write(() => string.Format(Configuration._ComponentInitialized, "FileSystemWatcher"), "WebInterface", LogLevel.Verbose, this);
			// Reloads the active file; this sets scrollBottomAfterRender, so the check below runs
			// in the same pass and scrolls to the bottom again.
			LogFileSelectionChanged(ActiveLogFile);
		}

		if (scrollBottomAfterRender)
		{
			await JsRuntimeService.InvokeVoidAsync("ScrollToBottom").ConfigureAwait(continueOnCapturedContext: false);
			// Reset after scrolling, so later renders such as a filter keystroke keep the user's
			// position.
			scrollBottomAfterRender = false;
		}
	}

	/// <summary>
	/// Releases the JavaScript object reference, the watcher and the error callback only when
	/// disposing is true; the log line is written in both cases.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		Log.Write(() => string.Format(Configuration._ComponentDisposed, "LogViewerSection"), "WebInterface", LogLevel.Verbose, this);
		if (!disposing)
		{
			return;
		}

		selfReference?.Dispose();
		watcher.Dispose();
		HelperConfiguration.LogViewer.ErrorMessageChanged = (Action)Delegate.Remove(HelperConfiguration.LogViewer.ErrorMessageChanged, new Action(HandleError));
	}

	/// <summary>
	/// Handles the raw change event of the select. A value that is not a string falls back to the
	/// first file in the Actual group, and that call throws InvalidOperationException if the group
	/// is empty.
	/// </summary>
	private void LogNameSelectionChanged(ChangeEventArgs e)
	{
		var text = e.Value as string;
		if (text == null)
		{
			text = logFilesDictionaryActive.First().Key;
			Log.Write(() => "ActiveLogFile = " + ActiveLogFile, "WebInterface", LogLevel.Warning, this);
		}

		LogFileSelectionChanged(text);
	}

	/// <summary>
	/// Re-points the shared LogViewer reader at this file. Loading uses LogViewer state, so after
	/// this call it acts on the new file.
	/// </summary>
	private void LogFileSelectionChanged(string fileName)
	{
		// Set first, so the scroll caused by reloading does not prepend a chunk of the new file on
		// top.
		blockScrollLoading = true;
		ActiveLogFile = fileName;
		logEntriesList = HelperConfiguration.LogViewer.DefineNewLogFileReadFirstLogBuffer(ActiveLogFile, true);
		scrollBottomAfterRender = true;
		// The watcher follows the new file, so only changes to it reach OnFileChanged.
		watcher.Filter = ActiveLogFile ?? string.Empty;
		SelectedLogFile = ActiveLogFile;
		Log.Write(() => "ActiveLogFile = " + ActiveLogFile, "WebInterface", LogLevel.Verbose, this);
	}

	/// <summary>
	/// Reads the whole active file as text and passes it, with the file name, to the FileSave
	/// script function.
	/// </summary>
	private async Task ExportLogFileAsync()
	{
		var text = await File.ReadAllTextAsync(Path.Combine(CommonBodeDefinitions.PathToLog, ActiveLogFile)).ConfigureAwait(continueOnCapturedContext: false);
		await JsRuntimeService.InvokeVoidAsync("FileSave", text, ActiveLogFile).ConfigureAwait(continueOnCapturedContext: false);
		Log.Write(() => "ExportLogFileAsync = " + ActiveLogFile, "WebInterface", LogLevel.Debug, this);
	}

	/// <summary>
	/// Raises TriggerLogFilesBackupEvent to request a log backup and waits for the backup-done
	/// event. It then zips the newest two backup archives into a timestamped file under
	/// PathToLogTemp and sends that file, base64-encoded, to the FileSaveZip script function.
	/// Afterwards it deletes the temporary file. The zip button is disabled at the start and
	/// re-enabled on each reported outcome.
	/// </summary>
	private async Task ExportLogFilesAsZipAsync()
	{
		await this.SetZipButtonState(false).ConfigureAwait(continueOnCapturedContext: false);
		List<string> fileNames = null;
		var backupLogFilesEvent = new GlobalSystemEvent(CommonBodeDefinitions.LogFilesBackupDoneEventId);
		// The handler is attached before the trigger is raised, so a completion that arrives at
		// once is not missed. It is detached after the wait whether or not it fired.
		backupLogFilesEvent.Raised += OnLogFilesBackupDone;
		TriggerLogFilesBackupEvent.Raise();
		// Waits, with the limits 15000 and 50 passed to WaitUntilAsync, until ResultsWereSet sees
		// fileNames assigned; if the wait ends without that, fileNames stays null and the error
		// branch runs.
		await CommonExtensions.WaitUntilAsync(ResultsWereSet, 15000, 50).ConfigureAwait(continueOnCapturedContext: false);
		backupLogFilesEvent.Raised -= OnLogFilesBackupDone;
		if (fileNames == null)
		{
			Log.Write(() => string.Format(Configuration.ActionFailed, "ExportLogFilesAsZipAsync"), "WebInterface", LogLevel.Error, this);
			await NotificationService.Error(string.Format(Configuration.ActionFailed, Configuration.ExportLogZip), Configuration.Error).ConfigureAwait(continueOnCapturedContext: false);
			await SetZipButtonState(enabled: true).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}

		var zipFile = new ZipFile();
		string exportFileName;
		string exportFilePath;
		try
		{
			foreach (var fileName in fileNames)
			{
				// FileShare.ReadWrite lets the backup be opened even while another handle has it
				// open for writing. The buffer is sized to the file length and filled with
				// ReadExactly, then added under the bare file name.
				var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				try
				{
					var buffer = new MemoryStream();
					buffer.SetLength(fs.Length);
					fs.ReadExactly(buffer.GetBuffer(), 0, (int)fs.Length);
					zipFile.AddEntry(Path.GetFileName(fileName), buffer);
				}
				finally
				{
					if (fs != null)
					{
						await fs.DisposeAsync();
					}
				}
			}

			// The name has the form logfileExport.yyyy-MM-dd_HH-mm-ss.zip in local time, so
			// exports started in different seconds get different files.
			exportFileName = "logfileExport" + "." + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip";
			exportFilePath = Path.Combine(CommonBodeDefinitions.PathToLogTemp, exportFileName);
			zipFile.Save(exportFilePath);
		}
		catch (Exception ex)
		{
			// Any failure while reading a backup or saving the zip is logged and reported, and the
			// button is unlocked before returning.
			Log.Write(() => string.Format(Configuration.ActionFailed, "ExportLogFilesAsZipAsync"), "WebInterface", LogLevel.Error, this);
			Log.Write(() => ex.Message, "WebInterface", LogLevel.Error, this);
			await NotificationService.Error(string.Format(Configuration.ActionFailed, Configuration.ExportLogZip), Configuration.Error).ConfigureAwait(continueOnCapturedContext: false);
			await SetZipButtonState(enabled: true).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}

		var ms = new MemoryStream();
		try
		{
			var fileStream = new FileStream(exportFilePath, FileMode.Open, FileAccess.Read);
			try
			{
				var result = string.Empty;
				// The saved zip is read back whole; an empty read leaves result as an empty
				// string, which is still passed to FileSaveZip.
				var DataAsArrayBuffer = new byte[fileStream.Length];
				var length = fileStream.Read(DataAsArrayBuffer, 0, (int)fileStream.Length);
				if (length != 0)
				{
					ms.Write(DataAsArrayBuffer, 0, (int)fileStream.Length);
					result = Convert.ToBase64String(ms.ToArray());
				}

				await JsRuntimeService.InvokeVoidAsync("FileSaveZip", result, exportFileName).ConfigureAwait(continueOnCapturedContext: false);
				try
				{
					// The temporary zip is removed after the download has been handed to the
					// browser; a failed delete is only logged as a warning and does not change the
					// success message.
					File.Delete(exportFilePath);
				}
				catch (Exception ex2)
				{
					Log.Write(() => ex2.Message, "WebInterface", LogLevel.Warning, this);
				}

				Log.Write(() => string.Format(Configuration.ActionSuccess, "ExportLogFilesAsZipAsync"), "WebInterface", LogLevel.Debug, this);
				await NotificationService.Success(string.Format(Configuration.ActionSuccess, Configuration.ExportLogZip), Configuration.LogViewerInfo).ConfigureAwait(continueOnCapturedContext: false);
				await SetZipButtonState(enabled: true).ConfigureAwait(continueOnCapturedContext: false);
			}
			finally
			{
				if (fileStream != null)
				{
					await fileStream.DisposeAsync();
				}
			}
		}
		finally
		{
			if (ms != null)
			{
				await ms.DisposeAsync();
			}
		}

		// Takes at most two zip files with the latest LastWriteTime. An empty folder gives an
		// empty list, which still counts as a result and produces an empty zip.
		void OnLogFilesBackupDone(object sender, EventArgs<object> args)
		{
			var backupDirectory = new DirectoryInfo(CommonBodeDefinitions.PathToLogFileBackup);
			var backupFiles = backupDirectory.GetFiles("*.zip", SearchOption.TopDirectoryOnly);
			// Ordered descending by LastWriteTime, so Take(2) keeps the latest two.
			var selectedFiles = backupFiles.OrderByDescending(fi => fi.LastWriteTime).Take(2).ToList();
			var names = new List<string>();
			if (selectedFiles.Count > 0)
			{
				names.Add(selectedFiles[0].FullName);
			}

			if (selectedFiles.Count > 1)
			{
				names.Add(selectedFiles[1].FullName);
			}

			// fileNames is a captured local of the enclosing method, so this assignment is what
			// ResultsWereSet sees to end the wait.
			fileNames = names;
		}

		bool ResultsWereSet()
		{
			return fileNames != null;
		}
	}

	/// <summary>
	/// Stores the inverse of enabled in LogViewerZipButtonLockState, which feeds the button's
	/// disabled attribute, and re-renders through InvokeAsync because callers may run outside the
	/// renderer's context.
	/// </summary>
	private async Task SetZipButtonState(bool enabled)
	{
		LogViewerZipButtonLockState = !enabled;
		await InvokeAsync(StateHasChanged).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// Static, so every instance of the component raises the same trigger event.
	/// </summary>
	private static readonly GlobalSystemEvent TriggerLogFilesBackupEvent = new GlobalSystemEvent(CommonBodeDefinitions.LogFilesBackupTriggerEventId);

	/// <summary>
	/// Prepends the next older chunk from the shared reader, with the LogNewEntriesMessage marker
	/// placed between the chunk and the lines already shown. Any old marker is removed first, so
	/// only one remains. Example: [B, marker, C] becomes [B, C], then [marker, B, C], then [new
	/// chunk, marker, B, C].
	/// </summary>
	private void LoadMoreLines()
	{
		if (logEntriesList.Contains(Configuration.LogNewEntriesMessage))
		{
			var index = logEntriesList.IndexOf(Configuration.LogNewEntriesMessage);
			logEntriesList.RemoveAt(index);
		}

		logEntriesList.Insert(0, Configuration.LogNewEntriesMessage);
		logEntriesList.InsertRange(0, HelperConfiguration.LogViewer.ReadLogFileFromBottom());
	}

	/// <summary>
	/// Keeps prepending chunks until the reader reports FileReadFully, without inserting the
	/// marker, then asks for a scroll to the bottom.
	/// </summary>
	private void LoadWholeLogFile()
	{
		while (!HelperConfiguration.LogViewer.FileReadFully)
		{
			logEntriesList.InsertRange(0, HelperConfiguration.LogViewer.ReadLogFileFromBottom());
		}

		scrollBottomAfterRender = true;
		Log.Write(() => string.Format(Configuration.ActionSuccess, "LoadWholeLogFile"), "WebInterface", LogLevel.Verbose, this);
	}

	/// <summary>
	/// Clears the active file through SystemEventHelper and closes the confirmation. After 500 ms
	/// it reloads the first buffer and raises handleFileChange, whose handler re-renders through
	/// OnFileChangeReadAutoScroll.
	/// </summary>
	private void ClearLogFile()
	{
		HelperConfiguration.Helper.SystemEventHelper.ClearLogFile(Path.Combine(CommonBodeDefinitions.PathToLog, ActiveLogFile));
		clearLogFileConfirm = false;
		Task.Delay(500).ContinueWith(delegate(Task _)
		{
			logEntriesList = HelperConfiguration.LogViewer.DefineNewLogFileReadFirstLogBuffer(ActiveLogFile, true);
			handleFileChange?.RaiseDelayed(this);
			NotificationService.Success(Configuration.ClearLogMessage, Configuration.LogViewerInfo);
			Log.Write(() => string.Format(Configuration.ActionSuccess, "ClearLogFile"), "WebInterface", LogLevel.Verbose, this);
		});
	}

	/// <summary>
	/// Toggles auto-scroll. Turning it on first appends the lines written since the last read and
	/// renders them, then enables the watcher; turning it off only stops the watcher.
	/// </summary>
	private async Task ChangeAutoScroll()
	{
		autoScrollEnabled = !autoScrollEnabled;
		if (autoScrollEnabled)
		{
			logEntriesList.AddRange(HelperConfiguration.LogViewer.ReadLogFileAutoScroll());
			scrollBottomAfterRender = true;
			await InvokeAsync(StateHasChanged).ConfigureAwait(continueOnCapturedContext: false);
			watcher.EnableRaisingEvents = true;
		}
		else
		{
			watcher.EnableRaisingEvents = false;
		}

		Log.Write(() => "autoScrollEnabled = " + autoScrollEnabled, "WebInterface", LogLevel.Verbose, this);
	}

	/// <summary>
	/// Runs on a watcher thread. Only Changed notifications are passed on, through
	/// handleFileChange; created, deleted and renamed ones are dropped.
	/// </summary>
	private void OnFileChanged(object sender, FileSystemEventArgs e)
	{
		if (e.ChangeType != WatcherChangeTypes.Changed)
		{
			return;
		}

		handleFileChange?.RaiseDelayed(this);
	}

	/// <summary>
	/// Appends the lines the reader returns for the auto-scroll position, asks for a scroll to the
	/// bottom and re-renders through InvokeAsync, because this can be reached from event threads
	/// rather than the renderer.
	/// </summary>
	private void OnFileChangeReadAutoScroll()
	{
		logEntriesList.AddRange(HelperConfiguration.LogViewer.ReadLogFileAutoScroll());
		scrollBottomAfterRender = true;
		InvokeAsync(StateHasChanged);
		Log.Write(() => "OnFileChanged", "WebInterface", LogLevel.Trace, this);
	}

	/// <summary>
	/// Copies every file of sourceDir into destinationDir, creating that directory if needed, and
	/// recurses into subdirectories when recursive is true; FileInfo.CopyTo throws if a target file
	/// already exists. The subdirectory list is read before the destination is created, so a
	/// destination that this call creates inside the source is not in that list.
	/// </summary>
	private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
	{
		var sourceDirectory = new DirectoryInfo(sourceDir);
		if (!sourceDirectory.Exists)
		{
			throw new DirectoryNotFoundException("Source directory not found: " + sourceDirectory.FullName);
		}

		var subDirectories = sourceDirectory.GetDirectories();
		Directory.CreateDirectory(destinationDir);
		foreach (var file in sourceDirectory.GetFiles())
		{
			var targetFilePath = Path.Combine(destinationDir, file.Name);
			file.CopyTo(targetFilePath);
		}

		if (recursive)
		{
			foreach (var subDirectory in subDirectories)
			{
				var newDestinationDir = Path.Combine(destinationDir, subDirectory.Name);
				CopyDirectory(subDirectory.FullName, newDestinationDir, true);
			}
		}
	}

	/// <summary>
	/// Builds the page from five cards: file selection with a filter, a second filter card hidden
	/// by display:none, the log output with its controls, export, and clear. Each position has a
	/// fixed literal sequence number, and the helper methods open regions so their own numbering
	/// restarts and they can be placed twice.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "col-12 normal-div");
		builder.OpenElement(2, "h4");
		builder.AddAttribute(3, "id", "logViewerSectionHeadingText");
		builder.AddMarkupContent(4, "<span class=\"las la-search heading-section-icon\"></span>\n\t\t");
		builder.AddContent(5, Configuration.LogViewerMainHeading);
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "id", "logViewerSectionSelectLogSection");
		builder.AddAttribute(12, "class", "card col-12 custom-card log-card");
		builder.OpenElement(13, "div");
		builder.AddAttribute(14, "class", "card-body");
		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "row");
		builder.OpenElement(17, "div");
		builder.AddAttribute(18, "class", "col-5 custom-card-header");
		builder.OpenElement(19, "h6");
		builder.AddAttribute(20, "id", "logViewerSectionSelectLogHeadingText");
		builder.OpenElement(21, "strong");
		builder.AddContent(22, Configuration.SelectLogHeading);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(23, "div");
		builder.AddAttribute(24, "class", "col-7 custom-card-header");
		builder.OpenElement(25, "h6");
		builder.AddAttribute(26, "id", "logViewerSectionFilterHeadingText");
		builder.OpenElement(27, "strong");
		builder.AddContent(28, Configuration.FilterLogHeading);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(29, "div");
		builder.AddAttribute(30, "class", "row custom-card-content");
		builder.OpenElement(31, "div");
		builder.AddAttribute(32, "class", "col-4");
		builder.OpenElement(33, "div");
		builder.OpenComponent<Blazorise.Select<string>>(34);
		// Both the raw onchange handler and SelectedValueChanged lead to LogFileSelectionChanged;
		// SelectedValueChanged also stores the choice in CurrentLogFiles.
		builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, LogNameSelectionChanged));
		builder.AddAttribute(36, "SelectedValue", CurrentLogFiles.SelectedId);
		builder.AddAttribute(37, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, (string value) =>
		{
			CurrentLogFiles.SelectedId = value;
			LogFileSelectionChanged(value);
		}));
		builder.AddAttribute(38, "SelectedValueExpression", (Expression<Func<string>>)(() => CurrentLogFiles.SelectedId));
		builder.AddAttribute(39, "ChildContent", (RenderFragment)(selectBuilder =>
		{
			// The three groups get region numbers 0 to 2 within this child fragment.
			RenderSelectGroup(selectBuilder, 0, "Actual", logFilesDictionaryActive);
			RenderSelectGroup(selectBuilder, 1, "Archived", logFilesDictionaryArchived);
			RenderSelectGroup(selectBuilder, 2, "Startup", logFilesDictionaryInit);
		}));
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(40, "<div class=\"col-1\"></div>");
		builder.OpenElement(41, "div");
		builder.AddAttribute(42, "class", "col-7");
		builder.OpenElement(43, "div");
		builder.AddAttribute(44, "class", "row custom-card-content");
		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "col-9");
		RenderFilterInput(builder, 47, Configuration.FilterLogDesc);
		builder.CloseElement();
		builder.OpenElement(48, "div");
		builder.AddAttribute(49, "class", "col-3");
		RenderClearFilterButton(builder, 50);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(60, "div");
		builder.AddAttribute(61, "id", "logViewerSectionFilterSection");
		builder.AddAttribute(62, "class", "card col-12 custom-card log-card");
		builder.AddAttribute(63, "style", "display:none");
		builder.OpenElement(64, "div");
		builder.AddAttribute(65, "class", "card-body");
		builder.OpenElement(66, "div");
		builder.AddAttribute(67, "class", "row custom-card-header");
		builder.OpenElement(68, "h6");
		builder.AddAttribute(69, "id", "logViewerSectionFilterHeadingText");
		builder.OpenElement(70, "strong");
		builder.AddContent(71, Configuration.FilterLogHeading);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(72, "div");
		builder.AddAttribute(73, "class", "row custom-card-content");
		builder.OpenElement(74, "div");
		builder.AddAttribute(75, "class", "col-4");
		builder.OpenElement(76, "span");
		builder.AddAttribute(77, "id", "logViewerSectionFilterDescText");
		builder.AddAttribute(78, "class", "panel-sub-head align-vertical-center-log");
		builder.AddContent(79, Configuration.FilterLogDesc);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(80, "div");
		builder.AddAttribute(81, "class", "col-5");
		RenderFilterInput(builder, 82, Configuration.FilterLogPlaceholder);
		builder.CloseElement();
		builder.OpenElement(83, "div");
		builder.AddAttribute(84, "class", "col-3");
		RenderClearFilterButton(builder, 85);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(100, "div");
		builder.AddAttribute(101, "id", "logViewerSectionFileContentSection");
		builder.AddAttribute(102, "class", "card col-12 custom-card log-card");
		builder.OpenElement(103, "div");
		builder.AddAttribute(104, "class", "card-body logbox overflow-auto");
		builder.AddAttribute(105, "id", "logbox-scroll");
		builder.OpenElement(106, "div");
		builder.AddAttribute(107, "class", "row custom-card-header");
		builder.OpenElement(108, "h6");
		builder.AddAttribute(109, "id", "logViewerSectionFileContentHeadingText");
		builder.OpenElement(110, "strong");
		builder.AddContent(111, Configuration.LogContent);
		builder.CloseElement();
		// The muted 'filtered' note appears whenever any filter text is set.
		if (logFilterValue != string.Empty)
		{
			builder.OpenElement(112, "span");
			builder.AddAttribute(113, "id", "logViewerSectionFileContentHeadingTextMutedInfo");
			builder.AddAttribute(114, "class", "text-muted");
			builder.AddContent(115, Configuration.FilteredInfoText);
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(116, "div");
		builder.AddAttribute(117, "class", "custom-card-content");
		builder.OpenElement(118, "div");
		builder.AddAttribute(119, "class", "row justify-content-start");
		builder.OpenElement(120, "div");
		builder.AddAttribute(121, "class", "col-3");
		builder.AddAttribute(122, "style", "display: flex; align-items: center; justify-content: left");
		builder.OpenElement(123, "button");
		builder.AddAttribute(124, "id", "logViewerSectionFileContentScrollToTopButton");
		builder.AddAttribute(125, "class", "btn btn-custom");
		builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleScrollToTop));
		builder.AddContent(127, Configuration.ScrollToTop);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(128, "div");
		builder.AddAttribute(129, "class", "col-4");
		builder.AddAttribute(130, "style", "display: flex; align-items: center; justify-content: center");
		builder.OpenElement(131, "p");
		builder.AddAttribute(132, "id", "logViewerSectionFileContentLoadingInfoText");
		builder.OpenElement(133, "strong");
		// With an empty list, the no-content text replaces the loaded fraction.
		if (logEntriesList.Any())
		{
			builder.AddContent(134, string.Format(Configuration._ofLogFileLoaded, LoadedPercentage));
		}
		else
		{
			builder.AddContent(135, Configuration.LogFileNoContent);
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(136, "div");
		builder.AddAttribute(137, "class", "col-5");
		builder.AddAttribute(138, "style", "display: flex; align-items: center; justify-content: right");
		builder.OpenElement(139, "button");
		builder.AddAttribute(140, "id", "logViewerSectionFileContentLoadNextSectionButton");
		builder.AddAttribute(141, "class", "btn btn-custom");
		builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreLines));
		builder.AddAttribute(143, "style", "margin-right: 10px;");
		builder.AddContent(144, Configuration.LoadNextSection);
		builder.CloseElement();
		builder.AddMarkupContent(145, "\n");
		builder.OpenElement(146, "button");
		builder.AddAttribute(147, "id", "logViewerSectionFileContentLoadWholeFileButton");
		builder.AddAttribute(148, "class", "btn btn-custom");
		builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWholeLogFile));
		builder.AddContent(150, Configuration.LoadWholeLogFile);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(151, "div");
		builder.AddAttribute(152, "id", "logViewerSectionFileContentOutput");
		builder.AddAttribute(153, "class", "col log-col border");
		builder.AddElementReferenceCapture(154, reference => logScrollBox = reference);
		builder.OpenElement(155, "samp");
		builder.AddAttribute(156, "style", "font-size: 12px");
		// The span id uses the index in the full list, so ids stay tied to a line's position while
		// a filter hides other lines.
		for (var index = 0; index < logEntriesList.Count; index++)
		{
			var entry = logEntriesList[index];
			// Case-insensitive substring filter; an empty filter shows every line.
			if (!entry.Contains(logFilterValue, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			var cssClass = "log-span";
			string style;
			// Colors are checked error first, then warning, then info, so a line holding both
			// '|WARN|' and 'Error@' is shown red. With coloring off, every line gets the secondary
			// text style.
			if (coloredEntriesEnabled && HelperConfiguration.LogViewer.ContainsAny(entry, errorCheckWords))
			{
				style = "white-space: pre-wrap; background-color: red; color: black;";
			}
			else if (coloredEntriesEnabled && HelperConfiguration.LogViewer.ContainsAny(entry, warningCheckWords))
			{
				style = "white-space: pre-wrap; background-color: yellow; color: black;";
			}
			else if (coloredEntriesEnabled && HelperConfiguration.LogViewer.ContainsAny(entry, infoCheckWords))
			{
				style = "white-space: pre-wrap; background-color: lightskyblue; color: black;";
			}
			else
			{
				cssClass = "text-secondary log-span";
				style = "white-space: pre-wrap;";
			}

			builder.OpenElement(157, "span");
			builder.AddAttribute(158, "id", "logViewerSectionFileContentOutputEntry-" + index);
			builder.AddAttribute(159, "class", cssClass);
			builder.AddAttribute(160, "style", style);
			// Only an entry that is exactly '<br/>' is emitted as markup; every other entry goes
			// through AddContent and is HTML-encoded.
			if (entry == "<br/>")
			{
				builder.AddMarkupContent(161, entry);
			}
			else
			{
				builder.AddContent(162, entry);
			}

			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(163, "div");
		builder.AddAttribute(164, "class", "row justify-content-start logviewer-content-row");
		builder.OpenElement(165, "div");
		builder.AddAttribute(166, "class", "col-4");
		builder.AddAttribute(167, "style", "display: flex; align-items: center; justify-content: left");
		builder.OpenElement(168, "button");
		builder.AddAttribute(169, "id", "logViewerSectionFileContentScrollToBottomButton");
		builder.AddAttribute(170, "class", "btn btn-custom");
		builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
		{
			await JsRuntimeService.InvokeVoidAsync("ScrollToBottom").ConfigureAwait(continueOnCapturedContext: false);
		}));
		builder.AddContent(172, Configuration.ScrollToBottom);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(173, "div");
		builder.AddAttribute(174, "class", "col-4");
		builder.AddAttribute(175, "style", "display: flex; align-items: center; justify-content: center");
		builder.OpenElement(176, "div");
		builder.AddAttribute(177, "class", "form-check");
		builder.OpenElement(178, "input");
		builder.AddAttribute(179, "class", "form-check-input");
		builder.AddAttribute(180, "type", "checkbox");
		builder.AddAttribute(181, "id", "logViewerSectionFileContentAutoScrollCheckboxInput");
		builder.AddAttribute(182, "value", "");
		// The checkbox reflects autoScrollEnabled, and each click calls ChangeAutoScroll, which
		// toggles the flag.
		builder.AddAttribute(183, "checked", autoScrollEnabled);
		builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeAutoScroll));
		builder.CloseElement();
		builder.AddMarkupContent(185, "\n");
		builder.OpenElement(186, "label");
		builder.AddAttribute(187, "class", "form-check-label");
		builder.AddAttribute(188, "for", "logViewerSectionFileContentAutoScrollCheckboxInput");
		builder.AddAttribute(189, "id", "logViewerSectionFileContentAutoScrollCheckboxText");
		builder.AddContent(190, Configuration.EnableAutoScroll);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(191, "div");
		builder.AddAttribute(192, "class", "col-4");
		builder.AddAttribute(193, "style", "display: flex; align-items: center; justify-content: right");
		builder.OpenElement(194, "div");
		builder.AddAttribute(195, "class", "form-check");
		builder.OpenElement(196, "input");
		builder.AddAttribute(197, "class", "form-check-input");
		builder.AddAttribute(198, "type", "checkbox");
		builder.AddAttribute(199, "id", "logViewerSectionFileContentColoredEntriesCheckboxInput");
		builder.AddAttribute(200, "value", "");
		builder.AddAttribute(201, "checked", coloredEntriesEnabled);
		builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeColoredEntries));
		builder.CloseElement();
		builder.AddMarkupContent(203, "\n");
		builder.OpenElement(204, "label");
		builder.AddAttribute(205, "class", "form-check-label");
		builder.AddAttribute(206, "for", "logViewerSectionFileContentColoredEntriesCheckboxInput");
		builder.AddAttribute(207, "id", "logViewerSectionFileContentColoredEntriesCheckboxText");
		builder.AddContent(208, Configuration.EnableColoredEntries);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(220, "div");
		builder.AddAttribute(221, "id", "logViewerSectionExportLogSection");
		builder.AddAttribute(222, "class", "card col-12 custom-card log-card");
		builder.OpenElement(223, "div");
		builder.AddAttribute(224, "class", "card-body");
		builder.OpenElement(225, "div");
		builder.AddAttribute(226, "class", "row custom-card-header");
		builder.OpenElement(227, "h6");
		builder.AddAttribute(228, "id", "logViewerSectionExportLogHeadingText");
		builder.OpenElement(229, "strong");
		builder.AddContent(230, Configuration.ExportLogHeading);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(231, "div");
		builder.AddAttribute(232, "class", "row custom-card-content");
		builder.OpenElement(233, "div");
		builder.AddAttribute(234, "class", "col-6");
		builder.OpenElement(235, "span");
		builder.AddAttribute(236, "id", "logViewerSectionExportLogDesc");
		builder.AddAttribute(237, "class", "panel-sub-head ");
		builder.AddContent(238, Configuration.ExportLogDesc);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(239, "div");
		builder.AddAttribute(240, "class", "col-6 logviewer-content-row");
		builder.OpenElement(241, "button");
		builder.AddAttribute(242, "id", "logViewerSectionExportLogButton");
		builder.AddAttribute(243, "class", "btn btn-custom");
		builder.AddAttribute(244, "style", "width: 210px");
		builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportLogFileAsync));
		builder.AddContent(246, Configuration.ExportLog);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(247, "div");
		builder.AddAttribute(248, "class", "row custom-card-content");
		builder.OpenElement(249, "div");
		builder.AddAttribute(250, "class", "col-6");
		builder.OpenElement(251, "span");
		builder.AddAttribute(252, "id", "logViewerSectionExportLogDesc");
		builder.AddAttribute(253, "class", "panel-sub-head ");
		builder.AddContent(254, Configuration.ExportLogZipDescription);
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(255, "div");
		builder.AddAttribute(256, "class", "col-6 logviewer-content-row");
		builder.OpenElement(257, "button");
		// LogViewerZipButtonLockState comes from SetZipButtonState and keeps the button disabled
		// while an export runs.
		builder.AddAttribute(258, "disabled", LogViewerZipButtonLockState);
		builder.AddAttribute(259, "id", "logViewerSectionExportAllLogZipButton");
		builder.AddAttribute(260, "class", "btn btn-custom");
		builder.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportLogFilesAsZipAsync));
		builder.AddAttribute(262, "style", "width: 210px");
		builder.AddContent(263, Configuration.ExportLogZip);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(280, "div");
		builder.AddAttribute(281, "id", "logViewerSectionClearLogSection");
		builder.AddAttribute(282, "class", "card col-12 custom-card log-card");
		builder.OpenElement(283, "div");
		builder.AddAttribute(284, "class", "card-body");
		builder.OpenElement(285, "div");
		builder.AddAttribute(286, "class", "row custom-card-header");
		builder.OpenElement(287, "h6");
		builder.AddAttribute(288, "id", "logViewerSectionClearLogHeadingText");
		builder.OpenElement(289, "strong");
		builder.AddContent(290, Configuration.ClearLogHeading);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(291, "div");
		builder.AddAttribute(292, "class", "row custom-card-content");
		builder.OpenElement(293, "div");
		builder.AddAttribute(294, "class", "col-8");
		// Clearing takes two clicks. The first button sets clearLogFileConfirm, which swaps in the
		// confirmation text and the Cancel and Confirm buttons; Confirm runs ClearLogFile, which
		// sets the flag back.
		if (!clearLogFileConfirm)
		{
			builder.OpenElement(295, "span");
			builder.AddAttribute(296, "id", "logViewerSectionClearLogDesc");
			builder.AddAttribute(297, "class", "panel-sub-head ");
			builder.AddContent(298, Configuration.ClearLogDesc);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(299, "span");
			builder.AddAttribute(300, "id", "logViewerSectionClearLogConfirmDesc");
			builder.AddAttribute(301, "class", "panel-sub-head ");
			// The confirmation shows the active file name, which is the file that gets cleared.
			builder.AddContent(302, string.Format(Configuration.ClearLogConfirmDesc, ActiveLogFile));
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.OpenElement(303, "div");
		builder.AddAttribute(304, "class", "col-4 logviewer-content-row");
		if (!clearLogFileConfirm)
		{
			builder.OpenElement(305, "button");
			builder.AddAttribute(306, "id", "logViewerSectionClearLogButton");
			builder.AddAttribute(307, "class", "btn btn-custom");
			builder.AddAttribute(308, "style", "width: 210px");
			builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
			{
				clearLogFileConfirm = true;
			}));
			builder.AddContent(310, Configuration.ClearLog);
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(311, "button");
			builder.AddAttribute(312, "id", "logViewerSectionClearLogCancelButton");
			builder.AddAttribute(313, "class", "btn btn-secondary");
			builder.AddAttribute(314, "style", "float: right");
			builder.AddAttribute(315, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
			{
				clearLogFileConfirm = false;
			}));
			builder.AddContent(316, Configuration.Cancel);
			builder.CloseElement();
			builder.AddMarkupContent(317, "\n");
			builder.OpenElement(318, "button");
			builder.AddAttribute(319, "id", "logViewerSectionClearLogConfirmButton");
			builder.AddAttribute(320, "class", "btn btn-danger");
			builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLogFile));
			builder.AddAttribute(322, "style", "float: right; margin-right: 20px;");
			builder.AddContent(323, Configuration.Confirm);
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Renders one labeled option group with one SelectItem per dictionary entry, using the file
	/// name as the value and the display name as the text; the region lets each group reuse
	/// sequence numbers 0 to 6.
	/// </summary>
	private void RenderSelectGroup(RenderTreeBuilder builder, int sequence, string label, Dictionary<string, string> files)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<Blazorise.SelectGroup>(0);
		builder.AddAttribute(1, "Label", label);
		builder.AddAttribute(2, "ChildContent", (RenderFragment)(groupBuilder =>
		{
			foreach (var (fileName, loggerName) in files)
			{
				groupBuilder.OpenComponent<Blazorise.SelectItem<string>>(3);
				groupBuilder.AddAttribute(4, "Value", fileName);
				groupBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(itemBuilder => itemBuilder.AddContent(6, loggerName)));
				groupBuilder.CloseComponent();
			}
		}));
		builder.CloseComponent();
		builder.CloseRegion();
	}

	/// <summary>
	/// Renders a filter textbox. oninput applies every keystroke through FilterChanged, and
	/// onchange binds the final value; both write logFilterValue. SetUpdatesAttributeName tells the
	/// renderer that the element updates its value attribute itself.
	/// </summary>
	private void RenderFilterInput(RenderTreeBuilder builder, int sequence, string placeholder)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "input");
		builder.AddAttribute(1, "id", "logViewerSectionFilterInput");
		builder.AddAttribute(2, "type", "text");
		builder.AddAttribute(3, "class", "form-control");
		builder.AddAttribute(4, "placeholder", placeholder);
		builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterChanged));
		builder.AddAttribute(6, "value", BindConverter.FormatValue(logFilterValue));
		builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => logFilterValue = value, logFilterValue));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Clears the filter, asks for a scroll to the bottom and re-renders; the button appears in
	/// both filter cards under different region numbers.
	/// </summary>
	private void RenderClearFilterButton(RenderTreeBuilder builder, int sequence)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "button");
		builder.AddAttribute(1, "id", "logViewerSectionClearFilterButton");
		builder.AddAttribute(2, "class", "btn btn-custom");
		builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
		{
			logFilterValue = string.Empty;
			scrollBottomAfterRender = true;
			StateHasChanged();
		}));
		builder.AddContent(4, Configuration.ClearFilter);
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Markers that pick a line's color, matched through LogViewer.ContainsAny; errors are checked
	/// before warnings and warnings before info.
	/// </summary>
	private readonly string[] infoCheckWords = new string[3] {
		"|INFO|",
		"Info@",
		".info"
	};

	private readonly string[] warningCheckWords = new string[3] {
		"|WARN|",
		"Warning@",
		".warn"
	};

	private readonly string[] errorCheckWords = new string[4] {
		"|ERROR|",
		"Error@",
		"|FATAL|",
		".err"
	};

	/// <summary>
	/// Current filter text; it starts empty, so every line is shown and the filtered note stays
	/// hidden.
	/// </summary>
	private string logFilterValue = string.Empty;

	/// <summary>
	/// Watches the log directory, with its filter set to the active file. ChangeAutoScroll turns
	/// its events on, and HandleOnScroll restores them to match autoScrollEnabled after loading a
	/// chunk.
	/// </summary>
	private FileSystemWatcher watcher = new (CommonBodeDefinitions.PathToLog);

	/// <summary>
	/// Coloring starts on; ChangeColoredEntries toggles it.
	/// </summary>
	private bool coloredEntriesEnabled = true;
}
