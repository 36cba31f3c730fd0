using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Carries the task processor that raised the failure so handlers can identify its source.
/// </summary>
public class TaskProcessorException(ITaskProcessor taskProcessor) 
    : Exception
{
    /// <summary>
    /// Gets the <see cref="ITaskProcessor"/> related to the exception. 
    /// </summary>
    /// <value>
    /// The <see cref="ITaskProcessor"/> related to the exception.
    /// </value>
    public ITaskProcessor TaskProcessor { get; } = taskProcessor;
}
