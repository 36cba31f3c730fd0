using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.RegisterStructures;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Settings;
using System;
using System.Collections.Generic;
using Resources = SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties.Resources;

/// <summary>
/// #ansSCPIStatusRegisters
/// Die Statusregister enthalten Statusinformationen die von Clients mittels SCPI-Commands ausgelesen/gesetzt werden.
/// Alle 16-Bit Statusregister folgen dem:
/// 1) Positive Transition filter
/// 2) Negative Transition filter
/// 3) Event Register
/// 4) Condition Register
/// 5) Event Enable Register
/// Die Event Register werden mittels *CLS-Command zurückgesetzt.
///
/// ┌───────────────────────────────────────────────────────────────────────────────────────────────┐
/// │                                       8-Bit Status-Byte                                       │
/// ├───────────┬────────────┬───────────┬───────────┬───────────┬───────────┬───────────┬───────────┤
/// │   Bit 7   │   Bit 6    │   Bit 5   │   Bit 4   │   Bit 3   │   Bit 2   │   Bit 1   │   Bit 0   │
/// ├───────────┼────────────┼───────────┼───────────┼───────────┼───────────┼───────────┼───────────┤
/// │ Operation │ Master     │ Event     │  Message  │ Question- │   Error   │           │           │
/// │  Status   │  Summary   │  Status   │ Available │   able    │   Queue   │           │           │
/// │           │   Status   │   Byte    │           │  Status   │           │           │           │
/// │           │ (MSS/ RQS) │   (ESB)   │   (MAV)   │           │           │           │           │
/// └───────────┴────────────┴───────────┴───────────┴───────────┴───────────┴───────────┴───────────┘
/// </summary>
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Device
{
    /// <summary>
    /// The registers are updated without any locking. The setters each run Update, and that can
    /// raise both events synchronously on the caller's thread.
    /// </summary>
    public class Registers
    {
        #region fields
        private QuestionableStatusBits questionableStatusEnable = QuestionableStatusBits.None;
        private QuestionableStatusBits questionableStatusEvent = QuestionableStatusBits.None;
        private QuestionableStatusBits questionablePositiveTransitionFilter = QuestionableStatusBits.None;
        private QuestionableStatusBits questionableNegativeTransitionFilter = QuestionableStatusBits.None;
        private QuestionableStatusBits questionableStatusCondition = QuestionableStatusBits.None;
        private OperationStatusBits operationStatusEnable = OperationStatusBits.None;
        private OperationStatusBits operationStatusEvent = OperationStatusBits.None;
        private OperationStatusBits operationPositiveTransitionFilter = OperationStatusBits.None;
        private OperationStatusBits operationNegativeTransitionFilter = OperationStatusBits.None;
        private OperationStatusBits operationStatusCondition = OperationStatusBits.None;
        private StandardEventStatusBits standardEventStatusRegister = StandardEventStatusBits.None;
        private StandardEventStatusBits standardEventStatusEnable = StandardEventStatusBits.None;
        private StatusByteBits statusByteRegister = StatusByteBits.None;
        private StatusByteBits serviceRequestEnable = StatusByteBits.None;
        #endregion

        #region properties
        /// <summary>
        /// Event wenn sich das Status-Byte ändert.
        /// Wird benötigt um neue Updates oder Error auszulesen. 
        /// </summary>
        public event Action OnStatusByteChanged;

        public bool NeedUpdate { get; private set; } = false;

        #region Registerbits

        /// <summary>
        /// 16-Bit: Enables the corresponding QuestionableStatus event bits.
        /// Default: 0
        /// QuestionableStatus Status Byte
        /// </summary>
        public QuestionableStatusBits QuestionableStatusEnable
        {
            get => this.questionableStatusEnable;
            set
            {
                this.questionableStatusEnable = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Pending QuestionableStatus events, masked by QuestionableStatusEnable for the status byte.
        /// QuestionableStatus Status Byte
        /// </summary>
        public QuestionableStatusBits QuestionableStatusEvent
        {
            get => this.questionableStatusEvent;
            set
            {
                this.questionableStatusEvent = value;
                this.Update();
            }
        }

        /// <summary>
        ///  16-Bit: Choice of filter enables transition filter on a positive or a negative transition of a status condition
        /// Default: 0
        /// QuestionableStatus Status Byte
        /// </summary>
        public QuestionableStatusBits QuestionablePositiveTransitionFilter
        {
            get => this.questionablePositiveTransitionFilter;
            set
            {
                this.questionablePositiveTransitionFilter = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Choice of filter enables transition filter on a positive or a negative transition of a status condition
        /// Default: 0
        /// QuestionableStatus Status Byte
        /// </summary>
        public QuestionableStatusBits QuestionableNegativeTransitionFilter
        {
            get => this.questionableNegativeTransitionFilter;
            set
            {
                this.questionableNegativeTransitionFilter = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Damit wird geschaut, ob eine bedingung die zu einem EVENT führen würde, abgearbeitet wird.
        /// Default: 0
        /// QuestionableStatus Status Byte
        /// </summary>
        public QuestionableStatusBits QuestionableStatusCondition
        {
            get => this.questionableStatusCondition;
            set
            {
                this.questionableStatusCondition = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Enables the corresponding OperationStatus event bits.
        /// Default: 0
        /// OperationStatus Status Byte
        /// </summary>
        public OperationStatusBits OperationStatusEnable
        {
            get => this.operationStatusEnable;
            set
            {
                this.operationStatusEnable = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Pending OperationStatus events, masked by OperationStatusEnable for the status byte.
        /// OperationStatus Status Byte
        /// </summary>
        public OperationStatusBits OperationStatusEvent
        {
            get => this.operationStatusEvent;
            set
            {
                this.operationStatusEvent = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Choice of filter enables transition filter on a positive or a negative transition of a status condition.
        /// Default: 0
        /// OperationStatus Status Byte
        /// </summary>
        public OperationStatusBits OperationPositiveTransitionFilter
        {
            get => this.operationPositiveTransitionFilter;
            set
            {
                this.operationPositiveTransitionFilter = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Choice of filter enables transition filter on a positive or a negative transition of a status condition
        /// Default: 0
        /// OperationStatus Status Byte
        /// </summary>
        public OperationStatusBits OperationNegativeTransitionFilter
        {
            get => this.operationNegativeTransitionFilter;
            set
            {
                this.operationNegativeTransitionFilter = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Current operation conditions.
        /// Default: 0
        /// OperationStatus Status Byte
        /// </summary>
        public OperationStatusBits OperationStatusCondition
        {
            get => this.operationStatusCondition;
            set
            {
                this.operationStatusCondition = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Gibt anstehende Events zurück.
        /// Default: 0
        /// ESR1 Status Byte
        /// </summary>
        public StandardEventStatusBits StandardEventStatusRegister
        {
            get => this.standardEventStatusRegister;
            set
            {
                this.standardEventStatusRegister = value;
                this.Update();
            }
        }

        /// <summary>
        /// 16-Bit: Aktiviert/Deaktiviert bitweise die Event-Bits.
        /// Default: 0
        /// ESR1 Status Byte
        /// </summary>
        public StandardEventStatusBits StandardEventStatusEnable
        {
            get => this.standardEventStatusEnable;
            set
            {
                this.standardEventStatusEnable = value;
                this.Update();
            }
        }

        /// <summary>
        /// 8-Bit (Read-Only): Gibt anstehende Statusbits zurück
        /// Enthält die Bits des Statusregisters sowie des MA (Message Available)
        ///
        ///    7       6        5         4       3         2      1 0
        /// ┌──────┬─────────┬─────────┬───────┬────────┬─────────┬───┬───┐
        /// │ Oper │ Request │ Std Evt │ Q & D │ Quest. │ Err Que │ 0 │ 0 │
        /// │ Stat │   MSS   │Sta Byte │  MAV  │ Stat   │ Output  │   │   │
        /// └──────┴─────────┴─────────┴───────┴────────┴─────────┴───┴───┘
        /// </summary>
        public StatusByteBits StatusByteRegister()
        {
            // The value is captured before the summary bit is cleared, so the caller still sees
            // the summary bit once; the next read shows it only if an Update in between set it
            // again.
            StatusByteBits returnVal = this.statusByteRegister;

            // Reset Master Summary Status Bit
            this.statusByteRegister &= ~StatusByteBits.Request;

            return returnVal;
        }

        /// <summary>
        /// 8-Bit: Aktiviert/Deaktiviert bitweise das StatusByte-Bits.
        /// Default: 0
        /// Hinweis: Device hat nur *SRE
        ///
        ///    7       6        5         4       3         2      1 0
        /// ┌──────┬─────────┬─────────┬───────┬────────┬─────────┬───┬───┐
        /// │ Oper │ Request │ Std Evt │ Q & D │ Quest. │ Err Que │ 0 │ 0 │
        /// │ Stat │   MSS   │Sta Byte │  MAV  │ Stat   │ Output  │   │   │
        /// └──────┴─────────┴─────────┴───────┴────────┴─────────┴───┴───┘
        /// </summary>
        public StatusByteBits ServiceRequestEnable
        {
            get => this.serviceRequestEnable;
            set
            {
                this.serviceRequestEnable = value;
                this.Update();
            }
        }

        /// <summary>
        /// Queue Error Events
        /// </summary>
        public Queue<DeviceErrorOrEvent> ErrorEventQueue { get; set; } = new Queue<DeviceErrorOrEvent>();

        #endregion

        #endregion

        #region public methods

        /// <summary>
        /// Set Registers to Preset-Values. See standard of IEEE 488.2
        /// </summary>
        public void SetToPreset()
        {
            // Only the enable and transition filter masks are preset. Conditions, events and the
            // status byte keep their values, and no Update runs here, so the status byte is not
            // recomputed.
            this.operationStatusEnable = PresetsScpiGeneral.OperationStatusEnable;
            this.operationPositiveTransitionFilter = PresetsScpiGeneral.OperationPositiveTransitionFilter;
            this.operationNegativeTransitionFilter = PresetsScpiGeneral.OperationNegativeTransitionFilter;
            this.questionableStatusEnable = PresetsScpiGeneral.QuestionableStatusEnable;
            this.questionablePositiveTransitionFilter = PresetsScpiGeneral.QuestionablePositiveTransitionFilter;
            this.questionableNegativeTransitionFilter = PresetsScpiGeneral.QuestionableNegativeTransitionFilter;
        }

        /// <summary>
        /// Clears Status Registers
        /// </summary>
        public void Clear()
        {
            // The queue is emptied before Update, so that the error queue bit in the status byte
            // is cleared as well. Condition registers and enable masks are kept.
            this.ErrorEventQueue.Clear();
            this.standardEventStatusRegister = StandardEventStatusBits.None;
            this.questionableStatusEvent = QuestionableStatusBits.None;
            this.operationStatusEvent = OperationStatusBits.None;
            this.Update();
        }

        /// <summary>
        /// Notify device about error or event.
        /// Register will be updated.
        /// </summary>
        /// <param name="errorEvent">Device Error or Event</param>
        public void NotifyAboutError(DeviceErrorOrEvent errorEvent)
        {
            var standardEvent = StandardEventStatusBits.None;

            switch (errorEvent.ErrorType)
            {
                case Enumerations.ErrorOrEvents.CommandError:
                    standardEvent = StandardEventStatusBits.CommandError;
                    break;
                case Enumerations.ErrorOrEvents.DeviceDependentError:
                    standardEvent = StandardEventStatusBits.DeviceDependentError;
                    break;
                case Enumerations.ErrorOrEvents.ExecutionError:
                    standardEvent = StandardEventStatusBits.ExecutionError;
                    break;
                case Enumerations.ErrorOrEvents.QueryError:
                    standardEvent = StandardEventStatusBits.QueryError;
                    break;
                case Enumerations.ErrorOrEvents.OperationCompleteEvent:
                    standardEvent = StandardEventStatusBits.OperationComplete;
                    break;
                default:
                    break;
            }

            // An error type that the switch does not list leaves standardEvent as None. Such an
            // entry is then neither recorded in the register nor queued.
            this.standardEventStatusRegister |= standardEvent;

            // Every error is queued, whatever the enable mask; the operation complete event only
            // when its standard event bit is enabled. An unlisted type is never queued.
            if (standardEvent is not StandardEventStatusBits.None and not StandardEventStatusBits.OperationComplete
                || (this.standardEventStatusEnable & standardEvent) > 0)
            {
                this.ErrorEventQueue.Enqueue(errorEvent);
            }

            this.Update();
        }

        /// <summary>
        /// Initialize Registers on power on. According to IEEE-488 standard.
        /// </summary>
        public void InitializeOnPowerOn()
        {
            // Clear runs Update while the enable masks still hold their previous values. The lines
            // below then overwrite the registers without calling Update, so no change or service
            // request events fire during power-on.
            this.Clear();
            this.SetToPreset();
            // This assignment replaces the whole register, leaving only the power-on bit, after
            // Clear has already reset it.
            this.standardEventStatusRegister = StandardEventStatusBits.PowerOn;
            this.standardEventStatusEnable = StandardEventStatusBits.None;
            this.statusByteRegister = StatusByteBits.None;
            this.serviceRequestEnable = StatusByteBits.None;
        }

        #region Sonderfälle wenn Operation Condition sich ändert
        public void SetOperationConditionBit(OperationStatusBits operationBit)
        {
            // A positive transition is counted only when not every requested bit was already set,
            // and only when the positive filter enables all of them. For example, with the
            // condition 0b01 and the argument 0b11, the event gets 0b11 if the filter holds both
            // bits. The event is checked before the condition is changed, because afterwards the
            // transition could no longer be seen.
            if (((this.operationStatusCondition & operationBit) != operationBit) && ((this.operationPositiveTransitionFilter & operationBit) == operationBit))
            {
                // Events only accumulate here. They are cleared by Clear or by a setter, never by
                // a later reset of the condition.
                this.operationStatusEvent |= operationBit;
            }

            this.operationStatusCondition |= operationBit;

            this.Update();
        }

        public void ResetOperationConditionBit(OperationStatusBits operationBit)
        {
            // A negative transition needs all requested bits to be set in the condition and all of
            // them to be enabled in the negative filter. It is checked before the bits are cleared
            // below.
            if (((this.operationStatusCondition & operationBit) == operationBit) && ((this.operationNegativeTransitionFilter & operationBit) == operationBit))
            {
                this.operationStatusEvent |= operationBit;
            }

            this.operationStatusCondition &= ~operationBit;

            this.Update();
        }

        public void ResetQuestionableConditionBit(QuestionableStatusBits questionableBit)
        {
            // This follows the same order as the operation case. The transition is tested against
            // the old condition, and only then are the bits cleared.
            if (((this.questionableStatusCondition & questionableBit) == questionableBit) && ((this.questionableNegativeTransitionFilter & questionableBit) == questionableBit))
            {
                this.questionableStatusEvent |= questionableBit;
            }

            this.questionableStatusCondition &= ~questionableBit;

            this.Update();
        }

        public void SetQuestionableConditionBit(QuestionableStatusBits questionableBit)
        {
            // The event is latched only when the condition is not yet fully set, so setting an
            // already set bit again never adds an event.
            if (((this.questionableStatusCondition & questionableBit) != questionableBit) && ((this.questionablePositiveTransitionFilter & questionableBit) == questionableBit))
            {
                this.questionableStatusEvent |= questionableBit;
            }

            this.questionableStatusCondition |= questionableBit;

            this.Update();
        }

        #endregion

        /// <summary>
        /// Setze MAV-Bit (Message Available)
        /// Daten verfügbar für den Controller.
        /// </summary>
        public void SetMav()
        {
            // This does not recompute the status byte and raises no change event. It only sets
            // NeedUpdate, and the caller is expected to run Update later.
            this.statusByteRegister |= StatusByteBits.MessageAvailable;

            this.NeedUpdate = true;
        }

        public void ResetMav()
        {
            this.statusByteRegister &= ~StatusByteBits.MessageAvailable;
            this.NeedUpdate = true;
        }

        /// <summary>
        /// Updates Registers based on current values
        /// </summary>
        public void Update()
        {
            // Whatever Update finds when it runs, it clears the pending flag that SetMav and
            // ResetMav have set.
            this.NeedUpdate = false;
            StatusByteBits preUpdate = this.statusByteRegister;

            // An empty intersection of the enable mask and the event register clears the summary
            // bit. Its value therefore always follows the registers and never stays latched.
            this.statusByteRegister = ((this.operationStatusEnable & this.operationStatusEvent) > 0) ? this.statusByteRegister | StatusByteBits.OperationSummary : this.statusByteRegister & ~StatusByteBits.OperationSummary;
            this.statusByteRegister = ((this.standardEventStatusEnable & this.standardEventStatusRegister) > 0) ? this.statusByteRegister | StatusByteBits.StandardEventSummary : this.statusByteRegister & ~StatusByteBits.StandardEventSummary;
            this.statusByteRegister = ((this.questionableStatusEnable & this.questionableStatusEvent) > 0) ? this.statusByteRegister | StatusByteBits.QuestionableSummary : this.statusByteRegister & ~StatusByteBits.QuestionableSummary;
            this.statusByteRegister = (this.ErrorEventQueue.Count > 0) ? this.statusByteRegister | StatusByteBits.ErrorEventQueue : this.statusByteRegister & ~StatusByteBits.ErrorEventQueue;
            // The summary bit is computed from the byte as it stands after the four lines above,
            // so it must stay after them; a non-empty queue raises it in the same Update. A bit
            // already set by a previous Update also feeds this test.
            this.statusByteRegister = ((this.serviceRequestEnable & this.statusByteRegister) > 0) ? this.statusByteRegister | StatusByteBits.Request : this.statusByteRegister & ~StatusByteBits.Request;

            // The change event fires only when the byte actually differs, so a setter that writes
            // an unchanged value stays silent.
            if (preUpdate != this.statusByteRegister)
            {
                this.OnStatusByteChanged?.Invoke();
            }

            // The service request fires only on a rising edge of the Request bit: an Update that
            // leaves it set raises no second request, and reading the status byte, which clears
            // the summary bit, lets the next Update raise it again.
            if (((this.statusByteRegister & StatusByteBits.Request) == StatusByteBits.Request) && ((preUpdate & StatusByteBits.Request) != StatusByteBits.Request))
            {
                Log.Write(() => Resources.ServiceRequestGenerated);

                // The event is initialised with an empty handler, so it is never null unless every
                // subscriber is removed.
                this.OnServiceRequest?.Invoke();
            }
        }

        /// <summary>
        /// The service request event fires after the change event, in the same Update call.
        /// </summary>
        public event Action OnServiceRequest = new Action(() => { });
        #endregion
    }
}
