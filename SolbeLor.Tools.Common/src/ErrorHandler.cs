using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using SolbeLor.Tools.Common.EventManagement;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Tools.Common
{
    /// <summary>
    /// Provides static error handling
    /// </summary>
    /// <remarks> 
    /// Error handling covers task scheduler and appllication domain unhandled exceptions.
    /// For these exceptions always a orchested unhandled exception event is raised. In latest step 
    /// an configured delegate as <see cref="UnhandledExceptionsHandler"/> is called.
    /// If this delegate is <c>null</c> the default <see cref="ExceptionDispatchInfo.Throw()"/> method is called.
    /// </remarks>
    public static class ErrorHandler
    {
        /// <summary>
        /// Static initializer for <see cref="Exception"/> event and task scheduler and application domain unhandled exceptions.
        /// </summary>
        static ErrorHandler()
        {
            // Assigned before the two subscriptions below, because both handlers end in
            // OnException, which raises this event.
            Exception = new GlobalEvent<HandleableEventArgs<System.Exception>>(null, "Exception");
            // This static constructor runs once, so each handler is hooked once per process.
            AppDomain.CurrentDomain.UnhandledException += delegate(object o, UnhandledExceptionEventArgs args)
                                                          {
                                                              // ExceptionObject is typed object, so a thrown
                                                              // object that is not an Exception arrives here as
                                                              // null.
                                                              OnException(o, ExceptionDispatchInfo.Capture(args.ExceptionObject as System.Exception));
                                                          };

            // Unobserved task faults take the same route as application domain unhandled
            // exceptions.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        internal static void TaskScheduler_UnobservedTaskException(object sender,
                                                                   UnobservedTaskExceptionEventArgs e)
        {
            // Only the first inner exception of the AggregateException is passed on. Further inner
            // exceptions are not forwarded.
            OnException(sender, ExceptionDispatchInfo.Capture(e.Exception.InnerException));
        }

        /// <summary>
        /// Event for an unhandled exception dispatch.
        /// </summary>
        /// <remarks> 
        /// Use instance <c>Event+</c> operator to connect event handler:
        /// <code>
        /// ErrorHandler.Exception += delegate(object o, 
        ///                                    HandleableEventArgs&lt; System.Exception&gt; expArgs) {
        ///                                                                      // i.e. expArgs.Value.Throw();
        ///                                                                      expArgs.IsHandled = true;
        ///                                                                   };
        /// </code>
        /// </remarks>
        public static GlobalEvent<HandleableEventArgs<System.Exception>> Exception { get; }

        /// <summary>
        /// Raises the <see cref="Exception"/> event for the captured exception. If no subscriber
        /// marks it as handled, the exception is logged and passed to <see cref="UnhandledExceptionsHandler"/>
        /// or re-thrown if no such handler is set.
        /// </summary>
        [ExcludeFromCodeCoverage]  // this event is hardly to rise with traceable input data since it is thrown by application domain unhandled exception only
        public static void OnException(object sender, ExceptionDispatchInfo expInfo)
        {
            // Subscribers see the plain exception. The dispatch info is kept so that a later Throw
            // preserves the original stack trace.
            HandleableEventArgs<System.Exception> expArgs = new HandleableEventArgs<System.Exception>(expInfo.SourceException);
            Exception.Raise(sender, expArgs);

            // One subscriber setting IsHandled is enough to skip both logging and the fallback
            // handler.
            if (expArgs.IsHandled)
                return;
            Log.Write(() => ResourceLibrary.Exceptions.UnhandledException,
                      "Generic",
                      LogLevel.Critical, sender, expInfo.SourceException, string.Empty);

            // Logging comes first, so it happens even when Throw ends this call with an exception.
            // With no fallback set, Throw re-raises the exception with its original stack trace.
            if (UnhandledExceptionsHandler != null)
                UnhandledExceptionsHandler(expInfo, sender);
            else
                expInfo.Throw();
        }

        /// <summary>
        /// Removes all exceptions handlers on <see cref="Exception"/> event.
        /// </summary>
        public static void ClearExceptionHandlers()
        {
            // Removes event subscribers only. UnhandledExceptionsHandler stays as set.
            Exception.ClearSubscribers();
        }
        /// <summary>
        /// Delegate can be used to define an event implementation 
        /// to handle unhandled exceptions on application domain and light weight tasks.
        /// </summary>
        /// <remarks>
        /// If this delegate property is <c>null</c> the default <see cref="ExceptionDispatchInfo.Throw()"/>
        /// method is called on application domain and light weight thread pool tasks.
        /// Current default action causes the unhandled exception to be re-thrown.
        /// <para>This delegate is to define only global application domain unhandled exception wide
        /// and task scheduler wide unhandled exception handling.</para>
        /// </remarks>
        public static Action<ExceptionDispatchInfo, object> UnhandledExceptionsHandler { get; set; }
    }
}
