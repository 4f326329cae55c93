namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// The outcome of a task, known once the task has finished.
    /// </summary>
    public class TaskInfo<T, TResult>
    {
        private TResult _result;

        /// <summary>
        /// Gets the task's result.
        /// </summary>
        public TResult GetResult()
        {
            return _result;
        }

        internal void SetResult(TResult result)
        {
            _result = result;
        }
    }
}
