/*
 * Two static exception events, one for the engine and one for the mid layer, both run through
 * OnException. Handlers receive the source exception wrapped in HandleableEventArgs, and unless
 * one marks it handled, the original ExceptionDispatchInfo goes on to the Tools.Common
 * ErrorHandler. Because the events are static, they keep their subscribers until the Clear methods
 * drop them all.
 */
using SolbeLor.Tools.Common;
using System;

namespace SolbeLor.BaseCommon;

public static class VnaErrorHandler
{
    #region Custom error handling
    public static event EventHandler<HandleableEventArgs<Exception>> EngineException;

    public static void OnEngineException(object sender, System.Runtime.ExceptionServices.ExceptionDispatchInfo expInfo)
    {
        OnException(EngineException, sender, expInfo);
    }

    /// <summary>
    /// Setting the event to null removes every subscriber at once, including those added elsewhere.
    /// </summary>
    public static void ClearEngineExceptionHandlers()
    {
        EngineException = null;
    }

    public static event EventHandler<HandleableEventArgs<Exception>> MidLayerException;

    public static void OnMidLayerException(object sender, System.Runtime.ExceptionServices.ExceptionDispatchInfo expInfo)
    {
        OnException(MidLayerException, sender, expInfo);
    }

    public static void ClearMidLayerExceptionHandlers()
    {
        MidLayerException = null;
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private static void OnException(EventHandler<HandleableEventArgs<Exception>> theEvent, object sender, System.Runtime.ExceptionServices.ExceptionDispatchInfo expInfo)
    {
        var args = new HandleableEventArgs<Exception>(expInfo.SourceException);

        // All subscribers share this one args instance, so IsHandled is read after every handler
        // has run.
        theEvent?.Invoke(sender, args);

        if (args.IsHandled) { return; }

        SolbeLor.Tools.Common.ErrorHandler.OnException(sender, expInfo);
    }
    #endregion
}
