/*
 * Thrown when AppStreamClientMetadataFactory state is read before being set; all three
 * constructors just forward to Exception.
 */
using System;

namespace AppStream.Model
{
    public class NotInitializedException : Exception
    {
        public NotInitializedException() : base()
        {
        }

        public NotInitializedException(string message) : base(message)
        {
        }

        public NotInitializedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
