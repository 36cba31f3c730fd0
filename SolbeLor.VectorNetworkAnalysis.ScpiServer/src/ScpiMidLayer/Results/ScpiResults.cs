/*
 * Collects measurement results from a suite, keyed by frequency, and hands them out as
 * per-frequency arrays for the SCPI layer. The base instance subscribes to the suite's
 * NewResultAvailable event and stores each incoming task in a concurrent dictionary. The As*
 * properties wrap the same dictionary and suite in subclasses whose ResultTransform picks the
 * representation used by the transform-based readers. Every reader goes through ReadValues, which
 * walks the suite's measurement points in order.
 */
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using System.Collections.Concurrent;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results
{
    internal abstract class ScpiResults : IDisposable
    {
        public IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> Suite { get; private set; }

        public ConcurrentDictionary<double, MeasurementTask> Results { get => results; }
        private readonly ConcurrentDictionary<double, MeasurementTask> results;
        
        protected ScpiResults(IMeasurementSuite<DeviceConfigurationBase, MeasurementTask> suite)
        {
            results = new();
            Suite = suite;
            Suite.NewResultAvailable += Suite_NewResultAvailable;
        }

        /// <summary>
        /// Shares the source's dictionary and suite but does not subscribe to NewResultAvailable,
        /// so this view sees only the results stored by the source instance's handler.
        /// </summary>
        protected ScpiResults(ScpiResults scpiResults)
        {
            results = scpiResults.Results;
            Suite = scpiResults.Suite;
        }

        /// <summary>
        /// Each access builds a new view object over the same shared data; only ResultTransform
        /// differs between views.
        /// </summary>
        public ScpiResults AsAdmittance
        {
            get
            {
                return new ScpiAdmittanceResults(this);
            }
        }

        public ScpiResults AsImpedance
        {
            get { return new ScpiImpedanceResults(this); }
        }

        public ScpiResults AsReflection
        {
            get { return new ScpiReflectionResults(this); }
        }

        public bool HasResults { get { return !Results.IsEmpty; } }

        public double[] MeasurementFrequencies()
        {
            return [.. Suite.MeasurementPoints];
        }

        public double[] Tg()
        {
            // A null Tg is reported as 0, so it cannot be told apart from a measured zero.
            return ReadValues((f) => ResultTransform(Results[f]).Tg ?? 0);
        }

        public double[] UnwrappedPhase()
        {
            return ReadValues((f) => ResultTransform(Results[f]).UnwrappedPhaseDegree);
        }

        public double[] Phase()
        {
            return ReadValues((f) => ResultTransform(Results[f]).PhaseDegree);
        }

        public double[] Magnitude(bool linear)
        {
            return ReadValues((f) => linear ? ResultTransform(Results[f]).Magnitude : ResultTransform(Results[f]).MagnitudeDB);
        }

        public double[] Real()
        {
            return ReadValues((f) => ResultTransform(Results[f]).Real);
        }

        public double[] Imaginary()
        {
            return ReadValues((f) => ResultTransform(Results[f]).Imaginary);
        }

        /// <summary>
        /// Unlike the readers above, these read fixed parts of the task directly, so every view
        /// returns the same values for them.
        /// </summary>
        public double[] Vswr()
        {
            return ReadValues((f) => Results[f].Reflection.VSWR);
        }

        public double[] Rp()
        {
            return ReadValues((f) => Results[f].Admittance.Rp);
        }

        public double[] Cp()
        {
            return ReadValues((f) => Results[f].Admittance.Cp);
        }

        public double[] Lp()
        {
            return ReadValues((f) => Results[f].Admittance.Lp);
        }

        public double[] Cs()
        {
            return ReadValues((f) => Results[f].Impedance.Cs);
        }

        public double[] Ls()
        {
            return ReadValues((f) => Results[f].Impedance.Ls);
        }

        public double[] Rs()
        {
            return ReadValues((f) => Results[f].Impedance.Rs);
        }

        public double[] TanDelta()
        {
            return ReadValues((f) => Results[f].Impedance.TanDelta);
        }

        public double[] Q() {
            return ReadValues((f) => Results[f].Impedance.Q);
        }

        public double[] QTg()
        {
            // A null QTg is reported as 0, the same as Tg above.
            return ReadValues((f) => Results[f].Impedance.QTg ?? 0);
        }

        public double[] VrmsCh1()
        {
            return ReadValues((f) => Results[f].InputLevel.VRmsChannel1);
        }

        public double[] VrmsCh2()
        {
            return ReadValues((f) => Results[f].InputLevel.VRmsChannel2);
        }

        protected abstract IResult ResultTransform(MeasurementTask task);

        /// <summary>
        /// Because views share the dictionary, clearing any one of them empties the results for all
        /// of them.
        /// </summary>
        public void Clear()
        {
            results.Clear();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private bool disposedValue;
        /// <summary>
        /// The handler is detached before the dictionary is cleared, so a late result cannot refill
        /// it once disposal has run.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Suite.NewResultAvailable -= Suite_NewResultAvailable;
                    results.Clear();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Output order and length follow Suite.MeasurementPoints, and keys must match exactly. For
        /// example, with points [1000, 2000, 3000] and results stored only for 1000 and 3000, the
        /// output is [v1000, 0, v3000].
        /// </summary>
        private double[] ReadValues(Func<double, double> resultMapper)
        {
            double[] frequencies = MeasurementFrequencies();
            int cnt = frequencies.Length;

            double[] result = new double[cnt];

            for (int i = 0; i < cnt; i++)
            {
                double currentFrequency = frequencies[i];
                result[i] = Results.ContainsKey(currentFrequency) ? resultMapper(currentFrequency) : 0;
            }

            return result;
        }

        private void Suite_NewResultAvailable(object sender, EventArgs<MeasurementTask> e)
        {
            MeasurementTask res = e.Value;
            // A later result for the same frequency replaces the earlier one, so each frequency
            // holds at most one task.
            results.AddOrUpdate(res.Frequency, res, (_, _) => res);
        }
    }
}
