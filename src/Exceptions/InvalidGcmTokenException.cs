/*
 * An exception type whose only data is the message text passed to it.
 */
using System;

namespace Firebase.Cloud.Messaging.Exceptions
{
    public class InvalidGcmTokenException : Exception
    {
        public InvalidGcmTokenException(string message)
            : base(message)
        {
        }
    }
}
