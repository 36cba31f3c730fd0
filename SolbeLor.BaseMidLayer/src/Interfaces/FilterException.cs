/*
 * Exception carrying the ISamplesFilter instance it was raised for.
 */
using SolbeLor.BaseMidLayer.Filter;

namespace SolbeLor.BaseMidLayer.Interfaces;

public class FilterException : Exception
{
    public ISamplesFilter Filter { get; }

    public FilterException(ISamplesFilter filter)
    {
        Filter = filter;
    }
}
