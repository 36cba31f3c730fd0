using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.CommandTreeStructure
{
  public class CommandTree
  {
    public CommandTree()
    {
    }

    public CommandNode Root { private get; set; }

    /// <summary>
    /// Add a node to the command tree
    /// </summary>
    /// <param name="hierarchy">The command hierachie path where to put the node ie. "MeasurementData:Trace" creates two child nodes named Measurement and Trace</param>
    /// <param name="commandNode">This is the node to add. This should contain a valid MethodInfo for write and/or query operations.</param>
    public void AddNode(string[] hierarchy, CommandNode commandNode)
    {
      // need to convert to CommandNodeBase here
      var hierarchyConverted = new List<CommandNodeBase>();
      hierarchy.ToList().ForEach(h => hierarchyConverted.Add(h.ToCommandNode()));
      this.AddNode(hierarchyConverted.ToArray(), commandNode, true);
    }
    /// <summary>
    /// Add a node to the command tree
    /// <param name="hierarchy">The command hierachie path where to put the node ie. "MeasurementData:Trace" creates two child nodes named Measurement and Trace</param>
    /// <param name="commandNode">This is the node to add. This should contain a valid MethodInfo for write and/or query operations.</param>
    /// </summary>
    public void AddNode(CommandNodeBase[] hierarchy, CommandNode commandNode)
    {
      this.AddNode(hierarchy, commandNode, false);
    }
    /// <summary>
    /// Find command path in command tree
    /// </summary>
    /// <param name="hierarchy"></param>
    /// <returns></returns>
    public (CommandNode command, uint? channel, uint? trace, bool lockRequired) FindNode(string[] hierarchy)
    {
      // Levels are matched breadth-first; when several nodes match, only the first candidate is
      // checked against the hierarchy. Optional headers (SENSe, CALCulate, ...) may be left out.
      if (hierarchy == null)
        return (null, null, null, false);

      var treeNodes = new List<CommandNode> { Root };

      // Traverse trough tree and find candidates
      foreach (var h in hierarchy)
      {
        var candidates = new List<CommandNode>();

        foreach (var node in treeNodes)
        {
          foreach (var child in node.Children)
          {
            var (success, _, _) = child.CheckName(h);

            if (success)
              candidates.Add(child);
          }
        }

        // An optional header may be left out: its children are matched in its place, after the direct matches.
        foreach (var node in treeNodes)
        {
          foreach (var child in node.Children.Where(c => c.IsOptional))
            candidates.AddRange(child.Children.Where(c => c.CheckName(h).Item1));
        }

        treeNodes = new List<CommandNode>(candidates);
      }

      if (treeNodes.Any())
      {
        var final = treeNodes.First();

        var (check, channel, trace, lockRequired) = final.CheckHierarchy(hierarchy);
        if (!check)
          return (null, null, null, false);

        return (final, channel, trace, lockRequired);
      }

      return (null, null, null, false);
    }
    public override string ToString()
    {
      return this.Root.PrintHierarchy(string.Empty, "----");
    }
    #region Private
    /// <summary>
    /// Add a node to the command tree
    /// <param name="hierarchy">The command hierachie path where to put the node ie. "MeasurementData:Trace" creates two child nodes named Measurement and Trace</param>
    /// <param name="commandNode">This is the node to add. This should contain a valid MethodInfo for write and/or query operations.</param>
    /// <param name="checkNameOnly">If set to true, the IsChannelSelectable and IsTraceSelectable properties will NOT be invplved in the comparisson</param>
    /// </summary>
    private void AddNode(CommandNodeBase[] hierarchy, CommandNode commandNode, bool checkNameOnly)
      {
      var children = this.Root.Children;
      CommandNode parent = null;

        foreach (var hierarchyLevel in hierarchy)
        {
          bool pathExists = false;

          foreach (var child in children)
          {
            // String paths match on name only; typed paths must also agree on channel and trace
            // selectability, so same-named nodes that differ in selectability stay apart.
            if (checkNameOnly ? child.CheckName(hierarchyLevel.ShortName).Item1 : 
                child.CheckName(hierarchyLevel.ShortName).Item1 && child.IsChannelSelectable == hierarchyLevel.IsChannelSelectable && child.IsTraceSelectable == hierarchyLevel.IsTraceSelectable)
            {
            parent = child;
            children = child.Children;
            pathExists = true;
            break;
          }
        }

        // Every parent level must already exist; this method never creates intermediate nodes.
        if(pathExists == false)
          throw new ArgumentException(hierarchyLevel.ShortName, ErrorMessages.NodeNotDefinedinCommandTree);
      }

      foreach (var child in children)
      {
        // A duplicate, meaning the same short name or same non-empty long name with the same
        // selectability, is ignored silently instead of replacing the node.
        if((child.ShortName == commandNode.ShortName || 
            (child.LongName == commandNode.LongName && !child.LongName.Equals(string.Empty)))
            && (child.IsChannelSelectable == commandNode.IsChannelSelectable && child.IsTraceSelectable == commandNode.IsTraceSelectable))
          return;
      }

      if (commandNode == null)
        return;

      // Parent stays null for a node added directly under the root, which ends the upward walk in
      // CheckHierarchy and CreateCommand.
      commandNode.AddParrent(parent);

      children.Add(commandNode);
    }
    #endregion Private
  }
}
