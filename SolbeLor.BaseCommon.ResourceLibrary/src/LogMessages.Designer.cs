#pragma warning disable 1591

namespace SolbeLor.BaseCommon.ResourceLibrary {

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings and other resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class LogMessages {

        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance",
                    "CA1811:AvoidUncalledPrivateCode")]
        internal LogMessages() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("SolbeLor.BaseCommon.ResourceLibrary.LogMessages", typeof(LogMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Adding demo device to available devices failed..
        /// </summary>
        public static string AddingDemoDeviceToAvailableDevicesProblem {
            get {
                return ResourceManager.GetString("AddingDemoDeviceToAvailableDevicesProblem", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Adding DUT to available DUTs failed..
        /// </summary>
        public static string AddingDutToAvailableDutsProblem {
            get {
                return ResourceManager.GetString("AddingDutToAvailableDutsProblem", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Creating Task for Command {0}.
        /// </summary>
        public static string AddingTaskForCommand {
            get {
                return ResourceManager.GetString("AddingTaskForCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to AuxiliaryBufferblockReceived.
        /// </summary>
        public static string AuxiliaryBufferBlockReceived {
            get {
                return ResourceManager.GetString("AuxiliaryBufferBlockReceived", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to AuxiliaryMeasurementReady.
        /// </summary>
        public static string AuxiliaryMeasurementReady {
            get {
                return ResourceManager.GetString("AuxiliaryMeasurementReady", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to BaudRate set.
        /// </summary>
        public static string BaudRateSet {
            get {
                return ResourceManager.GetString("BaudRateSet", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetBaudRate command failed..
        /// </summary>
        public static string BaudRateSetFailed {
            get {
                return ResourceManager.GetString("BaudRateSetFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Bode100 R1 device(s) found.
        /// </summary>
        public static string Bode100R1DevicesFound {
            get {
                return ResourceManager.GetString("Bode100R1DevicesFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to BufferListener canceled.
        /// </summary>
        public static string BufferListenerCanceled {
            get {
                return ResourceManager.GetString("BufferListenerCanceled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Canceled task is still active.
        /// </summary>
        public static string CanceledTaskStillActive {
            get {
                return ResourceManager.GetString("CanceledTaskStillActive", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Canceled task is still waiting..
        /// </summary>
        public static string CanceledTaskStillWaiting {
            get {
                return ResourceManager.GetString("CanceledTaskStillWaiting", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Cancellation token reseted..
        /// </summary>
        public static string CancellationTokenReseted {
            get {
                return ResourceManager.GetString("CancellationTokenReseted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Can&apos;t reset hardware..
        /// </summary>
        public static string CantResetHardware {
            get {
                return ResourceManager.GetString("CantResetHardware", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Can&apos;t send command.
        ///Device is not programmed with engine firmware..
        /// </summary>
        public static string CantSendCommandNotProgrammed {
            get {
                return ResourceManager.GetString("CantSendCommandNotProgrammed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Check for Write-Completion failed..
        /// </summary>
        public static string CheckForWriteCompletionFailed {
            get {
                return ResourceManager.GetString("CheckForWriteCompletionFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to CheckProgrammingState failed..
        /// </summary>
        public static string CheckProgrammingStateFailed {
            get {
                return ResourceManager.GetString("CheckProgrammingStateFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Clearing TaskHandler.
        /// </summary>
        public static string ClearingTaskHandler {
            get {
                return ResourceManager.GetString("ClearingTaskHandler", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Closing USB device.
        /// </summary>
        public static string ClosingUsbDevice {
            get {
                return ResourceManager.GetString("ClosingUsbDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Command pool not empty. Cleaning M3-FIFO..
        /// </summary>
        public static string CommandPoolNotEmpty {
            get {
                return ResourceManager.GetString("CommandPoolNotEmpty", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Command Start command performed successfull..
        /// </summary>
        public static string CommandStartPerformedSuccessfull {
            get {
                return ResourceManager.GetString("CommandStartPerformedSuccessfull", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to CommandStart successfull..
        /// </summary>
        public static string CommandStartSuccessfull {
            get {
                return ResourceManager.GetString("CommandStartSuccessfull", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to CommandStop command performed successfull..
        /// </summary>
        public static string CommandStopSuccessfull {
            get {
                return ResourceManager.GetString("CommandStopSuccessfull", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SendCommand sent: Command {0}.
        /// </summary>
        public static string CommandTypeSent {
            get {
                return ResourceManager.GetString("CommandTypeSent", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Completing measurement..
        /// </summary>
        public static string CompletingMeasurement {
            get {
                return ResourceManager.GetString("CompletingMeasurement", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Configuration change requires a device reset (ResetAndContinue)..
        /// </summary>
        public static string ConfigurationChangeReset {
            get {
                return ResourceManager.GetString("ConfigurationChangeReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device could NOT write power down config..
        /// </summary>
        public static string CouldNotWritePowerDownConfig {
            get {
                return ResourceManager.GetString("CouldNotWritePowerDownConfig", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to CurrentSamplesCount == {0}.
        /// </summary>
        public static string CurrentSamplesCount {
            get {
                return ResourceManager.GetString("CurrentSamplesCount", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to DataCollector started.
        /// </summary>
        public static string DataCollectorStarted {
            get {
                return ResourceManager.GetString("DataCollectorStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to DataCollector stopped.
        /// </summary>
        public static string DataCollectorStopped {
            get {
                return ResourceManager.GetString("DataCollectorStopped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Data mismatch found. Sending EndDssTasks..
        /// </summary>
        public static string DataMismatch {
            get {
                return ResourceManager.GetString("DataMismatch", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Data start command performed successfull..
        /// </summary>
        public static string DataStartPerformedSuccessfully {
            get {
                return ResourceManager.GetString("DataStartPerformedSuccessfully", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to DataStart successfull..
        /// </summary>
        public static string DataStartSuccessfull {
            get {
                return ResourceManager.GetString("DataStartSuccessfull", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device added..
        /// </summary>
        public static string DeviceAdded {
            get {
                return ResourceManager.GetString("DeviceAdded", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device error..
        /// </summary>
        public static string DeviceError {
            get {
                return ResourceManager.GetString("DeviceError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to New Bode100 R1 device found..
        /// </summary>
        public static string DeviceFound {
            get {
                return ResourceManager.GetString("DeviceFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device removed..
        /// </summary>
        public static string DeviceRemoved {
            get {
                return ResourceManager.GetString("DeviceRemoved", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device was signaling an error..
        /// </summary>
        public static string DeviceWasSignalingAnError {
            get {
                return ResourceManager.GetString("DeviceWasSignalingAnError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Done..
        /// </summary>
        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Download of BIT firmware returns {0}.
        /// </summary>
        public static string DownloadFirmwareReturns {
            get {
                return ResourceManager.GetString("DownloadFirmwareReturns", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Engine Errors.
        /// </summary>
        public static string EngineErrors {
            get {
                return ResourceManager.GetString("EngineErrors", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Engine Status.
        /// </summary>
        public static string EngineStatus {
            get {
                return ResourceManager.GetString("EngineStatus", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Engine Task {0} Samples ready == {1}.
        /// </summary>
        public static string EngineTaskSamplesReady {
            get {
                return ResourceManager.GetString("EngineTaskSamplesReady", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Engine token canceled.
        /// </summary>
        public static string EngineTokenCanceled {
            get {
                return ResourceManager.GetString("EngineTokenCanceled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error getting the R1 device list..
        /// </summary>
        public static string ErrorGettingR1DeviceList {
            get {
                return ResourceManager.GetString("ErrorGettingR1DeviceList", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error getting the R2 device list..
        /// </summary>
        public static string ErrorGettingR2DeviceList {
            get {
                return ResourceManager.GetString("ErrorGettingR2DeviceList", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error performing auxiliary measurement..
        /// </summary>
        public static string ErrorPerformingAuxiliaryMeasurement {
            get {
                return ResourceManager.GetString("ErrorPerformingAuxiliaryMeasurement", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error while reading device info..
        /// </summary>
        public static string ErrorReadingDeviceInfo {
            get {
                return ResourceManager.GetString("ErrorReadingDeviceInfo", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Error reading from device..
        /// </summary>
        public static string ErrorReadingFromDevice {
            get {
                return ResourceManager.GetString("ErrorReadingFromDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Exception occurred while performing auxiliary measurement.
        /// </summary>
        public static string ExceptionOccurred {
            get {
                return ResourceManager.GetString("ExceptionOccurred", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FailedInitializingMeasurement..
        /// </summary>
        public static string FailedInitializingMeasurement {
            get {
                return ResourceManager.GetString("FailedInitializingMeasurement", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed performing hardware reset..
        /// </summary>
        public static string FailedPerformingHardwareReset {
            get {
                return ResourceManager.GetString("FailedPerformingHardwareReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading RX buffer failed..
        /// </summary>
        public static string FailedReadingRxBuffer {
            get {
                return ResourceManager.GetString("FailedReadingRxBuffer", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed sending data..
        /// </summary>
        public static string FailedSendingData {
            get {
                return ResourceManager.GetString("FailedSendingData", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed sending FPGA firmware..
        /// </summary>
        public static string FailedSendingFirmware {
            get {
                return ResourceManager.GetString("FailedSendingFirmware", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FTDI failed to get number of devices..
        /// </summary>
        public static string FailedToGetNumberOfDevices {
            get {
                return ResourceManager.GetString("FailedToGetNumberOfDevices", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Writing the calibration data failed..
        /// </summary>
        public static string FailedWritingCalibrationData {
            get {
                return ResourceManager.GetString("FailedWritingCalibrationData", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fib-FiFo overflow.
        /// </summary>
        public static string FiFoOverflow {
            get {
                return ResourceManager.GetString("FiFoOverflow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Fifo-Overflow occurred. Sending CommandStopRecovery..
        /// </summary>
        public static string FifoOverflowOccurred {
            get {
                return ResourceManager.GetString("FifoOverflowOccurred", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Power down -FiFo overflow, trying to recover.
        /// </summary>
        public static string FiFoOverflowTryingToRecover {
            get {
                return ResourceManager.GetString("FiFoOverflowTryingToRecover", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FinalizingMeasurement failed..
        /// </summary>
        public static string FinalizingMeasurementFailed {
            get {
                return ResourceManager.GetString("FinalizingMeasurementFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FinalizingMeasurement started.
        /// </summary>
        public static string FinalizingMeasurementStarted {
            get {
                return ResourceManager.GetString("FinalizingMeasurementStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FinalizingMeasurement succeeded.
        /// </summary>
        public static string FinalizingMeasurementSucceeded {
            get {
                return ResourceManager.GetString("FinalizingMeasurementSucceeded", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FPGA Firmware could not be started. Status = {0}.
        /// </summary>
        public static string FpgaFirmwareCouldNotBeStarted {
            get {
                return ResourceManager.GetString("FpgaFirmwareCouldNotBeStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FPGA Programming failed..
        /// </summary>
        public static string FpgaProgrammingFailed {
            get {
                return ResourceManager.GetString("FpgaProgrammingFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Frequencies must match the calibration frequencies..
        /// </summary>
        public static string FrequenciesMustMatchCalibrationFrequencies {
            get {
                return ResourceManager.GetString("FrequenciesMustMatchCalibrationFrequencies", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FTDI: {0} device(s) with ID found.
        /// </summary>
        public static string FtdiDevicesWithIdFound {
            get {
                return ResourceManager.GetString("FtdiDevicesWithIdFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to FTDI try to load driver.
        /// </summary>
        public static string FtdiTryToLoadDriver {
            get {
                return ResourceManager.GetString("FtdiTryToLoadDriver", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetBitMode failed..
        /// </summary>
        public static string GetBitModeFailed {
            get {
                return ResourceManager.GetString("GetBitModeFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Handshake for command Stop failed..
        /// </summary>
        public static string HandshakeForCommandStopPerformedFailed {
            get {
                return ResourceManager.GetString("HandshakeForCommandStopPerformedFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to HardwareReset completed successfully..
        /// </summary>
        public static string HardwareResetCompletedSuccessfully {
            get {
                return ResourceManager.GetString("HardwareResetCompletedSuccessfully", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Increased ThreadPool.MinThreads to 30.
        /// </summary>
        public static string IncreaseThreadPoolMinThreads {
            get {
                return ResourceManager.GetString("IncreaseThreadPoolMinThreads", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to InitializeUsbDriver failed..
        /// </summary>
        public static string InitializeUsbDriverFailed {
            get {
                return ResourceManager.GetString("InitializeUsbDriverFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Initializing Mode: {0}.
        /// </summary>
        public static string InitMeasuringMode {
            get {
                return ResourceManager.GetString("InitMeasuringMode", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Internal calibration - AF Range.
        /// </summary>
        public static string InternalCalibrationAFRange {
            get {
                return ResourceManager.GetString("InternalCalibrationAFRange", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Internal calibration - RF Range.
        /// </summary>
        public static string InternalCalibrationRFRange {
            get {
                return ResourceManager.GetString("InternalCalibrationRFRange", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PropertyChanged event fired for {0}, property {1}.
        /// </summary>
        public static string ItemPropertyChanged {
            get {
                return ResourceManager.GetString("ItemPropertyChanged", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SendCommand sent: Keep alive command.
        /// </summary>
        public static string KBSent {
            get {
                return ResourceManager.GetString("KBSent", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to This method do not make sense to be asynchronous.
        ///Use the non async counterpart.
        ///This method will be deprecated in further versions..
        /// </summary>
        public static string LoadCalibrationAsyncWarning {
            get {
                return ResourceManager.GetString("LoadCalibrationAsyncWarning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Measurement stopped for ResetAndContinue. Performing hardware reset ....
        /// </summary>
        public static string MeasurementStoppedForResetAndContinue {
            get {
                return ResourceManager.GetString("MeasurementStoppedForResetAndContinue", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Measurement stopping for ResetAndContinue. Waiting for command stop...
        /// </summary>
        public static string MeasurementStoppingForResetAndContinue {
            get {
                return ResourceManager.GetString("MeasurementStoppingForResetAndContinue", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Missing samples detected - trying to recover..
        /// </summary>
        public static string MissingSamplesTryingToRecover {
            get {
                return ResourceManager.GetString("MissingSamplesTryingToRecover", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to New device with serial number {0} not found in list..
        /// </summary>
        public static string NewDeviceWithSerielNumberNotFound {
            get {
                return ResourceManager.GetString("NewDeviceWithSerielNumberNotFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No device status available for ReadStatus..
        /// </summary>
        public static string NoDeviceStatusAvailable {
            get {
                return ResourceManager.GetString("NoDeviceStatusAvailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No power down config available for this device..
        /// </summary>
        public static string NoPowerDownConfigAvailable {
            get {
                return ResourceManager.GetString("NoPowerDownConfigAvailable", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No programming necessary..
        /// </summary>
        public static string NoProgrammingNecessary {
            get {
                return ResourceManager.GetString("NoProgrammingNecessary", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Operation is not allowed while calibrating..
        /// </summary>
        public static string NotAllowedWhileCalibrating {
            get {
                return ResourceManager.GetString("NotAllowedWhileCalibrating", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device not programmed yet..
        /// </summary>
        public static string NotProgrammedYet {
            get {
                return ResourceManager.GetString("NotProgrammedYet", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Opening USB device.
        /// </summary>
        public static string OpeningUSBDevice {
            get {
                return ResourceManager.GetString("OpeningUSBDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to OperationCanceled exception caught..
        /// </summary>
        public static string OperationCanceledException {
            get {
                return ResourceManager.GetString("OperationCanceledException", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PerformDataStart.
        /// </summary>
        public static string PerformDataStart {
            get {
                return ResourceManager.GetString("PerformDataStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing auxiliary measurement..
        /// </summary>
        public static string PerformingAuxiliaryMeasurement {
            get {
                return ResourceManager.GetString("PerformingAuxiliaryMeasurement", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing auxiliary measurement completed..
        /// </summary>
        public static string PerformingAuxiliaryMeasurementCompleted {
            get {
                return ResourceManager.GetString("PerformingAuxiliaryMeasurementCompleted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing command Start....
        /// </summary>
        public static string PerformingCommandStart {
            get {
                return ResourceManager.GetString("PerformingCommandStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing command stop....
        /// </summary>
        public static string PerformingCommandStop {
            get {
                return ResourceManager.GetString("PerformingCommandStop", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PerformingDataStop.
        /// </summary>
        public static string PerformingDataStop {
            get {
                return ResourceManager.GetString("PerformingDataStop", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing device init....
        /// </summary>
        public static string PerformingDeviceInit {
            get {
                return ResourceManager.GetString("PerformingDeviceInit", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing device reset....
        /// </summary>
        public static string PerformingDeviceReset {
            get {
                return ResourceManager.GetString("PerformingDeviceReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing engine reset....
        /// </summary>
        public static string PerformingEngineReset {
            get {
                return ResourceManager.GetString("PerformingEngineReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing device reset finished successfully....
        /// </summary>
        public static string PerformingEngineResetFinished {
            get {
                return ResourceManager.GetString("PerformingEngineResetFinished", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing hardware reset ....
        /// </summary>
        public static string PerformingHardwareReset {
            get {
                return ResourceManager.GetString("PerformingHardwareReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Performing initialize measurement....
        /// </summary>
        public static string PerformingInitializeMeasurement {
            get {
                return ResourceManager.GetString("PerformingInitializeMeasurement", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PerformSourceReactivation.
        /// </summary>
        public static string PerformSourceReactivation {
            get {
                return ResourceManager.GetString("PerformSourceReactivation", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Preparing command Batch: {0}.
        /// </summary>
        public static string PreparingCommandBatch {
            get {
                return ResourceManager.GetString("PreparingCommandBatch", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PreparingTask.
        /// </summary>
        public static string PreparingTask {
            get {
                return ResourceManager.GetString("PreparingTask", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ProgrammingAndReadingFlash: Programming Error.
        /// </summary>
        public static string ProgrammingAndReadingFlashProgrammingError {
            get {
                return ResourceManager.GetString("ProgrammingAndReadingFlashProgrammingError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ProgrammingAndReadingFlash: Reading failed..
        /// </summary>
        public static string ProgrammingAndReadingFlashReadingFailed {
            get {
                return ResourceManager.GetString("ProgrammingAndReadingFlashReadingFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ProgrammingAndReadingFlash: Reading failed: {0}.
        /// </summary>
        public static string ProgrammingAndReadingFlashReadingFailedError {
            get {
                return ResourceManager.GetString("ProgrammingAndReadingFlashReadingFailedError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ProgrammingAndReadingFlash started....
        /// </summary>
        public static string ProgrammingAndReadingFlashStarted {
            get {
                return ResourceManager.GetString("ProgrammingAndReadingFlashStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ProgrammingAndReadingFlash succeeded..
        /// </summary>
        public static string ProgrammingAndReadingFlashSucceeded {
            get {
                return ResourceManager.GetString("ProgrammingAndReadingFlashSucceeded", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Programming engine firmware....
        /// </summary>
        public static string ProgrammingEngineStarted {
            get {
                return ResourceManager.GetString("ProgrammingEngineStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Programming engine firmware finished successfull..
        /// </summary>
        public static string ProgrammingEngineSuccessfull {
            get {
                return ResourceManager.GetString("ProgrammingEngineSuccessfull", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Purge buffer failed..
        /// </summary>
        public static string PurgeBufferFailed {
            get {
                return ResourceManager.GetString("PurgeBufferFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Purging buffer using PurgeBytesWaiting == 0. Nothing to do..
        /// </summary>
        public static string PurgeBufferUsingPurgeBytesWaiting0 {
            get {
                return ResourceManager.GetString("PurgeBufferUsingPurgeBytesWaiting0", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Purging buffer using read.
        /// </summary>
        public static string PurgeBufferUsingRead {
            get {
                return ResourceManager.GetString("PurgeBufferUsingRead", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Purging buffer using Read: {0} BytesPurged successfully, {1} Bytes left..
        /// </summary>
        public static string PurgeBufferUsingReadBytesPurged {
            get {
                return ResourceManager.GetString("PurgeBufferUsingReadBytesPurged", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to R1BufferListener started.
        /// </summary>
        public static string R1BufferListenerStarted {
            get {
                return ResourceManager.GetString("R1BufferListenerStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to R1BufferListener stopped.
        /// </summary>
        public static string R1BufferListenerStopped {
            get {
                return ResourceManager.GetString("R1BufferListenerStopped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to R1 communication restarted: {0} device(s) found.
        /// </summary>
        public static string R1DevicesFound {
            get {
                return ResourceManager.GetString("R1DevicesFound", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ReadCbusPins performed: CBUS3: {0}, CBUS4: {1}.
        /// </summary>
        public static string ReadCbusPinsPerformed {
            get {
                return ResourceManager.GetString("ReadCbusPinsPerformed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading calibration data....
        /// </summary>
        public static string ReadingCalibrationData {
            get {
                return ResourceManager.GetString("ReadingCalibrationData", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading calibration data from device finished successfully..
        /// </summary>
        public static string ReadingCalibrationDataSuccessfully {
            get {
                return ResourceManager.GetString("ReadingCalibrationDataSuccessfully", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading firmware from file.
        /// </summary>
        public static string ReadingFirmwareFromFile {
            get {
                return ResourceManager.GetString("ReadingFirmwareFromFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading firmware from resource library.
        /// </summary>
        public static string ReadingFirmwareFromResources {
            get {
                return ResourceManager.GetString("ReadingFirmwareFromResources", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reading Status....
        /// </summary>
        public static string ReadingStatus {
            get {
                return ResourceManager.GetString("ReadingStatus", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to RealityLossPrevention active, Timeout == {0}.
        /// </summary>
        public static string RealityLossPreventionActive {
            get {
                return ResourceManager.GetString("RealityLossPreventionActive", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to RealityLossPrevention inactive, Timeout == {0}.
        /// </summary>
        public static string RealityLossPreventionInactive {
            get {
                return ResourceManager.GetString("RealityLossPreventionInactive", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Received package with an error..
        /// </summary>
        public static string ReceivedPackageWithError {
            get {
                return ResourceManager.GetString("ReceivedPackageWithError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Command Stop....
        /// </summary>
        public static string ReconfigureMeasurement {
            get {
                return ResourceManager.GetString("ReconfigureMeasurement", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Command Stop skipped..
        /// </summary>
        public static string ReconfigureMeasurementSkipped {
            get {
                return ResourceManager.GetString("ReconfigureMeasurementSkipped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Removing Task for Command {0}.
        /// </summary>
        public static string RemovingTaskForCommand {
            get {
                return ResourceManager.GetString("RemovingTaskForCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset and continue complete..
        /// </summary>
        public static string ResetAndContinueComplete {
            get {
                return ResourceManager.GetString("ResetAndContinueComplete", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ResetBitMode failed..
        /// </summary>
        public static string ResetBitBangModeFailed {
            get {
                return ResourceManager.GetString("ResetBitBangModeFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ResetDevice failed..
        /// </summary>
        public static string ResetDeviceFailed {
            get {
                return ResourceManager.GetString("ResetDeviceFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to ResetDevice finished.
        /// </summary>
        public static string ResetDeviceFinished {
            get {
                return ResourceManager.GetString("ResetDeviceFinished", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resetting device.
        /// </summary>
        public static string ResettingDevice {
            get {
                return ResourceManager.GetString("ResettingDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resetting device failed..
        /// </summary>
        public static string ResettingDeviceFailed {
            get {
                return ResourceManager.GetString("ResettingDeviceFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Restoring tasks that got canceled while waiting for answer ....
        /// </summary>
        public static string RestoringTasks {
            get {
                return ResourceManager.GetString("RestoringTasks", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resuming tasks canceled. Exception: {0}.
        /// </summary>
        public static string ResumingTasksCanceled {
            get {
                return ResourceManager.GetString("ResumingTasksCanceled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resuming tasks done..
        /// </summary>
        public static string ResumingTasksDone {
            get {
                return ResourceManager.GetString("ResumingTasksDone", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Resuming tasks failed. Exception: {0}.
        /// </summary>
        public static string ResumingTasksFailed {
            get {
                return ResourceManager.GetString("ResumingTasksFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Retry deleting demo device after completion..
        /// </summary>
        public static string RetryDeleteDemoDevice {
            get {
                return ResourceManager.GetString("RetryDeleteDemoDevice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Retry for DDS power down.
        /// </summary>
        public static string RetryForPowerDownSource {
            get {
                return ResourceManager.GetString("RetryForPowerDownSource", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Running calibration type {0}.
        /// </summary>
        public static string RunningCalibrationType {
            get {
                return ResourceManager.GetString("RunningCalibrationType", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sample skipped due cancellation..
        /// </summary>
        public static string SampleSkippedCanceled {
            get {
                return ResourceManager.GetString("SampleSkippedCanceled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Command failed. Status = {0} .
        /// </summary>
        public static string SendCommandFailed {
            get {
                return ResourceManager.GetString("SendCommandFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Command Start command failed..
        /// </summary>
        public static string SendCommandStartCommandFailed {
            get {
                return ResourceManager.GetString("SendCommandStartCommandFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Command Stop command failed..
        /// </summary>
        public static string SendCommandStopCommandFailed {
            get {
                return ResourceManager.GetString("SendCommandStopCommandFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending DataStart command failed..
        /// </summary>
        public static string SendDataStartCommandFailed {
            get {
                return ResourceManager.GetString("SendDataStartCommandFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending DataStop command failed..
        /// </summary>
        public static string SendDataStopCommandFailed {
            get {
                return ResourceManager.GetString("SendDataStopCommandFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Command Stop command....
        /// </summary>
        public static string SendingCommandStopCommand {
            get {
                return ResourceManager.GetString("SendingCommandStopCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending DataStart command....
        /// </summary>
        public static string SendingDataStartCommand {
            get {
                return ResourceManager.GetString("SendingDataStartCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending DataStop command....
        /// </summary>
        public static string SendingDataStopCommand {
            get {
                return ResourceManager.GetString("SendingDataStopCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending EndTasks as response to error data.
        /// </summary>
        public static string SendingEndCommand {
            get {
                return ResourceManager.GetString("SendingEndCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending EndTasks skipped - measurement already completed ?!?.
        /// </summary>
        public static string SendingEndCommandSkipped {
            get {
                return ResourceManager.GetString("SendingEndCommandSkipped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Task {0}.
        /// </summary>
        public static string SendingTask {
            get {
                return ResourceManager.GetString("SendingTask", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Sending Measure Command failed..
        /// </summary>
        public static string SendMeasureCommandFailed {
            get {
                return ResourceManager.GetString("SendMeasureCommandFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetBitMode failed..
        /// </summary>
        public static string SetBitBangModeFailed {
            get {
                return ResourceManager.GetString("SetBitBangModeFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetBitMode failed..
        /// </summary>
        public static string SetBitModeFailed {
            get {
                return ResourceManager.GetString("SetBitModeFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS5 pin to HIGH.
        /// </summary>
        public static string SetCBUS5PinToHigh {
            get {
                return ResourceManager.GetString("SetCBUS5PinToHigh", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetCBUS5PinToHigh failed..
        /// </summary>
        public static string SetCBUS5PinToHighFailed {
            get {
                return ResourceManager.GetString("SetCBUS5PinToHighFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS5 pin to LOW.
        /// </summary>
        public static string SetCBUS5PinToLow {
            get {
                return ResourceManager.GetString("SetCBUS5PinToLow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetCBUS5PinToLow failed..
        /// </summary>
        public static string SetCBUS5PinToLowFailed {
            get {
                return ResourceManager.GetString("SetCBUS5PinToLowFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS5 pin to LOW performed..
        /// </summary>
        public static string SetCBUS5PinToLowPerformed {
            get {
                return ResourceManager.GetString("SetCBUS5PinToLowPerformed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS6 pin to HIGH.
        /// </summary>
        public static string SetCBUS6PinToHigh {
            get {
                return ResourceManager.GetString("SetCBUS6PinToHigh", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetCBUS6PinToHigh failed..
        /// </summary>
        public static string SetCBUS6PinToHighFailed {
            get {
                return ResourceManager.GetString("SetCBUS6PinToHighFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS6 pin to LOW.
        /// </summary>
        public static string SetCBUS6PinToLow {
            get {
                return ResourceManager.GetString("SetCBUS6PinToLow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetCBUS6PinToLow failed..
        /// </summary>
        public static string SetCBUS6PinToLowFailed {
            get {
                return ResourceManager.GetString("SetCBUS6PinToLowFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS6 pin to LOW performed..
        /// </summary>
        public static string SetCBUS6PinToLowPerformed {
            get {
                return ResourceManager.GetString("SetCBUS6PinToLowPerformed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS8 pin to HIGH.
        /// </summary>
        public static string SetCBUS8PinToHigh {
            get {
                return ResourceManager.GetString("SetCBUS8PinToHigh", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS8 pin to LOW.
        /// </summary>
        public static string SetCBUS8PinToLow {
            get {
                return ResourceManager.GetString("SetCBUS8PinToLow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS9 pin to HIGH.
        /// </summary>
        public static string SetCBUS9PinToHigh {
            get {
                return ResourceManager.GetString("SetCBUS9PinToHigh", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS9 pin to LOW.
        /// </summary>
        public static string SetCBUS9PinToLow {
            get {
                return ResourceManager.GetString("SetCBUS9PinToLow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to SetFlowControl failed..
        /// </summary>
        public static string SetFlowControlFailed {
            get {
                return ResourceManager.GetString("SetFlowControlFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS5 pin to HIGH.
        ///.
        /// </summary>
        public static string SettingCBUS5PinToHigh {
            get {
                return ResourceManager.GetString("SettingCBUS5PinToHigh", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS5 pin to LOW.
        ///.
        /// </summary>
        public static string SettingCBUS5PinToLow {
            get {
                return ResourceManager.GetString("SettingCBUS5PinToLow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS6 pin to HIGH.
        ///.
        /// </summary>
        public static string SettingCBUS6PinToHigh {
            get {
                return ResourceManager.GetString("SettingCBUS6PinToHigh", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Setting CBUS6 pin to LOW.
        ///.
        /// </summary>
        public static string SettingCBUS6PinToLow {
            get {
                return ResourceManager.GetString("SettingCBUS6PinToLow", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Source DDS multiplier set..
        /// </summary>
        public static string SourceDdsMultiplierSet {
            get {
                return ResourceManager.GetString("SourceDdsMultiplierSet", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Suite not active - Exception: {0} .
        ///Call ReleaseMeasurement(), InitMeasurement() and Activate() to continue..
        /// </summary>
        public static string SuiteNotActive {
            get {
                return ResourceManager.GetString("SuiteNotActive", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Task {0} completed.
        /// </summary>
        public static string TaskCompleted {
            get {
                return ResourceManager.GetString("TaskCompleted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Task Done.
        /// </summary>
        public static string TaskDone {
            get {
                return ResourceManager.GetString("TaskDone", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Task handler cleared..
        /// </summary>
        public static string TaskHandlerCleared {
            get {
                return ResourceManager.GetString("TaskHandlerCleared", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to TaskHandler not active..
        /// </summary>
        public static string TaskHandlerNotActive {
            get {
                return ResourceManager.GetString("TaskHandlerNotActive", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Task {0} samples ready == {1} our of {2}.
        /// </summary>
        public static string TaskSamplesReady {
            get {
                return ResourceManager.GetString("TaskSamplesReady", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Tasks restored.
        /// </summary>
        public static string TasksRestored {
            get {
                return ResourceManager.GetString("TasksRestored", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Test engine command reset..
        /// </summary>
        public static string TestEngineCommandReset {
            get {
                return ResourceManager.GetString("TestEngineCommandReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Test engine data reset..
        /// </summary>
        public static string TestEngineDataReset {
            get {
                return ResourceManager.GetString("TestEngineDataReset", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to To many errors - auxiliary measurement stopped..
        /// </summary>
        public static string ToManyErrorsMeasurementStopped {
            get {
                return ResourceManager.GetString("ToManyErrorsMeasurementStopped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Turning source on.
        /// </summary>
        public static string TurningSourceOn {
            get {
                return ResourceManager.GetString("TurningSourceOn", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Unexpected exception caught {0}.
        /// </summary>
        public static string UnexpectedException {
            get {
                return ResourceManager.GetString("UnexpectedException", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to USB in transfer size could NOT be set..
        /// </summary>
        public static string USBINTransferSizeCouldNOTBeSet {
            get {
                return ResourceManager.GetString("USBINTransferSizeCouldNOTBeSet", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Waiting for Command Stop result.
        /// </summary>
        public static string WaitingForCommandStop {
            get {
                return ResourceManager.GetString("WaitingForCommandStop", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Waiting for Data Stop result.
        /// </summary>
        public static string WaitingForDataStop {
            get {
                return ResourceManager.GetString("WaitingForDataStop", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog disabled..
        /// </summary>
        public static string WatchdogDisabled {
            get {
                return ResourceManager.GetString("WatchdogDisabled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog kicking.
        /// </summary>
        public static string WatchdogKicking {
            get {
                return ResourceManager.GetString("WatchdogKicking", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog kicking, time passed since last command: {0} sec.
        /// </summary>
        public static string WatchdogKickingTimePassed {
            get {
                return ResourceManager.GetString("WatchdogKickingTimePassed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog nothing to do..
        /// </summary>
        public static string WatchdogNothingToDo {
            get {
                return ResourceManager.GetString("WatchdogNothingToDo", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog stopped.
        /// </summary>
        public static string WatchdogStopped {
            get {
                return ResourceManager.GetString("WatchdogStopped", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog timeout.
        /// </summary>
        public static string WatchdogTimeout {
            get {
                return ResourceManager.GetString("WatchdogTimeout", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Watchdog timeout, time passed since last command: {0} sec.
        /// </summary>
        public static string WatchdogTimeoutTimePassed {
            get {
                return ResourceManager.GetString("WatchdogTimeoutTimePassed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Windows Event Log notifier started..
        /// </summary>
        public static string WindowsNotifierStarted {
            get {
                return ResourceManager.GetString("WindowsNotifierStarted", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Write CBUS mask: 0x{0:X2}.
        /// </summary>
        public static string WriteCbusMask {
            get {
                return ResourceManager.GetString("WriteCbusMask", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Write CBUS mask 0x{0:X2} performed successful..
        /// </summary>
        public static string WriteCbusMaskPerformed {
            get {
                return ResourceManager.GetString("WriteCbusMaskPerformed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to PerformWriteCompletion result.
        /// </summary>
        public static string WriteCompletionStatus {
            get {
                return ResourceManager.GetString("WriteCompletionStatus", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to WriteMeasurementCommand.
        /// </summary>
        public static string WriteMeasurementCommand {
            get {
                return ResourceManager.GetString("WriteMeasurementCommand", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to WriteMeasurement command canceled..
        /// </summary>
        public static string WriteMeasurementCommandCanceled {
            get {
                return ResourceManager.GetString("WriteMeasurementCommandCanceled", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to WriteMeasurement command ignored: status= {0}.
        /// </summary>
        public static string WriteMeasurementCommandCommandIgnored {
            get {
                return ResourceManager.GetString("WriteMeasurementCommandCommandIgnored", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to WriteMeasurement command finished.
        /// </summary>
        public static string WriteMeasurementCommandFinished {
            get {
                return ResourceManager.GetString("WriteMeasurementCommandFinished", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
