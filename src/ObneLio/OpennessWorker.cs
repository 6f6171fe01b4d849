/*
 * Runs queued delegates one at a time, in posting order, on a single background STA thread, so
 * Openness is only ever called from that thread. Post wraps a function so that its result or
 * exception completes a task, and Invoke blocks until that task ends. After Complete, the loop
 * finishes the queued work and then exits.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ObneLio
{
    /// <summary>
    /// Single thread allowed to talk to the Openness API (COM STA).
    /// </summary>
    internal sealed class OpennessWorker
    {
        private readonly Thread _thread;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public OpennessWorker()
        {
            // Because this is a background thread, the process can exit while an action is still
            // blocked.
            _thread = new Thread(Loop) { Name = "Openness worker", IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        public int ManagedThreadId { get { return _thread.ManagedThreadId; } }

        private void Loop()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Log.Write("Openness worker: unhandled exception: " + ex); }
            }
            Log.Write("Openness worker stopped");
        }

        /// <summary>Queue a call for the Openness thread and return a task that completes with its result.</summary>
        public Task<T> Post<T>(Func<T> func)
        {
            // Task continuations run off this thread, so they cannot delay the next queued action.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Add(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public T Invoke<T>(Func<T> func)
        {
            // Rethrows the original exception rather than an AggregateException.
            return Post(func).GetAwaiter().GetResult();
        }

        public void Complete()
        {
            try { _queue.CompleteAdding(); }
            catch (ObjectDisposedException) { }
        }
    }
}
