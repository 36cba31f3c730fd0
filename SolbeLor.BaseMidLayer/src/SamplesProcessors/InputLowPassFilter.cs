/*
 * Applies a cascade of four IIR low-pass sections in place to both channels of each sample of a
 * measurement task, but only when the task frequency is below
 * CommonDefinitions.FilterMethodSwitchFrequency. Execute picks a Vector128 (ARM64 or SSE2), a
 * Vector<double> or a scalar path. Each path gets its processor through GetOrAddState, builds it
 * from coefficients returned by GetBiQuadCoefficients, and then calls RunSamplesCursor. The
 * coefficient and vector caches live on the filter instance under coefficientLock, so all tasks
 * share them. Filter history lives in each processor's rented state arrays, so it continues from
 * one call to the next for the same task.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.BaseMidLayer.Helper;
using static SolbeLor.BaseMidLayer.Helper.SamplesProcessorsHelpers;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.Tools.Common.Collections;
using System;
using System.Buffers;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Text.Json.Serialization;

namespace SolbeLor.BaseMidLayer.SamplesProcessors
{
    /// <summary>
    /// A scale value derived from the task's sampling frequency turns the per-stage constants in
    /// NR_IIR, NI_IIR and ZI_IIR into section coefficients, which are then cached and reused while
    /// the scale stays nearly equal.
    /// </summary>
    public class InputLowPassFilter : ISamplesProcessor
    {
        #region Instance Fields
        /// <summary>
        /// Number of cascaded second-order sections; it sizes every constant, coefficient and state
        /// array below.
        /// </summary>
        private readonly int biQuadDegree = 4;
        /// <summary>
        /// Per-stage constants set once in InitializeFilterValues and multiplied by the scale in
        /// GetBiQuadCoefficients; index i belongs to section i.
        /// </summary>
        private readonly double[] NR_IIR;
        private readonly double[] NI_IIR;
        private readonly double[] ZI_IIR;
        #endregion

        #region Cached Coefficients
        /// <summary>
        /// Guards every cached field below; GetBiQuadCoefficients and the vector-building factories
        /// both lock it.
        /// </summary>
        private readonly object coefficientLock = new object();
        /// <summary>
        /// Scale the cached arrays were computed for; null until the first computation, and
        /// compared with NearlyEqual rather than exact equality.
        /// </summary>
        private double? cachedScale;
        private double[] cachedB1;
        private double[] cachedA1;
        private double[] cachedA2;
        /// <summary>
        /// Overall gain factor matching cachedB1/cachedA1/cachedA2; it is returned on every cache
        /// hit.
        /// </summary>
        private double cachedK;

        // Pre-created vectors for performance
        private Vector128<double>[] B1Vector128;
        /// <summary>
        /// Per-section coefficients broadcast into both lanes, rebuilt only when scaleVector128 no
        /// longer matches cachedScale.
        /// </summary>
        private Vector128<double>[] A1Vector128;
        private Vector128<double>[] A2Vector128;
        private double? scaleVector128;

        /// <summary>
        /// Vector&lt;double&gt; counterparts of the Vector128 caches; vectorWidth records the lane
        /// count they were built with.
        /// </summary>
        private Vector<double>[] B1Vector;
        private Vector<double>[] A1Vector;
        private Vector<double>[] A2Vector;
        private double? scaleVector;
        /// <summary>
        /// Holds Vector&lt;double&gt;.Count at build time, so the cache is rebuilt if the width
        /// ever differs.
        /// </summary>
        private int vectorWidth;
        #endregion
        #region Life Cycle
        /// <summary>
        /// Allocates the constant arrays before InitializeFilterValues writes into them; doing it
        /// the other way round would throw on null arrays.
        /// </summary>
        public InputLowPassFilter()
        {
            NR_IIR = new double[biQuadDegree];
            NI_IIR = new double[biQuadDegree];
            ZI_IIR = new double[biQuadDegree];

            InitializeFilterValues();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns how many samples this stage wants. For example, AdcSamplingFrequency 1000,
        /// Frequency 10 and TransientFactor 2 give ceil(100 + 2000 + 200) = 2300.
        /// </summary>
        public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
        {
            // At or above the switch frequency the filter is bypassed, which matches the
            // pass-through in Execute.
            if (frequencyConfiguration.Frequency >= CommonDefinitions.FilterMethodSwitchFrequency)
            {
                return 0; // For high frequencies, no low-pass filtering needed
            }
            double adcSamplingFrequency = 2 * frequencyConfiguration.AdcSamplingFrequency;
            double adcCyclesByFrequency = frequencyConfiguration.AdcSamplingFrequency / frequencyConfiguration.Frequency;
            double transientFactor = frequencyConfiguration.DeviceConfiguration.TransientFactor;
            double adcCyclesForTransient = adcCyclesByFrequency * transientFactor;
            return Convert.ToInt32(Math.Ceiling(adcCyclesByFrequency + adcSamplingFrequency + adcCyclesForTransient));
        }

        /// <summary>
        /// Always reports true. At or above the switch frequency it hands back previousState
        /// unchanged; otherwise it returns this stage's own state after filtering the newly
        /// available samples.
        /// </summary>
        public (bool?, IProcessingState) Execute(MeasurementTask task, IProcessingState previousState)
        {
            if (task.Frequency >= CommonDefinitions.FilterMethodSwitchFrequency)
            {
                return (true, previousState);
            }

            IProcessingState lowPassFilterResult;
            // ARM needs both AdvSimd and AdvSimd.Arm64 because Arm128Processor uses the Arm64
            // fused multiply operations on doubles; otherwise SSE2 alone is enough for
            // Sse128Processor.
            if ((AdvSimd.IsSupported && AdvSimd.Arm64.IsSupported) || Sse2.IsSupported)
            {
                // Hardware SIMD acceleration is available, use vectorized processing
                lowPassFilterResult = ProcessDataVector128(task, previousState);
            }
            else if (System.Numerics.Vector.IsHardwareAccelerated)
            {
                // Hardware SIMD acceleration is available, use vectorized processing
                lowPassFilterResult = Vector<double>.Count >= 2
                    ? ProcessDataVector2(task, previousState)
                    : ProcessDataScalar(task, previousState);
            }
            else
            {
                // Software processing, use scalar processing
                lowPassFilterResult = ProcessDataScalar(task, previousState);
            }

            return (true, lowPassFilterResult);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The factory lambda runs when GetOrAddState creates the state for this type. It fetches
        /// coefficients, refreshes the shared Vector128 cache if needed, and builds a processor
        /// with its own zeroed filter history.
        /// </summary>
        internal IProcessingState ProcessDataVector128(MeasurementTask task, IProcessingState previousState)
        {
            var inputState = SamplesProcessorsHelpers.GetOrAddState(
                task.ProcessingStates,
                typeof(InputLowPassFilter),
                () =>
                {
                    // Coefficient calculation and vector creation (thread safe, calculate only once)
                    double k;
                    Vector128<double>[] b1v, a1v, a2v;

                    // Holding the lock across the coefficient call and the vector rebuild keeps
                    // the arrays read below consistent with cachedScale. The nested lock inside
                    // GetBiQuadCoefficients is legal because C# locks are re-entrant on the same
                    // thread.
                    lock (this.coefficientLock)
                    {
                        // B1, A1 and A2 are the shared cached arrays, so they are only read here.
                        k = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

                        // Only recreate vectors if coefficients actually changed
                        if (!this.scaleVector128.HasValue ||
                            !SamplesProcessorsHelpers.NearlyEqual(this.scaleVector128.Value, this.cachedScale.Value) ||
                            this.B1Vector128 == null || this.B1Vector128.Length != biQuadDegree)
                        {
                            // cachedScale has a value at this point because the call above either
                            // found it set or just set it. GetBiQuadCoefficients nulls
                            // scaleVector128 whenever it recomputes, which forces this rebuild.
                            this.B1Vector128 = new Vector128<double>[biQuadDegree];
                            this.A1Vector128 = new Vector128<double>[biQuadDegree];
                            this.A2Vector128 = new Vector128<double>[biQuadDegree];

                            for (int i = 0; i < biQuadDegree; i++)
                            {
                                this.B1Vector128[i] = Vector128.Create(B1[i]);
                                this.A1Vector128[i] = Vector128.Create(A1[i]);
                                this.A2Vector128[i] = Vector128.Create(A2[i]);
                            }

                            // Marks the vectors as built for the current scale, so later tasks
                            // with the same scale reuse them.
                            this.scaleVector128 = this.cachedScale;
                        }

                        b1v = this.B1Vector128;
                        a1v = this.A1Vector128;
                        a2v = this.A2Vector128;
                    }

                    // Broadcasts the gain into both lanes so one multiply scales both channels.
                    var k128 = Vector128.Create(k);
                    SamplesProcessorsHelpers.ISpanProcessor<Sample> processor;

                    // Repeats the hardware test from Execute. Any other case falls to SSE2, whose
                    // processor throws PlatformNotSupportedException at Process time if SSE2 is
                    // absent.
                    if (AdvSimd.IsSupported && AdvSimd.Arm64.IsSupported)
                    {
                        processor = new Arm128Processor(biQuadDegree, b1v, a1v, a2v, k128);
                        // Per-task pooled arrays are allocated inside Arm128Processor constructor
                    }
                    else
                    {
                        processor = new Sse128Processor(biQuadDegree, b1v, a1v, a2v, k128);
                    }

                    return processor;
                });

            RunSamplesCursor(task, inputState, previousState);
            return inputState;
        }

        /// <summary>
        /// Same flow as ProcessDataVector128, using Vector&lt;double&gt; of the current hardware
        /// width; Execute calls it only when Vector&lt;double&gt;.Count is at least 2.
        /// </summary>
        internal IProcessingState ProcessDataVector2(MeasurementTask task, IProcessingState previousState)
        {
            var inputState = SamplesProcessorsHelpers.GetOrAddState(
                task.ProcessingStates,
                typeof(InputLowPassFilter),
                () =>
                {
                    // Coefficient calculation and vector creation (thread safe, calculate only once)
                    double k;
                    Vector<double>[] b1v, a1v, a2v;

                    lock (this.coefficientLock)
                    {
                        k = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

                        // Only recreate vectors if coefficients actually changed
                        if (!this.scaleVector.HasValue ||
                            !SamplesProcessorsHelpers.NearlyEqual(this.scaleVector.Value, this.cachedScale.Value) ||
                            this.B1Vector == null || this.B1Vector.Length != biQuadDegree ||
                            Vector<double>.Count != this.vectorWidth)
                        {
                            this.B1Vector = new Vector<double>[biQuadDegree];
                            this.A1Vector = new Vector<double>[biQuadDegree];
                            this.A2Vector = new Vector<double>[biQuadDegree];

                            for (int i = 0; i < biQuadDegree; i++)
                            {
                                this.B1Vector[i] = new Vector<double>(B1[i]);
                                this.A1Vector[i] = new Vector<double>(A1[i]);
                                this.A2Vector[i] = new Vector<double>(A2[i]);
                            }

                            this.scaleVector = this.cachedScale;
                            // Stored together with scaleVector so that a width change also
                            // invalidates the cached vectors.
                            this.vectorWidth = Vector<double>.Count;
                        }

                        b1v = this.B1Vector;
                        a1v = this.A1Vector;
                        a2v = this.A2Vector;
                    }

                    // Broadcasts k across every lane of Vector<double>.
                    var kVector = new Vector<double>(k);
                    return new Vector2Processor(biQuadDegree, b1v, a1v, a2v, kVector);
                    // Per-task pooled arrays are allocated inside Vector2Processor constructor
                });

            RunSamplesCursor(task, inputState, previousState);
            return inputState;
        }

        /// <summary>
        /// Scalar path; it needs no vector cache because the processor reads the cached coefficient
        /// arrays directly.
        /// </summary>
        internal IProcessingState ProcessDataScalar(MeasurementTask task, IProcessingState previousState)
        {
            var inputState = SamplesProcessorsHelpers.GetOrAddState(
                task.ProcessingStates,
                typeof(InputLowPassFilter),
                () =>
                {
                    // Coefficient calculation and processor creation (thread safe, calculate only once)
                    double k = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

                    // The arrays passed here are the shared cache arrays; the processor only reads
                    // them.
                    return new ScalarProcessor(biQuadDegree, B1, A1, A2, k);
                    // Per-task pooled arrays are allocated inside ScalarProcessor constructor
                });

            RunSamplesCursor(task, inputState, previousState);
            return inputState;
        }

        /// <summary>
        /// Drives one stage over the samples that are ready. It starts where this stage stopped
        /// last time, never goes past what the previous stage has processed, and handles the
        /// trailing partial chunk only when the measurement has ended.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void RunSamplesCursor<TProcessor>(
            MeasurementTask task,
            ProcessingState<TProcessor> state,
            IProcessingState previousState)
            where TProcessor : SamplesProcessorsHelpers.ISpanProcessor<Sample>
        {
            var buffer = task.Samples;
            // A missing buffer or a canceled task leaves ProcessedSamples unchanged, so nothing is
            // marked as filtered.
            if (buffer == null || task.State == MeasurementTaskState.Canceled)
            {
                return;
            }

            // ProcessedSamples is the resume point, so each sample is filtered once and the filter
            // history stays continuous across calls.
            int startIndex = state.ProcessedSamples;
            var cursor = buffer.GetLiveCursor(startIndex);
            try
            {
                // Limit to previousState limit
                int previousLimit = previousState != null
                    ? previousState.ProcessedSamples
                    : task.ReceivedSamplesCount; // act like "all available so far" if no previous stage
                // For example, if the previous stage has processed 1000 samples and this stage
                // 600, the loop stops taking new chunks once 400 elements have been yielded.
                int maxElementCountToYieldInThisBand = previousLimit - state.ProcessedSamples;

                // While the cursor can return the following chunks:
                // - If the chunk is complete and not the last chunk
                // - If the chunk is complete and the last chunk
                // - If the chunk is incomplete, we return to wait for next DoTask call
                while (maxElementCountToYieldInThisBand > cursor.YieldedElements &&
                        cursor.TryMoveNext(out var chunk))
                {
                    // Process the chunk
                    // NB: do NOT shrink 'chunk': shrinking it breaks ref mutation through the indexer this stage relies on
                    state.Processor.Process(chunk);
                }

                // Measurement end semantics: once enough samples were received AND this stage reached
                // the end of already-acquired data (previousState == null => readers complete first),
                // the final partial trailing chunk must be processed too. Skipping it would
                // silently drop the last samples and desync ProcessedSamples with the buffer count.
                bool measurementEnded = task.ReceivedSamplesCount >= task.RequestedSamplesCount
                    && (previousState != null ? previousState.ProcessedSamples : int.MaxValue) >= buffer.Count;
                // With no previous stage the second condition is always true (int.MaxValue is at
                // least any count), so only the received-versus-requested check decides.
                if (measurementEnded)
                {
                    // The tail is processed in place like any full chunk, using the same filter
                    // history.
                    if (cursor.TryGetTailPartial(out var tail))
                    {
                        state.Processor.Process(tail);
                    }
                }
            }
            finally
            {
                // Advance by the number of elements yielded
                state.ProcessedSamples += cursor.YieldedElements;
            }
        }
        /// <summary>
        /// Sets the per-stage constants used by GetBiQuadCoefficients. Stage 0 has a ZI of zero,
        /// which takes the B1 = 2 branch there.
        /// </summary>
        private void InitializeFilterValues()
        {
            // Helper local function is used (instead of inner method) to make initiation compact
            // Usage: Fill(degree, nr, ni, zi);
            void Fill(int degree, double nr, double ni, double zi)
            {
                this.NR_IIR[degree] = nr;
                this.NI_IIR[degree] = ni;
                this.ZI_IIR[degree] = zi;
            }

            // Arguments are stage index, NR, NI and ZI for that stage.
            Fill(0, -0.533032273672579, 0.082762335684267, 0.0);
            Fill(1, -0.49649332489148, 0.249558738160123, 1.923068844082909);
            Fill(2, -0.416694097817574, 0.421096691092702, 1.226317121316492);
            Fill(3, -0.270812621711453, 0.606103947000000, 1.021933829114270);
        }

        // Thread-safe coefficient calculation with cache
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double GetBiQuadCoefficients(MeasurementTask task, out double[] B1, out double[] A1, out double[] A2)
        {
            // Get cutoff frequency
            var frequencyConfiguration = task.FrequencyConfiguration;
            // Default cutoff that feeds the tangent below; in radio-frequency mode it is lowered
            // to IntermediateFrequency when that value is smaller.
            double F_Cutoff = 48.9268;

            if (frequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode)
            {
                double intermediateFrequency = frequencyConfiguration.IntermediateFrequency;
                // Example: IntermediateFrequency 20 gives a cutoff of 20, while 100 keeps 48.9268.
                F_Cutoff = F_Cutoff > intermediateFrequency ? intermediateFrequency : F_Cutoff;
            }

            // The scale is tan(pi * cutoff / AdcSamplingFrequency); for example,
            // AdcSamplingFrequency 1000 gives tan(0.15371), about 0.1549.
            double scale = Math.Tan(Math.PI / frequencyConfiguration.AdcSamplingFrequency * F_Cutoff);

            // Thread-safe cache lookup, calculation and update
            lock (this.coefficientLock)
            {
                // On a hit the shared arrays are returned, so callers must not write to them; a
                // nearly equal scale counts as a hit.
                if (this.cachedScale.HasValue &&
                    SamplesProcessorsHelpers.NearlyEqual(scale, this.cachedScale.Value) &&
                    this.cachedB1 != null && this.cachedA1 != null && this.cachedA2 != null &&
                    this.cachedB1.Length == biQuadDegree)
                {
                    B1 = this.cachedB1;
                    A1 = this.cachedA1;
                    A2 = this.cachedA2;
                    return this.cachedK;
                }

                // Calculate coefficients if not cached
                double k = 1.0;
                // Fresh arrays are built rather than overwriting the cached ones, so processors
                // still holding the old arrays are not changed mid-stream.
                double[] newB1 = new double[biQuadDegree];
                double[] newA1 = new double[biQuadDegree];
                double[] newA2 = new double[biQuadDegree];

                for (int biQuadIndex = 0; biQuadIndex < biQuadDegree; biQuadIndex++)
                {
                    // Every per-stage constant is multiplied by the same scale, so all four
                    // sections follow the cutoff together.
                    double alphaI = scale * this.NR_IIR[biQuadIndex];
                    double alphaQ = scale * this.NI_IIR[biQuadIndex];
                    double tetha = scale * this.ZI_IIR[biQuadIndex];

                    // Common denominator for A1 and A2: (1 - alphaI)^2 + alphaQ^2.
                    double divider = 1 / ((1 - alphaI) * (1 - alphaI) + alphaQ * alphaQ);
                    // Example for stage 0 at scale 0.155: alphaI is about -0.0826 and alphaQ about
                    // 0.0128, giving A1 of about -1.69 and A2 of about 0.72.
                    newA1[biQuadIndex] = 2 * (alphaI * alphaI + alphaQ * alphaQ - 1) * divider;
                    newA2[biQuadIndex] = ((1 + alphaI) * (1 + alphaI) + alphaQ * alphaQ) * divider;

                    // When tetha is zero the formula would give -2, which would make 2 + B1 zero
                    // in the gain step. Setting B1 to 2 instead gives the numerator 1 + 2z^-1 +
                    // z^-2.
                    if (tetha != 0)
                        newB1[biQuadIndex] = 2 * (tetha * tetha - 1) / (tetha * tetha + 1);
                    else
                        newB1[biQuadIndex] = 2;

                    // Each section's gain at zero frequency is (2 + B1) / (1 + A1 + A2), so this
                    // product makes the whole cascade pass DC at unit gain. Stage 0 above
                    // contributes about (1 - 1.69 + 0.72) / 4, roughly 0.006.
                    k *= (1 + newA1[biQuadIndex] + newA2[biQuadIndex]) / (2 + newB1[biQuadIndex]);
                }

                // Cache update
                this.cachedScale = scale;
                // Cache writes happen under the same lock as the lookup, so no reader sees a mix
                // of old and new arrays.
                this.cachedB1 = newB1;
                this.cachedA1 = newA1;
                this.cachedA2 = newA2;
                this.cachedK = k;
                // Invalidate pre-computed vectors
                this.scaleVector128 = null;
                // Clearing both vector scales forces each SIMD path to rebuild its broadcast
                // coefficients from the new arrays.
                this.scaleVector = null;

                B1 = newB1;
                A1 = newA1;
                A2 = newA2;

                return k;
            }
        }
        #endregion

        #region Processors
        /// <summary>
        /// Runs each section as t = x + s2; s2 = B1*x - A1*t + s1; s1 = x - A2*t; output t. That is
        /// (1 + B1 z^-1 + z^-2) / (1 + A1 z^-1 + A2 z^-2) per section. The two doubles of a Sample
        /// sit in the two lanes, each lane keeping its own history. The struct is readonly, but its
        /// state arrays are mutable and shared by any copies of it.
        /// </summary>
        internal readonly struct Sse128Processor : SamplesProcessorsHelpers.ISpanProcessor<Sample>, IDisposable
        {
            private readonly int biQuadDegree;
            private readonly Vector128<double>[] B1;
            private readonly Vector128<double>[] A1;
            private readonly Vector128<double>[] A2;
            private readonly Vector128<double>[] filterState1;
            private readonly Vector128<double>[] filterState2;
            private readonly Vector128<double> kVector;

            public Sse128Processor(int biQuadDegree, Vector128<double>[] b1, Vector128<double>[] a1, Vector128<double>[] a2, Vector128<double> kVector)
            {
                this.biQuadDegree = biQuadDegree;
                B1 = b1;
                A1 = a1;
                A2 = a2;
                this.kVector = kVector;

                // Rent and clear state arrays from ArrayPool (per-task)
                var pool = ArrayPool<Vector128<double>>.Shared;
                // Rent can return a longer array, so only the first biQuadDegree entries are
                // cleared and used.
                filterState1 = pool.Rent(biQuadDegree);
                filterState2 = pool.Rent(biQuadDegree);
                Array.Clear(filterState1, 0, biQuadDegree);
                Array.Clear(filterState2, 0, biQuadDegree);
            }
            public void Process(Span<Sample> span)
            {
                // Checked on every call because this struct can be built without going through
                // Execute's hardware test.
                if (!Sse2.IsSupported) throw new PlatformNotSupportedException("SSE2 not supported.");

                unsafe
                {
                    for (int offset = 0; offset < span.Length; offset++)
                    {
                        ref var sample = ref span[offset];
                        // Pins the sample so the raw pointer stays valid while it is read and
                        // written.
                        fixed (double* samplePointer = &Unsafe.As<Sample, double>(ref sample))
                        {
                        // Loads the sample's two doubles as one vector, so both channels pass
                        // through each section together.
                        var filteredValue = Sse2.LoadVector128(samplePointer);

                        for (int degree = 0; degree < biQuadDegree; degree++)
                        {
                            // t = x + s2 is both this section's output and the next section's
                            // input.
                            var temporaryValue = Sse2.Add(filteredValue, this.filterState2[degree]);
                            var firstHalf = Sse2.Multiply(B1[degree], filteredValue);
                            var secondHalf = Sse2.Multiply(A1[degree], temporaryValue);

                            // state2 must be updated before state1 is overwritten, because it
                            // needs the old state1.
                            this.filterState2[degree] = Sse2.Add(Sse2.Subtract(firstHalf, secondHalf), this.filterState1[degree]);
                            this.filterState1[degree] = Sse2.Subtract(filteredValue, Sse2.Multiply(A2[degree], temporaryValue));

                            // Cascades the sections: section d's output is section d + 1's input.
                            filteredValue = temporaryValue;
                        }

                        // Apply final scaling
                        filteredValue = Sse2.Multiply(filteredValue, kVector);

                        // Overwrites the sample in place, which is why RunSamplesCursor must pass
                        // the unshrunk chunk.
                        Sse2.Store(samplePointer, filteredValue);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the rented history arrays to the shared pool; the processor must not be used
            /// after this.
            /// </summary>
            public void Dispose()
            {
                // Return pooled arrays
                var pool = ArrayPool<Vector128<double>>.Shared;
                pool.Return(this.filterState1);
                pool.Return(this.filterState2);
            }
        }

        /// <summary>
        /// Same recurrence and lane layout as Sse128Processor, but with fused multiply-add and
        /// multiply-subtract, so results can differ from the SSE path in the last bits.
        /// </summary>
        internal readonly struct Arm128Processor : SamplesProcessorsHelpers.ISpanProcessor<Sample>, IDisposable
        {
            private readonly int biQuadDegree;
            private readonly Vector128<double>[] B1;
            private readonly Vector128<double>[] A1;
            private readonly Vector128<double>[] A2;
            private readonly Vector128<double>[] filterState1;
            private readonly Vector128<double>[] filterState2;
            private readonly Vector128<double> kVector;

            public Arm128Processor(int biQuadDegree, Vector128<double>[] b1, Vector128<double>[] a1, Vector128<double>[] a2, Vector128<double> kVector)
            {
                this.biQuadDegree = biQuadDegree;
                B1 = b1;
                A1 = a1;
                A2 = a2;
                this.kVector = kVector;

                // Rent and clear state arrays from ArrayPool (per-task)
                var pool = ArrayPool<Vector128<double>>.Shared;
                filterState1 = pool.Rent(biQuadDegree);
                filterState2 = pool.Rent(biQuadDegree);
                Array.Clear(filterState1, 0, biQuadDegree);
                Array.Clear(filterState2, 0, biQuadDegree);
            }

            public void Process(Span<Sample> span)
            {
                if (!AdvSimd.IsSupported || !AdvSimd.Arm64.IsSupported)
                    throw new PlatformNotSupportedException("AdvSimd.Arm64 not supported.");

                unsafe
                {
                    for (int offset = 0; offset < span.Length; offset++)
                    {
                        // Load sample as raw memory since it's a struct of [I,Q] doubles
                        ref var sample = ref span[offset];
                        // Pins the sample and views it as bytes so it can be read and written
                        // unaligned.
                        fixed (byte* samplePointer = &Unsafe.As<Sample, byte>(ref sample))
                        {
                        var filteredValue = Unsafe.ReadUnaligned<Vector128<double>>(samplePointer);
                        for (int d = 0; d < biQuadDegree; d++)
                        {
                            var tmp = Vector128.Add(filteredValue, this.filterState2[d]);
                            // FusedMultiplyAdd(a, b, c) is a + b*c, so this is s1 + B1*x.
                            var firstHalf = AdvSimd.Arm64.FusedMultiplyAdd(this.filterState1[d], B1[d], filteredValue);

                            // Subtracts A1*t from the partial sum, completing s2 = B1*x - A1*t +
                            // s1 while the old s1 is still intact.
                            this.filterState2[d] = AdvSimd.Arm64.FusedMultiplySubtract(firstHalf, A1[d], tmp);
                            // s1 = x - A2*t, done after s2 for the same ordering reason as in the
                            // SSE path.
                            this.filterState1[d] = AdvSimd.Arm64.FusedMultiplySubtract(filteredValue, A2[d], tmp);

                            filteredValue = tmp;
                        }
                        // Applies the gain that normalises the cascade to unit DC gain.
                        filteredValue = Vector128.Multiply(filteredValue, kVector);
                        Unsafe.WriteUnaligned(samplePointer, filteredValue);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the pooled history arrays; every processor type releases its two arrays the
            /// same way.
            /// </summary>
            public void Dispose()
            {
                // Return pooled arrays
                var pool = ArrayPool<Vector128<double>>.Shared;
                pool.Return(this.filterState1);
                pool.Return(this.filterState2);
            }
        }

        /// <summary>
        /// Portable version of the same recurrence using Vector&lt;double&gt;, read straight from
        /// the sample's memory.
        /// </summary>
        internal readonly struct Vector2Processor : SamplesProcessorsHelpers.ISpanProcessor<Sample>, IDisposable
        {
            private readonly int biQuadDegree;
            private readonly Vector<double>[] B1;
            private readonly Vector<double>[] A1;
            private readonly Vector<double>[] A2;
            private readonly Vector<double>[] filterState1;
            private readonly Vector<double>[] filterState2;
            private readonly Vector<double> kVector;

            public Vector2Processor(int biQuadDegree, Vector<double>[] b1, Vector<double>[] a1, Vector<double>[] a2, Vector<double> kVector)
            {
                this.biQuadDegree = biQuadDegree;
                B1 = b1;
                A1 = a1;
                A2 = a2;
                this.kVector = kVector;

                // Rent and clear state arrays from ArrayPool (per-task)
                var pool = ArrayPool<Vector<double>>.Shared;
                filterState1 = pool.Rent(biQuadDegree);
                filterState2 = pool.Rent(biQuadDegree);
                Array.Clear(filterState1, 0, biQuadDegree);
                Array.Clear(filterState2, 0, biQuadDegree);
            }
            public void Process(Span<Sample> span)
            {
                unsafe
                {
                    for (int offset = 0; offset < span.Length; offset++)
                    {
                        // Read as raw memory since Sample is a struct of two doubles
                        // Inside the loop, reinterpret them directly as Vector<double>.
                        ref var sample = ref span[offset];
                        fixed (byte* samplePointer = &Unsafe.As<Sample, byte>(ref sample))
                        {
                        // Reads one Vector<double> starting at the sample's address and writes it
                        // back to the same place below.
                        var filteredValue = Unsafe.ReadUnaligned<Vector<double>>(samplePointer);
                        for (int degree = 0; degree < biQuadDegree; degree++)
                        {
                            // The update order matches the other processors: t first, then s2 from
                            // the old s1, then s1.
                            var temporaryValue = filteredValue + this.filterState2[degree];
                            this.filterState2[degree] = B1[degree] * filteredValue - A1[degree] * temporaryValue + this.filterState1[degree];
                            this.filterState1[degree] = filteredValue - A2[degree] * temporaryValue;
                            filteredValue = temporaryValue;
                        }
                        // Gain normalisation applied once per sample after all sections.
                        filteredValue *= kVector;
                        // Write back
                        Unsafe.WriteUnaligned<Vector<double>>(samplePointer, filteredValue);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the pooled Vector&lt;double&gt; history arrays.
            /// </summary>
            public void Dispose()
            {
                // Return pooled arrays
                var pool = ArrayPool<Vector<double>>.Shared;
                pool.Return(this.filterState1);
                pool.Return(this.filterState2);
            }
        }

        /// <summary>
        /// Plain-double version that filters Channel1 and Channel2 one after the other with
        /// separate histories.
        /// </summary>
        internal readonly struct ScalarProcessor : SamplesProcessorsHelpers.ISpanProcessor<Sample>, IDisposable
        {
            private readonly int biQuadDegree;
            private readonly double[] B1;
            private readonly double[] A1;
            private readonly double[] A2;
            private readonly double[] filterState1;
            private readonly double[] filterState2;
            private readonly double k;

            public ScalarProcessor(int biQuadDegree, double[] b1, double[] a1, double[] a2, double k)
            {
                this.biQuadDegree = biQuadDegree;
                B1 = b1;
                A1 = a1;
                A2 = a2;
                this.k = k;

                // Rent and clear state arrays from ArrayPool (per-task)
                var pool = ArrayPool<double>.Shared;
                // Two channels need 2 * biQuadDegree slots. Channel c uses slots c * biQuadDegree
                // to c * biQuadDegree + biQuadDegree - 1, for example 0 to 3 and 4 to 7.
                filterState1 = pool.Rent(2 * biQuadDegree);
                filterState2 = pool.Rent(2 * biQuadDegree);
                // Only the used part of each possibly longer rented array is zeroed, so every
                // channel starts with empty history.
                Array.Clear(filterState1, 0, 2 * biQuadDegree);
                Array.Clear(filterState2, 0, 2 * biQuadDegree);
            }
            public void Process(Span<Sample> span)
            {
                for (int i = 0; i < span.Length; i++)
                {
                    ref var sample = ref span[i];
                    // Channel index 0 or 1 selects that channel's state block; the cascade output
                    // is then scaled by k.
                    sample.Channel1 = ApplyFilter(sample.Channel1, 0) * k;
                    sample.Channel2 = ApplyFilter(sample.Channel2, 1) * k;
                }
            }

            /// <summary>
            /// Returns both pooled double arrays.
            /// </summary>
            public void Dispose()
            {
                // Return pooled arrays
                var pool = ArrayPool<double>.Shared;
                pool.Return(this.filterState1);
                pool.Return(this.filterState2);
            }

            /// <summary>
            /// Runs one value through all sections of one channel and returns the last section's
            /// output.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private double ApplyFilter(double value, int channel)
            {
                // The initial value only matters if there are no sections; with four it is
                // overwritten on the first pass.
                double temporaryValue = 0.0;
                // Cache-friendly: each channel has its own contiguous block
                int stateOffset = channel * biQuadDegree;

                for (int degree = 0; degree < biQuadDegree; degree++)
                {
                    temporaryValue = value + this.filterState2[stateOffset + degree];
                    // Uses the old state1 before the next line replaces it, as in the vector
                    // processors.
                    this.filterState2[stateOffset + degree] = B1[degree] * value - A1[degree] * temporaryValue + this.filterState1[stateOffset + degree];
                    this.filterState1[stateOffset + degree] = value - A2[degree] * temporaryValue;
                    value = temporaryValue;
                }

                // Equals value after the loop, since each pass copies temporaryValue into value.
                return temporaryValue;
            }
        }
        #endregion
    }
}
