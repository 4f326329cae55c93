using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// Runs a tree of cooperative tasks, a timeslice at a time. Only the newest task runs; its parent
    /// resumes once it is done.
    /// </summary>
    public class WorkIterator<T>
    {
        private readonly Stack<IEnumerator<WorkStatus>> _tasks = new Stack<IEnumerator<WorkStatus>>();

        internal WorkIterator(Func<WorkState<T>, IEnumerable<WorkStatus>> work, object context)
        {
            Push(work(new WorkState<T>(this, context)));
        }

        /// <summary>
        /// The arguments of the timeslice that runs the tasks now.
        /// </summary>
        public T CurrentArgs { get; private set; }

        /// <summary>
        /// Runs the tasks until one waits for a later timeslice.
        /// </summary>
        /// <returns>True when all the work is done.</returns>
        public bool Advance(T args)
        {
            CurrentArgs = args;
            while (_tasks.Count > 0)
            {
                IEnumerator<WorkStatus> task = _tasks.Peek();
                int taskCount = _tasks.Count;
                if (!task.MoveNext() || task.Current != WorkStatus.Running)
                {
                    // The task is done, even if code follows its yield; a child it left is dropped.
                    IEnumerator<WorkStatus> finished;
                    do
                    {
                        finished = _tasks.Pop();
                        finished.Dispose();
                    }
                    while (finished != task);
                    continue;
                }

                if (_tasks.Count == taskCount)
                {
                    // Running without a new child: the task waits for the next timeslice.
                    return false;
                }
            }

            return true;
        }

        internal void Push(IEnumerable<WorkStatus> task)
        {
            _tasks.Push(task.GetEnumerator());
        }
    }
}
