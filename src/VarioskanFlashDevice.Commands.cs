using System;
using System.Collections.Generic;
using System.Globalization;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
        #region Private methods

        #region Command handlers

        /// <summary>
        /// Method to process commands of type "READ PARAMETERS"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessGetCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Returns the values of the named user parameters, or all of them when the command has
            // no arguments.
            List<UserParameter> userParameters;

            List<string> parameterNames = new List<string>();

            foreach (string parameter in processingInfo.CommandInfo.Arguments)
            {
                string name;
                string value;
                bool separator;

                GetParameterInfo(parameter, out name, out value, out separator);

                parameterNames.Add(name);
            }

            // An empty name list selects every parameter. Arguments that are present but give only
            // empty or unknown names select nothing, so no response lines are written.
            if (parameterNames.Count > 0)
            {
                userParameters = new List<UserParameter>();
                foreach (string parameterName in parameterNames)
                {
                    // An empty name is skipped, not treated as a request for all parameters.
                    if (parameterName != string.Empty)
                    {
                        UserParameter userParameter = GetUserParameter(parameterName);
                        // Unknown names are dropped without error, so the reply can have fewer
                        // lines than the request had names.
                        if (userParameter != null)
                        {
                            userParameters.Add(userParameter);
                        }
                    }
                }
            }
            else
            {
                userParameters = new List<UserParameter>(GetAllUserParameters());
            }

            // Each parameter becomes its own response line, in the order the names were requested.
            foreach (UserParameter userParameter in userParameters)
            {
                string[] responseData = GetGetResponseData(userParameter.Name, userParameter.Value);
                WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "LOGICAL FILTER" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidateLfiArguments(string[] args)
        {
            if (args.Length != 6)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "LOGICAL FILTER"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessLfiCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // In the handlers below, an argument that fails to parse or check ends the command
            // with Success and no change. The command never reports a bad value.
            uint position;
            // Arguments in order: position, wavelength, bandwidth, description, then date and time
            // as two separate arguments.
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out position))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint wavelength;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out wavelength))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint bandwidth;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out bandwidth))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            string description = processingInfo.CommandInfo.Arguments[3];

            DateTime timestamp;

            if (!BrimerelDevice.TryParseDateTime(processingInfo.CommandInfo.Arguments[4], processingInfo.CommandInfo.Arguments[5], out timestamp))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // The position is checked only after every argument has parsed, so nothing changes
            // unless the whole command is valid.
            if (!IsFilterPositionSupported((int) position))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // A wavelength of 0 removes the filter at this position. Any other value defines or
            // replaces it.
            if (wavelength > 0)
                SetFilter((int) position, (int) wavelength, (int) bandwidth, description, timestamp, 0);
            else
                RemoveFilter((int) position);

            // Reached only after the filter was set or removed, so a rejected command leaves the
            // dirty flag untouched.
            SetDirtyState();

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Method to process commands of type "READ LOG"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessLogCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Each log entry becomes one response line. An empty log gives no response lines.
            IEnumerable<ErrorLogEntry> errorLog = GetErrorLog();

            foreach (ErrorLogEntry logEntry in errorLog)
            {
                string[] responseData = GetLogResponseData((uint)logEntry.ErrorCode, logEntry.Timestamp, logEntry.ModuleName, (uint)logEntry.LineNumber);
                WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "LOCATION FOR Y AXIS" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidateLxyArguments(string[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "LOCATION FOR Y AXIS"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessLxyCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Only an unparsable x ends the command early. The result of parsing y is not checked,
            // and both paths return Success.
            int x;

            if (!int.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            int y;
            int.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Method to process commands of type "MEASURE"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessMeaCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // The measurement method and movement type are looked up from the current selection,
            // so a missing entry is treated as a broken device state and thrown instead of
            // reported as a command status.
            MeasurementMethodInfo method = GetMeasurementMethod(_selectedMeasurementMethod);
            if (method == null)
            {
                throw new CriticalDeviceException("Cannot find selected measurement method.");
            }

            MovementTypeInfo movementType = GetMovementType(_measurementMovementType);
            if (movementType == null)
            {
                throw new CriticalDeviceException("Cannot find selected movement type.");
            }

            MeasurementState measurementState = CreateMeasurementState(method, movementType);
            // Dispensing is switched off for this command, so the measurement runs without
            // dispensing whatever the dispenser settings are.
            measurementState.EnableDispense = false;

            // The iterator reads processingInfo.Context to find its MeasurementState, so Context
            // must be set before ProcessIterativeCommand starts running it.
            processingInfo.WorkIterator = BrimerelDevice.CreateWorkIterator(DoProcessMeasurement, processingInfo);

            processingInfo.Context = measurementState;

            // Work that does not finish within this timeslice is picked up again by
            // ContinueMeaCommand with the same processingInfo.
            return BrimerelDevice.ProcessIterativeCommand(processingInfo, timeslice);
        }

        /// <summary>
        /// Resumes a measurement started by ProcessMeaCommand. It relies on the WorkIterator and
        /// Context stored there.
        /// </summary>
        private BrimerelDevice.CommandProcessorStatus ContinueMeaCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            return BrimerelDevice.ProcessIterativeCommand(processingInfo, timeslice);
        }

        /// <summary>
        /// Runs the measurement one well group at a time. Each group is handed to a child task, and
        /// this iterator yields until that task completes.
        /// </summary>
        private IEnumerable<WorkStatus> DoProcessMeasurement(WorkState<BrimerelDevice.Timeslice> state)
        {
            BrimerelDevice.CommandProcessingInfo processingInfo = (BrimerelDevice.CommandProcessingInfo)state.Context;

            MeasurementState measurementState = (MeasurementState)processingInfo.Context;

            SetMeasuringStatus();
            while (measurementState.WellIterator.MoveNextPoint())
            {
                // The child task reads WellGroupStart, so it must be set before the task starts.
                measurementState.WellGroupStart = measurementState.WellIterator.CurrentPoint;

                yield return
                    state.StartChildTask(
                        CreateProcessKineticIterationsTask, processingInfo, measurementState);
            }

            // Warnings gathered across all groups are reported only after the last group, and only
            // the first one becomes the status code.
            if (measurementState.Warnings.Count > 0)
            {
                BrimerelDevice.SetStatusCode(processingInfo, measurementState.Warnings[0]);
            }

            SetIdleStatus();
            yield return WorkStatus.Completed;
        }

        /// <summary>
        /// Validates arguments of "WRITE DATA TO PARAMETER" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidateParArguments(string[] args)
        {
            if (args.Length < 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "WRITE DATA TO PARAMETER"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessParCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // The first argument selects a non-volatile parameter. The remaining arguments are
            // interpreted by the handler registered for that id.
            uint parameterId;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parameterId))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            if (!IsNonVolatileParameterSupported((int)parameterId))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // A supported id with no handler is accepted without any change.
            CommandSubProcessor subProcessor = GetNonVolatileParameterHandler((int) parameterId);
            if (subProcessor != null)
            {
                BrimerelDevice.CommandProcessorStatus status = subProcessor((int)parameterId, processingInfo, continuation, timeslice);
                // The dirty flag is set whatever status the handler returns, including when it
                // rejected its own arguments.
                SetDirtyState();
                return status;
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Method to process commands of type "WRITE DISPENSER PARAMETERS"
        /// </summary>
        /// <param name="id">Parameter identifier (not used).</param>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPar1Command(int id, BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Accepts 10 or 11 arguments. The first argument is the parameter id already used by
            // ProcessParCommand, so it is counted here too.
            if (processingInfo.CommandInfo.Arguments.Length < 10 || processingInfo.CommandInfo.Arguments.Length > 11)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            ParsedPar1Arguments parsedArguments;

            if (!TryParsePar1Arguments(processingInfo.CommandInfo.Arguments, out parsedArguments))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            if (!IsDispenserInstalled((int)parsedArguments.Dispenser))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            int dispenserIndex = (int) parsedArguments.Dispenser;

            // Both setting sets must exist for an installed dispenser. A missing one is a device
            // state error and is thrown.
            DispenserInfo nonVolatileDispenserSettings = GetNonVolatileDispenserParameters(dispenserIndex);
            if (nonVolatileDispenserSettings == null)
            {
                throw new CriticalDeviceException("Cannot find non-volatile dispenser parameters.");
            }

            DispenserInfo dispenserSettings = GetDispenserParameters(dispenserIndex);
            if (dispenserSettings == null)
            {
                throw new CriticalDeviceException("Cannot find current dispenser parameters.");
            }

            DateTime now = GetInternalClock(timeslice.CurrentTime);

            // The non-volatile settings are updated first and then copied to the current settings,
            // so both sets match after the command. The time comes from the simulated clock, not
            // the host clock.
            UpdateDispenserInfo(nonVolatileDispenserSettings, parsedArguments, now);
            CopyDispenserInfo(nonVolatileDispenserSettings, dispenserSettings);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Method to process commands of type "ACKNOWL. PROTOCOL CHANGE REQ."
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPinCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Always acknowledges. The command takes no input and the reply does not depend on
            // device state.
            string[] responseData = GetPinResponseData(true, true);
            WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "PLATE DEFINITION" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidatePlaArguments(string[] args)
        {
            if (args.Length != 10)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "PLATE DEFINITION"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPlaCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // All ten values are parsed before any are checked. The stored geometry changes only
            // when every parse and check succeeds.
            int topLeftWellX;
            if (!int.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out topLeftWellX))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            int topLeftWellY;
            if (!int.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out topLeftWellY))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            int bottomRightWellX;
            if (!int.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out bottomRightWellX))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            int bottomRightWellY;
            if (!int.TryParse(processingInfo.CommandInfo.Arguments[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out bottomRightWellY))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint plateColumns;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out plateColumns))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint plateRows;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out plateRows))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint wellXPoints;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out wellXPoints))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint wellYPoints;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out wellYPoints))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint distance;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out distance))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint dispenseOffset;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out dispenseOffset))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // Check plate geometry command arguments
            if (plateColumns < 1)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            if (plateRows < 1)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            if (wellXPoints < 1)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            if (wellYPoints < 1)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // A point distance is needed only when a well has more than one point. A 1 x 1 well
            // accepts a distance of 0, but a 2 x 1 well needs 1 or more.
            if (wellXPoints > 1 || wellYPoints > 1)
            {
                if (distance < 1)
                {
                    return BrimerelDevice.CommandProcessorStatus.Success;
                }
            }

            // Save plate geometry parameters
            _plateTopLeftWellX = topLeftWellX;
            _plateTopLeftWellY = topLeftWellY;
            _plateBottomRightWellX = bottomRightWellX;
            _plateBottomRightWellY = bottomRightWellY;
            _plateColumns = (int) plateColumns;
            _plateRows = (int) plateRows;
            _plateWellXPoints = (int) wellXPoints;
            _plateWellYPoints = (int) wellYPoints;
            _platePointDistance = (int) distance;
            _plateDispenseOffset = (int) dispenseOffset;
            // The measurement point array is rebuilt from the new geometry. It describes columns x
            // rows wells with wellXPoints x wellYPoints points each, for example 12 x 8 wells with
            // 2 x 2 points.
            _measurementPoints = CreateMeasurementPointArray((int)plateColumns, (int)plateRows, (int)wellXPoints, (int)wellYPoints, true);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "MEASURE PMT VOLTAGE" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidatePmtArguments(string[] args)
        {
            if (args.Length != 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "MEASURE PMT VOLTAGE"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPmtCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            uint voltage;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out voltage))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // An out-of-range voltage is ignored silently.
            if (!IsValidPmtVoltageValue((int)voltage))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // Under the photometric method the command only reports NoOperationWarning. Under
            // other methods it returns Success with no state change.
            if (_selectedMeasurementMethod == PhotometricMeasurement)
            {
                BrimerelDevice.SetStatusCode(processingInfo, NoOperationWarning);
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "PROTOCOL USAGE" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidatePouArguments(string[] args)
        {
            // Accepts either no argument or exactly one argument.
            if (args.Length > 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "PROTOCOL USAGE"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPouCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // An optional single value is parsed, but the result is not stored and the reply is
            // Success either way.
            if (processingInfo.CommandInfo.Arguments.Length != 0)
            {
                uint newValue;
                uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out newValue);
                
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "PRIMING" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidatePriArguments(string[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "PRIMING"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPriCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            uint dispenser;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dispenser))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint direction;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out direction))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // Whether the dispenser is installed does not affect the result. Both valid and
            // invalid dispensers return Success.
            IsDispenserInstalled((int) dispenser);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "PROGRAMMED TEST ITEM" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidatePtiArguments(string[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "PROGRAMMED TEST ITEM"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPtiCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            uint dispenser;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dispenser))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint data;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out data))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            IsDispenserInstalled((int) dispenser);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Parses arguments of "PUT PARAMETERS" command, the whole value is a single argument.
        /// </summary>
        /// <param name="value">Raw argument string.</param>
        /// <returns>Command arguments.</returns>
        private string[] ParsePutArguments(string value)
        {
            // Keeps the raw text as one argument, so spaces and separators inside the value
            // survive until GetParameterInfo splits out the name.
            return new string[] { value };
        }

        /// <summary>
        /// Validates arguments of "PUT PARAMETERS" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidatePutArguments(string[] args)
        {
            if (args.Length != 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "PUT PARAMETERS"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessPutCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            string parameterName;
            string parameterValue;

            bool separator;

            GetParameterInfo(processingInfo.CommandInfo.Arguments[0], out parameterName, out parameterValue, out separator);

            // The name must be non-empty and contain no space. Otherwise the command is ignored.
            if (parameterName == string.Empty)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            if (parameterName.IndexOf(' ') >= 0)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // The command continues only when the argument holds a separator.
            if (!separator)
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            // Runs of whitespace in the value are collapsed before storing. A value that ends up
            // empty deletes the parameter instead of storing an empty string.
            string compressedValue = CompressRepeatedWhitespace(parameterValue);

            if (compressedValue != string.Empty)
            {
                SetUserParameter(parameterName, compressedValue);
            }
            else
            {
                RemoveUserParameter(parameterName);
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "READ ALL DATA" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidateReaArguments(string[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method to process commands of type "READ ALL DATA"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessReaCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            DataSize dataSize;

            // Arguments in order: data size, then a flash address in hexadecimal.
            if (!TryParseDataSize(processingInfo.CommandInfo.Arguments[0], out dataSize))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            uint flashMemoryAddress;
            // AllowHexSpecifier reads bare hex digits without a "0x" prefix. For example, "1F00"
            // gives 7936, and "0x1F00" fails and ends the command.
            if (
                !uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                    out flashMemoryAddress))
            {
                return BrimerelDevice.CommandProcessorStatus.Success;
            }

            string[] responseData = GetReaResponseData(dataSize, flashMemoryAddress);
            WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "REQUEST" command, any number of arguments is accepted.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidateRepArguments(string[] args)
        {
            return true;
        }

        /// <summary>
        /// Method to process commands of type "REQUEST"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessRepCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Returns the requested reports, or all reports when no supported id is requested.
            List<ReportItem> reportItems;

            List<uint> reportIds = new List<uint>();

            foreach (string argument in processingInfo.CommandInfo.Arguments)
            {
                uint reportId;
                // One unparsable id aborts the whole command, and no report is written even for
                // valid ids before it.
                if (!uint.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out reportId))
                {
                    return BrimerelDevice.CommandProcessorStatus.Success;
                }

                // Unsupported ids are dropped. For "3 99", where 99 is unsupported, only report 3
                // is returned. For "99" alone the list is empty and every report is returned.
                if (IsReportSupported((int)reportId))
                {
                    reportIds.Add(reportId);
                }
            }

            if (reportIds.Count > 0)
            {
                reportItems = new List<ReportItem>();
                foreach (uint reportId in reportIds)
                {
                    IEnumerable<ReportItem> report = GenerateReport((int)reportId);
                    if (report != null)
                    {
                        reportItems.AddRange(report);
                    }
                }
            }
            else
            {
                reportItems = new List<ReportItem>(GenerateAllReports());
            }

            // Each report item becomes one response line tagged with its section id. Items keep
            // report order, then item order within each report.
            foreach (ReportItem reportItem in reportItems)
            {
                string[] responseData = GetRepResponseData((uint)reportItem.SectionId, reportItem.Value);
                WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
            }

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Method to process commands of type "RESET DEVICE"
        /// </summary>
        /// <param name="processingInfo">The information about command.</param>
        /// <param name="continuation">Flag determines whether we are starting command processing or processing should continue.</param>
        /// <param name="timeslice">The time slice used to process command.</param>
        /// <returns>Status of command processing.</returns>
        private BrimerelDevice.CommandProcessorStatus ProcessRstCommand(BrimerelDevice.CommandProcessingInfo processingInfo, bool continuation, BrimerelDevice.Timeslice timeslice)
        {
            // Pending input is cleared before the reset, so data received earlier is not processed
            // as if it had arrived after the reset.
            ClearInputData();
            ResetDevice(timeslice.CurrentTime);

            return BrimerelDevice.CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Validates arguments of "SELECT ASSAY" command.
        /// </summary>
        /// <param name="args">Command arguments.</param>
        /// <returns>True if arguments are valid.</returns>
        private bool ValidateSelArguments(string[] args)
        {
            // Requires at least three arguments. Extra arguments are accepted.
            if (args.Length < 3)
            {
                return false;
            }

            return true;
        }

        #endregion Command handlers
        
        #endregion Private methods
    }
}
