using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// Creates the work of a child task.
    /// </summary>
    /// <param name="state">The child task's state.</param>
    /// <param name="context">The context handed to the child.</param>
    /// <param name="args">The arguments handed to the child.</param>
    public delegate IEnumerable<WorkStatus> TaskCreator<T>(WorkState<T> state, object context, object args);
}
