/*
 * Holds one auxiliary reading as five values fixed at construction, given directly or decoded once
 * from an AuxiliaryMeasurementSampleMask.
 */
namespace SolbeLor.BaseEngine.Engine
{
    internal class AuxiliaryMeasurementSample
    {
        #region Properties
        public ushort AdcGroundLoop1 { get; private set; }
        public ushort AdcGroundLoop2 { get; private set; }
        public ushort AdcVoltageIn { get; private set; }
        public ushort MaxCommandFiFo { get; private set; }
        public long MaxAdcFiFo { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Arguments follow the property order, so maxCommandFiFo comes before maxAdcFiFo;
        /// positional callers must keep that order.
        /// </summary>
        public AuxiliaryMeasurementSample(ushort adcGroundLoop1, ushort adcGroundLoop2, ushort adcVoltageIn, ushort maxCommandFiFo, long maxAdcFiFo)
        {
            AdcGroundLoop1 = adcGroundLoop1;
            AdcGroundLoop2 = adcGroundLoop2;
            AdcVoltageIn = adcVoltageIn;
            MaxAdcFiFo = maxAdcFiFo;
            MaxCommandFiFo = maxCommandFiFo;
        }

        /// <summary>
        /// Each mask property re-parses its bytes on every read, so copying them here decodes each
        /// field exactly once.
        /// </summary>
        public AuxiliaryMeasurementSample(AuxiliaryMeasurementSampleMask mask)
        {
            AdcGroundLoop1 = mask.AdcGroundLoop1;
            AdcGroundLoop2 = mask.AdcGroundLoop2;
            AdcVoltageIn = mask.AdcVoltageIn;
            MaxAdcFiFo = mask.MaxAdcFiFo;
            MaxCommandFiFo = mask.MaxCommandFiFo;
        }
        #endregion
    }
}
