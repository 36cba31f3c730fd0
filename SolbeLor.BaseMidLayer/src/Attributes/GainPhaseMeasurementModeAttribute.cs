/*
 * Marker attribute with no data, at most once per field, so only its presence on a field counts.
 */
namespace SolbeLor.BaseMidLayer.Attributes {

    using System;

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class GainPhaseMeasurementModeAttribute :
        Attribute {

        public GainPhaseMeasurementModeAttribute() {
        }
    }

}
