namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// What a cooperative task yields.
    /// </summary>
    public enum WorkStatus
    {
        /// <summary>
        /// The task goes on: in this timeslice when it has just started a child task, else in the
        /// next one.
        /// </summary>
        Running,

        /// <summary>
        /// The task is done; nothing after this yield runs.
        /// </summary>
        Complete,

        /// <summary>
        /// The same as <see cref="Complete"/>.
        /// </summary>
        Completed = Complete,

        /// <summary>
        /// The same as <see cref="Complete"/>.
        /// </summary>
        Success = Complete
    }
}
