/*
 * Internal result codes for an execution, with explicit values 0x00 to 0x05 and Ok as zero.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations
{
    internal enum ExecutionState
    {
        Ok = 0x00,
        Overload = 0x01,
        Error = 0x02,
        DeviceLost = 0x03,
        Cancelled = 0x04,
        CalibrationMandatory = 0x05
    }
}
