/*
 * Treats strings as equal when they differ only by case in the current culture, and hashes the
 * lower-cased text so that equal keys, such as "Id" and "ID", get the same hash.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Zalvalin.Frame
{
    /// <summary>
    /// returns true on key compare, no case sensitive
    /// </summary>
    public class KeyComparer : IEqualityComparer<string>
    {
        public int Compare(string x, string y)
        {
            return String.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
        }

        public bool Equals(string x, string y)
        {
            return String.Compare(x, y, StringComparison.CurrentCultureIgnoreCase) == 0;
        }

        public int GetHashCode(String obj)
        {
            return obj.ToLower(System.Globalization.CultureInfo.CurrentCulture).GetHashCode();
        }
    }
}
