/*
 * Wraps a CommandNode so that its query and write handlers run only after two guards: a connection
 * check and, for nodes flagged RequiresLock, a device lock request. When either guard fails the
 * call is dropped and queries return an empty byte array. A failed connection check also records
 * an AnalyzerError on the device.
 */
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;

public class LockingCommandNode(CommandNode node)
{
    /// <summary>
    /// Short names that, when found as a colon-delimited segment of a node's command, make a node
    /// without RequiresLock still need a connection.
    /// </summary>
    private readonly List<string> nodesRequiringConnections = new()
    {
        Commands.LockShort,
        Commands.MemoryShort
    };

    private CommandNode Node { get; } = node;

    public byte[] QueryMethod(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!CheckConnection(scpiDevice))
        {
            return Array.Empty<byte>();
        }

        if (Node.RequiresLock)
        {
            // Queries pass -1 to TryRequestLock, while writes pass 20.
            var success = scpiDevice.TryRequestLock(-1);
            if (!success)
            {
                return Array.Empty<byte>();
            }
        }

        return Node.QueryMethod(arguments, channel, trace, scpiDevice);
    }

    public void WriteMethod(string[] arguments, uint? channel, uint? trace, ScpiDevice scpiDevice)
    {
        if (!CheckConnection(scpiDevice))
        {
            return;
        }

        if (Node.RequiresLock)
        {
            var success = scpiDevice.TryRequestLock(20);
            if (!success)
            {
                return;
            }
        }

        Node.WriteMethod(arguments, channel, trace, scpiDevice);
    }

    private bool CheckConnection(ScpiDevice scpiDevice)
    {
        if (Node.RequiresLock)
        {
            if (!scpiDevice.IsConnected)
            {
                scpiDevice.AddError(new AnalyzerError(ErrorMessages.CheckConnection));
                return false;
            }
        }
        else
        {
            // Matching is a substring test on the full command, so the name must sit between two
            // colons and is not found at either end.
            var cmd = Node.CreateCommand();
            if (nodesRequiringConnections.Any(n => cmd.Contains(":" + n + ":")))
            {
                if (!scpiDevice.IsConnected)
                {
                    scpiDevice.AddError(new AnalyzerError(ErrorMessages.CheckConnection));
                    return false;
                }
            }
        }

        return true;
    }
}
