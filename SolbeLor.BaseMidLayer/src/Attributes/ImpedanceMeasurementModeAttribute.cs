/*
 * Attribute for a field with four flags for an impedance measurement mode: shunt-thru calculation,
 * series-thru calculation, a check for an applied calibration, and whether multicalibration is
 * possible.
 */
namespace SolbeLor.BaseMidLayer.Attributes {

    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ImpedanceMeasurementModeAttribute :
        Attribute {

        public bool IsCalculatingShuntThru { get; }

        public bool IsMulticalibrationPossible { get; }

        public bool IsCalculatingSeriesThru { get; }
        public bool CheckForAppliedCalibration { get; }


        /// <summary>
        /// Every flag defaults to false. isMulticalibrationPossible is the last parameter even
        /// though its property is declared second, so positional arguments go by this order.
        /// </summary>
        public ImpedanceMeasurementModeAttribute(bool isCalculatingShuntThru = false,
            bool isCalculatingSeriesThru = false,
            bool checkForAppliedCalibration = false,
            bool isMulticalibrationPossible = false) {

            IsCalculatingShuntThru = isCalculatingShuntThru;
            IsCalculatingSeriesThru = isCalculatingSeriesThru;
            CheckForAppliedCalibration = checkForAppliedCalibration;
            IsMulticalibrationPossible = isMulticalibrationPossible;
        }
    }

}
