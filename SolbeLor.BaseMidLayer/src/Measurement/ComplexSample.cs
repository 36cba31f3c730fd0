/*
 * Holds one complex sample pair: real and imaginary parts for both channels.
 */
namespace SolbeLor.BaseMidLayer.Measurement
{
    public struct ComplexSample
    {
        public double Channel1Real;
        public double Channel1Imag;
        public double Channel2Real;
        public double Channel2Imag;
    }
}
