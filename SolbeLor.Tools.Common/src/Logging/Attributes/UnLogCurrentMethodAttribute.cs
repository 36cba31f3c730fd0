using System;

namespace SolbeLor.Tools.Common.Logging.Attributes
{
    /// <summary>
    /// Marks a method whose calls are not to be logged (such as the timer callbacks and dispose
    /// methods of the process watcher's timed services).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UnLogCurrentMethodAttribute : Attribute
    {
    }
}
