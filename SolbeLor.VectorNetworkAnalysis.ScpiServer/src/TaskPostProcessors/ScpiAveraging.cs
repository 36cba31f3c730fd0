using System.Linq;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.PostProcessors;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.TaskPostProcessors
{
    /// <summary>
    /// Handles and holds the relationship between the whole ScpiAveragingPostProcessor and all tasks
    /// </summary>
    internal class ScpiAveraging
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ScpiAveraging" /> class.
        /// </summary>
        /// <param name="suite">The suite.</param>
        internal ScpiAveraging(IMeasurementSuite<BaseMidLayer.Configuration.DeviceConfigurationBase, MeasurementTask> suite)
        {
            this.measurementSuite = suite;
            // The post processor is created once here and reused, so the Contains check in
            // IsEnabled can find it and it is never added to the suite twice.
            this.postProcessor = new ScpiAveragingPostProcessor(suite);
        }

        #endregion Constructor

        #region private fieldss

        private readonly ScpiAveragingPostProcessor postProcessor;

        private readonly IMeasurementSuite<BaseMidLayer.Configuration.DeviceConfigurationBase, MeasurementTask> measurementSuite;

        #endregion private fieldss


        #region Public methods

        /// <summary>
        /// Gets or sets a value indicating whether averaging is enabled.
        /// </summary>
        /// <value><c>true</c> if averaging is enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled
        {
            // Reports enabled only when both gain-phase and impedance averaging are on; the setter
            // always switches the two together.
            get => this.postProcessor.Settings.IsGainPhaseEnabled && this.postProcessor.Settings.IsImpedanceEnabled;

            set
            {
                // Enabling adds the post processor only when it is absent; disabling leaves it
                // registered and only clears the two flags.
                if (value && !this.measurementSuite.PostProcessors
                    .Contains(this.postProcessor))
                {
                    this.measurementSuite.AddPostProcessor(this.postProcessor);
                }

                this.postProcessor.Settings.IsGainPhaseEnabled =
                    value;

                this.postProcessor.Settings.IsImpedanceEnabled = value;

                // Every existing result is reset and reprocessed so that stored values match the
                // new averaging state.
                foreach (var task in this.measurementSuite.Results.Values)
                {
                    // A task without a suite means the suite is being disposed; the loop stops at
                    // that point, leaving any later tasks unprocessed.
                    if (task.MeasurementSuite == null)
                    {
                        return; // because of disposing
                    }

                    // Clearing the applied list and resetting every result lets the pipeline apply
                    // the post processors again from the raw data.
                    task.AppliedPostProcessors.Clear();
                    task.GainPhase.Reset();
                    task.Impedance.Reset();
                    task.Admittance.Reset();
                    task.Reflection.Reset();

                    task.UsageState |= ResultStates.Dirty;

                    // The delegate returns true for a task that is null or has lost its suite, so
                    // processing is skipped during disposal.
                    this.measurementSuite.MeasurementTaskHandler.Pipeline.ProcessTaskPostProcessing(task,
                        delegate(IMeasurementTask t)
                        {
                            return t?.MeasurementSuite == null; // because of disposing
                        });
                }
            }
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            // Both averaging buffers are reset before the results are reprocessed, so each task
            // restarts averaging from its next value.
            this.postProcessor.ResetGainPhaseAveraging(true);
            this.postProcessor.ResetImpedanceAveraging(true);

            foreach (var task in this.measurementSuite.Results.Values)
            {
                this.measurementSuite.MeasurementTaskHandler.Pipeline.ProcessTaskPostProcessing(task, delegate(IMeasurementTask t)
                {
                    return t?.MeasurementSuite == null; // because of disposing
                });
            }
        }

        /// <summary>
        /// Gets or sets the averaging factor.
        /// </summary>
        /// <value>The averaging factor.</value>
        public int AveragingFactor
        {
            get => this.postProcessor.Settings.GainPhaseDepth;

            set
            {
                // Averaging needs at least two measurements; a smaller value, including zero or a
                // negative one, becomes 2, so 0 gives a depth of 2.
                const int minimumNumberOfMeasurements = 2;
                if (value < minimumNumberOfMeasurements)
                {
                    value = minimumNumberOfMeasurements;
                }

                // Both depths take the same value, but the getter reads only the gain-phase depth.
                this.postProcessor.Settings.GainPhaseDepth = value;
                this.postProcessor.Settings.ImpedanceDepth = value;
            }
        }

        /// <summary>
        /// Gets the performed averaging cycles.
        /// </summary>
        /// <value>The performed averaging cycles.</value>
        public int PerformedGainPhaseCycles => this.postProcessor.Settings.GainPhaseCycles;

        /// <summary>
        /// Gets the performed averaging cycles.
        /// </summary>
        /// <value>The performed averaging cycles.</value>
        public int PerformedImpedanceCycles => this.postProcessor.Settings.ImpedanceCycles;
        #endregion Public methods
    }

    /// <summary>
    /// Reports averaging cycles to SCPI
    /// </summary>
    internal class ScpiAveragingPostProcessor : AveragingPostProcessorAutomationBase
    {
        /// <summary>Initializes a new instance of the <see cref="ScpiAveragingPostProcessor" /> class.</summary>
        /// <param name="suite">The suite.</param>
        public ScpiAveragingPostProcessor(IMeasurementSuite<BaseMidLayer.Configuration.DeviceConfigurationBase, MeasurementTask> suite) : base(suite)
        {
        }
    }
}
