using SolbeLor.BaseEngine.Engine;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer.Results
{
    /// <summary>
    /// class for auxiliary results
    /// </summary>
    internal class ScpiAuxiliaryResults
    {
        public double GroundLoopCH1 { get; private set; }

        public double GroundLoopCH2 { get; private set; }

        public double SupplyVoltage { get; private set; }

        /// <summary>
        /// transform a auxiliary measurement event to our scpi server results for CH1 and CH2
        /// </summary>
        /// <param name="args"></param>
        public ScpiAuxiliaryResults(AuxiliaryMeasurementReadyEventArgs args)
        {
            double resultGroundLoop;
            // The Try results are ignored, so each property takes whatever value the out parameter
            // receives, even when the calculation fails.
            AuxiliaryMeasurementSampleMask.TryCalculateGroundLoopResistance(args.AdcGroundLoop1, out resultGroundLoop);
            GroundLoopCH1 = resultGroundLoop;

            double resultGroundLoop2;
            AuxiliaryMeasurementSampleMask.TryCalculateGroundLoopResistance(args.AdcGroundLoop2, out resultGroundLoop2);
            GroundLoopCH2 = resultGroundLoop2;

            double supplyVoltage;
            AuxiliaryMeasurementSampleMask.TryCalculateSupplyVoltage(args.AdcVoltageIn, out supplyVoltage);
            SupplyVoltage = supplyVoltage;
        }

        /// <summary>
        /// clear current values => set NaN.
        /// </summary>
        public void Clear()
        {
            // NaN marks "no value", as distinct from a measured zero.
            GroundLoopCH1 = double.NaN;
            GroundLoopCH2 = double.NaN;
            SupplyVoltage = double.NaN;
        }
    }
}
