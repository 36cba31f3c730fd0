/*
 * Builds a SCPI parser whose constructor sets up an empty dynamic command table.
 */
using System.Reflection;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Parser
{
    /// <summary>
    /// SCPI parser class
    /// </summary>
    public partial class ScpiParser
    {
        /// <summary>
        /// class constructor
        /// </summary>
        public ScpiParser()
        {

            // The table has two string-keyed levels, and both start empty; each entry pairs a node
            // attribute with reflected invoker and verifier methods.
            DynamicScpiCommands = new Dictionary<string, Dictionary<string, (ScpiBaseNodeAttribute att, MethodInfo invoker, MethodInfo verifier)>>();
        }
    }
}
