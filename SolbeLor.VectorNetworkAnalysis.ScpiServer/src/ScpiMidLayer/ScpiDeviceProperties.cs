using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer {
    /// <summary>
    /// Read-only view of the device limits in the task handler's MinMaxValues. Nothing is cached:
    /// every read goes back to the handler.
    /// </summary>
    class ScpiDeviceProperties {

        private readonly IMeasurementTaskHandler measurementTaskHandler;

        /// <summary>
        /// The handler must not be null, because every property reads from it.
        /// </summary>
        public ScpiDeviceProperties(IMeasurementTaskHandler measurementTaskHandler) {
            this.measurementTaskHandler = measurementTaskHandler;
        }

        #region Public Properties 
        /// <summary>
        /// Get device minimal frequency (in hz).
        /// </summary>
        public double MinFrequency => 
            this.measurementTaskHandler.MinMaxValues[MinMaxValue.MinFrequency];

        /// <summary>
        /// Get device minimal frequency span (in hz).
        /// </summary>
        public double MinFrequencySpan => 
            this.measurementTaskHandler.MinMaxValues[MinMaxValue.MinFrequencySpan];

        /// <summary>
        /// Get device maximal frequency (in hz).
        /// </summary>
        public double MaxFrequency => 
            this.measurementTaskHandler.MinMaxValues[MinMaxValue.MaxFrequency];

        /// <summary>
        /// Get minimal output level for excitation signal (in dbm).
        /// </summary>
        public double MinOutputLevel => 
            this.measurementTaskHandler.MinMaxValues[MinMaxValue.MinOutputLevel];

        /// <summary>
        /// Get maximal output level for excitation signal (in dbm).
        /// </summary>
        public double MaxOutputLevel => 
            this.measurementTaskHandler.MinMaxValues[MinMaxValue.MaxOutputLevel];
        #endregion Public Properties 
    }
}
