using log4net;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

namespace AppStream.Utils
{
    public static class AppStreamExtensions
    {
        [SuppressMessage("Design", "CA1859")]
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamExtensions));

        /// <summary>
        /// Returns true if value is null or empty, otherwise false.
        /// </summary>
        public static bool IsNullOrEmpty(this object obj)
        {
            // Whitespace-only text also counts as empty, and any object is judged by its ToString
            // result, so "  " returns true.
            return obj == null || string.IsNullOrWhiteSpace(obj.ToString());
        }

        /// <summary>
        /// Compares TrimEnd(“/”) against a target value.

        /// Returns false when at least one object is null.
        /// Returns true when both objects are not null and have same values.
        /// </summary>
        /// <param name="obj">string value from this service</param>
        /// <param name="value">target value to compare against</param>
        public static bool EqualsTrimSlash(this String obj, String value)
        {
            String trimObj = obj?.TrimEnd('/');
            String trimValue = value?.TrimEnd('/');

            // All trailing slashes are removed, so "a//" equals "a". The comparison is ordinal and
            // case-sensitive, and two nulls compare false.
            return trimObj != null && trimValue != null && trimObj.Equals(trimValue);
        }

        /// <summary>
        /// Converts SecureString to Plain Text
        /// Returns null if the conversion fails, including when the object is null
        /// </summary>
        public static string GetPlainText(this SecureString obj)
        {
            IntPtr bstr = IntPtr.Zero;
            try
            {
                // A null obj throws here and so yields null.
                bstr = Marshal.SecureStringToGlobalAllocUnicode(obj);
                return Marshal.PtrToStringUni(bstr);
            } catch (Exception ex)
            {
                Log.Error($"Encountered an exception while converting SecureString to PlainText {ex}");
                return null;
            }
            finally
            {
                // Zeroes and frees the unmanaged copy on every path. The returned managed string
                // is not cleared.
                Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }
    }
}
