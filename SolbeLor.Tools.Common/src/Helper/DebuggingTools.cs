/*
 * Reports whether a debugger is attached to the process, checking Debugger.IsAttached anew on
 * every property read.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace SolbeLor.Tools.Common.Helper;

public static class DebuggingTools
{
    [ExcludeFromCodeCoverage]
    public static bool IsDebugging
    {
        get
        {
            if (Debugger.IsAttached)
            {
                return true;
            }

            return false;
        }
    }
}
