/*
 * Callback signature that passes a handler the int index of a new result.
 */
namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer
{
    public delegate void NewResultAvailableDelegate(int index);
}
