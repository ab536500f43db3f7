using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvalin.Basics
{
    public enum StartsWithMode
    {
        IgnoreCase
    }

    /// <summary>
    /// String helpers; all compare case-insensitively and take null.
    /// </summary>
    public static class Zeichen
    {
        public static bool Eq(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Ne(string a, string b)
        {
            return !Eq(a, b);
        }

        public static bool StartsWith(string s, string prefix, StartsWithMode mode = StartsWithMode.IgnoreCase)
        {
            return s != null && prefix != null && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWith(string s, string suffix)
        {
            return s != null && suffix != null && s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Position of value in s; -1 when it is not there or either is null.
        /// </summary>
        public static int IndexOf(string s, string value)
        {
            return s == null || value == null ? -1 : s.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces every occurrence of oldValue, whatever its case.
        /// </summary>
        public static string Replace(string s, string oldValue, string newValue)
        {
            if (s == null || string.IsNullOrEmpty(oldValue)) return s;
            return Regex.Replace(s, Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when entry is one of the comma-separated entries of list.
        /// </summary>
        public static bool IsEntry(string entry, string list)
        {
            if (entry == null || list == null) return false;
            return list.Split(',').Any(item => Eq(item.Trim(), entry.Trim()));
        }
    }
}
