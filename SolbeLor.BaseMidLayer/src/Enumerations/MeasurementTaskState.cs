namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// State of measurement task
    /// </summary>
    public enum MeasurementTaskState
    {
        /// <summary>
        /// New measurement task has been constructed
        /// </summary>
        New,                // created

        /// <summary>
        /// Pre-processing complete, and ready to begin hardware sampling
        /// </summary>
        InMeasurementQueue, // queued

        /// <summary>
        /// Hardware sampling has started
        /// </summary>
        HardwareSampling,   // started

        /// <summary>
        /// Hardware sampling complete and samples are available in memory
        /// </summary>
        SamplingComplete,

        /// <summary>
        /// Samples have been peak detected and corrected using dynamic calibration data
        /// </summary>
        SamplesProcessed,

        /// <summary>
        /// Samples have been static-calibrated
        /// </summary>
        Calibrated,

        /// <summary>
        /// Samples have been peak detected and corrected using dynamic calibration data
        /// </summary>
        PreProcessed,

        /// <summary>
        /// Samples have been peak detected and corrected using dynamic calibration data
        /// </summary>
        Corrected,

        /// <summary>
        /// Peaks of samples have been detected using peak detection
        /// </summary>
        PostProcessed,

        /// <summary>
        /// Measurement task is complete
        /// </summary>
        Done,               // done

        /// <summary>
        /// Measurement was canceled
        /// </summary>
        Canceled,           // stopped

        /// <summary>
        /// Measurement failed; the task gets no calibration
        /// </summary>
        Failed,

        /// <summary>
        /// Measured with the reference path open; the task gets no device calibration
        /// </summary>
        ReferenceOpen,

        /// <summary>
        /// Measured on the device; the client processes the samples (remote processing pipeline)
        /// </summary>
        RemoteProcessing,

        /// <summary>
        /// Other name of <see cref="Failed"/>
        /// </summary>
        GeneralTaskError = Failed,

        // Other names of the same states, as the remote measurement handler sets them.
        Initialized = New,
        Queued = InMeasurementQueue,
        Measuring = HardwareSampling
    }
}
