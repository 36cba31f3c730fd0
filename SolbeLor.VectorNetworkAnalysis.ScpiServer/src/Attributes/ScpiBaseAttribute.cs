/*
 * Base class for method-level attributes: only derived attributes can be created, and they share
 * one resource class.
 */
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;
using System;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    internal class ScpiBaseAttribute : Attribute
    {
        #region Constructors

        protected ScpiBaseAttribute()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gives derived attributes the Commands resource class, so they can look up their text by
        /// resource name.
        /// </summary>
        protected static Type ResourceType { get; } = typeof(Commands);


        #endregion Properties
    }
}
