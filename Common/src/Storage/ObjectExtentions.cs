using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Storage{
    /// <summary>
    /// Null checks and helpers for strings and dictionaries.
    /// </summary>
    public static class ObjectExtentions
    {
        /// <summary>
        ///     Checks the value of the specified parameter for null and throws an
        ///     ArgumentNullException if it is null.
        /// </summary>
        /// <param name="inputValue">
        ///     String value to test for null.
        /// </param>
        /// <param name="argumentName">Name of the argument for which the value is being tested.</param>
        public static void ArgumentNotNullOrEmpty(this string inputValue, string argumentName)
        {
            if (String.IsNullOrEmpty(inputValue)) throw new ArgumentNullException(argumentName);
        }

        public static void ArgumentNotNull(this object inputValue, string argumentName)
        {
            if (inputValue == null) throw new ArgumentNullException(argumentName);
        }

        public static bool IsNull(this object inputValue)
        {
            return (inputValue==null);
        }

        public static bool IsNotNull(this object inputValue)
        {
            return (inputValue != null);
        }

        public static bool IsNullOrEmpty(this string inputValue)
        {
            if (String.IsNullOrEmpty(inputValue))
                return true;

            return false;
        }

        public static bool IsNotNullOrEmpty(this string inputValue)
        {
            if (String.IsNullOrEmpty(inputValue))
                return false;

            return true;
        }



        /// <summary>
        /// Returns default(V) when the key is missing instead of throwing. For reference types this
        /// is null, and for int it is 0.
        /// </summary>
        public static V GetOrDefault<K, V>(this Dictionary<K, V> dic, K key)
        {
            if (dic.ContainsKey(key))
                return dic[key];
            return default(V);
        }

        /// <summary>
        /// Performs left projection dictionary merge
        /// </summary>
        public static T MergeLeft<T, K, V>(this T baseDictionary, params IDictionary<K, V>[] dictionaries)
            where T : IDictionary<K, V>, new()
        {
            baseDictionary.ArgumentNotNull(nameof(baseDictionary));
            dictionaries.ArgumentNotNull(nameof(dictionaries));

            // A new instance is filled, so baseDictionary itself is not changed.
            var retVal = new T();

            foreach (var dic in new List<IDictionary<K, V>>() { baseDictionary }.Concat(dictionaries))
            {
                if (dic.IsNotNull())
                    foreach (var pair in dic)
                        retVal[pair.Key] = pair.Value;
            }
            return retVal;
        }

        
    }
}
