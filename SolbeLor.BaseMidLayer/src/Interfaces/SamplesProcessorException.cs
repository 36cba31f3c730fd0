using SolbeLor.BaseMidLayer.Interfaces;

namespace SolbeLor.BaseMidLayer.Interfaces;

/// <summary>
/// Carries the samples processor that raised the failure so handlers can identify its source.
/// </summary>
public class SamplesProcessorException(ISamplesProcessor processor) : Exception
{
 /// <summary>
 /// Gets the <see cref="ISamplesProcessor"/> related to the exception. 
 /// </summary>
 /// <value>
 /// The <see cref="ISamplesProcessor"/> related to the exception.
 /// </value>
 public ISamplesProcessor Processor { get; } = processor;
}
