/*
 * Gives the wait before a given retry attempt; Program passes a BackoffPolicy to GcmConnection.
 */
using System;

namespace Firebase.Cloud.Messaging.Engine
{
    public interface IBackoffPolicy
    {
        TimeSpan RetryDelay(ulong retryAttempt);
    }
}
