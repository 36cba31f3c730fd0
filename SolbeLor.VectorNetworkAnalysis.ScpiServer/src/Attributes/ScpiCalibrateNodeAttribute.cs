/*
 * Marks a method as a calibrate node and sets RequiresLock to true. The resource key Calibrate is
 * placed first, so its names always lead every node array and Id.
 */
using System;
using System.Linq;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    internal class ScpiCalibrateNodeAttribute : ScpiBaseNodeAttribute
    {
        public ScpiCalibrateNodeAttribute(params string[] resourceNames)
            : base(true)
        {
            Initialize(new[] { "Calibrate" }.Concat(resourceNames));  
        }
    }
}
