namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// What a cooperative task sees of the work it belongs to.
    /// </summary>
    public class WorkState<T>
    {
        private readonly WorkIterator<T> _iterator;

        internal WorkState(WorkIterator<T> iterator, object context)
        {
            _iterator = iterator;
            Context = context;
        }

        /// <summary>
        /// The arguments of the timeslice that runs the task now.
        /// </summary>
        public T Args => _iterator.CurrentArgs;

        /// <summary>
        /// The context the task was started with.
        /// </summary>
        public object Context { get; }

        /// <summary>
        /// Starts a child task; yield the returned status, and the task resumes when the child is done.
        /// </summary>
        public WorkStatus StartChildTask(TaskCreator<T> taskCreator, object context, object args)
        {
            WorkState<T> childState = new WorkState<T>(_iterator, context);
            _iterator.Push(taskCreator(childState, context, args));
            return WorkStatus.Running;
        }
    }
}
