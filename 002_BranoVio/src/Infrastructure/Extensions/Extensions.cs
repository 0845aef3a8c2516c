/*
 * String emptiness checks written as extension methods, and a depth-first walk that flattens a
 * tree into one lazy sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoVio.Infrastructure.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotNullOrWhitespace(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Every element of a tree, parents before their children; a null child list ends a branch.
        /// </summary>
        public static IEnumerable<T> SelectDeep<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
        {
            foreach (T item in source)
            {
                yield return item;
                // children is called only when the consumer asks past item, so stopping early
                // never reads later children.
                IEnumerable<T> subItems = children(item);
                if (subItems != null)
                {
                    // Each tree level nests one iterator; for root A with children B and C, and B
                    // holding D, the order is A, B, D, C.
                    foreach (T subItem in subItems.SelectDeep(children))
                    {
                        yield return subItem;
                    }
                }
            }
        }
    }
}
