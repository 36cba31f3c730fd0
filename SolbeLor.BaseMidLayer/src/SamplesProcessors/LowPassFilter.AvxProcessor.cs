/*
 * Filters complex samples in place through a cascade of second-order IIR sections, with one struct
 * for each instruction set: 256-bit AVX, 128-bit SSE2 or ARM Advanced SIMD, generic Vector<T> with
 * four or two lanes, and plain doubles. Each constructor takes per-section coefficient arrays,
 * shared with the caller and only read here, and an output gain, then rents per-section state
 * arrays from the shared ArrayPool and zeroes them. Process may be called repeatedly on
 * consecutive spans, and the state arrays carry the filter memory between calls, so samples must
 * arrive in order. Dispose hands the state arrays back to the pool, so it must follow the last
 * Process call.
 */
using SolbeLor.BaseMidLayer.Helper;
using SolbeLor.BaseMidLayer.Measurement;
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using static SolbeLor.BaseMidLayer.Helper.SamplesProcessorsHelpers;

namespace SolbeLor.BaseMidLayer.SamplesProcessors;

public partial class LowPassFilter
{
	/// <summary>
	/// AVX‑level IIR processor (4 doubles per 256-bit vector). Cascade of Direct‑Form II biquads.
	/// </summary>
	internal readonly struct AvxProcessor : ISpanProcessor<ComplexSample>, IDisposable
	{
		private readonly int biQuadDegree;
		/// <summary>
		/// Each array holds one coefficient per section, broadcast into every lane, so all four
		/// doubles of a sample share the same section coefficients.
		/// </summary>
		private readonly Vector256<double>[] B1, A1, A2;
		/// <summary>
		/// These hold two delay values per section. The struct is readonly, but only the array
		/// references are fixed, so copies of the struct share and update the same state.
		/// </summary>
		private readonly Vector256<double>[] filterState1, filterState2;
		private readonly Vector256<double> kVector;

		public AvxProcessor(int biQuadDegree, Vector256<double>[] b1, Vector256<double>[] a1, Vector256<double>[] a2, Vector256<double> kVector)
		{
			this.biQuadDegree = biQuadDegree;
			B1 = b1; A1 = a1; A2 = a2;
			this.kVector = kVector;

			var pool = ArrayPool<Vector256<double>>.Shared;
			// Rent may return a longer array that still holds an earlier renter's data. Only the
			// first biQuadDegree entries are cleared, and the loops never read past that count.
			filterState1 = pool.Rent(biQuadDegree);
			filterState2 = pool.Rent(biQuadDegree);
			Array.Clear(filterState1, 0, biQuadDegree);
			Array.Clear(filterState2, 0, biQuadDegree);
		}

		/// <summary>
		/// The state is updated sample by sample, so filtering one span gives the same output as
		/// filtering it split into consecutive spans.
		/// </summary>
		public unsafe void Process(Span<ComplexSample> span)
		{
			for (int s = 0; s < span.Length; s++)
			{
				ref var sample = ref span[s];
				// Pins the sample and reinterprets it as a reference to its first double, so the
				// four doubles are read as one block. This needs ComplexSample to hold
				// Channel1Real, Channel1Imag, Channel2Real and Channel2Imag contiguously in that
				// order.
				fixed (double* ptr = &Unsafe.As<ComplexSample, double>(ref sample))
				{
				// [Real1, Imag1, Real2, Imag2]
				Vector256<double> y = Avx.LoadVector256(ptr);

				// Each section maps its input y to w by w[n] = y[n] + B1·y[n−1] + y[n−2] −
				// A1·w[n−1] − A2·w[n−2]. For example, with B1 = 2 and A1 = A2 = 0, the impulse 1,
				// 0, 0 from zeroed state gives 1, 2, 1.
				for (int i = 0; i < biQuadDegree; i++)
				{
					// filterState2 is read here before it is overwritten below, so w uses the
					// value left by the previous sample.
					var w = Avx.Add(y, filterState2[i]);

					// filterState2[i] = B1 * y + filterState1[i] - A1 * w
					if (Fma.IsSupported)
					{
						// Fma.IsSupported is a JIT-time constant, so only one branch is compiled.
						// MultiplyAdd gives B1·y + filterState1, and MultiplyAddNegated gives t −
						// A1·w, each with a single rounding, so the last bits can differ from the
						// other branch.
						var t = Fma.MultiplyAdd(B1[i], y, filterState1[i]);
						filterState2[i] = Fma.MultiplyAddNegated(A1[i], w, t);
					}
					else
					{
						var by = Avx.Multiply(B1[i], y);
						var a1w = Avx.Multiply(A1[i], w);
						filterState2[i] = Avx.Add(Avx.Subtract(by, a1w), filterState1[i]);
					}

					// filterState1[i] = y - A2 * w
					filterState1[i] = Avx.Subtract(y, Avx.Multiply(A2[i], w));
					// This section's output is the next section's input. After the loop, y holds
					// the last section's output.
					y = w;
				}

				// The gain is applied once, after the last section, not per section.
				y = Avx.Multiply(y, kVector);
				// Writes back over the same four doubles, so the span is filtered in place.
				Avx.Store(ptr, y);
				}
			}
		}

		public void Dispose()
		{
			var pool = ArrayPool<Vector256<double>>.Shared;
			// Passing false leaves old state in the returned arrays. The next renter's constructor
			// clears the entries it uses.
			pool.Return(filterState1, false);
			pool.Return(filterState2, false);
		}
	}

	/// <summary>
	/// SSE‑level IIR processor (2 doubles per 128-bit vector). Cascade of Direct‑Form II biquads.
	/// </summary>
	internal readonly struct SseProcessor : ISpanProcessor<ComplexSample>, IDisposable
	{
		private readonly int biQuadDegree;
		private readonly Vector128<double>[] B1, A1, A2;
		/// <summary>
		/// Each sample is split into two 128-bit halves, so each channel keeps its own state arrays
		/// while both share the coefficients.
		/// </summary>
		private readonly Vector128<double>[] filterState1Ch1, filterState2Ch1;
		private readonly Vector128<double>[] filterState1Ch2, filterState2Ch2;
		private readonly Vector128<double> kVector;

		public SseProcessor(int biQuadDegree, Vector128<double>[] b1, Vector128<double>[] a1, Vector128<double>[] a2, Vector128<double> kVector)
		{
			this.biQuadDegree = biQuadDegree;
			B1 = b1; A1 = a1; A2 = a2;
			this.kVector = kVector;

			var pool = ArrayPool<Vector128<double>>.Shared;
			filterState1Ch1 = pool.Rent(biQuadDegree);
			filterState2Ch1 = pool.Rent(biQuadDegree);
			filterState1Ch2 = pool.Rent(biQuadDegree);
			filterState2Ch2 = pool.Rent(biQuadDegree);
			Array.Clear(filterState1Ch1, 0, biQuadDegree);
			Array.Clear(filterState2Ch1, 0, biQuadDegree);
			Array.Clear(filterState1Ch2, 0, biQuadDegree);
			Array.Clear(filterState2Ch2, 0, biQuadDegree);
		}

		public unsafe void Process(Span<ComplexSample> span)
		{
			for (int s = 0; s < span.Length; s++)
			{
				ref ComplexSample sample = ref span[s];
				fixed (double* p = &Unsafe.As<ComplexSample, double>(ref sample))
				{
				// [Real1, Imag1, Real2, Imag2]
				var yR1I1 = Sse2.LoadVector128(p + 0);  // (Real1, Imag1)
				// p is a double pointer, so p + 2 skips two doubles (16 bytes) to the second
				// channel's real and imaginary parts.
				var yR2I2 = Sse2.LoadVector128(p + 2);  // (Real2, Imag2)

				// The section recursion is the same as in the AVX path, run twice per section,
				// once for each channel's (real, imaginary) pair.
				for (int i = 0; i < biQuadDegree; i++)
				{
					var wR1I1 = Sse2.Add(yR1I1, filterState2Ch1[i]); // w = y + filterState2
					var wR2I2 = Sse2.Add(yR2I2, filterState2Ch2[i]); // w = y + filterState2

					// Real / Imag
					var s1R1 = Sse2.Add(Sse2.Multiply(B1[i], yR1I1), filterState1Ch1[i]);
					var s1R2 = Sse2.Add(Sse2.Multiply(B1[i], yR2I2), filterState1Ch2[i]);
					filterState2Ch1[i] = Sse2.Add(Sse2.Subtract(s1R1, Sse2.Multiply(A1[i], wR1I1)), Vector128<double>.Zero);
					filterState2Ch2[i] = Sse2.Add(Sse2.Subtract(s1R2, Sse2.Multiply(A1[i], wR2I2)), Vector128<double>.Zero);
					filterState1Ch1[i] = Sse2.Subtract(yR1I1, Sse2.Multiply(A2[i], wR1I1));
					filterState1Ch2[i] = Sse2.Subtract(yR2I2, Sse2.Multiply(A2[i], wR2I2));

					yR1I1 = wR1I1;
					yR2I2 = wR2I2;
				}

				yR1I1 = Sse2.Multiply(yR1I1, kVector);
				yR2I2 = Sse2.Multiply(yR2I2, kVector);
				Sse2.Store(p + 0, yR1I1);
				Sse2.Store(p + 2, yR2I2);
				}
			}
		}

		public void Dispose()
		{
			var pool = ArrayPool<Vector128<double>>.Shared;
			pool.Return(filterState1Ch1, false);
			pool.Return(filterState2Ch1, false);
			pool.Return(filterState1Ch2, false);
			pool.Return(filterState2Ch2, false);
		}
	}

	/// <summary>
	/// ARM Advanced SIMD IIR processor (2 doubles per 128-bit vector) using fused
	/// multiply-add and multiply-subtract. Cascade of Direct‑Form II biquads.
	/// </summary>
	internal readonly struct ArmProcessor : ISpanProcessor<ComplexSample>, IDisposable
	{
		private readonly int offset; // Byte offset of the second channel: two doubles
		private readonly int biQuadDegree;
		private readonly Vector128<double>[] B1, A1, A2;
		private readonly Vector128<double>[] filterState1Ch1, filterState2Ch1;
		private readonly Vector128<double>[] filterState1Ch2, filterState2Ch2;
		private readonly Vector128<double> kVector;

		public ArmProcessor(int biQuadDegree, Vector128<double>[] b1, Vector128<double>[] a1, Vector128<double>[] a2, Vector128<double> kVector)
		{
			offset = 16;
			this.biQuadDegree = biQuadDegree;
			B1 = b1; 
			A1 = a1; 
			A2 = a2;
			this.kVector = kVector;

			var pool = ArrayPool<Vector128<double>>.Shared;
			filterState1Ch1 = pool.Rent(biQuadDegree);
			filterState2Ch1 = pool.Rent(biQuadDegree);
			filterState1Ch2 = pool.Rent(biQuadDegree);
			filterState2Ch2 = pool.Rent(biQuadDegree);
			Array.Clear(filterState1Ch1, 0, biQuadDegree);
			Array.Clear(filterState2Ch1, 0, biQuadDegree);
			Array.Clear(filterState1Ch2, 0, biQuadDegree);
			Array.Clear(filterState2Ch2, 0, biQuadDegree);
		}

		public unsafe void Process(Span<ComplexSample> span)
		{
			for (int s = 0; s < span.Length; s++)
			{
				ref ComplexSample sample = ref span[s];
				fixed (double* p = &Unsafe.As<ComplexSample, double>(ref sample))
				{
				// offset is a byte count, so the pointer is cast to byte* before offset is added.
				// On a double* the same 16 would move 128 bytes.
				byte* offsetPtr= (byte*)p;
				// [Real1, Imag1, Real2, Imag2]
				var yR1I1 = Unsafe.ReadUnaligned<Vector128<double>>(offsetPtr);                // (Real1, Imag1)
				var yR2I2 = Unsafe.ReadUnaligned<Vector128<double>>(offsetPtr + offset);         // (Real2, Imag2)

				for (int i = 0; i < biQuadDegree; i++)
				{
					var wR1I1 = yR1I1 + filterState2Ch1[i]; // w = y + filterState2
					var wR2I2 = yR2I2 + filterState2Ch2[i]; // w = y + filterState2

					// Real / Imag
					// FusedMultiplyAdd(c, a, b) = c + a * b; FusedMultiplySubtract(c, a, b) = c - a * b
					var s1R1 = AdvSimd.Arm64.FusedMultiplyAdd(filterState1Ch1[i], B1[i], yR1I1);
					var s1R2 = AdvSimd.Arm64.FusedMultiplyAdd(filterState1Ch2[i], B1[i], yR2I2);
					filterState2Ch1[i] = AdvSimd.Arm64.FusedMultiplySubtract(s1R1, A1[i], wR1I1);
					filterState2Ch2[i] = AdvSimd.Arm64.FusedMultiplySubtract(s1R2, A1[i], wR2I2);
					// filterState1 is overwritten only after s1R1 and s1R2 have read its value
					// from the previous sample. Reordering these lines would change the output.
					filterState1Ch1[i] = AdvSimd.Arm64.FusedMultiplySubtract(yR1I1, A2[i], wR1I1);
					filterState1Ch2[i] = AdvSimd.Arm64.FusedMultiplySubtract(yR2I2, A2[i], wR2I2);

					yR1I1 = wR1I1;
					yR2I2 = wR2I2;
				}

				// Vector128.Multiply works per lane, so both the real and imaginary parts are
				// scaled by the same gain.
				yR1I1 = Vector128.Multiply(yR1I1, kVector);
				yR2I2 = Vector128.Multiply(yR2I2, kVector);
				Unsafe.WriteUnaligned(offsetPtr, yR1I1);
				Unsafe.WriteUnaligned(offsetPtr + offset, yR2I2);
				}
			}
		}

		public void Dispose()
		{
			var pool = ArrayPool<Vector128<double>>.Shared;
			pool.Return(filterState1Ch1, false);
			pool.Return(filterState2Ch1, false);
			pool.Return(filterState1Ch2, false);
			pool.Return(filterState2Ch2, false);
		}
	}

	/// <summary>
	/// Generic vector IIR processor (4 doubles per vector). Cascade of Direct‑Form II biquads.
	/// </summary>
	internal readonly struct Vector4Processor : ISpanProcessor<ComplexSample>, IDisposable
	{
		private readonly int biQuadDegree;
		private readonly System.Numerics.Vector<double>[] B1;
		private readonly System.Numerics.Vector<double>[] A1;
		private readonly System.Numerics.Vector<double>[] A2;
		private readonly System.Numerics.Vector<double>[] filterState1;
		private readonly System.Numerics.Vector<double>[] filterState2;
		private readonly System.Numerics.Vector<double> kVector;

		public Vector4Processor(
			int biQuadDegree,
			System.Numerics.Vector<double>[] b1,
			System.Numerics.Vector<double>[] a1,
			System.Numerics.Vector<double>[] a2,
			System.Numerics.Vector<double> kVector)
		{
			this.biQuadDegree = biQuadDegree;
			B1 = b1;
			A1 = a1;
			A2 = a2;
			this.kVector = kVector;

			var pool = ArrayPool<System.Numerics.Vector<double>>.Shared;
			filterState1 = pool.Rent(biQuadDegree);
			filterState2 = pool.Rent(biQuadDegree);
			Array.Clear(filterState1, 0, biQuadDegree);
			Array.Clear(filterState2, 0, biQuadDegree);
		}

		public unsafe void Process(Span<ComplexSample> span)
		{
			for (int s = 0; s < span.Length; s++)
			{
				ref ComplexSample sample = ref span[s];
				// Execute picks this struct when Vector<double>.Count is at least four. The
				// sample's doubles are then read as one vector through an unaligned load.
				fixed (double* ptr = &Unsafe.As<ComplexSample, double>(ref sample))
				{
				// 4 contiguous doubles: [Real1, Imag1, Real2, Imag2]
				var y = Unsafe.ReadUnaligned<System.Numerics.Vector<double>>(ptr);

				for (int i = 0; i < biQuadDegree; i++)
				{
					var w = y + filterState2[i];

					// filterState2[i] = B1[i] * y + filterState1[i] - A1[i] * w
					filterState2[i] = B1[i] * y - A1[i] * w + filterState1[i];
					// filterState1[i] = y - A2[i] * w
					filterState1[i] = y - A2[i] * w;

					y = w;
				}

				// Scales the last section's output by the gain before it is written back over the
				// sample.
				y *= kVector;
				Unsafe.WriteUnaligned(ptr, y);
				}
			}
		}

		public void Dispose()
		{
			var pool = ArrayPool<System.Numerics.Vector<double>>.Shared;
			pool.Return(filterState1, false);
			pool.Return(filterState2, false);
		}
	}

	/// <summary>
	/// Generic-vector processor that Execute picks when Vector&lt;double&gt;.Count is below four.
	/// Each channel's (real, imaginary) pair is filtered as its own vector with its own state, as
	/// in the ARM path.
	/// </summary>
	internal readonly struct Vector2Processor : ISpanProcessor<ComplexSample>, IDisposable
	{
		private readonly int offset, biQuadDegree;
		private readonly System.Numerics.Vector<double>[] B1, A1, A2;
		private readonly System.Numerics.Vector<double>[] filterState1Ch1, filterState2Ch1;
		private readonly System.Numerics.Vector<double>[] filterState1Ch2, filterState2Ch2;
		private readonly System.Numerics.Vector<double> kVector;

		public Vector2Processor(
			int biQuadDegree,
			System.Numerics.Vector<double>[] b1,
			System.Numerics.Vector<double>[] a1,
			System.Numerics.Vector<double>[] a2,
			System.Numerics.Vector<double> kVector)
		{
			// 16 bytes is two doubles, which is where the second channel starts inside a sample.
			offset = 16;
			this.biQuadDegree = biQuadDegree;
			B1 = b1;
			A1 = a1;
			A2 = a2;
			this.kVector = kVector;

			var pool = ArrayPool<System.Numerics.Vector<double>>.Shared;
			filterState1Ch1 = pool.Rent(biQuadDegree);
			filterState2Ch1 = pool.Rent(biQuadDegree);
			filterState1Ch2 = pool.Rent(biQuadDegree);
			filterState2Ch2 = pool.Rent(biQuadDegree);
			Array.Clear(filterState1Ch1, 0, biQuadDegree);
			Array.Clear(filterState2Ch1, 0, biQuadDegree);
			Array.Clear(filterState1Ch2, 0, biQuadDegree);
			Array.Clear(filterState2Ch2, 0, biQuadDegree);
		}

		public unsafe void Process(Span<ComplexSample> span)
		{
			for (int s = 0; s < span.Length; s++)
			{
				ref ComplexSample sample = ref span[s];
				fixed (double* p = &Unsafe.As<ComplexSample, double>(ref sample))
				{
				byte* offsetPtr = (byte*)p;
				// [Real1, Imag1, Real2, Imag2]
				var y1 = Unsafe.ReadUnaligned<System.Numerics.Vector<double>>(offsetPtr);          // (Real1, Imag1)
				// Reads from the byte pointer plus offset, so the second vector starts at
				// Channel2Real.
				var y2 = Unsafe.ReadUnaligned<System.Numerics.Vector<double>>(offsetPtr + offset); // (Real2, Imag2)

				for (int i = 0; i < biQuadDegree; i++)
				{
					var w1 = y1 + filterState2Ch1[i];
					var w2 = y2 + filterState2Ch2[i];

					filterState2Ch1[i] = B1[i] * y1 - A1[i] * w1 + filterState1Ch1[i];
					filterState2Ch2[i] = B1[i] * y2 - A1[i] * w2 + filterState1Ch2[i];
					filterState1Ch1[i] = y1 - A2[i] * w1;
					filterState1Ch2[i] = y2 - A2[i] * w2;

					y1 = w1; y2 = w2;
				}

				y1 *= kVector;
				y2 *= kVector;
				Unsafe.WriteUnaligned(offsetPtr, y1);
				Unsafe.WriteUnaligned(offsetPtr + offset, y2);
				}
			}
		}

		public void Dispose()
		{
			var pool = ArrayPool<System.Numerics.Vector<double>>.Shared;
			pool.Return(filterState1Ch1, false);
			pool.Return(filterState2Ch1, false);
			pool.Return(filterState1Ch2, false);
			pool.Return(filterState2Ch2, false);
		}
	}

	/// <summary>
	/// Scalar IIR processor. Cascade of Direct‑Form II biquads.
	/// </summary>
	internal readonly struct ScalarProcessor : ISpanProcessor<ComplexSample>, IDisposable
	{
		private readonly int biQuadDegree;
		private readonly double[] B1;
		private readonly double[] A1;
		private readonly double[] A2;
		private readonly double[] filterState1;
		private readonly double[] filterState2;
		private readonly double k;

		public ScalarProcessor(
			int biQuadDegree,
			double[] b1,
			double[] a1,
			double[] a2,
			double k)
		{
			this.biQuadDegree = biQuadDegree;
			B1 = b1;
			A1 = a1;
			A2 = a2;
			this.k = k;

			var pool = ArrayPool<double>.Shared;
			// The rented length is four times the section count, because each of the four sample
			// components needs its own state row.
			filterState1 = pool.Rent(4 * biQuadDegree);
			filterState2 = pool.Rent(4 * biQuadDegree);
			Array.Clear(filterState1, 0, 4 * biQuadDegree); // four rows per biquad: Channel1 real/imag, Channel2 real/imag
			Array.Clear(filterState2, 0, 4 * biQuadDegree);
		}

		public void Process(Span<ComplexSample> span)
		{
			for (int s = 0; s < span.Length; s++)
			{
				ref var sample = ref span[s];

				// The four components are filtered independently with the same coefficients, each
				// against its own state row. sample and span[s] refer to the same element.
				span[s].Channel1Real = ApplyFilter(sample.Channel1Real, 0, k);
				span[s].Channel1Imag = ApplyFilter(sample.Channel1Imag, 1, k);
				span[s].Channel2Real = ApplyFilter(sample.Channel2Real, 2, k);
				span[s].Channel2Imag = ApplyFilter(sample.Channel2Imag, 3, k);
			}
		}

		public void Dispose()
		{
			var pool = ArrayPool<double>.Shared;
			pool.Return(filterState1, false);
			pool.Return(filterState2, false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private double ApplyFilter(double value, int row, double k)
		{
			double w = 0;
			// Row r starts at r·biQuadDegree. For example, with six sections row 2 (Channel2Real)
			// uses indices 12 through 17.
			int rowOffset = row * biQuadDegree;

			for (int i = 0; i < biQuadDegree; i++)
			{
				// w = x + filterState2
				w = value + filterState2[rowOffset + i];

				// filterState2 = B1*x - A1*w + filterState1
				filterState2[rowOffset + i] = B1[i] * value - A1[i] * w + filterState1[rowOffset + i];

				// filterState1 = x - A2*w
				filterState1[rowOffset + i] = value - A2[i] * w;

				// The section output becomes the next section's input, while w keeps the latest
				// output for the return.
				value = w;
			}

			// The gain is applied once, to the last section's output, matching the vector
			// processors.
			return w * k;
		}
	}
}
