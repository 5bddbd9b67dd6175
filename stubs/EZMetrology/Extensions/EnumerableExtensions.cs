// Stand-in for the EZMetrology framework's enumerable extensions (outside library, not available):
// ForEach, MinBy, MaxBy and Yield as the project calls them.
using System;
using System.Collections.Generic;

namespace EZMetrology.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source) action(item);
        }

        public static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return Best(source, keySelector, -1);
        }

        public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return Best(source, keySelector, 1);
        }

        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        // The first element whose key compares with the sign given (-1 smallest, 1 largest) wins ties.
        private static T Best<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector, int sign)
        {
            Comparer<TKey> comparer = Comparer<TKey>.Default;
            using IEnumerator<T> e = source.GetEnumerator();
            if (!e.MoveNext()) throw new InvalidOperationException("Sequence contains no elements");
            T best = e.Current;
            TKey bestKey = keySelector(best);
            while (e.MoveNext())
            {
                TKey key = keySelector(e.Current);
                if (Math.Sign(comparer.Compare(key, bestKey)) == sign)
                {
                    best = e.Current;
                    bestKey = key;
                }
            }
            return best;
        }
    }
}
