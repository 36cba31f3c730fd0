/*
 * Reports error -400 with the query error title in its own query error category; an empty detail
 * gives -400 and the quoted title only.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

public class QueryError : DeviceErrorOrEvent
{ 
    public QueryError(string deviceDependentInfo = "") : base(deviceDependentInfo)
    { }
    
    public override ErrorOrEvents ErrorType => ErrorOrEvents.QueryError;

    public override int ErrorNumber => -400;

    public override string Description => ErrorTitles.QueryError;
}
