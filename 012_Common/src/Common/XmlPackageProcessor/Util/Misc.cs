using System;

namespace Telrevex.XmlPackageProcessor.Util
{
    public class Misc
    {
        /// <summary>
        /// Compares two arrays element by element (Equals). Two null arrays are equal, a null and a non-null one are not.
        /// </summary>
        /// <param name="orderMatters">false: the arrays are equal when they hold equal elements in any order</param>
        public static bool CompareArrays(Array first, Array second, bool orderMatters)
        {
            if (first == null || second == null)
            {
                return first == second;
            }
            if (first.Length != second.Length)
            {
                return false;
            }
            bool[] matched = new bool[second.Length];
            for (int i = 0; i < first.Length; i++)
            {
                if (orderMatters)
                {
                    if (!Object.Equals(first.GetValue(i), second.GetValue(i)))
                    {
                        return false;
                    }
                    continue;
                }
                int j = 0;
                while (j < second.Length && (matched[j] || !Object.Equals(first.GetValue(i), second.GetValue(j))))
                {
                    j++;
                }
                if (j == second.Length)
                {
                    return false;
                }
                matched[j] = true;
            }
            return true;
        }
    }
}
