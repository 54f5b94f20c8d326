/*
 * Helpers for waiting on tasks. TimeoutAfter throws TimeoutException when a task is still running
 * after the deadline. The two WithCancellation overloads stop waiting when a token fires but do
 * not cancel the task itself. Forget observes a task's exception so that it is not left
 * unobserved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Utils
{
    public static class TaskExtensions
    {
        public static async Task TimeoutAfter(this Task task, int timeoutMs, CancellationToken token)
        {
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Both CancelAfter and the delay use timeoutMs; for example, 5000 gives the task
                // five seconds.
                linkedCts.CancelAfter(timeoutMs);
                var completedTask = await Task.WhenAny(task, Task.Delay(timeoutMs, linkedCts.Token));

                if (completedTask == task)
                {
                    // Cancelling after the task wins ends the pending delay. Awaiting the finished
                    // task then rethrows any exception it ended with.
                    linkedCts.Cancel();
                    await task;
                }
                else
                    throw new TimeoutException("Operation did not finished on time");
            }
        }

        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();

            // The callback completes tcs when the token is cancelled, and it runs at once if the
            // token is already cancelled. Disposing the registration on exit detaches the
            // callback.
            using (var registration = cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    // The abandoned task keeps running, and Forget observes whatever exception it
                    // ends with.
                    task.Forget();
                    throw new OperationCanceledException(cancellationToken);
                }

                return await task;
            }
        }

        /// <summary>
        /// Works like the generic overload, except that the abandoned task is not passed to Forget.
        /// </summary>
        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (var registration = cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
                await task;
            }
        }

        /// <summary>
        /// async void with an empty catch swallows any exception the task ends with.
        /// ConfigureAwait(false) keeps the continuation off any captured context.
        /// </summary>
        public static async void Forget(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch { }
        }
    }
}
