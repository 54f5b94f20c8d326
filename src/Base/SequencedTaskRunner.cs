using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Cloud.Messaging.Base
{
    /// <summary>
    /// Runs posted work one item at a time, in order, on its own thread. It is the
    /// <see cref="SynchronizationContext"/> of that thread, so an await inside a posted item resumes
    /// on the runner, and while an item awaits, later items run.
    /// </summary>
    public class SequencedTaskRunner : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public SequencedTaskRunner()
        {
            new Thread(this.Run) { IsBackground = true, Name = nameof(SequencedTaskRunner) }.Start();
        }

        public void Post(Action action)
        {
            this.Post(_ => action(), null);
        }

        /// <summary>
        /// Posts a function; the task ends with the task that the function returns.
        /// </summary>
        public Task Post(Func<Task> function)
        {
            var completion = new TaskCompletionSource<Task>();
            this.Post(_ =>
            {
                try
                {
                    completion.SetResult(function());
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            }, null);
            return completion.Task.Unwrap();
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            this.queue.Add(() => callback(state));
        }

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action item in this.queue.GetConsumingEnumerable())
            {
                try
                {
                    item();
                }
                catch (Exception)
                {
                    // A fault of a posted action or of an async void method ends up here; the
                    // runner goes on with the next item.
                }
            }
        }
    }
}
