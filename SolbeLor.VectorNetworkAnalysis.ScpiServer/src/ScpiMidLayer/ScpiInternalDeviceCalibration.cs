/*
 * Runs, aborts and reports the date of the device's internal calibration, reaching it through the
 * suite's task handler. Each member first tests for one device-specific handler type. With any
 * other handler, Stop does nothing, Execute returns Error and the date is null. Execute resets and
 * runs the calibration, and Stop aborts the same calibration object.
 */
using System;
using SolbeLor.Bode100.MidLayer;
using SolbeLor.BaseMidLayer;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer {

    class ScpiInternalDeviceCalibration {

        public ScpiInternalDeviceCalibration(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite) {
            this.MeasurementSuite = suite;
        }

        public void Stop() {
            if (this.MeasurementSuite.MeasurementTaskHandler is not Bode100MeasurementTaskHandler taskHandler) return;
            
            var internalCalibration = (Bode100InternalCalibration)taskHandler.InternalCalibration;
            internalCalibration.Abort();
        }

        public ExecutionState Execute() {
            if (this.MeasurementSuite.MeasurementTaskHandler is not Bode100MeasurementTaskHandler taskHandler ||
                taskHandler.InternalCalibration is not Bode100InternalCalibration internalCalibration) {
                return ExecutionState.Error;
            }

            // Progress is only logged as a percentage. The finally block reloads the internal
            // calibration after success, after overflow and after any other failure.
            try {
                internalCalibration.Reset();
                internalCalibration.RunCalibration(taskHandler, (progress) => Log.Write(() => $"{nameof(Execute)}: {progress}%", LogLevel.Info));

                return ExecutionState.Ok;
            }
            catch (InternalCalibrationOverflowException) {
                return ExecutionState.Overload;
            }
            catch {
                return ExecutionState.Error;
            }
            finally {
                internalCalibration.LoadInternalCalibration();
            }
        }

        /// <summary>
        /// Converts the stored date to UTC, and returns null when the task handler is of another
        /// type.
        /// </summary>
        public DateTime? InternalDeviceCalibrationDate {
            get {
                if (this.MeasurementSuite.MeasurementTaskHandler is Bode100MeasurementTaskHandler taskHandler) {
                    var internalCalibration = (Bode100InternalCalibration)taskHandler.InternalCalibration;
                    return internalCalibration.DatePerformed.ToUniversalTime();
                }
                return default;
            }
        }

        private IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> MeasurementSuite { get; }
    }
}
