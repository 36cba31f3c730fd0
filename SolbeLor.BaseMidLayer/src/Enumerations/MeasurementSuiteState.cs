namespace SolbeLor.BaseMidLayer.Enumerations
{
    /// <summary>
    /// State of measurement suite
    /// <remarks>
    /// The operation State of the MeasurmentSuite determines the execution of future measurement tasks. If the measurement suite is halted, no new tasks are allowed to be 
    /// submitted to the hardware for execution. In stopping or stop state any tasks currently being processed will be canceled; in pausing or Paused state tasks currently being 
    /// processed will be completed.
    /// </remarks>
    /// </summary>
    public enum MeasurementSuiteState
    {
        /// <summary>
        /// The measurement suite is running
        /// </summary>
        Active,

        /// <summary>
        /// The measurement suite is transitioning to Paused
        /// </summary>
        Pausing,

        /// <summary>
        /// The measurement suite is paused, and any ongoing task completed
        /// </summary>
        Paused,

        /// <summary>
        /// The measurement suite is transitioning to Stopped
        /// </summary>
        Stopping,

        /// <summary>
        /// The measurement suite is halted, new tasks cannot be submitted
        /// </summary>
        Stopped,

        /// <summary>
        /// The measurement suite is waiting for Bode client connection
        /// </summary>
        Recovering,

        // Other names of the same states, as the measurement hub sets them on its suites.
        Init = Active,
        ShuttingDown = Stopping,

        /// <summary> State of a new suite, which is stopped </summary>
        Initial = Stopped,

        /// <summary> The suite can be executed </summary>
        Executable = Stopped,

        /// <summary> The suite is ready for the next sweep </summary>
        ReadyToSweep = Stopped,

        /// <summary> The suite does not measure </summary>
        Off = Stopped,

        /// <summary> The suite is measuring </summary>
        Busy = Active,

        /// <summary> The suite completes the tasks being processed </summary>
        Checking = Pausing
    }
}
