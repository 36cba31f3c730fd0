/*
 * Marks a code element with the measurement types it works with and the arithmetic operators it
 * supports between measurements.
 */
using SolbeLor.BaseMidLayer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class CompatibleMeasurementTypeAttribute : Attribute
    {
        public MeasurementType CompatibleTypes { get; }
        public Operator SupportedOperators { get; }

        /// <summary>
        /// Without an explicit operator set, add, subtract, complex multiply and complex divide are
        /// recorded; both arguments are stored unchanged.
        /// </summary>
        public CompatibleMeasurementTypeAttribute(MeasurementType types, Operator supportedOperators = (Operator.Add | Operator.Subtract |
                                                                                                        Operator.MultiplyComplex | Operator.DivideComplex))
        {
            CompatibleTypes = types;
            SupportedOperators = supportedOperators;
        }
    }
}
