/*
 * Method attribute whose Name is the string found for the given resource key under the base
 * attribute's ResourceType, looked up once when the attribute is built.
 */
using System;
using SolbeLor.BaseCommon;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    internal class ScpiQueryAttribute : ScpiBaseAttribute
    {
        public string Name { get; }

        public ScpiQueryAttribute(string resourceName)
        {
            Name = ResourceHelper.GetResourceLookup<string>(ResourceType, resourceName);
        }
    }
}
