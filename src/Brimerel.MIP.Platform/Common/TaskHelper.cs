using System;
using System.Threading.Tasks;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Helpers for tasks that may be cancelled.
    /// </summary>
    public static class TaskHelper
    {
        /// <summary>
        /// Waits until the task has finished. A task that ended by cancellation counts as finished,
        /// so only other faults reach the caller.
        /// </summary>
        /// <param name="task">The task to wait on.</param>
        public static void SafeWaitCancelableTask(Task task)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException exception) when (exception.InnerException is OperationCanceledException)
            {
                // Cancellation is the normal way for these tasks to end.
            }
        }
    }
}
