/*
 * Adapts the base calibration manager for the SCPI server. It turns calibration runs into an
 * ExecutionState, loads and saves calibration files synchronously, and reads or sets the per-mode
 * enable state, multi-mode type and extrapolation data. The shared executionState field carries
 * the outcome of a run: Execute resets it to Error, the OverloadDetected handler and Stop
 * overwrite it during a run, and FinishCalibration reads it when the run reports failure.
 * LoadCalibration stores a callback that the CalibrationLoadingFailed handler invokes later, and
 * SaveCalibration widens the saved file's permissions on Linux.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mono.Unix;
using SolbeLor.BaseMidLayer;
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Embedded.Helper;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System.Runtime.InteropServices;
using SolbeLor.BaseCommon;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer {

    class ScpiCalibration : VnaCalibrationManager {

        /// <summary>
        /// Starts in Error so that a result read before any run reports failure. Both event
        /// subscriptions last for the object's lifetime and feed executionState and the stored
        /// load-failure callback.
        /// </summary>
        public ScpiCalibration(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite) : base(suite) {
            this.executionState = ExecutionState.Error;
            this.OverloadDetected += (_, _) => { this.executionState = ExecutionState.Overload; };
            this.CalibrationLoadingFailed += (_, args) => {
                Log.Write(() => $"Calibration Loading State: {args.Value}", "ScpiCalibration", LogLevel.Error);
                this.loadCalibrationFaileHandler?.Invoke(args.Value);
            };
        }

        /// <summary>
        /// Reads and writes RLoad directly on the suite's calibration configuration; nothing is
        /// cached here.
        /// </summary>
        public double Load {
            get => this.Suite.CalibrationConfiguration.RLoad;
            set => this.Suite.CalibrationConfiguration.RLoad = value;
        }

        /// <summary>
        /// Marks the run as Cancelled before stopping, so if ExecuteCalibration then returns false,
        /// FinishCalibration reports Cancelled instead of Error.
        /// </summary>
        public override bool Stop() {
            this.executionState = ExecutionState.Cancelled;
            return base.Stop();
        }

        /// <summary>
        /// Replaces any earlier callback, even with null, then blocks on LoadFile through
        /// AsyncPump.Run. A mode is always passed here, so LoadFile takes its per-mode branch and
        /// the returned bool is that loader's result.
        /// </summary>
        public bool LoadCalibration(CalibrationMode mode, string path, Action<(CalibrationLoadingState, string)> calibrationLoadingFailedHandler = null) {
            this.loadCalibrationFaileHandler = calibrationLoadingFailedHandler;

            return AsyncPump.Run(() => this.LoadFile(path, mode));
        }

        public bool SaveCalibration(string path) {
            return AsyncPump.Run(() => this.SaveFile(path));
        }

        /// <summary>
        /// Does nothing when the chosen calibration is not available, and treats every mode other
        /// than User as Full.
        /// </summary>
        public void SetCalibrationEnableState(CalibrationMode calibrationMode, bool isEnabled) {
            if (calibrationMode == CalibrationMode.User) {
                if (this.IsUserRangeCalibrationAvailable) {
                    this.UserRangeCalibration.IsEnabled = isEnabled;
                }
            } else {
                if (this.IsFullRangeCalibrationAvailable) {
                    this.FullRangeCalibration.IsEnabled = isEnabled;
                }
            }
        }

        /// <summary>
        /// A missing calibration reads as false instead of throwing.
        /// </summary>
        public bool GetCalibrationEnableState(CalibrationMode calibrationMode) {
            if (calibrationMode == CalibrationMode.User) {
                return this.UserRangeCalibration?.IsEnabled ?? false;
            }
            return this.FullRangeCalibration?.IsEnabled ?? false;
        }

        public bool GetCalibrationActiveState(CalibrationMode calibrationMode) {
            if (calibrationMode == CalibrationMode.User) {
                return this.UserRangeCalibration?.IsActive ?? false;
            }
            return this.FullRangeCalibration?.IsActive ?? false;
        }

        public bool GetCalibrationAvailableState(CalibrationMode calibrationMode) {
            if (calibrationMode == CalibrationMode.User) {
                return this.IsUserRangeCalibrationAvailable;
            }
            return this.IsFullRangeCalibrationAvailable;
        }

        /// <summary>
        /// Full and User delegate to SetCalibrationType, which may override the requested type. Any
        /// other mode stores nothing and returns Impedance.
        /// </summary>
        public CalibrationMultiMode SetMultiModeCalibrationType(CalibrationMultiMode type, CalibrationMode mode) {
            if (mode == CalibrationMode.Full) {
                return this.SetCalibrationType(this.FullRangeCalibration, type);
            }

            if (mode == CalibrationMode.User) {
                return this.SetCalibrationType(this.UserRangeCalibration, type);
            }

            return CalibrationMultiMode.Impedance;
        }

        /// <summary>
        /// Any mode other than Full returns the stored user value; both stored values are written
        /// only by SetCalibrationType.
        /// </summary>
        public CalibrationMultiMode GetMultiModeCalibrationType(CalibrationMode mode) {
            if (mode != CalibrationMode.Full) {
                return this.UserCalibrationMultiMode;
            }
            return this.FullCalibrationMultiMode;
        }

        public double ShortDelayTime {
            get => this.Suite.CalibrationConfiguration.ShortDelayTime;
            set => this.Suite.CalibrationConfiguration.ShortDelayTime = value;
        }

        /// <summary>
        /// Sorts the sweep points ascending and asks the full-range calibration whether the span
        /// from the lowest to the highest point goes beyond it. Returns false when the suite is
        /// unconfigured or there is no full-range calibration.
        /// </summary>
        public bool IsCalibrationExtrapolated {
            get {
                if (!this.Suite.IsConfigured) return false;
                var sweepPoints = this.Suite.MeasurementPoints.OrderBy(x => x).ToList();
                return this.FullRangeCalibration != null && this.FullRangeCalibration.IsCalibrationExtrapolated(sweepPoints.First(), sweepPoints.Last());
            }
        }

        /// <summary>
        /// Uses the same check as IsCalibrationExtrapolated but returns the first extrapolated
        /// frequency that the calibration reports, or null when there is no extrapolation or
        /// nothing to check.
        /// </summary>
        public double? ExtrapolationFrequency {
            get {
                if (!this.Suite.IsConfigured) return null;
                if (this.FullRangeCalibration == null) return null;

                var sweepPoints = this.Suite.MeasurementPoints.OrderBy(x => x).ToList();

                if (!this.FullRangeCalibration.IsCalibrationExtrapolated(sweepPoints.First(), sweepPoints.Last(), out var firstExtrapolatedFrequency, out _)) {
                    return null;
                }

                return firstExtrapolatedFrequency;
            }
        }

        /// <summary>
        /// Resets executionState to Error first, so an Overload or Cancelled left over from an
        /// earlier run cannot leak into this result. The bool returned by ExecuteCalibration goes
        /// to FinishCalibration.
        /// </summary>
        internal ExecutionState Execute(CalibrationMode mode, CalibrationType type) {
            this.executionState = ExecutionState.Error;
            return this.FinishCalibration(this.ExecuteCalibration(mode, type: type));
        }

        #region Private Methods 

        /// <summary>
        /// Success always maps to Ok. On failure, an Overload or Cancelled recorded during the run
        /// takes precedence, and anything else gives Error. Example: Stop is called mid-run and
        /// sets Cancelled, ExecuteCalibration returns false, and the result is Cancelled.
        /// </summary>
        ExecutionState FinishCalibration(bool state) {
            if (!state)
            {
                switch (this.executionState){
                    case ExecutionState.Overload:
                    case ExecutionState.Cancelled:
                        return this.executionState;
                }
            }
            return state ? ExecutionState.Ok : ExecutionState.Error ;
        }

        /// <summary>
        /// Picks the multi-mode type that the calibration's data can support and stores it in the
        /// matching Full or User field through ApplyMultiMode, which tells the two apart by
        /// reference equality with FullRangeCalibration. A null calibration, or one with neither
        /// impedance nor gain data, stores nothing and returns Impedance. Example: impedance-only
        /// data with MagnitudeVs requested gives Admittance, and gain-only data gives MagnitudeVs
        /// whatever was requested.
        /// </summary>
        private CalibrationMultiMode SetCalibrationType(CalibrationBase calibration, CalibrationMultiMode type) {
            void ApplyMultiMode(CalibrationBase a, CalibrationMultiMode mode)
            {
                if (a == this.FullRangeCalibration) {
                    this.FullCalibrationMultiMode = mode;
                } else {
                    this.UserCalibrationMultiMode = mode;
                }
            }

            if (calibration == null)
            {
                return CalibrationMultiMode.Impedance;
            }
            if (calibration.IsImpedanceAvailable && !calibration.IsGainAvailable)
            {
                ApplyMultiMode(calibration, CalibrationMultiMode.Admittance);
                return CalibrationMultiMode.Admittance;
            }
            if (!calibration.IsImpedanceAvailable && calibration.IsGainAvailable)
            {
                ApplyMultiMode(calibration, CalibrationMultiMode.MagnitudeVs);
                return CalibrationMultiMode.MagnitudeVs;
            }
            // The request is honoured only when both kinds of data are present. Any request other
            // than MagnitudeVs or Admittance stores and returns Impedance.
            if (calibration.IsImpedanceAvailable && calibration.IsGainAvailable)
            {
                if (type == CalibrationMultiMode.MagnitudeVs)
                {
                    ApplyMultiMode(calibration, CalibrationMultiMode.MagnitudeVs);
                    return CalibrationMultiMode.MagnitudeVs;
                }
                if (type == CalibrationMultiMode.Admittance)
                {
                    ApplyMultiMode(calibration, CalibrationMultiMode.Admittance);
                    return CalibrationMultiMode.Admittance;
                }
                ApplyMultiMode(calibration, CalibrationMultiMode.Impedance);
            }
            return CalibrationMultiMode.Impedance;
        }

        /// <summary>
        /// Runs under AsyncPump.Run from SaveCalibration; ConfigureAwait(false) keeps the
        /// continuations off the captured context.
        /// </summary>
        private async Task<bool> SaveFile(string path) {         
            
            if (!String.IsNullOrEmpty(path)) {
                Log.Write(() => $"{nameof(SaveCalibration)}: {nameof(path)} = {path} / workingDirectory = {Directory.GetCurrentDirectory()}", LogLevel.Info);
            }

            // This check comes before the path check, so when there is nothing to save even a null
            // path throws ArgumentException instead of returning false.
            if (!this.IsFullRangeCalibrationAvailable && !this.IsUserRangeCalibrationAvailable) {
                throw new ArgumentException(Resources.CalibrationValuesNotAvalibaleToSave);
            }

            if (path != null) {
                bool returnValue = await this.SaveCalibrationAsync(path, true).ConfigureAwait(false);

                if (!returnValue) {
                    Log.Write(() => $"SaveCalibration: failed", "ScpiCalibration", LogLevel.Error);
                }

                // Applied whether or not the save succeeded, as long as a path was given.
                this.ChangeUnixFilePermissions(path);

                return returnValue;
            }

            return false;
        }

        /// <summary>
        /// Returns false for a null path or for a mode other than User or Full. With no mode, the
        /// general base loader is used. Load failures beyond this bool arrive through the
        /// CalibrationLoadingFailed event.
        /// </summary>
        private async Task<bool> LoadFile(string path, CalibrationMode? calibrationModeToLoad = null) {
            if (!String.IsNullOrEmpty(path))
            {
                Log.Write(() => $"{nameof(LoadCalibration)}: {nameof(path)} = {path} / workingDirectory = {Directory.GetCurrentDirectory()}", LogLevel.Info);
            }

            var returnValue = false;
            if (path != null)
            {
                if (calibrationModeToLoad != null)
                {
                    switch (calibrationModeToLoad)
                    {
                        case CalibrationMode.User:
                            returnValue = await this.LoadUserRangeCalibrationAsync(path).ConfigureAwait(false);
                            break;
                        case CalibrationMode.Full:
                            returnValue = await this.LoadFullRangeCalibrationAsync(path).ConfigureAwait(false);
                            break;
                    }
                }
                else
                {
                    returnValue = await this.LoadCalibrationAsync(path).ConfigureAwait(false);
                }
            }
            return returnValue;
        }

        #endregion Private Methods 

        /// <summary>
        /// Acts only on Linux, where it grants read and write to user, group and others (mode 0666)
        /// on the given file.
        /// </summary>
        private void ChangeUnixFilePermissions(string fileName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;
            //For Calibration File
            FileAccessPermissions fileAccessPermissions = FileAccessPermissions.OtherRead | FileAccessPermissions.GroupRead | FileAccessPermissions.UserRead |FileAccessPermissions.OtherWrite | FileAccessPermissions.GroupWrite | FileAccessPermissions.UserWrite;

            UnixFileHelper.ChangeUnixFileRights(fileName, fileAccessPermissions);
            Log.Write(() => String.Format(Embedded.Helper.Properties.Resources.FileCheck_SetPermissions, CommonBodeDefinitions.PathToUserDefinedScpiCalibrationFiles(true), FileAccessPermissions.OtherRead | FileAccessPermissions.GroupRead | FileAccessPermissions.UserRead | FileAccessPermissions.OtherWrite | FileAccessPermissions.GroupWrite | FileAccessPermissions.UserWrite), "Embedded", LogLevel.Info);
        }
        /// <summary>
        /// Outcome of the current or last calibration run, shared by Execute, Stop, the overload
        /// handler and FinishCalibration.
        /// </summary>
        ScpiServer.Enumerations.ExecutionState executionState;
        /// <summary>
        /// Set on each LoadCalibration call and invoked from the CalibrationLoadingFailed handler
        /// with the event's value tuple.
        /// </summary>
        private Action<(CalibrationLoadingState, string)> loadCalibrationFaileHandler;
    }
}
