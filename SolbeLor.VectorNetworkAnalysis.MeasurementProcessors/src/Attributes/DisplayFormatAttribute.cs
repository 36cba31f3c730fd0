/*
 * Attribute that carries the list of display formats for the element it decorates.
 */
#region Using directives

using System.Collections.Generic;
using System.Linq;
using SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Enumerations;

#endregion

namespace SolbeLor.VectorNetworkAnalysis.MeasurementProcessors.Attributes
{
    /// <summary>
    ///     Attribut für Formate der Daten, auf denen ein Processor basiert
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate |
                    AttributeTargets.Field)]
    public class DisplayFormatAttribute : Attribute
    {
        public List<DisplayFormat> Formats { get; }

        public DisplayFormatAttribute(params DisplayFormat[] formats)
        {
            // The params array is copied into a new list, so applying the attribute with no
            // formats yields an empty list.
            Formats = formats.ToList();
        }
    }
}
