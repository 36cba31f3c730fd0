/*
 * Tests the samples processors on Bode 500 tasks built by Points and filled with synthetic
 * samples. A mixer turns the samples into mixed values. The low-pass filter, given the mixer's
 * returned state, reduces them to one complex value per channel. The DC compensator changes the
 * samples in place. The last two tests check how PooledSegmentedBuffer indexes after freeing from
 * the front.
 */
using System.Numerics;
using SolbeLor.BaseEngine.Engine;
using SolbeLor.BaseMidLayer.SamplesProcessors;
using SolbeLor.Tools.Common.Collections;
using Xunit;

namespace SolbeLor.Tests.Measurement;

/// <summary>The mixers and the low-pass filter on samples of known level and phase.</summary>
public class SamplesProcessorTests
{
    [Fact]
    public void DcMixerAndLowPassGiveTheDcLevelOfEachChannel()
    {
        var task = Points.At(1000);
        var lowPass = new LowPassFilter();
        // The sample count comes from the low-pass filter for this frequency configuration, so it
        // gets exactly as many samples as it needs.
        Points.Sample(task, lowPass.GetRequiredSamplesCount(task.FrequencyConfiguration), _ => new Sample { Channel1 = 2, Channel2 = -3 });

        // The mixer is first in the chain and gets null. Its state is passed to the low-pass on
        // the next line.
        var (mixed, state) = new DCMixerFilter().Execute(task, null);
        var (filtered, _) = lowPass.Execute(task, state);

        Assert.True(mixed);
        Assert.True(filtered);
        // Constant inputs of 2 and −3 come out as real DC values with no imaginary part.
        Assert.Equal(2, task.ValueChannel1.Real, 1e-3);
        Assert.Equal(0, task.ValueChannel1.Imaginary, 1e-3);
        Assert.Equal(-3, task.ValueChannel2.Real, 1e-3);
        Assert.Equal(0, task.ValueChannel2.Imaginary, 1e-3);
    }

    [Fact]
    public void MixerAndLowPassGiveTheGainAndPhaseBetweenTwoSines()
    {
        // 1 kHz at 50 kHz: channel 1 of amplitude 0.8, channel 2 of 0.4 leading by 60°.
        const double frequency = 1000;
        var phase = 60 * Math.PI / 180;
        var task = Points.At(frequency);
        var lowPass = new LowPassFilter();
        Points.Sample(task, lowPass.GetRequiredSamplesCount(task.FrequencyConfiguration), n =>
        {
            // At 1 kHz and 50 kHz sampling, one period takes 50 samples.
            var angle = 2 * Math.PI * frequency * n / Points.SamplingRate;
            return new Sample { Channel1 = 0.8 * Math.Sin(angle), Channel2 = 0.4 * Math.Sin(angle + phase) };
        });

        var (_, state) = new MixerFilter(Points.SamplingRate).Execute(task, null);
        var (filtered, _) = lowPass.Execute(task, state);

        Assert.True(filtered);
        // Mixing keeps half the amplitude of a sine.
        Assert.Equal(0.4, task.ValueChannel1.Magnitude, 1e-3);
        // Dividing the channels cancels the mixing factor common to both: 0.4 / 0.8 = 0.5, at 60°.
        var ratio = task.ValueChannel2 / task.ValueChannel1;
        Assert.Equal(0.5, ratio.Magnitude, 1e-3);
        Assert.Equal(60, ratio.Phase * 180 / Math.PI, 0.05);
    }

    [Fact]
    public void DcCompensatorRemovesAConstantLevelFromBothChannels()
    {
        var task = Points.At(1000);
        Points.Sample(task, 500, _ => new Sample { Channel1 = 2, Channel2 = -3 });

        var (done, _) = new DcCompensator(Points.SamplingRate).Execute(task, null);

        Assert.True(done);
        // Constant levels of 2 and −3 are subtracted from every sample, leaving zeros in the
        // task's own sample buffer.
        Assert.All(Enumerable.Range(0, 500), i => Assert.Equal(0, task.Samples![i].Channel1, 1e-9));
        Assert.All(Enumerable.Range(0, 500), i => Assert.Equal(0, task.Samples![i].Channel2, 1e-9));
    }

    [Fact]
    public void SampleBufferTakesNewSamplesAfterAllWereFreed()
    {
        var buffer = new PooledSegmentedBuffer<double>(8);
        buffer.AppendRange(new double[] { 1, 2, 3 });
        // Every sample is freed, so the buffer is empty before the next append.
        buffer.FreeFront(3);

        buffer.Append(4);

        Assert.Equal(1, buffer.Count);
        // Indexes count from the current front, so index 0 is the newly appended 4.
        Assert.Equal(4, buffer[0]);
    }

    [Fact]
    public void LiveCursorPastTheHeadSegmentGivesOnlyPublishedSamples()
    {
        var buffer = new PooledSegmentedBuffer<double>(8);
        buffer.AppendRange(Enumerable.Range(0, 14).Select(i => (double)i).ToArray());
        // Freeing three leaves the values 3 to 13.
        buffer.FreeFront(3);

        // Position 7 counts from the front (value 3), so the cursor starts at value 10.
        var cursor = buffer.GetLiveCursor(7);

        Assert.False(cursor.TryMoveNext(out _));
        Assert.True(cursor.TryGetTailPartial(out var tail));
        // Only the last four appended values, 10 to 13, are given, as a tail partial.
        Assert.Equal(new double[] { 10, 11, 12, 13 }, tail.ToArray());
    }
}
