/*
 * Sets up the simulated reader by overriding the base device's hooks. It registers command
 * handlers in stages (optional parser, optional validator, processor and, for some commands, a
 * continuation), plus volatile and non-volatile parameters and numbered reports. It also seeds
 * non-volatile state with log entries and a demonstration user parameter, intercepts one internal
 * memory address, and maps status codes to severities. Temperature is pushed out as an
 * asynchronous TEM response while a reporting interval is set. The two measurement routines are
 * iterators: they yield a wait for the sampling time, then read the results and write one MEA
 * response before yielding Completed.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
        /// <summary>
        /// Every hook in this file calls its base implementation first, so the base setup is in
        /// place before this device adds its timers, configuration and registrations.
        /// </summary>
        protected override void ConfigureDevice(int deviceType)
        {
            base.ConfigureDevice(deviceType);

            // Used by the non-schedul mode commands as well as the various sub-commands of the CAL, DIS, DME,
            // MEA, and SHA commands.
            CreateTimers(5);

            ConfigureMeasurementMethods();
            ConfigureFilterPositions();
            ConfigureDispensers();
            ConfigureMovementTypes();

            // The commands are pretty much in alphabetical order.
            RegisterCommand("BOOT", null, null, ProcessBootCommand);
            // Each registration takes the command name, a parser, a validator and a processor;
            // null is passed where a command has no parser or validator of its own.
            RegisterCommand("BWS", null, ValidateBwsArguments, ProcessBwsCommand);
            // A fifth argument supplies a continuation handler. Here that applies to CAL, DIS,
            // DME, MEA, SHA and WAI, the commands whose work spans more than one processing step.
            RegisterCommand("CAL", null, ValidateEmptyArguments, ProcessCalCommand, ContinueCalCommand);
            RegisterCommand("CHK", null, ValidateEmptyArguments, ProcessChkCommand);
            RegisterCommand("DIS", null, ValidateDisArguments, ProcessDisCommand, ContinueDisCommand);
            RegisterCommand("DME", null, ValidateDmeArguments, ProcessDmeCommand, ContinueDmeCommand);
            RegisterCommand("EAK", null, ValidateEmptyArguments, ProcessEakCommand);
            RegisterCommand("EMP", null, ValidateEmpArguments, ProcessEmpCommand);
            RegisterCommand("FCA", null, null, ProcessFcaCommand);
            RegisterCommand("FIL", null, ValidateFilArguments, ProcessFilCommand);
            RegisterCommand("FXY", null, null, ProcessFxyCommand);
            RegisterCommand("GET", null, ValidateGetArguments, ProcessGetCommand);
            RegisterCommand("HEX", null, null, ProcessHexCommand);
            RegisterCommand("LCA", null, ValidateEmptyArguments, ProcessLcaCommand);
            RegisterCommand("LFI", null, ValidateLfiArguments, ProcessLfiCommand);
            RegisterCommand("LOG", null, ValidateEmptyArguments, ProcessLogCommand);
            RegisterCommand("LXY", null, ValidateLxyArguments, ProcessLxyCommand);
            RegisterCommand("MEA", null, ValidateEmptyArguments, ProcessMeaCommand, ContinueMeaCommand);
            RegisterCommand("MO1", null, null, ProcessMo1Command);
            RegisterCommand("MO2", null, null, ProcessMo2Command);
            RegisterCommand("MO3", null, null, ProcessMo3Command);
            RegisterCommand("MOV", null, null, ProcessMovCommand);
            RegisterCommand("PAR", null, ValidateParArguments, ProcessParCommand);
            RegisterCommand("PCA", null, null, ProcessPcaCommand);
            RegisterCommand("PIN", null, ValidateEmptyArguments, ProcessPinCommand);
            RegisterCommand("PLA", null, ValidatePlaArguments, ProcessPlaCommand);
            RegisterCommand("PMT", null, ValidatePmtArguments, ProcessPmtCommand);
            RegisterCommand("POS", null, null, ProcessPosCommand);
            RegisterCommand("POU", null, ValidatePouArguments, ProcessPouCommand);
            RegisterCommand("PRI", null, ValidatePriArguments, ProcessPriCommand);
            RegisterCommand("PTI", null, ValidatePtiArguments, ProcessPtiCommand);
            // PUT is the only command registered with its own argument parser; every other command
            // passes null in that position.
            RegisterCommand("PUT", ParsePutArguments, ValidatePutArguments, ProcessPutCommand);
            RegisterCommand("RAW", null, null, ProcessRawCommand);
            RegisterCommand("REA", null, ValidateReaArguments, ProcessReaCommand);
            RegisterCommand("REP", null, ValidateRepArguments, ProcessRepCommand);
            RegisterCommand("RFS", null, null, ProcessRfsCommand);
            RegisterCommand("RST", null, ValidateEmptyArguments, ProcessRstCommand);
            RegisterCommand("SCA", null, null, ProcessScaCommand);
            RegisterCommand("SEL", null, ValidateSelArguments, ProcessSelCommand);
            RegisterCommand("SET", null, ValidateSetArguments, ProcessSetCommand);
            RegisterCommand("SFS", null, null, ProcessSfsCommand);
            RegisterCommand("SHA", null, ValidateShaArguments, ProcessShaCommand, ContinueShaCommand);
            RegisterCommand("SYN", null, null, ProcessSynCommand);
            RegisterCommand("SYR", null, null, ProcessSyrCommand);
            RegisterCommand("TEM", null, ValidateTemArguments, ProcessTemCommand);
            RegisterCommand("TIM", null, ValidateTimArguments, ProcessTimCommand);
            RegisterCommand("TRA", null, ValidateEmptyArguments, ProcessTraCommand);
            RegisterCommand("VER", null, ValidateEmptyArguments, ProcessVerCommand);
            RegisterCommand("WAI", null, ValidateWaiArguments, ProcessWaiCommand, ContinueWaiCommand);
            RegisterCommand("WRI", null, ValidateWriArguments, ProcessWriCommand);
            RegisterCommand("WSH", null, ValidateWshArguments, ProcessWshCommand);

            // The parameters are pretty much in alphabetical order, starting with the non-volatile
            // parameters followed by the volatile parameters.
            RegisterNonVolatileParameter(1, ProcessPar1Command);
            // Volatile parameter numbers are sparse: 0 to 4 and 7 to 9 are registered, and 5 and 6
            // are not. Only non-volatile parameter 1 is registered.
            RegisterVolatileParameter(0, ProcessSet0Command);
            RegisterVolatileParameter(1, ProcessSet1Command);
            RegisterVolatileParameter(2, ProcessSet2Command);
            RegisterVolatileParameter(3, ProcessSet3Command);
            RegisterVolatileParameter(4, ProcessSet4Command);
            RegisterVolatileParameter(7, ProcessSet7Command);
            RegisterVolatileParameter(8, ProcessSet8Command);
            RegisterVolatileParameter(9, ProcessSet9Command);

            // The reports are listed in order. Adding new reports is pretty easy, but changing an existing
            // report might require more effort if it affects the in-memory data.
            RegisterReport(0, GenerateRep0Content);
            // Report numbers are likewise sparse (0, 1, 2, 4, 8, 9, 20, 24, 31, 37, 39, 40); only
            // these numbers get a content generator.
            RegisterReport(1, GenerateRep1Content);
            RegisterReport(2, GenerateRep2Content);
            RegisterReport(4, GenerateRep4Content);
            RegisterReport(8, GenerateRep8Content);
            RegisterReport(9, GenerateRep9Content);
            RegisterReport(20, GenerateRep20Content);
            RegisterReport(24, GenerateRep24Content);
            RegisterReport(31, GenerateRep31Content);
            RegisterReport(37, GenerateRep37Content);
            RegisterReport(39, GenerateRep39Content);
            RegisterReport(40, GenerateRep40Content);
        }

        /// <summary>
        /// Filters and the default dispenser parameters are added after the base state, and the
        /// dispenser defaults are stamped with DefaultClockTime.
        /// </summary>
        protected override void InitializeNonVolatileState(int deviceType)
        {
            base.InitializeNonVolatileState(deviceType);

            InitializeFilters();
            InitializeDefaultDispenserParameters(DefaultClockTime);
        }

        /// <summary>
        /// Runs after the base customization and layers sample content on top of the non-volatile
        /// state: one firmware error entry, two error log entries and an installed LumiSens user
        /// parameter.
        /// </summary>
        protected override void CustomizeNonVolatileState(int deviceType)
        {
            base.CustomizeNonVolatileState(deviceType);

            // Add an entry to the system log and the firmware error log.
            AddInternalFirmwareErrorLogEntry(DefaultClockTime, "CriticalError.c", 123);
            // Both error log entries use DefaultClockTime, the same timestamp as the firmware
            // error entry above.
            AddErrorLogEntry(2, DefaultClockTime);
            AddErrorLogEntry(3, DefaultClockTime);

            // Add a (fake) LumiSens.
            // This is not representative of a LumiSens, it's just for demonstration purposes.
            SetUserParameter(InstalledLumiSensParameterName, LumiSensSerialNumber);
        }

        /// <summary>
        /// Only a read of exactly LumiSensFlagsAddress is answered here, with the fixed
        /// LumiSensFlagsValue; every other address falls through to the base memory read.
        /// </summary>
        protected override byte ReadInternalMemoryByte(uint address)
        {
            if (address == LumiSensFlagsAddress)
            {
                // This is not representative of a LumiSens, it's just for demonstration purposes.
                return LumiSensFlagsValue;
            }

            return base.ReadInternalMemoryByte(address);
        }

        /// <summary>
        /// The order of the checks decides the result. Codes of 1000 and above are Permanent even
        /// though they also exceed LagTimeTimingWarning. Codes from LagTimeTimingWarning up to 999
        /// are Warning. Codes from 1 up to just below LagTimeTimingWarning are Permanent, and 0 or
        /// any negative code is NoError. For example, 1000 gives Permanent and -5 gives NoError.
        /// </summary>
        protected override StatusCodeType GetStatusCodeType(int statusCode)
        {
            if (statusCode >= 1000)
            {
                return StatusCodeType.Permanent;
            }

            if (statusCode >= LagTimeTimingWarning)
            {
                return StatusCodeType.Warning;
            }

            if (statusCode >= 1)
            {
                return StatusCodeType.Permanent;
            }

            return StatusCodeType.NoError;
        }

        /// <summary>
        /// Fills in fixed identity strings, so every simulated device reports the same name,
        /// firmware version and serial number.
        /// </summary>
        protected override void InitializeDefaultDeviceInfo(DeviceInfo deviceInfo)
        {
            deviceInfo.DeviceName = "VarioskanFlash";
            deviceInfo.EmbeddedSoftwareVersion = "4.01.1";
            deviceInfo.SerialNumber = "3001-SIMULATOR";
        }

        /// <summary>
        /// A null _temperatureReportingInterval turns the periodic report off completely.
        /// </summary>
        protected override void ServiceAsynchronousEvents(DateTime when)
        {
            // Report the current temperature, if the temperature reporting interval has elapsed.
            if (_temperatureReportingInterval != null && HasElapsed(_temperatureReportingInterval.Value, _lastTemperatureReport, when))
            {
                var data = GetTemResponseData();
                WriteAsyncResponse("TEM", data);
                // The last-report time is set to the time of this service call, not advanced by
                // one interval. The next report is therefore timed from when this one was actually
                // sent.
                _lastTemperatureReport = when;
            }
        }

        /// <summary>
        /// The first yield hands the scheduler a wait for SamplingTime. The code after it runs only
        /// when the iterator resumes, so the results are read at the time of that later timeslice.
        /// </summary>
        protected IEnumerable<WorkStatus> ProcessMeasurementFluoro(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, MeasurementState measurementState)
        {
            // Wait until the sampling time has elapsed before reporting that a measurement has occurred.
            yield return StartWaitDurationTask(state, processingInfo, measurementState.SamplingTime);

            // Record the final results.
            GetCommonMeasurementInfo(
                state.Args.CurrentTime,
                measurementState,
                out var finalResult,
                out var tickCount,
                out var column,
                out var row,
                out var kineticIteration);

            // The fluorescence value is passed through GetResultOutputValue before it is reported,
            // whereas the photometric routine sends finalResult.Value directly.
            var value = GetResultOutputValue(finalResult);

            // A missing excitation or emission wavelength is reported as 0 instead of failing.
            var exc = measurementState.CurrentWavelength.ExcitationValue ?? 0;
            var ems = measurementState.CurrentWavelength.EmissionValue ?? 0;

            // The arguments are passed as row, column, kineticIteration. This differs from the out
            // order, which is column, row, kineticIteration.
            var data = GetMeaFormat1ResponseData(finalResult.Saturated, (float)value, tickCount, (uint)row, (uint)column, (uint)kineticIteration, (uint)exc, (uint)ems);
            WriteResponseData(processingInfo.CommandInfo.CommandName, data);

            // Yielding Completed tells the work scheduler that this measurement step is finished
            // and the next one can start.
            yield return WorkStatus.Completed;
        }

        /// <summary>
        /// Follows the same wait-then-report sequence as the fluorescence routine, but writes
        /// format 0 data, which carries only the excitation wavelength.
        /// </summary>
        protected IEnumerable<WorkStatus> ProcessMeasurementPhoto(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, MeasurementState measurementState)
        {
            // Wait until the sampling time has elapsed before reporting that a measurement has occurred.
            yield return StartWaitDurationTask(state, processingInfo, measurementState.SamplingTime);

            // Record the final results.
            GetCommonMeasurementInfo(
                state.Args.CurrentTime,
                measurementState,
                out var finalResult,
                out var tickCount,
                out var column,
                out var row,
                out var kineticIteration);

            var exc = measurementState.CurrentWavelength.ExcitationValue ?? 0;

            // The arguments come in the same row, column, kineticIteration order as format 1, with
            // no emission value. The raw result value is cast straight to float.
            var data = GetMeaFormat0ResponseData(finalResult.Saturated, (float)finalResult.Value, tickCount, (uint)row, (uint)column, (uint)kineticIteration, (uint)exc);
            WriteResponseData(processingInfo.CommandInfo.CommandName, data);

            yield return WorkStatus.Completed;
        }
    }
}
