/*
 * Runs a periodic job for a hosted service: StartAsync builds a thread-pool timer that calls
 * DoWork at once and then every configured Interval, and StopAsync pauses it. Subclasses supply
 * ProcessName and override DoWork; the base version only logs that name with the current process
 * id.
 */
using SolbeLor.Embedded.ProcessWatcher.Options;
using SolbeLor.Embedded.ResourceLibrary;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Tools.Common.Logging.Attributes;


namespace SolbeLor.Embedded.ProcessWatcher.Services
{
    public abstract class ProcessTimedServiceBase : IHostedService, IDisposable
    {
        internal readonly IOptions<TimerOptions> Options;

        internal Timer? Timer;

        protected abstract string ProcessName { get; }

        protected ProcessTimedServiceBase(IOptions<TimerOptions> options)
        {
            Options = options;
        }

        #region Service Timer


        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            // Due time zero fires the first DoWork right away; if DoWork outlasts Interval,
            // System.Threading.Timer can start the next call on another thread while the last one
            // still runs.
            Timer = new(DoWork, null, TimeSpan.Zero, Options.Value.Interval);


            return Task.CompletedTask;
        }

        public virtual Task StopAsync(CancellationToken cancellationToken)
        {
            // An infinite due time stops further callbacks but keeps the timer until Dispose, and
            // a callback already running is not waited for.
            Timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }
        #endregion

        #region IDisposable Implement 


        [UnLogCurrentMethod]
        public void Dispose()
        {
            Dispose(true);
            // 通知 GC，這個 finalizer（如果有實作）不需要執行
            GC.SuppressFinalize(this);
        }

        [UnLogCurrentMethod]
        protected virtual void Dispose(bool disposing)
        {
            Timer?.Dispose();
        }

        ~ProcessTimedServiceBase()
        {
            Dispose(false);
        }


        #endregion


        [UnLogCurrentMethod]
        protected virtual void DoWork(object? state)
        {
            Log.Write(() => string.Format(LogMessages.Service_Working, ProcessName, Environment.ProcessId), "ProcessHandling", LogLevel.Information);
        }
    }
}
