using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaNex
{
    // volání DistinctBy jako obyčejné statické metody – předává se frameworku
    public static class LinqCompat
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
            => Enumerable.DistinctBy(source, keySelector);
    }
}
