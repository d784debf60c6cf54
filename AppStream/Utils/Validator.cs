/*
 * A guard that throws ArgumentNullException with the given name for null values.
 */
using System;

namespace AppStream.Utils
{
    public static class Validator
    {
        public static void RequireNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
