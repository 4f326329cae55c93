/*
 * Implements the simulator's handlers for the SEL, SET, SHA, TEM, TIM, TRA, VER and WAI commands
 * as part of the device class. Handlers that take arguments parse strings from
 * processingInfo.CommandInfo.Arguments with the invariant culture. They return Error on the first
 * parse or range failure, mostly before any device field is written, so a rejected command leaves
 * the earlier settings in place. Accepted commands update device fields or write a response
 * through WriteResponseData. Foreground SHA, and WAI without a duration, instead store a work
 * iterator and a context in processingInfo and hand off to ProcessIterativeCommand so the work can
 * run over later timeslices. SET routes on its first argument to a per-parameter sub-processor
 * that reads the same argument array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
        #region Command Processors
        #region SEL

        /// <summary>
        /// Selects measurement points by active flag
        /// </summary>
        /// <param name="processingInfo">Processing context</param>
        /// <param name="continuation">If <c>true</c>, continue previous command; otherwise start new command</param>
        /// <param name="timeslice">Timeslice context</param>
        /// <returns>Processing status</returns>
        private CommandProcessorStatus ProcessSelCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // The first argument goes through ConvertToBoolean and decides whether all existing
            // selections are cleared. The second is the first column the masks are written to.
            uint isAdditiveExclusion;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out isAdditiveExclusion))
            {
                return CommandProcessorStatus.Error;
            }

            uint xOffset;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out xOffset))
            {
                return CommandProcessorStatus.Error;
            }

            // Every argument from index 2 on is one hex column mask, giving one bool array per
            // column. All masks are decoded before any check or write, so one bad mask rejects the
            // whole command.
            List<bool[]> payloadArray = new List<bool[]>();
            for (int argIndex = 2;
                argIndex < processingInfo.CommandInfo.Arguments.Length;
                ++argIndex)
            {
                bool[] columnValues;
                if (!TryParseHexMask(processingInfo.CommandInfo.Arguments[argIndex], out columnValues))
                {
                    return CommandProcessorStatus.Error;
                }
                payloadArray.Add(columnValues);
            }

            // The local is only a shorter name for the same array; every check below runs before
            // the first write through it.
            MeasurementPointArray measurementPoints = _measurementPoints;
            // In C#, uint plus int is evaluated as long, so a very large offset cannot wrap around
            // this check. Example: offset 10 with 3 masks covers columns 10, 11 and 12, so
            // MeasurementPointCountX must be at least 13.
            if (xOffset + payloadArray.Count > measurementPoints.MeasurementPointCountX)
            {
                return CommandProcessorStatus.Error;
            }
            foreach (bool[] arrayY in payloadArray)
            {
                // LastIndexOf returns -1 for a mask with no true entry, so an all-clear mask
                // always passes. A mask may be longer than MeasurementPointCountY as long as its
                // true entries fall inside. Example: with a count of 8, a true at index 8 returns
                // Error.
                if (Array.LastIndexOf(arrayY, true) >= measurementPoints.MeasurementPointCountY)
                {
                    return CommandProcessorStatus.Error;
                }
            }

            // Clearing happens only after every check has passed. When the flag is false, columns
            // outside the sent range keep their earlier selection, and the sent columns are
            // overwritten.
            if (ConvertToBoolean(isAdditiveExclusion))
            {
                measurementPoints.ClearAll();
            }
            // Masks go to consecutive columns from the offset, in argument order; the cast is
            // within int range because the check above bounded the last column.
            int column = (int)xOffset;
            foreach (bool[] arrayY in payloadArray)
            {
                measurementPoints.SetColumnValues(column, arrayY);
                ++column;
            }

            return CommandProcessorStatus.Done;
        }
        #endregion


        #region Set

        /// <summary>
        /// Requires at least the parameter id and one value. Each sub-processor then enforces its
        /// own argument count.
        /// </summary>
        private bool ValidateSetArguments(String[] args)
        {
            if (args.Length < 2)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Modifies a volatile parameter
        /// </summary>
        /// <param name="processingInfo">Processing context</param>
        /// <param name="continuation">If <c>true</c>, continue previous command; otherwise start new command</param>
        /// <param name="timeslice">Timeslice context</param>
        /// <returns>Processing status</returns>
        private CommandProcessorStatus ProcessSetCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // Arguments[0] is the parameter id. The chosen sub-processor gets the whole argument
            // array and reads its own values from index 1 on.
            uint decodedId;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out decodedId))
            {
                return CommandProcessorStatus.Error;
            }

            //is the param id (number) part of the supported set?
            if (!IsVolatileParameterSupported((int)decodedId))
            {
                return CommandProcessorStatus.Error;
            }

            // A supported id without a registered handler still ends in Error rather than Done.
            CommandSubProcessor subprocessor = GetVolatileParameterHandler((int)decodedId);
            if (subprocessor != null)
            {
                return subprocessor(
                        (int)decodedId,
                        processingInfo,
                        continuation,
                        timeslice);
            }
        return CommandProcessorStatus.Error;
        }

        /// <summary>
        /// Takes the id plus nine timing values. All nine are parsed and range-checked before any
        /// field is assigned, so an Error keeps the previous measurement setup intact.
        /// </summary>
        private CommandProcessorStatus ProcessSet0Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // Exactly 10 arguments: index 0 is the parameter id, and indices 1 to 9 map one-to-one
            // onto the fields assigned at the end.
            if (processingInfo.CommandInfo.Arguments.Length != 10)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedWellGroupSize;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedWellGroupSize))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedMovementType;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedMovementType))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedLagTime;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out decodedLagTime))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedWellInterval;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[4], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out decodedWellInterval))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedFilterInterval;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[5], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out decodedFilterInterval))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedKineticCount;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[6], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedKineticCount))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedKineticInterval;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[7], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out decodedKineticInterval))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedSamplingTime;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[8], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedSamplingTime))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedWellGroupInterval;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[9], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out decodedWellGroupInterval))
            {
                return CommandProcessorStatus.Error;
            }


            // Well group size, kinetic count and sampling time must be at least 1. The lag, well,
            // filter, kinetic and well-group intervals may be 0.
            if (decodedWellGroupSize < 1)
            {
                return CommandProcessorStatus.Error;
            }

            // The movement type must also be in the supported set, not only parse as a number.
            if (!IsMovementTypeSupported((int)decodedMovementType))
            {
                return CommandProcessorStatus.Error;
            }

            if (decodedKineticCount < 1)
            {
                return CommandProcessorStatus.Error;
            }

            if (decodedSamplingTime < 1)
            {
                return CommandProcessorStatus.Error;
            }

            // The int casts and the ConvertToTimeSpan calls run only once every value has been
            // accepted.
            _measurementWellGroupSize = (int)decodedWellGroupSize;
            _measurementMovementType = (int)decodedMovementType;
            _measurementLagTime = ConvertToTimeSpan(decodedLagTime);
            _measurementWellInterval = ConvertToTimeSpan(decodedWellInterval);
            _measurementFilterInterval = ConvertToTimeSpan(decodedFilterInterval);
            _measurementKineticCount = (int)decodedKineticCount;
            _measurementKineticInterval = ConvertToTimeSpan(decodedKineticInterval);
            _measurementSamplingTime = ConvertToTimeSpan(decodedSamplingTime);
            _measurementWellGroupInterval = ConvertToTimeSpan(decodedWellGroupInterval);

            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Takes the id plus acceleration, speed and settle delay.
        /// </summary>
        private CommandProcessorStatus ProcessSet1Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            if (processingInfo.CommandInfo.Arguments.Length != 4)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedDefaultPlateMovementAcceleration;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedDefaultPlateMovementAcceleration))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedDefaultPlateMovementSpeed;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedDefaultPlateMovementSpeed))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedDefaultPlateMovementSettleDelay;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedDefaultPlateMovementSettleDelay))
            {
                return CommandProcessorStatus.Error;
            }

            // Acceleration and speed are accepted up to 100 inclusive, so 100 passes and 101
            // returns Error. The settle delay has no upper bound here.
            if ((decodedDefaultPlateMovementAcceleration < 0) || (decodedDefaultPlateMovementAcceleration > 100))
            {
                return CommandProcessorStatus.Error;
            }

            if (decodedDefaultPlateMovementSpeed < 0 || decodedDefaultPlateMovementSpeed > 100)
            {
                return CommandProcessorStatus.Error;
            }

            _plateMovementAcceleration = (int)decodedDefaultPlateMovementAcceleration;
            _plateMovementSpeed = (int)decodedDefaultPlateMovementSpeed;
            _plateMovementSettleDelay = ConvertToTimeSpan(decodedDefaultPlateMovementSettleDelay);

            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Takes the id and one measurement method, stores it, then passes the same method to
        /// CleanUpCalibrations.
        /// </summary>
        private CommandProcessorStatus ProcessSet2Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            if (processingInfo.CommandInfo.Arguments.Length != 2)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedMeasurementMethod;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedMeasurementMethod))
            {
                return CommandProcessorStatus.Error;
            }

            // An unsupported method returns Error before the field changes, so neither the
            // selection nor the calibrations are touched.
            if (!IsMeasurementMethodSupported((int)decodedMeasurementMethod))
            {
                return CommandProcessorStatus.Error;
            }

            _selectedMeasurementMethod = (int)decodedMeasurementMethod;

            CleanUpCalibrations((int)decodedMeasurementMethod);

            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Takes the id, an enable flag and zero or more measurement method ids.
        /// </summary>
        private CommandProcessorStatus ProcessSet3Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            if (processingInfo.CommandInfo.Arguments.Length < 2)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedAutoCalibrationEnabled;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedAutoCalibrationEnabled))
            {
                return CommandProcessorStatus.Error;
            }

            // The method list is filled only from index 2 on, so with exactly two arguments it
            // stays empty.
            List<uint> decodedCalibrationMethods = new List<uint>();
            if (processingInfo.CommandInfo.Arguments.Length > 2)
            {
                for (int scanArgIndex = 2; scanArgIndex < processingInfo.CommandInfo.Arguments.Length; ++scanArgIndex)
                {
                    uint decodedMethodId;
                    if (!uint.TryParse(processingInfo.CommandInfo.Arguments[scanArgIndex], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out decodedMethodId))
                    {
                        return CommandProcessorStatus.Error;
                    }
                    decodedCalibrationMethods.Add(decodedMethodId);
                }
            }

            // Every id is checked against the supported methods even when the flag disables auto
            // calibration, so an unsupported id fails the command either way.
            foreach (uint methodId in decodedCalibrationMethods)
            {
                if (!IsMeasurementMethodSupported((int)methodId))
                {
                    return CommandProcessorStatus.Error;
                }
            }

            // When enabled, the auto-calibration method list is replaced with the given ids; an
            // enable flag with no ids passes an empty sequence. When disabled, the list is cleared
            // and any ids sent are discarded after validation.
            if (ConvertToBoolean(decodedAutoCalibrationEnabled))
            {
                SetAutoCalibrationMethods(decodedCalibrationMethods.Select(Convert.ToInt32));
                _autoCalibrationEnabled = true;
            }
            else
            {
                ClearAutoCalibrationMethods();
                _autoCalibrationEnabled = false;
            }

            // Cleanup uses the method stored by ProcessSet2Command, not any of the ids just sent.
            CleanUpCalibrations(_selectedMeasurementMethod);

            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Takes the id and one value, which ConvertToBoolean turns into the status-report switch.
        /// </summary>
        private CommandProcessorStatus ProcessSet4Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            if (processingInfo.CommandInfo.Arguments.Length != 2)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedStatusReportsEnabled;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedStatusReportsEnabled))
            {
                return CommandProcessorStatus.Error;
            }

            _statusReportsEnabled = ConvertToBoolean(decodedStatusReportsEnabled);
            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Takes the id, a dispenser id and five speed-profile values: slope, start speed, top
        /// speed, aspirate speed and cutoff speed.
        /// </summary>
        private CommandProcessorStatus ProcessSet7Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            if (processingInfo.CommandInfo.Arguments.Length != 7)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedDispenserId;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedDispenserId))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedSlope;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedSlope))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedStartSpeed;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedStartSpeed))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedTopSpeed;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[4], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedTopSpeed))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedAspirateSpeed;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[5], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedAspirateSpeed))
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedCutoffSpeed;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[6], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedCutoffSpeed))
            {
                return CommandProcessorStatus.Error;
            }

            // A dispenser that is not installed is a command error. An installed dispenser with no
            // stored parameters is treated as an inconsistent device: it throws
            // CriticalDeviceException instead of returning a status.
            if (!IsDispenserInstalled((int)decodedDispenserId))
            {
                return CommandProcessorStatus.Error;
            }

            DispenserInfo dispenserInfo = GetDispenserParameters((int)decodedDispenserId);
            if (dispenserInfo == null)
            {
                throw new CriticalDeviceException("Cannot find current dispenser parameters.");
            }

            // The update is stamped with the internal clock derived from the simulation time, the
            // same clock that TIM sets through SetInternalClock.
            DateTime usedTime = GetInternalClock(timeslice.CurrentTime);

            SetDispenserInfo(
                dispenserInfo,
                (int)decodedSlope,
                (int)decodedStartSpeed,
                (int)decodedTopSpeed,
                (int)decodedAspirateSpeed,
                (int)decodedCutoffSpeed,
                 usedTime );

            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Decodes one or more timing items after the id. TryParseTrfTiming reports how many
        /// arguments each item used, and scanIndex moves ahead by that amount until the array is
        /// used up.
        /// </summary>
        private CommandProcessorStatus ProcessSet8Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {

            // Requires the id plus at least two more arguments before any item is parsed.
            if (processingInfo.CommandInfo.Arguments.Length < 3)
            {
                return CommandProcessorStatus.Error;
            }

            int scanIndex = 1;
            List<TrfTimingItem> decodedTrfTimings = new List<TrfTimingItem>();

            // The do-while always parses at least one item. Example: with 3 arguments and an item
            // that uses 2, one pass moves scanIndex from 1 to 3 and the loop ends.
            do
            {
                TrfTimingItem requestTiming;
                int payloadLength;
                if (!TryParseTrfTiming(processingInfo.CommandInfo.Arguments, scanIndex, out requestTiming, out payloadLength))
                {
                    return CommandProcessorStatus.Error;
                }
                decodedTrfTimings.Add(requestTiming);
                scanIndex += payloadLength;
            }
            while (scanIndex < processingInfo.CommandInfo.Arguments.Length);

            // The stored timings are replaced as a whole only after every item has parsed, so a
            // bad item anywhere keeps the old set.
            SetTrfTimings(decodedTrfTimings);
            return CommandProcessorStatus.Done;
        }

        private CommandProcessorStatus ProcessSet9Command(int id, CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // Accepts exactly the id and one value.
            if (processingInfo.CommandInfo.Arguments.Length != 2)
            {
                return CommandProcessorStatus.Error;
            }

            uint decodedTopPlateAttached;
            uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out decodedTopPlateAttached);

            return CommandProcessorStatus.Done;
        }
        #endregion


        #region Sha

        private bool ValidateShaArguments(String[] args)
        {
            // SHA takes duration, on-time, off-time, diameter, speed and mode, in that order.
            if (args.Length != 6)
            {
                return false;
            }
            return true;
        }
        private CommandProcessorStatus ProcessShaCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // The three times are parsed as ulong with no range check, so 0 is accepted for each
            // before ConvertToTimeSpan converts it.
            ulong decodedDuration;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedDuration))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedOnTime;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedOnTime))
            {
                return CommandProcessorStatus.Error;
            }

            ulong decodedOffTime;
            if (!ulong.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedOffTime))
            {
                return CommandProcessorStatus.Error;
            }

            // Parsing as byte limits diameter and speed to 0 to 255. The checks below then
            // reject 0, so both end up between 1 and 255.
            byte decodedDiameter;
            if (!byte.TryParse(processingInfo.CommandInfo.Arguments[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedDiameter))
            {
                return CommandProcessorStatus.Error;
            }

            byte decodedSpeed;
            if (!byte.TryParse(processingInfo.CommandInfo.Arguments[4], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out decodedSpeed))
            {
                return CommandProcessorStatus.Error;
            }

            ShakeMode requestShakeMode;
            // The mode string is turned into a ShakeMode by TryParseShakeMode; an unknown mode
            // returns Error before any range check.
            if (!TryParseShakeMode(processingInfo.CommandInfo.Arguments[5], out requestShakeMode))
            {
                return CommandProcessorStatus.Error;
            }

            if (decodedDiameter < 1)
            {
                return CommandProcessorStatus.Error;
            }

            if (decodedSpeed < 1)
            {
                return CommandProcessorStatus.Error;
            }

            TimeSpan duration = ConvertToTimeSpan(decodedDuration);
            TimeSpan onTime = ConvertToTimeSpan(decodedOnTime);
            TimeSpan offTime = ConvertToTimeSpan(decodedOffTime);

            // Background mode only stores the parameters and returns Done; no work iterator is
            // created in this command.
            if (requestShakeMode == ShakeMode.Background)
            {
                _backgroundShakeParameters = new ShakeParameters(
                    duration,
                    onTime,
                    offTime,
                    decodedDiameter,
                    decodedSpeed,
                    requestShakeMode);
            }
            else
            {
                // Any non-background mode discards stored background parameters before starting
                // its own shake.
                _backgroundShakeParameters = null;
                ShakeState context = GetShakeState(
                    duration,
                    onTime,
                    offTime,
                    decodedDiameter,
                    decodedSpeed,
                    requestShakeMode);
                // WorkIterator and Context must both be set before ProcessIterativeCommand runs
                // DoProcessShake against the ShakeState. Its status is returned as it is.
                processingInfo.WorkIterator = CreateWorkIterator(DoProcessShake, processingInfo);
                processingInfo.Context = context;
                return ProcessIterativeCommand(processingInfo, timeslice);
            }
            return CommandProcessorStatus.Done;
        }

        /// <summary>
        /// Resumes the iterator and ShakeState that ProcessShaCommand stored in processingInfo;
        /// nothing new is created.
        /// </summary>
        private CommandProcessorStatus ContinueShaCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        #endregion


        #region TEM
        /// <summary>
        /// Allows zero, one or two arguments. TryParseTemArguments returns each value as nullable.
        /// </summary>
        private bool ValidateTemArguments(String[] args)
        {
            if (args.Length > 2)
            {
                return false;
            }
            return true;
        }

        private CommandProcessorStatus ProcessTemCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            uint? decodedTargetTemperature;
            uint? decodedTemperatureReportingInterval;
            if (!TryParseTemArguments(
                    processingInfo.CommandInfo.Arguments,
                    out decodedTargetTemperature,
                    out decodedTemperatureReportingInterval))
            {
                return CommandProcessorStatus.Error;
            }

            // A value without HasValue leaves the current setting as it is. A value of 0 clears it
            // to null, and any other value is converted. Example: a target of 0 sets
            // _targetTemperature to null.
            if (decodedTargetTemperature.HasValue)
            {
                if (decodedTargetTemperature.Value == 0)
                {
                    _targetTemperature = null;
                }
                else
                {
                    // The raw integer is scaled by TemperatureConversionFactor through
                    // ConvertToDecimal.
                    _targetTemperature = ConvertToDecimal(decodedTargetTemperature.Value, TemperatureConversionFactor);
                }
            }

            if (decodedTemperatureReportingInterval.HasValue)
            {
                // The reporting interval follows the same rule: 0 clears it, any other value
                // becomes a TimeSpan.
                if (decodedTemperatureReportingInterval.Value == 0)
                {
                    _temperatureReportingInterval = null;
                }
                else
                {
                    _temperatureReportingInterval = ConvertToTimeSpan(decodedTemperatureReportingInterval.Value);
                }
            }

            // A response is written for every accepted TEM, including one that changes nothing.
            // This timeslice's time is recorded as the last temperature report.
            String[] responseData = GetTemResponseData();
            WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
            _lastTemperatureReport = timeslice.CurrentTime;

            return CommandProcessorStatus.Done;
        }
        #endregion


        #region TIM

        /// <summary>
        /// Exactly two arguments, a date part and a time part, which TryParseDateTime combines.
        /// </summary>
        private bool ValidateTimArguments(String[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }
            return true;
        }

        private CommandProcessorStatus ProcessTimCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            DateTime value;
            if (!TryParseDateTime(processingInfo.CommandInfo.Arguments[0],
                    processingInfo.CommandInfo.Arguments[1],
                    out value))
            {
                return CommandProcessorStatus.Error;
            }

            // SetInternalClock gets the current simulation time along with the new value;
            // GetInternalClock also takes a simulation time when reading the clock back.
            SetInternalClock(value, timeslice.CurrentTime);
            return CommandProcessorStatus.Done;
        }
        #endregion


        #region TRA

        private CommandProcessorStatus ProcessTraCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // No arguments are read; the report is always built for DefaultPlateTrayId.
            String[] responseData = GetTraResponseData(DefaultPlateTrayId);

            WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
            return CommandProcessorStatus.Done;
        }
        #endregion


        #region VER

        private CommandProcessorStatus ProcessVerCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // The response fields come from CurrentInfo in this order: device name, embedded
            // software version, serial number.
            String[] responseData = GetVerResponseData(
               CurrentInfo.DeviceName,
               CurrentInfo.EmbeddedSoftwareVersion,
               CurrentInfo.SerialNumber);

            WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
            return CommandProcessorStatus.Done;
        }
        #endregion


        #region WAI

        /// <summary>
        /// One or two arguments: the timer id, and an optional second value that
        /// TryParseWaiArguments returns as argMilliseconds.
        /// </summary>
        private bool ValidateWaiArguments(String[] args)
        {
            if ((args.Length < 1) || (args.Length > 2))
            {
                return false;
            }
            return true;
        }

        private CommandProcessorStatus ProcessWaiCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {

            uint argTimerId;
            ulong? argMilliseconds;
            if (!TryParseWaiArguments(processingInfo.CommandInfo.Arguments, out argTimerId, out argMilliseconds))
            {
                return CommandProcessorStatus.Error;
            }
            // Timer ids are 1-based: id 1 maps to index 0. Id 0 gives index -1, and IsValidTimer
            // decides whether an index is accepted.
            int requestTimerIndex = (int)argTimerId - 1;
            if (!IsValidTimer(requestTimerIndex))
            {
                return CommandProcessorStatus.Error;
            }

            // With a duration, the timer is started from the current simulation time and WAI
            // returns Done at once. Without one, WAI waits on that timer through ProcessTimerWait
            // over as many timeslices as it needs.
            if (argMilliseconds.HasValue)
            {
                TimeSpan waitDuration = ConvertToTimeSpan(argMilliseconds.Value);
                SetTimer(requestTimerIndex, timeslice.CurrentTime, waitDuration);
            }
            else
            {
                processingInfo.WorkIterator = CreateWorkIterator(ProcessTimerWait, processingInfo);
                // The context carries the timer index for ProcessTimerWait across later
                // timeslices.
                processingInfo.Context = requestTimerIndex;
                return ProcessIterativeCommand(processingInfo, timeslice);
            }
            return CommandProcessorStatus.Done;
        }
        #endregion
        #endregion

    }
}
