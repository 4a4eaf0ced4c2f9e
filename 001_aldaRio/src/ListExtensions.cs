/*
 * Extends IList so an item is appended only when Contains finds no equal item already in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace aldaRio
{
    public static class ListExtensions
    {
        public static void AddIfNotExists<T>(this IList<T> list, T item)
        {
            if (!list.Contains(item)) list.Add(item);
        }
    }
}
