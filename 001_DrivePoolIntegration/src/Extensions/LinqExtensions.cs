/*
 * A Sum over ulong values that LINQ does not provide. It throws OverflowException instead of
 * wrapping, and returns 0 for an empty sequence.
 */
using System;
using System.Collections.Generic;

namespace DrivePool.Integration.Extensions
{
    public static class LinqExtensions
    {
        public static ulong Sum<T>(this IEnumerable<T> items, Func<T,ulong> selector)
        {
            ulong s = 0;
            foreach(var item in items) s = checked(s + selector(item));
            return s;
        }
    }
}
