using System.Numerics;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// A generic interface to handle a result inside a <see cref="IMeasurementResult"/>.
/// </summary>
public interface IResult
{
    /// <summary>
    /// Gets the whole complex result
    /// </summary>
    Complex Value { get; }

    /// <summary>
    /// Gets only the real part of the complex result
    /// </summary>
    double Real { get; }

    /// <summary>
    /// Gets only the imaginary part of the complex result
    /// </summary>
    double Imaginary { get; }

    /// <summary>
    /// Gets only the complex result magnitude
    /// </summary>
    double Magnitude { get; }

    /// <summary>
    /// Gets the complex result magnitude in Decibel
    /// </summary>
    double MagnitudeDB { get; }

    /// <summary>
    /// Gets the complex result phase in Radian
    /// </summary>
    double PhaseRadian { get; }

    /// <summary>
    /// Gets the complex result phase in Degree
    /// </summary>
    double PhaseDegree { get; }


    /// <summary>
    /// Gets the unwrapped phase in Radian.
    /// </summary>
    /// <remarks>
    /// The unwrapped phase has a limit of -180 to 360 degrees.
    /// Phase values above 180 degree are possible.
    /// </remarks>
    double UnwrappedPhaseRadian { get; }
    /// <summary>
    /// Gets the unwrapped phase in Degree.
    /// </summary>
    /// <remarks>
    /// The unwrapped phase has a limit of -180 to 360 degrees.
    /// Phase values above 180 degree are possible.
    /// </remarks>
    double UnwrappedPhaseDegree { get; }

    /// <summary>
    /// Get the group delay in seconds versus the complex measurement points.
    /// </summary>
    double? Tg { get; }

    /// <summary>
    /// Get the Q-factor of the group delay versus the complex measurement points.
    /// </summary>
    /// <remarks>
    /// Please note that <see cref="QTg" /> is useful only for sweeps at a constant measurement frequency (e.g. HeatRun per frequency),
    /// because <see cref="QTg" /> is, in contrast to <see cref="Tg" /> a dimensionless variable.
    /// </remarks>
    double? QTg { get; }
}
