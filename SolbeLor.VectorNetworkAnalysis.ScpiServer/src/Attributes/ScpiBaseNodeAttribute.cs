/*
 * Base for method attributes that bind a handler method to node names. Derived constructors pass
 * resource keys to Initialize, which resolves each key through ResourceHelper under the base
 * attribute's ResourceType. It fills parallel arrays of full, short and long names in key order
 * and builds Id from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeLor.BaseCommon;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Helper;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiMidLayer;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    internal class ScpiBaseNodeAttribute : ScpiBaseAttribute
    {
        public string Id { get; protected set; }
        
        ///<summary>Returns all nodes linked to one method</summary>
        public string[] Nodes { get; protected set; }
        public bool RequiresLock { get; }
        public string[] NodesShort { get; protected set; }
        public string[] NodesLong { get; protected set; }

        protected ScpiBaseNodeAttribute(bool requiresLock)
        {
            RequiresLock = requiresLock;
        }

        protected string[] ResourceNames { get; set; }

        protected void Initialize(IEnumerable<string> resourceNames)
        {
            // An array argument is reused as is, and any other sequence is read once, so the loop
            // and ResourceNames see the same items.
            var resourceNamesArray = resourceNames as string[] ?? resourceNames.ToArray();
            ResourceNames = resourceNamesArray;
            
            var nodesShort = new List<string>();
            var nodesLong = new List<string>();
            var nodes = new List<string>();
            
            // Entry i of Nodes, NodesShort and NodesLong all come from resource key i, and only
            // the first short and long form is kept.
            foreach (var t in resourceNamesArray) 
            {
                var id = ResourceHelper.GetResourceLookup<string>(ResourceType, t);
                nodesShort.Add(id.ToShortName(true).First());
                nodesLong.Add(id.ToLongName(true).First());
                nodes.Add(id);
            }
      
            NodesShort = nodesShort.ToArray();
            NodesLong = nodesLong.ToArray();
            Nodes = nodes.ToArray(); 

            // Short forms are joined with underscores, so short forms A and B give an Id of A_B.
            Id = string.Join("_", NodesShort);
        }
    }
}
