/*
 * Runs a measurement under a state machine of Idle, WaitForTrigger and Action. InitializeTrigger,
 * continuous mode or SetOneShot arm it, and GenerateTrigger fires it only from WaitForTrigger. A
 * fired trigger calls a pre-trigger callback with true, runs the action on a worker task, then
 * calls the callback with false and returns to WaitForTrigger in continuous mode or to Idle
 * otherwise. A count of pending one-shots picks the one-shot pair or the regular pair of actions.
 * Cancelling the device's token during Action invokes TriggerCancelAction.
 */
using System;
using Common = SolbeLor.Tools.Common;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Device
{
  public class Trigger
  {
    public Trigger(TriggerSourceOptions[] possibleTriggerSourceOptions)
    {
      this.possibleTriggerSources = possibleTriggerSourceOptions;
    }

    public Action TriggerAction { get; set; }

    public Action<bool> PreTriggerAction { get; set; }

    public Action TriggerCancelAction { get; set; }

    public event Action TriggerStateChanged;

    /// <summary>
    /// Set for a one-shot or a Single trigger; cleared by the TriggerState setter on a change to
    /// any state but Action while no one-shot is pending.
    /// </summary>
    public bool IsAwaitableActionRunning { get; private set; }

    #region TriggerSource

    public TriggerSourceOptions TriggerSource { get; set; }

    #endregion TriggerSource

    #region TriggerState

    private TriggerState triggerState;
    public TriggerState TriggerState
    {
      get => this.triggerState;
      private set
      {
        this.triggerState = value;
        Common.Logging.Log.Write(() => string.Format(Resources.TriggerStateChanged, this.triggerState));

        // A pending one-shot keeps the flag set: after SetOneShot the count is 1, so arming leaves
        // it set, and only the state change after the count drops to 0 clears it.
        if (!this.IsOneShot && this.triggerState != TriggerState.Action)
        {
          this.IsAwaitableActionRunning = false;
          Common.Logging.Log.Write(() => $"{nameof(this.TriggerState)}: {nameof(this.IsAwaitableActionRunning)} = {this.IsAwaitableActionRunning}");
        }

        this.TriggerStateChanged?.Invoke();
      }
    }
    #endregion TriggerState

    #region OneShot

    /// <summary>
    /// Count of one-shots set but not finished, changed with Interlocked so increments and the
    /// decrement from the finish continuation are atomic.
    /// </summary>
    private int isOneShot;

    private void IncrementOneShotAction()
    {
      System.Threading.Interlocked.Increment(ref this.isOneShot);
    }

    private void DecrementOneShotAction()
    {
      System.Threading.Interlocked.Decrement(ref this.isOneShot);
    }

    public bool IsOneShot => this.isOneShot > 0;

    public void SetOneShot(Action oneShotAction, Action<bool> preTriggerAction, IErrorHandler scpiDevice)
    {
      // Refuses the call while the device itself reports an awaitable action running.
      if (scpiDevice is ScpiDevice device && device.IsAwaitableActionRunning)
      {
        scpiDevice.AddError(new SettingsConflictError(""));
        return;
      }
      Common.Logging.Log.Write(() => "SetOneShot ...", "Trigger", Common.Logging.LogLevel.Info);

      // In continuous mode with the bus source, a running measurement is cancelled instead of
      // refused, and the one-shot replaces it once the cancel completes; outside that case a
      // running action makes the call fail.
      bool continuousReset = false;
      if (this.triggerState == TriggerState.Action || this.triggerState == TriggerState.WaitForTrigger)
        if (this.isInContinuousMode && this.TriggerSource == TriggerSourceOptions.Bus)
          continuousReset = this.triggerState == TriggerState.Action;
        else if (this.triggerState == TriggerState.Action)
        {
          scpiDevice.AddError(new TriggerIgnoredError(ErrorMessages.ActionAlreadyProcessing));
          return;
        }

      this.IsAwaitableActionRunning = true;

      this.TriggerOneShotAction = oneShotAction;
      this.PreTriggerOneShotAction = preTriggerAction;

      // The count must rise before the state change below, so the TriggerState setter sees
      // IsOneShot and leaves IsAwaitableActionRunning set.
      this.IncrementOneShotAction();

      // Here the state stays Action. The cancelled run's finish step returns to WaitForTrigger
      // because continuous mode is on, and the next trigger runs the one-shot pair because the
      // count is above zero.
      if (continuousReset)
        Task.Run(() => TriggerCancelAction?.Invoke());
      else
        this.TriggerState = TriggerState.WaitForTrigger;
    }
    #endregion OneShot

    #region ContinuousMode

    private readonly TriggerSourceOptions[] possibleTriggerSources;
    public TriggerSourceOptions[] AllowedTriggerSources => this.possibleTriggerSources;

    private bool isInContinuousMode;
    public bool IsInContinuousMode
    {
      get => this.isInContinuousMode;
      set
      {
        // Turning continuous mode on from Idle arms the trigger at once; turning it off leaves the
        // state alone, and a running action then finishes to Idle.
        if (value && TriggerState == TriggerState.Idle)
          this.TriggerState = TriggerState.WaitForTrigger;

        this.isInContinuousMode = value;
      }
    }

    #endregion ContinuousMode

    #region TriggerActions

    public void InitializeTrigger(IErrorHandler scpiDevice)
    {
      Common.Logging.Log.Write(() => $"{nameof(this.InitializeTrigger)} ({nameof(this.TriggerState)} = {TriggerState} / {nameof(this.IsInContinuousMode)} = {this.IsInContinuousMode})  ...", "Trigger", Common.Logging.LogLevel.Info);

      // In continuous mode the finish step re-arms the trigger, so an explicit initiate there is
      // reported as ignored.
      if (this.TriggerState == TriggerState.Idle && !this.isInContinuousMode)
      {
        TriggerState = TriggerState.WaitForTrigger;
      }
      else
      {
        scpiDevice.AddError(new InitIgnoredError(ErrorMessages.TriggerAlreadyInitiated));
      }
    }

    public void GenerateTrigger(TriggerType triggerType, ScpiDevice scpiDevice)
    {
      if (scpiDevice == null)
        return;

      if (scpiDevice.IsAwaitableActionRunning)
      {
        scpiDevice.AddError(new SettingsConflictError(""));
        return;
      }

      // Registers Abort on the device's current token, so cancelling it while the action runs
      // invokes TriggerCancelAction.
      CancellationToken cancellationToken = scpiDevice.CancellationTokenSource.Token;

      this.InitializeCancellationToken(cancellationToken);

      if (!CanGenerateTrigger(this.triggerState, scpiDevice))
        return;

      switch (triggerType)
      {
        // An IEEE trigger fires only when the source is Bus; for any other source it does nothing
        // and reports no error.
        case TriggerType.Ieee:
          if (this.TriggerSource == TriggerSourceOptions.Bus)
            this.InvokeTriggerAction();
          break;
        case TriggerType.Immediate:
          this.InvokeTriggerAction();
          break;
        // Setting Action leaves the flag set; the finish step's change to Idle or WaitForTrigger
        // clears it unless a one-shot is still pending.
        case TriggerType.Single:
          IsAwaitableActionRunning = true;
          Common.Logging.Log.Write(() => $"{nameof(this.GenerateTrigger)}: {nameof(this.IsAwaitableActionRunning)} = {this.IsAwaitableActionRunning}");
          this.InvokeTriggerAction();
          break;
      }
    }

    public void ResetTrigger(bool? continuousMode, IPresetsScpiDevice presets)
    {
      if (continuousMode == null && presets == null)
        throw new ArgumentException(Resources.ResetTriggerParameterMissmatch, nameof(continuousMode));

      // A one-shot in Action is kept so its finish step can still decrement the count; otherwise
      // pending one-shots are dropped.
      if (this.triggerState != TriggerState.Action)
      {
        System.Threading.Interlocked.Exchange(ref this.isOneShot, 0);
        this.TriggerOneShotAction = null;
        this.PreTriggerOneShotAction = null;
      }
      this.TriggerState = TriggerState.Idle;

      if (presets != null)
        this.TriggerSource = presets.TriggerSource;

      // With continuousMode null the preset value is used; presets cannot be null then because of
      // the check above.
      this.IsInContinuousMode = continuousMode == null ? presets.IsTriggerInContinuousMode : (bool)continuousMode;
    }

    private static bool CanGenerateTrigger(TriggerState? state, IErrorHandler scpiDevice)
    {
      if (state != TriggerState.WaitForTrigger)
      {
        scpiDevice.AddError(new TriggerIgnoredError(ErrorMessages.NotWaitingForTrigger));
        return false;
      }

      return true;
    }

    #region Private

    private Action TriggerOneShotAction { get; set; }

    private Action<bool> PreTriggerOneShotAction { get; set; }

    private Action<bool> currentPreTriggerAction;

    private CancellationToken CancellationToken { get; set; }

    private CancellationTokenRegistration? CancellationTokenRegistration { get; set; }

    private void Abort()
    {
      Common.Logging.Log.Write(() => $"{nameof(this.Abort)} ({nameof(this.TriggerState)} = {TriggerState})  ...", "Trigger", Common.Logging.LogLevel.Info);

      if (this.TriggerState == TriggerState.Action)
        this.TriggerCancelAction?.Invoke();
    }

    private void InitializeCancellationToken(CancellationToken cancellationToken)
    {
      // Re-registers only for a new token, unregistering the old callback so Abort is not
      // registered again on each trigger.
      if (this.CancellationToken != cancellationToken)
      {
        this.CancellationTokenRegistration?.Unregister();

        this.CancellationToken = cancellationToken;
        this.CancellationTokenRegistration = this.CancellationToken.Register(() => { this.Abort(); });
      }
    }

    private void TriggerMethodsFinished()
    {
      Common.Logging.Log.Write(() => $"{nameof(this.TriggerMethodsFinished)} ({nameof(this.IsInContinuousMode)} = {this.IsInContinuousMode} / {nameof(this.IsOneShot)} = {this.IsOneShot})  ...", "Trigger");

      this.currentPreTriggerAction?.Invoke(false);
      this.currentPreTriggerAction = null;
      this.TriggerState = this.IsInContinuousMode ? TriggerState.WaitForTrigger : TriggerState.Idle;
    }

    private void TriggerMethodsOneShotFinished()
    {
      // Decrements before the state change so the setter sees the new count; with one one-shot it
      // reaches 0 and IsAwaitableActionRunning is cleared.
      this.DecrementOneShotAction();
      Common.Logging.Log.Write(() => $"{nameof(this.TriggerMethodsOneShotFinished)} ({nameof(this.IsOneShot)} = {this.IsOneShot})  ...", "Trigger", Common.Logging.LogLevel.Info);

      this.TriggerMethodsFinished();
    }

    private void InvokeTriggerAction()
    {
      Common.Logging.Log.Write(() => $"{nameof(this.InvokeTriggerAction)} ({nameof(this.IsOneShot)} = {this.IsOneShot})  ...", "Trigger");

      // State becomes Action first, so later GenerateTrigger calls are refused until the finish
      // step runs.
      this.TriggerState = TriggerState.Action;

      if (this.IsOneShot)
      {
        this.PreTriggerOneShotAction?.Invoke(true);
        this.currentPreTriggerAction = this.PreTriggerOneShotAction;
      }
      else
      {
        this.PreTriggerAction?.Invoke(true);
        this.currentPreTriggerAction = this.PreTriggerAction;
      }

      // The action and its finish step are picked together, so a one-shot added during this run
      // does not change which finish step this run uses.
      Action action = this.IsOneShot ? this.TriggerOneShotAction : this.TriggerAction;
      Action finishedAction = this.IsOneShot ? TriggerMethodsOneShotFinished : TriggerMethodsFinished;

      // The continuation runs whether the action completes, faults or is cancelled, so the state
      // leaves Action after each run.
      Task.Run(() => { action?.Invoke(); })
        .ContinueWith(_ => finishedAction());
    }
    #endregion Private

    #endregion TriggerActions
  }
}
