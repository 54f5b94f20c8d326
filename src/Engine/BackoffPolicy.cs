using System;
using Firebase.Cloud.Messaging.Base;

namespace Firebase.Cloud.Messaging.Engine
{
    /// <summary>
    /// Implements a randomized exponential backoff policy.
    /// </summary>
    /// <remarks>
    /// The first retry uses the initial delay. Later retries wait (2 raised to the power of retryAttempt) - 1
    /// seconds, increased by up to 10% random jitter, capped at the maximum delay.
    /// The randomness helps to de-synchronize a herd of retrying clients.
    /// </remarks>
    public class BackoffPolicy : IBackoffPolicy
    {
        /// <summary>
        /// Max delay for full exponential backoff, ten minutes.
        /// </summary>
        const int MaxDelayMs = (1000 * 60 * 10);

        /// <summary>
        /// Seconds to use for backoff coefficients.
        /// </summary>
        static readonly TimeSpan DefaultCoefficient = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// Initial delay for backoff, 20s.
        /// </summary>
        const int InitialDelayMs = 1000 * 20;

        /// <summary>
        /// The upper bound of the random jitter factor.
        /// </summary>
        const double DefaultRandomFactor = 1.1;

        /// <summary>
        /// The exponential base (used for positive growth).
        /// </summary>
        const double DefaultExponentialBase = 2.0;

        /// <summary>
        /// The default maximum number of retries.
        /// </summary>
        const int DefaultMaxRetryCount = 3;

        /// <summary>
        /// The initial delay.
        /// </summary>
        readonly ulong initialDelayMs;

        /// <summary>
        /// The maximum delay.
        /// </summary>
        readonly ulong maxDelayMs;

        /// <summary>
        /// For random jitter;
        /// </summary>
        readonly Random random;

        /// <summary>
        /// Initializes a new instance of the <see cref="BackoffPolicy"/> class.
        /// </summary>
        public BackoffPolicy(ulong initialDelayMs, ulong maxDelayMs)
        {
            // Delays are in milliseconds. The maximum caps only the exponential branch; the
            // initial delay is returned as is, even when it exceeds the maximum.
            this.initialDelayMs = initialDelayMs;
            this.maxDelayMs = maxDelayMs;
            // Each policy has its own Random. Instances created at nearly the same moment on .NET
            // Framework can share a time-based seed and produce the same jitter.
            this.random = new Random();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackoffPolicy"/> class.
        /// </summary>
        public BackoffPolicy()
            : this(InitialDelayMs, MaxDelayMs)
        {
        }

        /// <summary>
        /// Gets the backoff delay, in milliseconds, that should be used for the next attempt.
        /// </summary>
        /// <remarks>
        /// Use the initial delay for the first attempt.
        /// </remarks>
        /// <param name="retryAttempt">The number of retries.</param>
        public TimeSpan RetryDelay(ulong retryAttempt)
        {
            // Attempt 1 always uses the fixed initial delay (20 s by default). Attempt 0 falls
            // through to the formula and gives (2^0 - 1) = 0 ms.
            if (retryAttempt == 1)
            {
                return TimeSpan.FromMilliseconds(this.initialDelayMs);
            }

            // The factor is (2^n - 1) scaled by a random multiplier in [1.0, 1.1). For n = 3 that
            // is 7 to 7.7, which becomes 7000 to 7700 ms.
            var exponentialFactor = (Math.Pow(DefaultExponentialBase, retryAttempt) - 1) * (1.0 + (this.random.NextDouble() * (DefaultRandomFactor - 1.0)));
            // The coefficient is 1 s, so the factor is read as seconds. The default cap of 600000
            // ms is reached from about n = 10, where 1023 s exceeds it.
            return TimeSpan.FromMilliseconds(Math.Min(BackoffPolicy.DefaultCoefficient.TotalMilliseconds * exponentialFactor, this.maxDelayMs));
        }
    }
}
