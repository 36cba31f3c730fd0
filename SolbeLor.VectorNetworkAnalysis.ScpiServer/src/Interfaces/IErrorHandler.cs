/*
 * Contract for receiving one DeviceErrorOrEvent per AddError call.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Interfaces
{
    public interface IErrorHandler
    {
        void AddError(DeviceErrorOrEvent errorEvent);
    }
}
