/*
 * Measures a thru user calibration on the Bode 100 test engine with its channels 6 dB and 30°
 * apart. A corrected sweep must then read 1 at 0 rad. The calibration is saved to a temporary
 * .mcalx file and loaded into a second suite set to the same three points. That suite's sweep must
 * match the first corrected sweep within 1e-6. The file is deleted afterwards.
 */
using SolbeLor.BaseMidLayer.Calibration;
using SolbeLor.BaseMidLayer.Enumerations;
using Xunit;

namespace SolbeLor.Tests.Measurement;

/// <summary>A user calibration (thru) measured, saved, and loaded into another suite.</summary>
[Collection(MeasurementCollection.Name)]
public class UserCalibrationTests(Instruments instruments)
{
    [Fact]
    public async Task SavedAndLoadedThruCalibrationCorrectsAlike()
    {
        // The "cable" of the test engine: 6 dB and 30° between the channels.
        instruments.Bode100Engine.DeviationGain = 6;
        instruments.Bode100Engine.DeviationPhase = 30;
        var file = Path.Combine(Path.GetTempPath(), $"thru-{Guid.NewGuid():N}.mcalx");
        try
        {
            Dictionary<double, System.Numerics.Complex> corrected;
            using (var suite = Instruments.Suite(instruments.Bode100, MeasurementMode.GainPhase))
            {
                // This sweep sets the suite to the three points from 1 kHz to 100 kHz before the
                // calibration is run.
                Instruments.Sweep(suite, 1e3, 100e3, 3);
                var manager = new VnaCalibrationManager(suite);
                Assert.True(manager.ExecuteCalibration(CalibrationMode.UserRange, CalibrationType.Thru));
                Assert.True(manager.IsUserRangeCalibrationAvailable);

                corrected = Instruments.Sweep(suite, 1e3, 100e3, 3).ToDictionary(r => r.Key, r => r.Value.Result);
                // The thru calibration divides out the 6 dB and 30°, leaving magnitude 1 and phase
                // 0 rad.
                Assert.All(corrected.Values, value => Assert.Equal(1, value.Magnitude, 1e-4));
                Assert.All(corrected.Values, value => Assert.Equal(0, value.Phase, 1e-4));
                Assert.True(await manager.SaveCalibrationAsync(file, overwrite: false));
            }

            using (var suite = Instruments.Suite(instruments.Bode100, MeasurementMode.GainPhase))
            {
                // The second suite is set to the same range before the calibration is loaded into
                // it.
                suite.ConfigureSweep(new BaseMidLayer.Configuration.FrequencySweepSettings(1e3, 100e3, 3, SweepMode.Logarithmic));
                var manager = new VnaCalibrationManager(suite);
                Assert.True(await manager.LoadCalibrationAsync(file));

                var loaded = Instruments.Sweep(suite, 1e3, 100e3, 3);

                Assert.Equal(corrected.Keys.OrderBy(f => f), loaded.Keys.OrderBy(f => f));
                // Each point is compared as a complex difference, allowing at most 1e-6.
                Assert.All(loaded, result => Assert.True((result.Value.Result - corrected[result.Key]).Magnitude < 1e-6,
                    $"{result.Value.Result} != {corrected[result.Key]} @ {result.Key} Hz"));
            }
        }
        finally
        {
            File.Delete(file);
        }
    }
}
