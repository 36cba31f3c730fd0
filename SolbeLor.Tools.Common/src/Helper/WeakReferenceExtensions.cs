/*
 * Returns the weak reference's target, or null when no live target remains.
 */
using System;

namespace SolbeLor.Tools.Common.Helper;

public static class WeakReferenceExtensions
{
    public static T GetTarget<T>(this WeakReference<T> reference) where T : class
    {
        reference.TryGetTarget(out var value);
        return value;
    }
}
