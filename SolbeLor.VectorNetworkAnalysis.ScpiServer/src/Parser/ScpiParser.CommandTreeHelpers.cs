/*
 * Registers command and subsystem nodes in the parser's commandTree. Each new name is reduced to
 * the first short and first long form its extensions yield. AddSubSystem returns the extended
 * path, so callers can register nested commands under it.
 */
using SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using System.Reflection;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser;

public partial class ScpiParser
{
    private void AddCommand(string[] subsystem, string newCommandName, bool requiresLock, Action<string[], uint?, uint?, ScpiDevice>? writeMethod = null, Func<string[], uint?, uint?, ScpiDevice, byte[]>? queryMethod = null)
    {
        // Only the first result of each name conversion is kept, so a name yielding several forms
        // registers just one pair.
        var shortName = newCommandName.ToShortName(true).First();
        var longName = newCommandName.ToLongName(true).First();

        AddCommand(subsystem, shortName, longName, requiresLock, writeMethod, queryMethod);
    }

    private void AddCommand(string[] subsystem, string newCommandNameShort, string newCommandNameLong, bool requiresLock, Action<string[], uint?, uint?, ScpiDevice>? writeMethod = null, Func<string[], uint?, uint?, ScpiDevice, byte[]>? queryMethod = null)
    {
        commandTree.AddNode(subsystem, new CommandNode(newCommandNameShort, newCommandNameLong, writeMethod, queryMethod, null, false, false, requiresLock));
    }
    
    private string[] AddSubSystem(string[] subsystem, string newSubsystemNode)
    {
        var subsystemShortName = newSubsystemNode.ToShortName(true).First();
        var subsystemLongName = newSubsystemNode.ToLongName(true).First();

        // Subsystem nodes carry no write or query handler and are always created with the lock
        // flag set.
        commandTree.AddNode(subsystem, new CommandNode(subsystemShortName, subsystemLongName, null, null, null, false, false, true));
        
        // The returned path is keyed by the short name, so children must be added with it.
        return subsystem.Concat([subsystemShortName]).ToArray();
    }

    internal static int GetNodeDepth(KeyValuePair<string, Dictionary<string, (ScpiBaseNodeAttribute, MethodInfo, MethodInfo)>> keyValuePair)
    {
        // Depth comes from the first entry's attribute path; an empty inner dictionary makes First
        // throw.
        return keyValuePair.Value.Values.First().Item1.Nodes.Length;
    }
}
