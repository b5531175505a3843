using System.Threading;
using System.Threading.Tasks;

namespace quatevio.Common.Utils
{
    /// <summary>
    /// Utilty for <see cref="Task"/>.
    /// </summary>
    public interface ITaskUtility
    {
        /// <summary>
        /// Runs a task with a timeout. This means making a kind of watchdog, that cancel operation (not the task) after
        /// a specific time without touching that task (it may continue in backgroune but no return).
        /// </summary>
        /// <typeparam name="T">The return type of the task</typeparam>
        /// <param name="task">The task</param>
        /// <param name="durationInMillis">The duration in millis</param>
        /// <returns>The task or null if the timeout occurs</returns>
        Task<T> RunWithTimeout<T>(Task<T> task, int durationInMillis);

        /// <summary>
        /// Runs a task with a cancellation control.
        /// </summary>
        /// <typeparam name="T">The return type of the tsk</typeparam>
        /// <param name="task">The task</param>
        /// <param name="cancellationToken">The token for cancellation</param>
        /// <returns>The task or null if the operation was cancelled</returns>
        Task<T> RunWithCancellation<T>(Task<T> task, CancellationToken cancellationToken);

        /// <summary>
        /// Runs a task with a cancellation control.
        /// </summary>
        /// <param name="task">The task</param>
        /// <param name="cancellationToken">The token for cancellation</param>
        /// <returns>The task or null if the operation was cancelled</returns>
        Task RunWithCancellation(Task task, CancellationToken cancellationToken);
    }
}
