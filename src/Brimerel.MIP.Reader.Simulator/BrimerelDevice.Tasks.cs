using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Simulator
{
    public abstract partial class BrimerelDevice
    {
    #region Cooperative Work

        /// <summary>
        /// Creates the work of a long-running command; the work's state has the processing info as
        /// its context.
        /// </summary>
        public static WorkIterator<Timeslice> CreateWorkIterator(Func<WorkState<Timeslice>, IEnumerable<WorkStatus>> work, CommandProcessingInfo processingInfo)
        {
            return new WorkIterator<Timeslice>(work, processingInfo);
        }

        /// <summary>
        /// Advances the command's work for one timeslice; the command ends when the work completes.
        /// </summary>
        public static CommandProcessorStatus ProcessIterativeCommand(CommandProcessingInfo processingInfo, Timeslice timeslice)
        {
            return processingInfo.WorkIterator.Advance(timeslice) ? CommandProcessorStatus.Success : CommandProcessorStatus.InProgress;
        }

        /// <summary>
        /// Starts a child task that waits for <paramref name="duration"/>; yield the result.
        /// </summary>
        public static WorkStatus StartWaitDurationTask(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, TimeSpan duration)
        {
            return StartWaitUntilTask(state, processingInfo, GetEndTime(state.Args.CurrentTime, duration));
        }

        /// <summary>
        /// Starts a child task that waits until the timeslice time has reached
        /// <paramref name="endTime"/>; yield the result.
        /// </summary>
        public static WorkStatus StartWaitUntilTask(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, DateTime endTime)
        {
            return state.StartChildTask((childState, context, args) => WaitUntil(childState, endTime), processingInfo, null);
        }

        /// <summary>
        /// Starts a child task and gives it <paramref name="interval"/>. When the child is done,
        /// <paramref name="taskInfo"/> tells whether it finished within the interval, and the rest
        /// of the interval is waited out; yield the result.
        /// </summary>
        public static WorkStatus StartTimedTask(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, TaskCreator<Timeslice> taskCreator, object args, TimeSpan interval, ref TaskInfo<Timeslice, bool> taskInfo)
        {
            TaskInfo<Timeslice, bool> timedTaskInfo = new TaskInfo<Timeslice, bool>();
            taskInfo = timedTaskInfo;
            return state.StartChildTask((childState, context, childArgs) => RunTimedTask(childState, taskCreator, context, childArgs, interval, timedTaskInfo), processingInfo, args);
        }

        private static IEnumerable<WorkStatus> WaitUntil(WorkState<Timeslice> state, DateTime endTime)
        {
            while (state.Args.CurrentTime < endTime)
            {
                yield return WorkStatus.Running;
            }

            yield return WorkStatus.Complete;
        }

        private static IEnumerable<WorkStatus> RunTimedTask(WorkState<Timeslice> state, TaskCreator<Timeslice> taskCreator, object context, object args, TimeSpan interval, TaskInfo<Timeslice, bool> taskInfo)
        {
            DateTime endTime = GetEndTime(state.Args.CurrentTime, interval);

            yield return state.StartChildTask(taskCreator, context, args);

            taskInfo.SetResult(state.Args.CurrentTime <= endTime);
            yield return StartWaitUntilTask(state, (CommandProcessingInfo)context, endTime);
            yield return WorkStatus.Complete;
        }

    #endregion
    }
}
