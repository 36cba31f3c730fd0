using System.Collections.Immutable;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseMidLayer.Enumerations;

namespace SolbeLor.BaseMidLayer.Configuration;

/// <summary>
/// Frequency sweep settings for the receivers
/// </summary>
public class FrequencySweepSettings
{
    #region Props
        
    /// <summary>
    /// Returns the sweep start frequency
    /// </summary>
    public double StartFrequency { get; }
        
    /// <summary>
    /// Returns the sweep stop frequency
    /// </summary>
    public double StopFrequency { get; }
        
    /// <summary>
    /// Returns the number of points (vectors) in the frequency vector
    /// </summary>
    public int NumberOfPoints { get; }
        
    /// <summary>
    /// Returns the frequency sweep mode (logarithmic or linear)
    /// </summary>
    public SweepMode SweepMode { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Frequency sweep settings constructor
    /// </summary>
    public FrequencySweepSettings(double startFrequency, double stopFrequency, int numberOfPoints, SweepMode sweepMode = SweepMode.Linear)
    {
        // Only the linear and logarithmic modes are accepted, so MeasurementPoints never meets any
        // other mode.
        if(sweepMode is not SweepMode.Linear and not SweepMode.Logarithmic)
            throw new ArgumentOutOfRangeException(nameof(sweepMode), Exceptions.CustomSweepModeNotPossible);

        measurementPoints = null;
        StartFrequency = startFrequency;
        StopFrequency = stopFrequency;
        NumberOfPoints = numberOfPoints;
        SweepMode = sweepMode;
    }

    /// <summary>
    /// Fixed frequency settings
    /// </summary>
    /// <param name="sourceFrequency">Frequency the source device operates at</param>
    public FrequencySweepSettings(double sourceFrequency)
    {
        measurementPoints = null;
        StartFrequency = sourceFrequency;
        // NaN marks a single-point setting. With NumberOfPoints set to 1, the stop value is never
        // read when the points are generated.
        StopFrequency = double.NaN;
        NumberOfPoints = 1;
        SweepMode = SweepMode.Linear;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns the list of frequency points that must be measured
    /// </summary>
    public ImmutableList<double> MeasurementPoints
    {
        // The list is built on the first read and cached, and later reads return the same
        // instance.
        get
        {
            if(measurementPoints is null)
                GenerateMeasurementPoints();
            return measurementPoints!;
        }
    }

    private ImmutableList<double>? measurementPoints;

    /// <summary>
    /// Compute the receiver measurement frequencies
    /// </summary>
    private void GenerateMeasurementPoints()
    {
        // One point would make NumberOfPoints - 1 zero and divide by it. Zero or negative counts
        // leave the builder empty, so the endpoint assignment further down throws
        // ArgumentOutOfRangeException.
        if(NumberOfPoints == 1)
        {
            measurementPoints = ImmutableList<double>.Empty.Add(StartFrequency);
            return;
        }

        // Initialize a list with the required capacity to store all measurement frequencies
        var listBuilder = ImmutableList<double>.Empty.ToBuilder();

        // Fil the vector that contains all trial frequencies that the test set will measure
        if (SweepMode == SweepMode.Linear)
        {
            // The frequency step to calculate the frequency vector
            var freqStep = (StopFrequency - StartFrequency) / (NumberOfPoints - 1);
            for (var index = 0; index < NumberOfPoints; index++)
            {
                // Example: start 10, stop 100 and 4 points give a step of 30, so the points are
                // 10, 40, 70, 100.
                listBuilder.Add(Math.Round(StartFrequency + freqStep * index, CommonDefinitions.MaxFrequencyPrecision));
            }
        }
        else if(SweepMode == SweepMode.Logarithmic)
        {
            // Find out the frequency exponentials
            double exponentialFrequencyStart = Math.Log10(StartFrequency);
            // Log10 needs a positive start and stop; zero gives -Infinity and a negative value
            // gives NaN. Example: 10 to 1000 with 3 points gives exponents 1, 2, 3, so the points
            // are 10, 100, 1000.
            double exponentialFrequencyStop = Math.Log10(StopFrequency);

            // The exponential frequency step in order to generate the other frequencies
            var freqStep = (exponentialFrequencyStop - exponentialFrequencyStart) / (NumberOfPoints - 1);

            // Calculate the measurement frequencies
            for (var index = 0; index < NumberOfPoints; index++)
            {
                listBuilder.Add(Math.Round(Math.Pow(10, exponentialFrequencyStart + freqStep * index), CommonDefinitions.MaxFrequencyPrecision));
            }
        }
        else
            throw new ArgumentOutOfRangeException(nameof(SweepMode), Exceptions.CustomSweepModeNotPossible);

        // Force the start and last frequencies to avoid rounding errors  
        listBuilder[0] = StartFrequency;
        // The endpoints are overwritten with the unrounded inputs, so the first and last points
        // equal the configured start and stop exactly even when Pow or rounding drifts.
        listBuilder[^1] = StopFrequency;

        // Convert the list to an immutable list to avoid accidental modifications
        measurementPoints = listBuilder.ToImmutable();
    }
    #endregion
}
