/*
 * Case-insensitive string helpers: InvariantEquals compares two strings after invariant
 * lower-casing, and ContainsInvariant applies that comparison to each element of a sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.Vantage.SystemUpdateAddin
{
    public static class Extensions
    {
        public static bool InvariantEquals(this string value1, string value2)
        {
            // The null-conditional calls make two nulls equal and a null against any string
            // unequal.
            return value1?.ToLowerInvariant() == value2?.ToLowerInvariant();
        }

        public static bool ContainsInvariant(this IEnumerable<string> sourceValues, string targetValue)
        {
            // A null or empty sequence returns false; Count() enumerates the whole sequence first,
            // and a null element matches only a null target.
            if (sourceValues == null || sourceValues.Count() <= 0)
            {
                return false;
            }

            return sourceValues.Any(value => value.InvariantEquals(targetValue));
        }
    }
}
