using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TelroVo.SPChainGang.Core.ExtensionMethods
{
    /// <summary>
    /// The extension methods helper class
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Determines whether an Array is empty or null
        /// </summary>
        /// <param name="array"></param>
        /// <returns>
        ///   <c>true</c> if [is null or empty] [the specified array]; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsNullOrEmpty<T>(this T[] array)
        {
            return (array == null || array.Length == 0);
        }

        /// <summary>
        /// Determines whether the specified list is null or empty.
        /// </summary>
        /// <param name="collection">The list.</param>
        /// <returns>
        ///   <c>true</c> if the specified list is null or empty; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsNullOrEmpty(this ICollection collection)
        {
            return (collection == null || collection.Count == 0);
        }

        /// <summary>
        /// Determines whether is there alerast one <c>null</c> item.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <returns>
        ///   <c>true</c> if [is null present] [the specified array]; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsNullPresent<T>(this T[] array) where T : class
        {
            // A null or empty array counts as holding no null items, so this returns false and
            // does not throw.
            if (array.IsNullOrEmpty())
                return false;
            return array.Any(item => item == null);
        }

        /// <summary>
        /// Determines whether is there alerast one item from list available in collecton.
        /// </summary>
        /// <param name="list">The array.</param>
        /// <param name="collection">The collection.</param>
        /// <returns>
        ///   <c>true</c> if [is present] [the specified list]; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsIntersected<T>(this IList<T> list, ICollection collection)
        {
            // A null or empty collection returns false before Cast runs, so no null reference is
            // hit there; a null list is not checked and would throw.
            if (collection.IsNullOrEmpty())
                return false;

            // Cast throws if any element of the collection is not a T, and Intersect compares
            // items with the default equality for T.
            return list.Intersect(collection.Cast<T>()).Count() > 0;
        }

    }
}
