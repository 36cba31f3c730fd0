/*
 * Bridges Microsoft.Extensions.Logging to the common Log class: as provider it hands out one
 * cached LogLogger per category, and as logger it forwards entries prefixed with category and
 * event id.
 */
using Microsoft.Extensions.Logging;
using SolbeLor.Tools.Common.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using System;
using System.Collections.Concurrent;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper
{
	public class LogLogger : ILoggerProvider, IDisposable, ILogger
	{
		/// <summary>
		/// Static, so the cache is shared by every provider instance.
		/// </summary>
		private static readonly ConcurrentDictionary<string, LogLogger> Logger = new ConcurrentDictionary<string, LogLogger>();

		private readonly string category;

		public LogLogger()
		{
		}

		public LogLogger(string categoryName)
		{
			category = categoryName;
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		public ILogger CreateLogger(string categoryName)
		{
			return Logger.GetOrAdd(categoryName, (string c) => new LogLogger(c));
		}

		public bool IsEnabled(LogLevel logLevel)
		{
			// An entry passes only when its converted level is at or above the global Log.Level.
			return Extensions.ToLabLogLevel(logLevel) >= SolbeLor.Tools.Common.Logging.Log.Level;
		}

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			// The message is built inside a lambda.
			SolbeLor.Tools.Common.Logging.Log.Write(() => $"{category} ({eventId.Id}: {eventId.Name}): {formatter(state, exception)}", "LogLogger", Extensions.ToLabLogLevel(logLevel), null, exception);
		}

		public IDisposable BeginScope<TState>(TState state)
		{
			return null;
		}

		protected virtual void Dispose(bool disposing)
		{
			// Disposing any instance clears the shared cache for all providers.
			Logger.Clear();
		}
	}
}
