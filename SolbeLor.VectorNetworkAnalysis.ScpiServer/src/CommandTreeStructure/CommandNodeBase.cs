/*
 * Holds a command tree node's short and long names, whether it takes a channel number or a trace
 * number, and whether handling it needs the lock.
 */
using System;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure
{
  public class CommandNodeBase
  {
    public CommandNodeBase(string shortName, string longName, bool isChannelSelectable = false, bool isTraceSelectable = false, bool requiresLock = true)
    {
      this.ShortName = shortName;
      this.LongName = longName;
      // A node may carry a channel suffix or a trace suffix but not both; asking for both throws
      // at construction.
      if(isChannelSelectable && isTraceSelectable)
        throw new NotSupportedException(ErrorMessages.NodeCannotSupportChannelAndTrace);
      
      this.IsChannelSelectable = isChannelSelectable;
      this.IsTraceSelectable = isTraceSelectable;
      this.RequiresLock = requiresLock;
    }
    public string ShortName { get; }
    public string LongName { get; }
    public bool IsChannelSelectable { get; }
    public bool IsTraceSelectable { get; }
    public bool RequiresLock { get; }
  }
}
