/*
 * Drives a kinetic measurement as nested cooperative tasks on a timeslice scheduler. The kinetic
 * loop starts one child task that processes all wells per iteration, and the wavelength loop
 * starts one child task per wavelength. Either child can be wrapped in a timed task that applies a
 * configured interval. Both loops write their progress into the shared MeasurementState before
 * starting the child, so the child reads the current iteration or wavelength from it. A timed
 * child that returns false adds a timing warning rather than stopping the loop. The file also
 * waits on a device timer and declares the enums, delegates and wavelength-selector interface of
 * the device class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;
using Timeslice = Brimerel.MIP.Reader.Simulator.BrimerelDevice.Timeslice;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    /// <summary>
    /// This is the Varioskan Flash device simulator module.
    /// </summary>
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
    #region Task Processing

        #region CreateProcessKineticIterationsTask

        /// <summary>
        /// Runs KineticIterationCount passes over the same well group; with a count of zero or less
        /// the loop body never runs and the task completes at once. Each pass resets the well
        /// iterator to WellGroupStart and the well counter to zero, so every iteration rescans the
        /// wells from the group's start.
        /// </summary>
        private IEnumerable<WorkStatus> CreateProcessKineticIterationsTask(WorkState<Timeslice> state, object context, object args)
        {
            var processingInfo = (CommandProcessingInfo)context;
            var measurementState = (MeasurementState)args;
            int iterationCount = measurementState.KineticIterationCount;
            int lastIteration = iterationCount - 1;
            Point wellGroupStart = measurementState.WellGroupStart;

            for (int iteration = 0; iteration < iterationCount; iteration++)
            {
                measurementState.KineticIteration = iteration;
                measurementState.WellIterator.SetState(wellGroupStart.X, wellGroupStart.Y);
                measurementState.CurrentWellCount = 0;

                // The interval applies only between iterations, so the last iteration always runs
                // untimed. With three iterations, iterations 0 and 1 are timed and iteration 2 is
                // not.
                if (IsIntervalTimingEnabled(measurementState.KineticInterval) && iteration < lastIteration)
                {
                    TaskInfo<Timeslice, bool> timedTask = null;
                    // StartTimedTask fills timedTask through the ref parameter, and its result is
                    // read only after the yield hands control back here.
                    yield return StartTimedTask(state, processingInfo, CreateProcessAllWellsTask, measurementState, measurementState.KineticInterval, ref timedTask);

                    // A false result from the timed task is only recorded as a warning; the loop
                    // still goes on to the next iteration.
                    if (!timedTask.GetResult())
                    {
                        SetWarning(measurementState, KineticIntervalTimingWarning);
                    }
                }
                else
                {
                    yield return state.StartChildTask(CreateProcessAllWellsTask, processingInfo, measurementState);
                }
            }

            yield return WorkStatus.Complete;
        }

        #endregion

        #region CreateProcessAllWavelengthsTask

        /// <summary>
        /// Mirrors the kinetic loop one level down. Each entry of Wavelengths becomes
        /// CurrentWavelength and CurrentWavelengthIndex on the shared state before
        /// CreateProcessWavelengthTask starts, and FilterInterval timing is skipped for the last
        /// wavelength. An empty list completes immediately.
        /// </summary>
        private static IEnumerable<WorkStatus> CreateProcessAllWavelengthsTask(WorkState<Timeslice> state, object context, object args)
        {
            var processingInfo = (CommandProcessingInfo)context;
            var measurementState = (MeasurementState)args;
            int wavelengthCount = measurementState.Wavelengths.Count;
            int lastWavelength = wavelengthCount - 1;

            for (int index = 0; index < wavelengthCount; index++)
            {
                measurementState.CurrentWavelength = measurementState.Wavelengths[index];
                measurementState.CurrentWavelengthIndex = index;

                if (IsIntervalTimingEnabled(measurementState.FilterInterval) && index < lastWavelength)
                {
                    TaskInfo<Timeslice, bool> timedTask = null;
                    yield return StartTimedTask(state, processingInfo, CreateProcessWavelengthTask, measurementState, measurementState.FilterInterval, ref timedTask);

                    if (!timedTask.GetResult())
                    {
                        SetWarning(measurementState, FilterIntervalTimingWarning);
                    }
                }
                else
                {
                    yield return state.StartChildTask(CreateProcessWavelengthTask, processingInfo, measurementState);
                }
            }

            yield return WorkStatus.Complete;
        }

        #endregion

        #region ProcessTimerWait

        /// <summary>
        /// Looks up the timer named by the command context. If the timer has already expired, it
        /// reports TimerExpiredWarning. Otherwise it publishes a waiting status with the remaining
        /// milliseconds, waits until the end time and then returns to idle.
        /// </summary>
        private IEnumerable<WorkStatus> ProcessTimerWait(WorkState<Timeslice> state)
        {
            var processingInfo = (CommandProcessingInfo)state.Context;
            // The command context is expected to hold the timer index as a boxed int; any other type
            // throws here.
            int timerIndex = (int)processingInfo.Context;
            bool expired = false;
            TimeSpan remaining = default(TimeSpan);
            DateTime endTime = default(DateTime);

            // GetTimerStatus fills expired, remaining and endTime through ref parameters, using
            // the timeslice's current time as the present moment.
            GetTimerStatus(timerIndex, state.Args.CurrentTime, ref expired, ref remaining, ref endTime);
            if (expired)
            {
                SetStatusCode(processingInfo, TimerExpiredWarning);
                yield return WorkStatus.Complete;
            }

            // Waits for the end time reported by GetTimerStatus, measured against the timeslice
            // clock rather than wall-clock time. Timer ids are 1-based in the status report.
            SetWaitingTimerStatus((uint)(timerIndex + 1), (ulong)remaining.TotalMilliseconds);
            yield return StartWaitUntilTask(state, processingInfo, endTime);
            // Runs only after the wait task yields back here, so the waiting status stays set for
            // the whole wait.
            SetIdleStatus();
            yield return WorkStatus.Complete;
        }

        #endregion

    #endregion

    #region Enumerations

        /// <summary>
        /// The kinds of wavelength selection reported by IWavelengthSelector.SelectorType.
        /// </summary>
        protected enum SelectorType
        {
            Filter,
            SingleWavelength,
            Range
        }

        protected enum Polarization
        {
            Vertical,
            Horizontal
        }

        #region RangeSelectorMode

        /// <summary>
        /// Unknown is -1, outside the zero-based values, which keeps it distinct from Filter.
        /// </summary>
        private enum RangeSelectorMode
        {
            Unknown = -1,
            Filter = 0,
            SingleWavelength = 1
        }

        #endregion

        #region DataSize

        /// <summary>
        /// As with RangeSelectorMode, Unknown sits at -1 apart from the zero-based sizes.
        /// </summary>
        private enum DataSize
        {
            Unknown = -1,
            Byte = 0,
            Word = 1
        }

        #endregion

        #region NonVolatileSettingType

        enum NonVolatileSettingType
        {
        	None					= 0,
			Filter					= 1,
			DispenserParameter		= 2,
			DispenserModule			= 3
		}

        #endregion

        #region ShakeType

        enum ShakeMode
        {
            Unknown = -1,
            Background = 0,
            EndWithOnTime = 1,
            StartWithOnTime = 2
        }

        enum ShakePeriod
        {
            None = 0,
            OnTime = 1,
            OffTime = 2
        }

        enum ShakeType
        {
            None = 0,
            AlternatingOnOff = 1,
            OnTimeOnly = 2,
            OffTimeOnly = 3
        }

        #endregion

    #endregion

    #region Delegates

        /// <summary>
        /// Returns through x and y a starting coordinate chosen within the given bounds.
        /// </summary>
        protected delegate void InitialPointSelector(AreaBounds bounds, out int x, out int y);

        protected delegate MeasurementResult MeasurementResultGenerator();

        /// <summary>
        /// Takes the current coordinate and bounds, returns the following coordinate through nextX
        /// and nextY, and also returns a bool.
        /// </summary>
        protected delegate bool CoordinateIteratorFunc(int x, int y, AreaBounds bounds, out int nextX, out int nextY);

        protected delegate IEnumerable<string> ReportGenerator(int sectionId);

        /// <summary>
        /// Parses one wavelength from args starting at startIndex and reports through argsParsed
        /// how many entries it consumed, so that a caller can step past them.
        /// </summary>
        protected delegate bool WavelengthParser(string[] args, int startIndex, out WavelengthItem wavelength, out int argsParsed);

        protected delegate IEnumerable<WorkStatus> CalibrationProcessor(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, CalibrationState calibrationState);

        protected delegate IEnumerable<WorkStatus> MeasurementProcessor(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, MeasurementState measurementState);

        protected delegate CommandProcessorStatus CommandSubProcessor(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice);

	#endregion

    #region Classes

        #region IWavelengthSelector

        /// <summary>
        /// Common shape for wavelength selectors: SelectorType says which of the three kinds the
        /// selector is, and GetValues returns its values as an int array.
        /// </summary>
        protected interface IWavelengthSelector
        {
            SelectorType SelectorType { get; }

            int[] GetValues();
        }

        #endregion

    #endregion
    }
}
