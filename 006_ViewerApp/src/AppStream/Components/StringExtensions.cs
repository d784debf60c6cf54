using System;

namespace ViewerApp
{
    public static class StringExtensions
    {
        /// <summary>
        /// Compares two addresses, ignoring trailing slashes.
        /// </summary>
        public static bool EqualsTrimSlash(this string value, string other)
        {
            if (value == null || other == null)
            {
                return value == other;
            }
            return string.Equals(value.TrimEnd('/'), other.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
