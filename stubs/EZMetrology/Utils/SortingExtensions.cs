// Stand-in for the EZMetrology framework's SortingExtensions (outside library, not available):
// a stable in-place insertion sort with a comparison.
using System;
using System.Collections.Generic;

namespace EZMetrology.Utils
{
    public static class SortingExtensions
    {
        public static void InsertionSort<T>(this IList<T> list, Comparison<T> comparison)
        {
            for (int i = 1; i < list.Count; i++)
            {
                T item = list[i];
                int j = i - 1;
                while (j >= 0 && comparison(list[j], item) > 0)
                {
                    list[j + 1] = list[j];
                    j--;
                }
                list[j + 1] = item;
            }
        }
    }
}
