/*
 * Device-under-test kinds, one for each of the three DUT file extensions, plus Unknown.
 */
namespace SolbeLor.DemoDevice.Enumerations
{
    public enum DutType
    {
        OnePortDut,
        TwoPortDut,
        VoltageGainDut,
        Unknown
    }
}
