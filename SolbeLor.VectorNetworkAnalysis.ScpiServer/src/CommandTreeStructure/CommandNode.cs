using SolbeLor.VectorNetworkAnalysis.ScpiServer.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure
{
  public class CommandNode : CommandNodeBase
  {
    /// <summary>
    /// Create command node
    /// </summary>
    /// <param name="shortName"></param>
    /// <param name="longName"></param>
    /// <param name="writeMethod"></param>
    /// <param name="queryAction"></param>
    /// <param name="children"></param>
    /// <param name="isChannelSelectable"></param>
    /// <param name="isTraceSelectable"></param>
    /// <param name="isOptional">The header may be left out of a command (SENSe, CALCulate, ...); it takes the channel number</param>
    /// <param name="hasParameter">The header takes the trace number (CALCulate:PARameter&lt;n&gt;)</param>
    public CommandNode(string shortName, string longName = "", Action<string[], uint?, uint?, ScpiDevice> writeMethod = null, Func<string[], uint?, uint?, ScpiDevice, byte[]> queryAction = null, List<CommandNode> children = null, bool isChannelSelectable = false, bool isTraceSelectable = false, bool requiresLock = true, bool isOptional = false, bool hasParameter = false)
      : base(shortName, longName, isChannelSelectable || isOptional, isTraceSelectable || hasParameter, requiresLock)
    {
      this.WriteMethod = writeMethod;
      this.QueryMethod = queryAction;
      this.IsOptional = isOptional;

      if (children != null)
        this.Children = children;
    }
    /// <summary>
    /// The method that is called if a write command has been received for this node
    /// </summary>
    public Action<string[], uint?, uint?, ScpiDevice> WriteMethod { get; internal set; }
    /// <summary>
    /// The method that is called if a query command has been received for this node
    /// </summary>
    public Func<string[], uint?, uint?, ScpiDevice, byte[]> QueryMethod { get; }
    /// <summary>
    /// True if the header may be left out of a command
    /// </summary>
    public bool IsOptional { get; }
    /// <summary>
    /// List of child node
    /// </summary>
    public List<CommandNode> Children { get; } = new List<CommandNode>();
    /// <summary>
    /// The parent of this command node
    /// </summary>
    public CommandNode Parent { get; private set; }

    /// <summary>
    /// To create a command tree path the parent of a node needs to be known, this method is used for this purpose
    /// </summary>
    /// <param name="parent">The node that is the parent of this node</param>
    public void AddParrent(CommandNode parent)
    {
      this.Parent = parent;
    }
    
    /// <summary>
    /// Check the name of the node and if it has a trace or channel number
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public (bool, uint? channel, uint? trace) CheckName(string name)
    {
      uint? channel = null;
      uint? trace = null;

      if(this.IsChannelSelectable)
      {
        var (cleanName, nb) = Split(name);
        if (!string.IsNullOrEmpty(cleanName))
          name = cleanName;
        if(nb != null && this.IsNameEqual(name))
          channel = nb;
        else
          channel = 1;
      }
      if(this.IsTraceSelectable)
      {
        var (cleanName, nb) = Split(name);
        if (!string.IsNullOrEmpty(cleanName))
          name = cleanName;
        if(nb != null && this.IsNameEqual(name))
          trace = nb;
        else
          trace = 1;
      }

      return (this.IsNameEqual(name), channel, trace);
    }
    /// <summary>
    /// To find out if a command is addressed to this node, the command tree is traversed for each command, using this method
    /// </summary>
    /// <param name="hierarchy">The available hierarchy in a command path</param>
    /// <returns></returns>
    public (bool, uint? channel, uint? trace, bool lockRequired) CheckHierarchy(string[] hierarchy)
    {
      var hierTarget = hierarchy.AsEnumerable().Reverse();

      var target = this;

      uint? channel = null;
      uint? trace = null;
      var lockRequired = target.RequiresLock;

      foreach(var h in hierTarget)
      {
        var (cleanName, nb) = Split(h);

        // A second selectable level after a number has already been taken makes the path invalid.
        if (target.IsChannelSelectable && channel is not null)
          return (false, channel, trace, target.RequiresLock);
        else if (target.IsTraceSelectable && trace is not null)
          return (false, channel, trace, target.RequiresLock);

        if (nb == null && target.IsChannelSelectable)
          channel = 1;
        else if (target.IsChannelSelectable)
          channel = nb;
        if (nb == null && target.IsTraceSelectable)
          trace = 1;
        else if (target.IsTraceSelectable)
          trace = nb;
        
        target = target.Parent;
      }

      return (true, channel, trace, lockRequired);
    }
    /// <summary>
    /// To print the hierarchy for debug purposes
    /// </summary>
    /// <param name="prefix"></param>
    /// <param name="indentation"></param>
    /// <returns></returns>
    public string PrintHierarchy(string prefix, string indentation)
    {
      var sb = new StringBuilder();
      sb.Append(prefix).Append(this.ShortName).Append('\n');

      foreach (var child in this.Children)
      {
        sb.Append(child.PrintHierarchy(prefix + indentation, indentation));
      }
      return sb.ToString();
    }

    public string CreateCommand()
    {
      List<String> hierList = CommandNodes(this);

      if (!hierList.Any())
        return string.Empty;

      // Common commands starting with "*" are returned without the leading colon.
      if (hierList.Count == 1 && hierList[0].StartsWith("*"))
        return hierList[0];

      hierList.Reverse();

      return ":" + string.Join(":", hierList);
    }
    #region Private
    /// <summary>
    /// Split command name and channel number
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    private static (string name, uint? channel) Split(string name)
    {
      // Digits count as a number only after a letter, e.g. "TRAC12" gives ("TRAC", 12) while "12"
      // is left unchanged; very long digit runs overflow UInt32 and throw.
      var regexSplit = new Regex(@"^(.+[a-zA-Z])(\d+)$");
      var groups = regexSplit.Match(name);

      string cleanName = name;
      uint? channel = null;
      var first = groups.Groups[1].Value;
      var second = groups.Groups[2].Value;

      if (!string.IsNullOrEmpty(first))
        cleanName = first;
      if (!string.IsNullOrEmpty(second))
        channel = Convert.ToUInt32(second);

      return (cleanName, channel);
    }

    private List<string> CommandNodes(CommandNode node)
    {
      var commandParts = new List<string>();

      commandParts.Add(node.ShortName);

      if (node.Parent != null)
      {
        commandParts.AddRange(CommandNodes(node.Parent));
      }

      return commandParts;
    }

    private bool IsNameEqual(string name)
    {
      // Exact and case-sensitive comparison against either the short or the long form.
      return name?.Equals(this.ShortName) == true || name?.Equals(this.LongName) == true;
    }
    #endregion
  }
}
