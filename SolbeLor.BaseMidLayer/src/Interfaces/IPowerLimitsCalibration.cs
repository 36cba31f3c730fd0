/*
 * Exposes a mutable dictionary of power limit points keyed by double values.
 */
using SolbeLor.BaseMidLayer.Calibration.Serialization;
using System.Collections.Generic;

namespace SolbeLor.BaseMidLayer.Interfaces;
public interface IPowerLimitsCalibration
{
    Dictionary <double, PowerLimitsPoint> PowerLimits { get; }
}
