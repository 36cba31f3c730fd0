/*
 * Holds an empty placeholder type whose Execute method does nothing.
 */
namespace SolbeLor.Embedded.WebInterface
{
    #pragma warning disable 1591
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
#pragma warning restore 1591
