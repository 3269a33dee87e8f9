namespace WelleRo.Utilities
{
    using System.Threading.Tasks;
    using Log;

    /// <summary>
    /// Class containing extension method(s) to log what a task that nobody awaits fails with.
    /// </summary>
    public static class TaskFaultExtensions
    {
        /// <summary>
        /// Logs the task's exception, named by <paramref name="taskName"/>, if it faults.
        /// </summary>
        /// <returns>The same task, so that it can still be awaited.</returns>
        public static Task LogTaskFault(this Task task, ILogger logger, string taskName)
        {
            task?.ContinueWith(t => logger?.LogAggregateException(AlertLevels.Error, t.Exception, $"Task {taskName} faulted"),
                TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }
    }
}
