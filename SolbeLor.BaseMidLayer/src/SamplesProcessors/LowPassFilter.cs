using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Collections;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.BaseMidLayer.Measurement;
using SolbeLor.BaseCommon;
using SolbeLor.BaseMidLayer.Configuration;
using SolbeLor.BaseMidLayer.Enumerations;
using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using static SolbeLor.BaseMidLayer.Helper.SamplesProcessorsHelpers;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

/// <summary>
/// Digital IIR low-pass filter applied to the complex samples at and above the filter method switch frequency.
/// </summary>
public partial class LowPassFilter : ISamplesProcessor
{
	private readonly int biQuadDegree;

	protected int BiQuadDegree
	{
		get => biQuadDegree;
		init
		{
			biQuadDegree = value;

			// The arrays are sized to the degree. InitializeFilterValues writes indices 0 through
			// 5, the prototype of six sections, so the degree must be six: a further section would
			// have no prototype and a zero gain.
			ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 6);
			NR_IIR = new double[BiQuadDegree];
			NI_IIR = new double[BiQuadDegree];
			ZI_IIR = new double[BiQuadDegree];

			// Changing the degree makes every cached coefficient array the wrong length.
			lock (coefficientLock)
			{
				InvalidateCoefficientCaches();
			}
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="LowPassFilter"/> class with the default bi-quad degree of 6.
	/// </summary>
	public LowPassFilter() : this(6) { }

	private double[] NR_IIR;
	private double[] NI_IIR;
	private double[] ZI_IIR;
	private readonly object coefficientLock = new();

	// Store the last computed parameters and coefficients
	private double? cachedScale = null;
	private double[] cachedB1, cachedA1, cachedA2;
	private double cachedK;

	// AVX coefficient caches
	private Vector256<double>[] B1Avx;
	private Vector256<double>[] A1Avx;
	private Vector256<double>[] A2Avx;
	private double? scaleAvx = null;

	// 128-bit vector coefficient caches
	private Vector128<double>[] B1Vector128;
	private Vector128<double>[] A1Vector128;
	private Vector128<double>[] A2Vector128;
	private double? scaleVector128 = null;

	// Generic vector coefficient caches
	private Vector<double>[] B1Vector;
	private Vector<double>[] A1Vector;
	private Vector<double>[] A2Vector;
	private double? scaleVector = null;
	private int vectorWidth;

	/// <summary>
	/// Initializes a new instance of the <see cref="LowPassFilter"/> class and sets the bi-quad degree.
	/// </summary>
	/// <param name="biQuadDegree">The number of bi-quad sections used in the filter implementation.</param>
	public LowPassFilter(int biQuadDegree)
	{
		BiQuadDegree = biQuadDegree;
		InitializeFilterValues();
	}

	/// <summary>
	/// Calculates the stopband edge frequency based on the given frequency and bandwidth.
	/// </summary>
	/// <param name="frequency">The target frequency in hertz used to compute the stopband edge.</param>
	/// <param name="bandwidth">The receiver bandwidth that influences the stopband edge calculation.</param>
	/// <returns>The computed stopband edge frequency in hertz.</returns>
	public double CalculateStopbandEdgeFrequency(double frequency, ReceiverBandwidth bandwidth)
	{
		// Converts the bandwidth enum value to a stopband edge in hertz. For example, a value of
		// 1000 gives 1000 / 1000 / 0.441382308, about 2.2656. The result is then capped at the
		// given frequency.
		var calculatedFrequency = (int)bandwidth / 1000.0 / 0.441382308;

		return calculatedFrequency < frequency ? calculatedFrequency : frequency;
	}

	/// <summary>
	/// Retrieves the number of samples the filter requires for the given frequency configuration.
	/// </summary>
	/// <param name="frequencyConfiguration">The frequency configuration guiding the required sample count.</param>
	/// <returns>The number of samples required by the filter based on the provided configuration.</returns>
	public int GetRequiredSamplesCount(IFrequencyConfiguration frequencyConfiguration)
	{
		// Below the switch frequency this filter needs no samples of its own.
		if (frequencyConfiguration.Frequency < CommonDefinitions.FilterMethodSwitchFrequency)
			return 0;

		var filterPeriods = frequencyConfiguration.DeviceConfiguration.FilterPeriods;
		var stopbandEdgeFrequency = CalculateStopbandEdgeFrequency(frequencyConfiguration.Frequency, frequencyConfiguration.Bandwidth);
		// In radio frequency mode the filter's edge is capped at the intermediate frequency, so the settling time is too.
		if (frequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode)
			stopbandEdgeFrequency = Math.Min(stopbandEdgeFrequency, frequencyConfiguration.IntermediateFrequency);

		var result = filterPeriods / stopbandEdgeFrequency;

		// Samples needed to cover the configured filter periods of the stopband edge, rounded up.
		// For example, 10 periods at 1000 Hz sampled at 100000 Hz gives 1000 samples.
		return Convert.ToInt32(Math.Ceiling(result * frequencyConfiguration.AdcSamplingFrequency));
	}

	/// <summary>
	/// Entry point for filter execution. Selects the best available SIMD
	/// strategy and dispatches to the corresponding processing path.
	/// </summary>
	public (bool?, IProcessingState?) Execute(MeasurementTask task, IProcessingState? previousState)
	{
		// Below the switch frequency this filter is not used; the task counts as successful and
		// the preceding state passes through unchanged.
		if (task.Frequency < CommonDefinitions.FilterMethodSwitchFrequency)
			return (true, previousState);

		var buffer = task.ComplexSamples;

		// An empty or missing sample buffer fails the step without any state.
		if (buffer is null or { Count: < 1 })
			return (false, null);

		IProcessingState state;

		// Paths are tried from widest to narrowest: AVX2 with 256-bit lanes, then ARM64 or SSE2
		// with 128-bit lanes, then hardware-accelerated Vector<double>, and scalar as the last
		// fallback. Every path applies the same cascade.
		if (Avx2.IsSupported && Avx.IsSupported)
			state = ProcessDataAvx(task, previousState);
		else if ((AdvSimd.IsSupported && AdvSimd.Arm64.IsSupported) || Sse2.IsSupported)
			state = ProcessDataVector128(task, previousState);
		else if (Vector.IsHardwareAccelerated)
			state = Vector<double>.Count >= 4
				? ProcessDataVector4(task, previousState)
				: ProcessDataVector2(task, previousState);
		else
			state = ProcessDataScalar(task, previousState);

		// Incomplete — return null with partial state so the caller can resume on the next batch.
		if (state.ProcessedComplexSamples < task.RequestedSamplesCount)
			return (null, state);

		var samples = buffer;
		// The last filtered sample is the settled filter output; its two complex channels become
		// the measurement result.
		var lastSample = samples[samples.Count - 1];

		task.ValueChannel1 = new System.Numerics.Complex(lastSample.Channel1Real, lastSample.Channel1Imag);
		task.ValueChannel2 = new System.Numerics.Complex(lastSample.Channel2Real, lastSample.Channel2Imag);

		return (true, state);
	}

	/// <summary>
	/// Processes complex samples using AVX intrinsics and stores per-degree filter state.
	/// </summary>
	internal IProcessingState ProcessDataAvx(MeasurementTask task, IProcessingState? previousFilterState)
	{
		// The state is keyed by filter type per task, so the factory runs once per task.
		// Coefficients are fixed for the whole task, and the processor's delay lines carry over
		// between batches.
		var state = task.ProcessingStates.GetOrAddState<Type, AvxProcessor>(typeof(LowPassFilter), () =>
		{
			double K;
			Vector256<double>[] b1, a1, a2;
			Vector256<double> kVectorLocal;

			lock (coefficientLock)
			{
				K = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

				// The broadcast vectors are rebuilt only when they came from a different prewarped
				// scale or a different bi-quad degree. GetBiQuadCoefficients clears scaleAvx
				// whenever it computes new scalar coefficients.
				if (!scaleAvx.HasValue ||
					 !scaleAvx.Value.NearlyEqual(cachedScale!.Value) ||
					 B1Avx == null || B1Avx.Length != biQuadDegree)
				{
					B1Avx = new Vector256<double>[biQuadDegree];
					A1Avx = new Vector256<double>[biQuadDegree];
					A2Avx = new Vector256<double>[biQuadDegree];

					for (int i = 0; i < biQuadDegree; i++)
					{
						B1Avx[i] = Vector256.Create(B1[i]);
						A1Avx[i] = Vector256.Create(A1[i]);
						A2Avx[i] = Vector256.Create(A2[i]);
					}
					scaleAvx = cachedScale;
				}

				// Snapshot under the lock so concurrent invalidation cannot null-out the arrays
				// between the cache refresh above and the AvxProcessor constructor.
				b1 = B1Avx;
				a1 = A1Avx;
				a2 = A2Avx;
			}

			kVectorLocal = Vector256.Create(K);
			return new AvxProcessor(biQuadDegree, b1, a1, a2, kVectorLocal);
		});

		RunComplexSamplesCursor(task, state, previousFilterState);

		return state;
	}

	/// <summary>
	/// Processes complex samples using 128-bit vector intrinsics (SSE2 / ARM Advanced SIMD).
	/// </summary>
	internal IProcessingState ProcessDataVector128(MeasurementTask task, IProcessingState? previousFilterState)
	{
		var state = task.ProcessingStates.GetOrAddState<Type, ISpanProcessor<ComplexSample>>(
			typeof(LowPassFilter),
			() =>
			{
				double K;
				Vector128<double>[] b1, a1, a2;
				Vector128<double> kVectorLocal;
				ISpanProcessor<ComplexSample> processor;

				lock (coefficientLock)
				{
					K = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

					if (!scaleVector128.HasValue ||
						 !scaleVector128.Value.NearlyEqual(cachedScale!.Value) ||
						 B1Vector128 == null || B1Vector128.Length != biQuadDegree)
					{
						B1Vector128 = new Vector128<double>[biQuadDegree];
						A1Vector128 = new Vector128<double>[biQuadDegree];
						A2Vector128 = new Vector128<double>[biQuadDegree];

						for (int i = 0; i < biQuadDegree; i++)
						{
							B1Vector128[i] = Vector128.Create(B1[i]);
							A1Vector128[i] = Vector128.Create(A1[i]);
							A2Vector128[i] = Vector128.Create(A2[i]);
						}

						scaleVector128 = cachedScale;
					}

					// Snapshot under the lock so concurrent invalidation cannot null-out the
					// arrays between the cache refresh above and the processor constructor.
					b1 = B1Vector128;
					a1 = A1Vector128;
					a2 = A2Vector128;
				}

				kVectorLocal = Vector128.Create(K);

				if (AdvSimd.IsSupported && AdvSimd.Arm64.IsSupported)
				{
					processor = new ArmProcessor(biQuadDegree, b1, a1, a2, kVectorLocal);
				}
				else
				{
					processor = new SseProcessor(biQuadDegree, b1, a1, a2, kVectorLocal);
				}

				return processor;
			});

		RunComplexSamplesCursor(task, state, previousFilterState);

		return state;
	}

	/// <summary>
	/// Processes complex samples using 256-bit generic vector intrinsics (<see cref="Vector{T}"/> with four lanes).
	/// </summary>
	internal IProcessingState ProcessDataVector4(MeasurementTask task, IProcessingState? previousFilterState)
	{
		var state = task.ProcessingStates.GetOrAddState<Type, Vector4Processor>(typeof(LowPassFilter), () =>
		{
			double K;
			Vector<double>[] b1, a1, a2;
			Vector<double> kVectorLocal;

			lock (coefficientLock)
			{
				K = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

				if (!scaleVector.HasValue ||
					 !scaleVector.Value.NearlyEqual(cachedScale!.Value) ||
					 B1Vector == null || B1Vector.Length != biQuadDegree || Vector<double>.Count != this.vectorWidth)
				{
					B1Vector = new Vector<double>[biQuadDegree];
					A1Vector = new Vector<double>[biQuadDegree];
					A2Vector = new Vector<double>[biQuadDegree];

					for (int i = 0; i < biQuadDegree; i++)
					{
						B1Vector[i] = new Vector<double>(B1[i]);
						A1Vector[i] = new Vector<double>(A1[i]);
						A2Vector[i] = new Vector<double>(A2[i]);
					}

					scaleVector = cachedScale;
					// Records the lane count that the shared generic vector caches were built for.
					this.vectorWidth = Vector<double>.Count;
				}

				// Snapshot under the lock so concurrent invalidation cannot null-out the arrays
				// between the cache refresh above and the Vector4Processor constructor.
				b1 = B1Vector;
				a1 = A1Vector;
				a2 = A2Vector;
			}

			kVectorLocal = new Vector<double>(K);
			return new Vector4Processor(biQuadDegree, b1, a1, a2, kVectorLocal);
		});

		RunComplexSamplesCursor(task, state, previousFilterState);

		return state;
	}

	/// <summary>
	/// Processes complex samples using 128-bit generic vector intrinsics (<see cref="Vector{T}"/> with two lanes).
	/// </summary>
	/// <remarks>Intended for platforms where only 128-bit generic vector support is available.</remarks>
	internal IProcessingState ProcessDataVector2(MeasurementTask task, IProcessingState? previousFilterState)
	{
		var state = task.ProcessingStates.GetOrAddState<Type, Vector2Processor>(typeof(LowPassFilter), () =>
		{
			double K;
			Vector<double>[] b1, a1, a2;
			Vector<double> kVectorLocal;

			lock (coefficientLock)
			{
				K = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);

				if (!scaleVector.HasValue ||
					 !scaleVector.Value.NearlyEqual(cachedScale!.Value) ||
					 B1Vector == null || B1Vector.Length != biQuadDegree || Vector<double>.Count != this.vectorWidth)
				{
					B1Vector = new Vector<double>[biQuadDegree];
					A1Vector = new Vector<double>[biQuadDegree];
					A2Vector = new Vector<double>[biQuadDegree];

					for (int i = 0; i < biQuadDegree; i++)
					{
						B1Vector[i] = new Vector<double>(B1[i]);
						A1Vector[i] = new Vector<double>(A1[i]);
						A2Vector[i] = new Vector<double>(A2[i]);
					}

					scaleVector = cachedScale;
					this.vectorWidth = Vector<double>.Count;
				}

				// Snapshot under the lock so concurrent invalidation cannot null-out the arrays
				// between the cache refresh above and the Vector2Processor constructor.
				b1 = B1Vector;
				a1 = A1Vector;
				a2 = A2Vector;
			}

			kVectorLocal = new Vector<double>(K);
			return new Vector2Processor(biQuadDegree, b1, a1, a2, kVectorLocal);
		});

		RunComplexSamplesCursor(task, state, previousFilterState);

		return state;
	}

	/// <summary>
	/// Processes complex samples using scalar arithmetic (no SIMD).
	/// </summary>
	/// <remarks>Fallback path for platforms without hardware vector support.</remarks>
	internal IProcessingState ProcessDataScalar(MeasurementTask task, IProcessingState? previousFilterState)
	{
		var state = task.ProcessingStates.GetOrAddState<Type, ScalarProcessor>(typeof(LowPassFilter), () =>
		{
			double K = GetBiQuadCoefficients(task, out var B1, out var A1, out var A2);
			return new ScalarProcessor(biQuadDegree, B1, A1, A2, K);
		});

		RunComplexSamplesCursor(task, state, previousFilterState);

		return state;
	}

	/// <summary>
	/// Executes a state-specific processor against the remaining unprocessed portion of a task using the live writable cursor.
	/// </summary>
	/// <typeparam name="TProcessor">The concrete processor type (struct or class).</typeparam>
	/// <param name="task">The measurement task providing complex samples.</param>
	/// <param name="state">Per-task processing state holding the processor instance and processed count.</param>
	/// <param name="previousState">State of the preceding processor, limiting how far this processor may advance.</param>
	/// <remarks>Iterates forward from the cached processed index, processing each contiguous segment in place.</remarks>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void RunComplexSamplesCursor<TProcessor>(
		MeasurementTask task,
		ProcessingState<TProcessor> state,
		IProcessingState? previousState)
		where TProcessor : ISpanProcessor<ComplexSample>
	{
		var buffer = task.ComplexSamples;

		if (buffer == null || task.State == MeasurementTaskState.Canceled)
			return;

		// When sample data is cleared as it goes, processed samples have already been freed from
		// the front of the buffer, so the live cursor restarts at 0 rather than at the processed
		// count.
		var start = MeasurementTask.ClearSamplesData ? 0 : state.ProcessedComplexSamples;

		var cursor = buffer.GetLiveCursor(start);
		try
		{
			// This processor may not run ahead of the preceding stage. The limit is how many
			// samples that stage has finished beyond this one; for example, 500 processed there
			// and 300 here allows 200 more in this call.
			var previousProcessed = previousState!.ProcessedComplexSamples - state.ProcessedComplexSamples;

			// Whole segments are handed over until the allowance is used up or no complete segment
			// remains. The last segment taken may go past the allowance, because segments are not
			// split.
			while (previousProcessed > cursor.YieldedElements && cursor.TryMoveNext(out var span))
				state.Processor.Process(span);

			// A partially filled tail segment is left alone until all requested samples have
			// arrived and the preceding stage has handled every sample. Filtering it early would
			// mean the next batch has to continue in the middle of a segment.
			if (task.ReceivedSamplesCount < task.RequestedSamplesCount || previousState.ProcessedComplexSamples < task.Samples.Count) return;

			// Once collection is complete, drain the remaining tail.
			if (cursor.TryGetTailPartial(out var tail))
				state.Processor.Process(tail);
		}
		finally
		{
			// This runs in finally, so the processed count also moves forward when a segment
			// throws. The next call then resumes after whatever the cursor had already yielded.
			state.ProcessedComplexSamples += cursor.YieldedElements;

			// When the task reaches its requested count, one element is kept at the front of the
			// buffer. Execute reads the last filtered sample from it after the buffer has been
			// trimmed.
			if (MeasurementTask.ClearSamplesData)
				buffer.FreeFront(
					state.ProcessedComplexSamples == task.RequestedSamplesCount
						? cursor.YieldedElements - 1
						: cursor.YieldedElements);
		}
	}

	/// <summary>
	/// These are per-section prototype constants. Each is scaled by the prewarped value s in
	/// GetBiQuadCoefficients to form the biquad coefficients.
	/// </summary>
	private void InitializeFilterValues()
	{
		void FillFilterValues(int degree, double nr, double ni, double zi)
		{
			NR_IIR[degree] = nr;
			NI_IIR[degree] = ni;
			ZI_IIR[degree] = zi;
		}

		FillFilterValues(0, -5.99746586E-01, 6.305218E-02, 0);
		FillFilterValues(1, -5.81132981E-01, 1.8959151E-01, 2.814542889);
		FillFilterValues(2, -5.42496295E-01, 3.17564555E-01, 1.696823745);
		FillFilterValues(3, -4.80397976E-01, 4.48463321E-01, 1.282507211);
		FillFilterValues(4, -3.87290814E-01, 5.85175869E-01, 1.090284292);
		FillFilterValues(5, -2.42925518E-01, 7.3569635E-01, 1.009546185);
	}

	/// <summary>
	/// Computes biquad coefficients B1, A1, A2, as well as the overall filter scaling factor K.
	/// </summary>
	/// <param name="task">Measurement task state containing frequency and bandwidth info</param>
	/// <param name="B1">Output array of computed first-order coefficients B1 for all biquad stages</param>
	/// <param name="A1">Output array of computed first-order coefficients A1 for all biquad stages</param>
	/// <param name="A2">Output array of computed second-order coefficients A2 for all biquad stages</param>
	/// <returns>Computed scaling factor K</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private double GetBiQuadCoefficients(MeasurementTask task, out double[] B1, out double[] A1, out double[] A2)
	{
		var frequencyConfiguration = task.FrequencyConfiguration;
		var fStop = CalculateStopbandEdgeFrequency(task.Definition.SourceDeviceFrequency, frequencyConfiguration.Bandwidth);
		if (frequencyConfiguration.Algorithm == MeasurementAlgorithm.RadioFrequencyMode)
		{
			var fIf = frequencyConfiguration.IntermediateFrequency;
			// In radio frequency mode the stopband edge is also capped at the intermediate
			// frequency.
			fStop = fStop > fIf ? fIf : fStop;
		}

		// This is the bilinear-transform prewarp tan(pi * fStop / fs). For example, fs = 100000 Hz
		// and fStop = 1000 Hz gives tan(0.0314159), which is about 0.031426.
		var s = Math.Tan(Math.PI / frequencyConfiguration.AdcSamplingFrequency * fStop);

		lock (coefficientLock)
		{
			// Check if we already computed for these exact parameters
			if (cachedScale.HasValue && s.NearlyEqual(cachedScale.Value) &&
				 cachedB1 != null && cachedA1 != null && cachedA2 != null && cachedB1.Length == biQuadDegree)
			{
				B1 = cachedB1;
				A1 = cachedA1;
				A2 = cachedA2;
				return cachedK;
			}

			// -----------------------------
			// Calculate new coefficients
			double K = 1, NR2, NI2, ZI2;
			double[] _B1 = new double[biQuadDegree];
			double[] _A1 = new double[biQuadDegree];
			double[] _A2 = new double[biQuadDegree];

			for (int i = 0; i < biQuadDegree; i++)
			{
				NR2 = s * NR_IIR[i];
				NI2 = s * NI_IIR[i];
				ZI2 = s * ZI_IIR[i];

				var denom = 1 / ((1 - NR2) * (1 - NR2) + NI2 * NI2);
				_A1[i] = 2 * ((NR2 * NR2) + (NI2 * NI2) - 1) * denom;
				_A2[i] = (((1 + NR2) * (1 + NR2)) + NI2 * NI2) * denom;

				// A zero entry in ZI_IIR (section 0) gives B1 = 2, which puts a double zero at the
				// Nyquist frequency.
				if (ZI2 != 0)
					_B1[i] = 2 * ((ZI2 * ZI2) - 1) / ((ZI2 * ZI2) + 1);
				else
					_B1[i] = 2;

				// Each section's gain at DC is (2 + B1) / (1 + A1 + A2). K is the product of the
				// reciprocals, so applying K once after the whole cascade gives an overall DC gain
				// of 1.
				K *= (1 + _A1[i] + _A2[i]) / (2 + _B1[i]);
			}

			// -----------------------------
			// Store in cache
			cachedK = K;
			cachedB1 = _B1;
			cachedA1 = _A1;
			cachedA2 = _A2;
			cachedScale = s;

			// Mark vector coefficient caches as invalid
			scaleAvx = null;
			scaleVector128 = null;
			scaleVector = null;

			// Set outputs
			B1 = cachedB1;
			A1 = cachedA1;
			A2 = cachedA2;

			return K;
		}
	}

	private void InvalidateCoefficientCaches()
	{
		cachedScale = null;
		// Null here, together with a null cachedScale, marks every cache as empty so the next
		// coefficient request recomputes everything.
		cachedB1 = cachedA1 = cachedA2 = null!;
		cachedK = default;
		B1Avx = A1Avx = A2Avx = null!;
		scaleAvx = null;
		B1Vector128 = A1Vector128 = A2Vector128 = null!;
		scaleVector128 = null;
		B1Vector = A1Vector = A2Vector = null!;
		scaleVector = null;
		vectorWidth = 0;
	}
}
