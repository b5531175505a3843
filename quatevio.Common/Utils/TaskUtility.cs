using System.Threading;
using System.Threading.Tasks;

namespace quatevio.Common.Utils
{
    public class TaskUtility : ITaskUtility
    {
        /// <summary>
        /// Runs a task with a specific timeout. The timeout starts when this method is called.
        /// If the timeout elapses before the task has finished, the returned task is cancelled.
        /// </summary>
        /// <typeparam name="T">The return type of the task.</typeparam>
        /// <param name="task">Task to be executed.</param>
        /// <param name="durationInMillis">The timeout.</param>
        public Task<T> RunWithTimeout<T>(Task<T> task, int durationInMillis)
        {
            // The timer starts here, not when the task started. With 0 the source is cancelled at
            // once, so an unfinished task yields a cancelled result immediately.
            var cts = new CancellationTokenSource(durationInMillis);
            var result = RunWithCancellation(task, cts.Token);
            // The token source and its timer are released once the returned task has finished.
            result.ContinueWith(_ => cts.Dispose());
            return result;
        }
        
        public Task<T> RunWithCancellation<T>(Task<T> task, CancellationToken cancellationToken)
        {
            // Fast path: if the token cannot be cancelled or the task is already done, the task
            // itself is returned, so its result or exception comes through unchanged.
            if (!cancellationToken.CanBeCanceled || task.IsCompleted)
            {
                return task;
            }

            // Already cancelled: a cancelled task is returned without waiting on the input.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<T>(cancellationToken);
            }

            return RunWithCancellationSlow(task, cancellationToken);
        }

        public Task RunWithCancellation(Task task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || task.IsCompleted)
            {
                return task;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }

            return RunWithCancellationSlow(task, cancellationToken);
        }


        /// <summary>
        /// The input task is never cancelled; only the wait ends. Awaiting it afterwards passes on
        /// its own result or exception.
        /// </summary>
        private static async Task<T> RunWithCancellationSlow<T>(Task<T> task, CancellationToken cancellationToken)
        {
            await CancelWhenRequested(task, cancellationToken);

            return await task.ConfigureAwait(false);
        }

        private static async Task RunWithCancellationSlow(Task task, CancellationToken cancellationToken)
        {
            await CancelWhenRequested(task, cancellationToken);

            await task.ConfigureAwait(false);
        }

        private static async Task CancelWhenRequested(Task task, CancellationToken cancellationToken)
        {
            // This source only ever completes with true, and only on cancellation. Disposing the
            // registration lets the token release the source.
            var cancellationTaskCompletionSource = new TaskCompletionSource<bool>();
            
            // Register the cancellation callback to resolve the task.
            using(cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), cancellationTaskCompletionSource)) 
            {
                // Wait for either the task completion or the cancellation.
                var firstFinishedTask = await Task.WhenAny(task, cancellationTaskCompletionSource.Task).ConfigureAwait(false);
                
                // If the cancellation finished before the task, throw.
                if (firstFinishedTask != task)
                {
                    // The caller gets OperationCanceledException while the input task keeps
                    // running and is no longer observed.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }
    }
}
