using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Utils
{
    public static class Extentions
    {
        /// <summary>
        /// Null, empty and whitespace-only strings all count as equal to each other; comparison
        /// otherwise uses invariant culture and ignores case.
        /// </summary>
        public static bool EqualsIgnoreCase(this string source, string value)
        {
            return (string.IsNullOrWhiteSpace(source) && string.IsNullOrWhiteSpace(value)) || (source != null && source.Equals(value, StringComparison.InvariantCultureIgnoreCase));
        }
        public static bool IsNotNull(this object obj)
        {
            return !(obj.IsNull());
        }

        public static bool IsNull(this object obj)
        {            
            return (obj == null);
        }

        /// <summary>
        /// A null list counts as empty, so callers need no separate null check.
        /// </summary>
        public static bool IsCountZero<TSource>(this List<TSource> listObject)
        {
            return listObject == null || !listObject.Any();
        }

        public static bool IsCountNotZero<TSource>(this List<TSource> listObject)
        {
            return listObject != null && listObject.Any();
        }
    }
}
