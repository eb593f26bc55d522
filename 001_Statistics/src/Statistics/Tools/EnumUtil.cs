using System;
using System.Collections.Generic;
using System.Linq;

namespace Statistics.Tools
{
    public static class EnumUtil
    {
        /// <summary>
        /// The values of an enum, ordered by value (declaration order for values in sequence).
        /// </summary>
        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }
    }
}
