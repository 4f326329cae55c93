/*
 * Simulates a plate reader's integration layer. Three measurement iterators each first yield a
 * wait for the sampling time, then read the current result, position and tick count and write one
 * or more formatted response lines. Most lookups are keyed by integer id or name: measurement
 * methods, filter positions, dispensers, movement types, parameter and report handlers, user
 * parameters and filters. The error log drops its oldest entries past a fixed size. Filters,
 * dispensers and dispenser modules are written as space-separated lines under section headers and
 * parsed back from them. Eight next-point walkers step through a rectangular area in different row
 * or column orders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    /// <summary>
    /// Class VarioskanFlashDevice
    /// </summary>
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
        #region Integration Methods

        /// <summary>
        /// Luminescence reading as an iterator. The caller first receives the wait task and resumes
        /// the method later; the reading is then taken and one format-0 response line is written
        /// before Completed is yielded.
        /// </summary>
        [SuppressMessage("ReSharper", "IteratorNeverReturns"), SuppressMessage("ReSharper", "ConvertCastToNullable")]
        protected IEnumerable<WorkStatus> ProcessMeasurementLumino(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, MeasurementState measurementState)
        {
            // Code after this yield only runs when the enumerator is advanced again, so the result
            // and the tick count reflect the moment after the sampling wait, not the moment the
            // command started.
            yield return StartWaitDurationTask(state, processingInfo, measurementState.SamplingTime);

            MeasurementResult result;
            ulong tickCount;
            int col, row, kinIter;
            // CurrentTime is read after resuming, so the tick count written below is the time at
            // which the wait ended.
            GetCommonMeasurementInfo(state.Args.CurrentTime, measurementState, out result, out tickCount, out col, out row, out kinIter);

            double resultValue = GetResultOutputValue(result);
            // A wavelength with no emission value is reported as emission 0 rather than failing.
            int ems = measurementState.CurrentWavelength.EmissionValue ?? 0;

            // The saturation flag comes from the result itself, and the double output value is
            // narrowed to float for the response line.
            string[] meaResponseData = GetMeaFormat0ResponseData(result.Saturated, (float)resultValue, tickCount, (uint)row, (uint)col, (uint)kinIter, (uint)ems);
            WriteResponseData(processingInfo.CommandInfo.CommandName, meaResponseData);

            yield return WorkStatus.Completed;
        }

        /// <summary>
        /// Fluorescence-polarization reading: after the sampling wait it writes two format-2 lines,
        /// vertical first and horizontal second. Both lines share the same tick count, row, column,
        /// kinetic iteration, wavelengths and G factor.
        /// </summary>
        [SuppressMessage("ReSharper", "IteratorNeverReturns"), SuppressMessage("ReSharper", "ConvertCastToNullable")]
        protected IEnumerable<WorkStatus> ProcessMeasurementFluoroPolarization(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, MeasurementState measurementState)
        {
            yield return StartWaitDurationTask(state, processingInfo, measurementState.SamplingTime);

            // The common info gives the vertical reading; the horizontal one is read after it.
            MeasurementResult result;
            ulong tickCount;
            int col, row, kinIter;
            GetCommonMeasurementInfo(state.Args.CurrentTime, measurementState, out result, out tickCount, out col, out row, out kinIter);
            // The tick count from the call above is reused for this second result, so both
            // polarization lines report the same time even though they are two separate reads.
            MeasurementResult horizontalResult = GetMeasurementResult(measurementState);

            // Missing excitation or emission values become 0, as in the other measurement
            // iterators.
            int exc = measurementState.CurrentWavelength.ExcitationValue ?? 0;
            int ems = measurementState.CurrentWavelength.EmissionValue ?? 0;
            // The G factor is looked up by the id of the method being measured and is written into
            // both lines unchanged.
            float gFactor = GetPolarizationGFactor(measurementState.MeasurementMethodInfo.MethodId);

            // The order of the two writes sets the line order in the response: vertical, then
            // horizontal.
            string[] verticalData = GetMeaFormat2ResponseData(result.Saturated, (float)GetResultOutputValue(result), tickCount, (uint)row, (uint)col, (uint)kinIter, (uint)exc, (uint)ems, Polarization.Vertical, gFactor);
            WriteResponseData(processingInfo.CommandInfo.CommandName, verticalData);
            string[] horizontalData = GetMeaFormat2ResponseData(horizontalResult.Saturated, (float)GetResultOutputValue(horizontalResult), tickCount, (uint)row, (uint)col, (uint)kinIter, (uint)exc, (uint)ems, Polarization.Horizontal, gFactor);
            WriteResponseData(processingInfo.CommandInfo.CommandName, horizontalData);

            yield return WorkStatus.Completed;
        }

        /// <summary>
        /// Time-resolved fluorescence decay: after one sampling wait it writes one format-3 line
        /// per entry in _trfTimings, in list order. If that list is empty, no line is written but
        /// Completed is still yielded.
        /// </summary>
        [SuppressMessage("ReSharper", "IteratorNeverReturns"), SuppressMessage("ReSharper", "ConvertCastToNullable")]
        protected IEnumerable<WorkStatus> ProcessMeasurementTrfDecay(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, MeasurementState measurementState)
        {
            yield return StartWaitDurationTask(state, processingInfo, measurementState.SamplingTime);

            // One reading for each TRF timing of SET 8, its delay as the decay time.
            foreach (TrfTimingItem trfTiming in _trfTimings)
            {
                MeasurementResult result;
                ulong tickCount;
                int col, row, kinIter;
                // Called once per timing, so each line gets its own result read. The time passed
                // in is the same for every iteration because no yield happens inside the loop.
                GetCommonMeasurementInfo(state.Args.CurrentTime, measurementState, out result, out tickCount, out col, out row, out kinIter);

                int exc = measurementState.CurrentWavelength.ExcitationValue ?? 0;
                int ems = measurementState.CurrentWavelength.EmissionValue ?? 0;

                // The timing's delay is written as the last field; the cast to uint is how it is
                // carried in the response.
                string[] meaResponseData = GetMeaFormat3ResponseData(result.Saturated, (float)GetResultOutputValue(result), tickCount, (uint)row, (uint)col, (uint)kinIter, (uint)exc, (uint)ems, (uint)trfTiming.DelayTime);
                WriteResponseData(processingInfo.CommandInfo.CommandName, meaResponseData);
            }

            yield return WorkStatus.Completed;
        }

        /// <summary>
        /// Stores the method under its own MethodId. Indexer assignment replaces an entry with the
        /// same id instead of failing on a duplicate.
        /// </summary>
        protected void AddMeasurementMethod(MeasurementMethodInfo item)
        {
            _measurementMethods[item.MethodId] = item;
        }

        /// <summary>
        /// Unknown ids give null rather than an exception, so callers must check the result.
        /// </summary>
        protected MeasurementMethodInfo GetMeasurementMethod(int methodId)
        {
            MeasurementMethodInfo item;
            return _measurementMethods.TryGetValue(methodId, out item) ? item : null;
        }

        protected IEnumerable<MeasurementMethodInfo> GetAllMeasurementMethods()
        {
            return _measurementMethods.Values;
        }

        protected bool RemoveMeasurementMethod(int methodId)
        {
            return _measurementMethods.Remove(methodId);
        }

        protected void ClearMeasurementMethods()
        {
            _measurementMethods.Clear();
        }

        /// <summary>
        /// ToArray builds a new array, so the caller can keep or change it without touching the
        /// registry.
        /// </summary>
        protected int[] GetSupportedMeasurementMethods()
        {
            return _measurementMethods.Keys.ToArray();
        }

        protected bool IsMeasurementMethodSupported(int methodId)
        {
            return _measurementMethods.ContainsKey(methodId);
        }

        protected void AddFilterPosition(int position)
        {
            // The positions are kept in a set, so adding the same position twice keeps one copy.
            _filterPositions.Add(position);
        }

        /// <summary>
        /// Returns false when the position was not in the set.
        /// </summary>
        protected bool RemoveFilterPosition(int position)
        {
            return _filterPositions.Remove(position);
        }

        protected void ClearFilterPositions()
        {
            _filterPositions.Clear();
        }

        protected int[] GetSupportedFilterPositions()
        {
            return _filterPositions.ToArray();
        }

        protected bool IsFilterPositionSupported(int position)
        {
            return _filterPositions.Contains(position);
        }

        /// <summary>
        /// Keyed by DispenserId; adding a module whose id is already present replaces the earlier
        /// module.
        /// </summary>
        protected void AddDispenserModule(DispenserModule item)
        {
            _dispensers[item.DispenserId] = item;
        }

        /// <summary>
        /// Returns null for a dispenser id that is not installed.
        /// </summary>
        protected DispenserModule GetDispenserModule(int dispenserId)
        {
            DispenserModule item;
            return _dispensers.TryGetValue(dispenserId, out item) ? item : null;
        }

        protected IEnumerable<DispenserModule> GetAllDispenserModules()
        {
            return _dispensers.Values;
        }

        protected bool RemoveDispenserModule(int dispenserId)
        {
            return _dispensers.Remove(dispenserId);
        }

        protected void ClearDispenserModules()
        {
            _dispensers.Clear();
        }

        /// <summary>
        /// A snapshot of the installed ids; later adds and removes do not change the returned
        /// array.
        /// </summary>
        protected int[] GetInstalledDispensers()
        {
            return _dispensers.Keys.ToArray();
        }

        protected bool IsDispenserInstalled(int dispenserId)
        {
            return _dispensers.ContainsKey(dispenserId);
        }

        /// <summary>
        /// Keyed by MovementId; a duplicate id overwrites the earlier entry.
        /// </summary>
        protected void AddMovementType(MovementTypeInfo item)
        {
            _movementTypes[item.MovementId] = item;
        }

        /// <summary>
        /// Returns null when no movement type has this id.
        /// </summary>
        protected MovementTypeInfo GetMovementType(int movementId)
        {
            MovementTypeInfo item;
            return _movementTypes.TryGetValue(movementId, out item) ? item : null;
        }

        protected IEnumerable<MovementTypeInfo> GetAllMovementTypes()
        {
            return _movementTypes.Values;
        }

        protected bool RemoveMovementType(int movementId)
        {
            return _movementTypes.Remove(movementId);
        }

        protected void ClearMovementTypes()
        {
            _movementTypes.Clear();
        }

        protected int[] GetSupportedMovementTypes()
        {
            return _movementTypes.Keys.ToArray();
        }

        protected bool IsMovementTypeSupported(int movementId)
        {
            return _movementTypes.ContainsKey(movementId);
        }

        /// <summary>
        /// Non-volatile and volatile handlers live in two separate tables, so the same group id can
        /// be registered in both without either affecting the other. Registering a group again
        /// replaces its handler.
        /// </summary>
        protected void RegisterNonVolatileParameter(int groupId, CommandSubProcessor commandProcessor)
        {
            _nonVolatileParameterRegistrations[groupId] = CreateParameterRegistration(groupId, commandProcessor);
        }

        /// <summary>
        /// Returns null both for an unregistered group and for a group registered with a null
        /// processor.
        /// </summary>
        protected CommandSubProcessor GetNonVolatileParameterHandler(int groupId)
        {
            ParameterRegistration registration;
            return _nonVolatileParameterRegistrations.TryGetValue(groupId, out registration) ? registration.CommandProcessor : null;
        }

        protected bool RemoveNonVolatileParameterHandler(int groupId)
        {
            return _nonVolatileParameterRegistrations.Remove(groupId);
        }

        protected void ClearNonVolatileParameterHandlers()
        {
            _nonVolatileParameterRegistrations.Clear();
        }

        protected bool IsNonVolatileParameterSupported(int groupId)
        {
            return _nonVolatileParameterRegistrations.ContainsKey(groupId);
        }

        /// <summary>
        /// Same scheme as the non-volatile registration, but writes to the volatile table.
        /// </summary>
        protected void RegisterVolatileParameter(int groupId, CommandSubProcessor commandProcessor)
        {
            _volatileParameterRegistrations[groupId] = CreateParameterRegistration(groupId, commandProcessor);
        }

        protected CommandSubProcessor GetVolatileParameterHandler(int groupId)
        {
            ParameterRegistration registration;
            return _volatileParameterRegistrations.TryGetValue(groupId, out registration) ? registration.CommandProcessor : null;
        }

        protected bool RemoveVolatileParameterHandler(int groupId)
        {
            return _volatileParameterRegistrations.Remove(groupId);
        }

        protected void ClearVolatileParameterHandlers()
        {
            _volatileParameterRegistrations.Clear();
        }

        protected bool IsVolatileParameterSupported(int groupId)
        {
            return _volatileParameterRegistrations.ContainsKey(groupId);
        }

        /// <summary>
        /// Wraps the generator in a registration keyed by section id; re-registering a section
        /// replaces the old generator.
        /// </summary>
        protected void RegisterReport(int sectionId, ReportGenerator reportGenerator)
        {
            _reportRegistrations[sectionId] = CreateReportRegistration(sectionId, reportGenerator);
        }

        /// <summary>
        /// Null for an unknown section id.
        /// </summary>
        protected ReportGenerator GetReportHandler(int sectionId)
        {
            ReportRegistration registration;
            return _reportRegistrations.TryGetValue(sectionId, out registration) ? registration.ReportGenerator : null;
        }

        protected IEnumerable<ReportRegistration> GetAllReportRegistrations()
        {
            return _reportRegistrations.Values;
        }

        protected bool RemoveReportHandler(int sectionId)
        {
            return _reportRegistrations.Remove(sectionId);
        }

        protected void ClearReportHandlers()
        {
            _reportRegistrations.Clear();
        }

        protected int[] GetSupportedReports()
        {
            return _reportRegistrations.Keys.ToArray();
        }

        protected bool IsReportSupported(int sectionId)
        {
            return _reportRegistrations.ContainsKey(sectionId);
        }

        /// <summary>
        /// Entries are appended at the end and trimmed from the front, so the list runs from oldest
        /// to newest.
        /// </summary>
        protected IEnumerable<ErrorLogEntry> GetErrorLog()
        {
            return _errorLog;
        }

        protected void AddErrorLogEntry(int errorCode, DateTime timestamp)
        {
            AddErrorLogEntry(errorCode, timestamp, null, 0);
        }

        /// <summary>
        /// Appends first and then trims, so after any add the log holds at most
        /// MaxErrorLogEntryCount entries and the newest entry is always kept.
        /// </summary>
        protected void AddErrorLogEntry(int errorCode, DateTime timestamp, string moduleName, int lineNumber)
        {
            var item = CreateErrorLogEntry(errorCode, timestamp, moduleName, lineNumber);
            _errorLog.Add(item);
            TrimErrorLog();
        }

        /// <summary>
        /// Logs under the fixed InternalFirmwareError code with the given module and line.
        /// </summary>
        protected void AddInternalFirmwareErrorLogEntry(DateTime timestamp, string moduleName, int lineNumber)
        {
            AddErrorLogEntry(InternalFirmwareError, timestamp, moduleName, lineNumber);
        }

        /// <summary>
        /// Drops the oldest entries beyond the limit. For example, with a limit of 100 and 103
        /// entries, numExtraItems is 3 and entries 0 to 2 are removed. At or under the limit,
        /// nothing happens.
        /// </summary>
        protected void TrimErrorLog()
        {
            var numExtraItems = _errorLog.Count - MaxErrorLogEntryCount;
            if (numExtraItems > 0)
            {
                _errorLog.RemoveRange(0, numExtraItems);
            }
        }

        protected void ClearErrorLog()
        {
            _errorLog.Clear();
        }

        /// <summary>
        /// User parameters are keyed by name; an unknown name gives null.
        /// </summary>
        protected UserParameter GetUserParameter(string name)
        {
            UserParameter item;
            return _userParameters.TryGetValue(name, out item) ? item : null;
        }

        protected IEnumerable<UserParameter> GetAllUserParameters()
        {
            return _userParameters.Values;
        }

        /// <summary>
        /// Always stores a new UserParameter object, replacing any earlier one with the same name.
        /// </summary>
        protected void SetUserParameter(string name, string value)
        {
            _userParameters[name] = new UserParameter(name, value);
        }

        protected bool RemoveUserParameter(string name)
        {
            return _userParameters.Remove(name);
        }

        protected void ClearUserParameters()
        {
            _userParameters.Clear();
        }

        /// <summary>
        /// Null here means either the position is unknown or its filter was removed; the table
        /// keeps removed positions as null slots.
        /// </summary>
        protected FilterInfo GetFilter(int position)
        {
            FilterInfo item;
            return _filters.TryGetValue(position, out item) ? item : null;
        }

        /// <summary>
        /// Skips the null slots left by RemoveFilter and ClearFilters, so only defined filters are
        /// returned.
        /// </summary>
        protected IEnumerable<FilterInfo> GetAllFilters()
        {
            return _filters.Values.Where(IsNonNull);
        }

        /// <summary>
        /// Indexer assignment adds the position if it is new and overwrites the slot if it exists,
        /// including a slot that was cleared to null.
        /// </summary>
        protected void SetFilter(int position, int wavelength, int bandwidth, string description, DateTime timestamp, int technologies)
        {
            _filters[position] = CreateFilterInfo(position, wavelength, bandwidth, description, timestamp, technologies);
        }

        /// <summary>
        /// Removal only nulls the slot, so the position stays in the table's keys. Returns false
        /// when the slot already held no filter.
        /// </summary>
        protected bool RemoveFilter(int position)
        {
            if (_filters[position] != null)
            {
                _filters[position] = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The keys are copied to an array before the loop, so the loop does not enumerate the
        /// collection whose values it is changing. Every position stays present with a null filter.
        /// </summary>
        protected void ClearFilters()
        {
            var filterPositions = _filters.Keys.ToArray();
            foreach (var position in filterPositions)
            {
                _filters[position] = null;
            }
        }

        /// <summary>
        /// Collects the positions whose slot holds a filter, in the table's enumeration order;
        /// cleared positions are left out.
        /// </summary>
        protected int[] GetDefinedFilters()
        {
            var filters = new List<int>();
            foreach (var keyValuePair in _filters)
            {
                if (keyValuePair.Value != null)
                {
                    filters.Add(keyValuePair.Key);
                }
            }
            return filters.ToArray();
        }

        /// <summary>
        /// True only for a slot holding a filter; a cleared position gives false.
        /// </summary>
        protected bool IsFilterDefined(int position)
        {
            return _filters[position] != null;
        }

        /// <summary>
        /// Writes the section header line, then one line per filter produced by
        /// SerializeFilterInfo.
        /// </summary>
        private static void SerializeFilters(StreamWriter writer, IEnumerable<FilterInfo> filters)
        {
            writer.WriteLine(FiltersSectionHeader);

            foreach (var filterInfo in filters)
            {
                var filterData = SerializeFilterInfo(filterInfo);
                writer.WriteLine(filterData);
            }
        }

        /// <summary>
        /// Seven space-separated fields: position, wavelength, bandwidth, technologies, date, time,
        /// description. The description goes last so it can contain spaces. Invariant culture keeps
        /// the numbers free of locale-specific formatting.
        /// </summary>
        private static string SerializeFilterInfo(FilterInfo filterInfo)
        {
            string dateString, timeString;
            GetFormattedDateTime(filterInfo.Timestamp, true, out dateString, out timeString);
            return FormatInvariantCulture("{0} {1} {2} {3} {4} {5} {6}", filterInfo.Position, filterInfo.Wavelength, filterInfo.Bandwidth, filterInfo.Technologies, dateString, timeString, filterInfo.Description);
        }

        /// <summary>
        /// Reverses SerializeFilterInfo. Date and time come from separate parse steps, and a failed
        /// parse is turned into a FormatException.
        /// </summary>
        private static FilterInfo DeserializeFilterInfo(string serializedData)
        {
            // The count of 7 stops splitting after six separators, so the description keeps its
            // spaces. For example, "3 485 20 1 D T Blue filter A" gives data[6] = "Blue filter A".
            // A line ending in a single space after the time gives an empty description, and a
            // line with fewer than seven fields fails on the index.
            var data = serializedData.Split(new[] { " " }, 7, StringSplitOptions.None);
            var position = Convert.ToInt32(data[0]);
            var wavelength = Convert.ToInt32(data[1]);
            var bandwidth = Convert.ToInt32(data[2]);
            var technologies = Convert.ToInt32(data[3]);
            var dateString = data[4];
            var timeString = data[5];
            var description = data[6];

            DateTime timestamp;
            // An unparsable date or time is reported as FormatException, the same exception type
            // Convert.ToInt32 raises for bad numbers.
            if (!TryParseDateTime(dateString, timeString, out timestamp))
            {
                throw new FormatException();
            }
            return CreateFilterInfo(position, wavelength, bandwidth, description, timestamp, technologies);
        }

        /// <summary>
        /// Writes the dispenser parameter header, then one line per dispenser.
        /// </summary>
        private static void SerializeDispensers(StreamWriter writer, IEnumerable<DispenserInfo> dispensers)
        {
            writer.WriteLine(DispenserParametersSectionHeader);

            foreach (var dispenserInfo in dispensers)
            {
                var dispenserData = SerializeDispenserInfo(dispenserInfo);
                writer.WriteLine(dispenserData);
            }
        }

        /// <summary>
        /// Twelve space-separated fields in a fixed order: id, slope, start speed, top speed,
        /// aspirate speed, cutoff speed, syringe size, tip type, tip position, pullback volume,
        /// date, time. There is no free-text field, so DeserializeDispenserInfo can split on every
        /// space.
        /// </summary>
        private static string SerializeDispenserInfo(DispenserInfo dispenserInfo)
        {
            string dateString, timeString;
            GetFormattedDateTime(dispenserInfo.LastModified, true, out dateString, out timeString);
            return FormatInvariantCulture("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11}", dispenserInfo.DispenserId, dispenserInfo.Slope, dispenserInfo.StartSpeed, dispenserInfo.TopSpeed, dispenserInfo.AspirateSpeed, dispenserInfo.CutoffSpeed, dispenserInfo.SyringeSize, dispenserInfo.TipType, dispenserInfo.TipPosition, dispenserInfo.PullbackVolume, dateString, timeString);
        }

        /// <summary>
        /// Reads the fields by position in the order SerializeDispenserInfo writes them. Tokens
        /// past the twelfth are ignored. With StringSplitOptions.None, a double space yields an
        /// empty token, which makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private static DispenserInfo DeserializeDispenserInfo(string serializedData)
        {
            var data = serializedData.Split(new[] { " " }, StringSplitOptions.None);
            var id = Convert.ToInt32(data[0]);
            var slope = Convert.ToInt32(data[1]);
            var startSpeed = Convert.ToInt32(data[2]);
            var topSpeed = Convert.ToInt32(data[3]);
            var aspirateSpeed = Convert.ToInt32(data[4]);
            var cutoffSpeed = Convert.ToInt32(data[5]);
            var syringeSize = Convert.ToInt32(data[6]);
            var tipType = Convert.ToInt32(data[7]);
            var tipPosition = Convert.ToInt32(data[8]);
            var pullbackVolume = Convert.ToInt32(data[9]);
            var dateString = data[10];
            var timeString = data[11];

            DateTime lastModified;
            if (!TryParseDateTime(dateString, timeString, out lastModified))
            {
                throw new FormatException();
            }
            // The parsed values are passed to CreateDefaultDispenserInfo, together with the parsed
            // last-modified time.
            return CreateDefaultDispenserInfo(id, slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed, syringeSize, tipType, tipPosition, pullbackVolume, lastModified);
        }

        /// <summary>
        /// Writes the dispenser module header, then one three-field line per module.
        /// </summary>
        private static void SerializeDispenserModules(StreamWriter writer, IEnumerable<DispenserModule> dispenserModules)
        {
            writer.WriteLine(DispenserModulesSectionHeader);

            foreach (var dispenserModule in dispenserModules)
            {
                var moduleData = SerializeDispenserModule(dispenserModule);
                writer.WriteLine(moduleData);
            }
        }

        /// <summary>
        /// Fields: dispenser id, default tip position, current tip position. There is no timestamp,
        /// unlike the dispenser parameter lines.
        /// </summary>
        private static string SerializeDispenserModule(DispenserModule dispenserModule)
        {
            return FormatInvariantCulture("{0} {1} {2}", dispenserModule.DispenserId, dispenserModule.DefaultTipPosition, dispenserModule.TipPosition);
        }

        /// <summary>
        /// Reads the three fields back by position; fewer than three tokens fail on the index.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Local")]
        private static DispenserModule DeserializeDispenserModule(string serializedData)
        {
            var data = serializedData.Split(new[] { " " }, StringSplitOptions.None);
            var id = Convert.ToInt32(data[0]);
            var defaultTipPosition = Convert.ToInt32(data[1]);
            var tipPosition = Convert.ToInt32(data[2]);
            return CreateDispenserModule(id, defaultTipPosition, tipPosition);
        }

        /// <summary>
        /// Finds the point after (x, y) when every row runs left to right and rows advance downward
        /// (Y increases). When IsWithinBounds accepts X 1 to 3 and Y 1 to 2, (3,1) moves to X 4,
        /// which is rejected, so the walk goes to (1,2). From (3,2) the row becomes 3, the loop
        /// ends, and the method returns false with both outputs set to 0.
        /// </summary>
        private static bool GetNextPointMovementType1(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-row movement from left to right.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-row.
            ++nextXMove;
            // The row is checked before the column, so a starting row already outside the bounds
            // returns false at once.
            while (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
            {
                // Initial within-row, then down to next row.
                if (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Down to next row.
                ++nextYMove;
                nextXMove = bounds.MinX;
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Same walk as type 1, but every row runs right to left and each new row starts at MaxX.
        /// With X 1 to 3, (1,1) goes to (3,2).
        /// </summary>
        private static bool GetNextPointMovementType2(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-row movement from right to left.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-row.
            --nextXMove;
            while (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
            {
                // Initial within-row, then down to next row.
                if (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Down to next row.
                ++nextYMove;
                nextXMove = bounds.MaxX;
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Row-wise walk where each row's direction comes from IsInitialMovementDirection for that
        /// row relative to MinY, with flag false. When it returns true the step is to the right and
        /// a new row is entered at MinX; otherwise the step is to the left and a new row is entered
        /// at MaxX.
        /// </summary>
        private static bool GetNextPointMovementType3(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-row movement from left to right.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-row.
            if (IsInitialMovementDirection(nextYMove, bounds.MinY, false))
            {
                ++nextXMove;
            }
            else
            {
                --nextXMove;
            }
            while (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
            {
                // Initial within-row, then down to next row, then to left-most (or right-most) point of new row.
                if (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Down to next row, then to left-most (or right-most) point of new row.
                ++nextYMove;
                // The direction is worked out again for the new row, so the entry column matches
                // the way that row will be walked.
                if (IsInitialMovementDirection(nextYMove, bounds.MinY, false))
                {
                    nextXMove = bounds.MinX;
                }
                else
                {
                    nextXMove = bounds.MaxX;
                }
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Mirror of type 3 with flag true. A true answer means leftward steps and entry at MaxX;
        /// false means rightward steps and entry at MinX.
        /// </summary>
        private static bool GetNextPointMovementType4(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-row movement from right to left.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-row.
            if (IsInitialMovementDirection(nextYMove, bounds.MinY, true))
            {
                --nextXMove;
            }
            else
            {
                ++nextXMove;
            }
            while (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
            {
                // Initial within-row, then down to next row, then to right-most (or left-most) point of new row.
                if (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Down to next row, then to right-most (or left-most) point of new row.
                ++nextYMove;
                if (IsInitialMovementDirection(nextYMove, bounds.MinY, true))
                {
                    nextXMove = bounds.MaxX;
                }
                else
                {
                    nextXMove = bounds.MinX;
                }
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Column-wise counterpart of type 1. It moves down a column (Y increases) and then goes to
        /// the next column to the right, starting at MinY. When IsWithinBounds accepts X 1 to 2 and
        /// Y 1 to 3, (1,3) goes to (2,1), and (2,3) returns false.
        /// </summary>
        private static bool GetNextPointMovementType5(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-column movement from top to bottom.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-column.
            ++nextYMove;
            // The column is checked first, so a starting column outside the bounds ends the walk
            // immediately.
            while (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
            {
                // Initial within-column, then onto next column.
                if (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Onto next column.
                ++nextXMove;
                nextYMove = bounds.MinY;
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Like type 5, but each column runs upward from MaxY; the columns still advance to the
        /// right.
        /// </summary>
        private static bool GetNextPointMovementType6(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-column movement from bottom to top.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-column.
            --nextYMove;
            while (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
            {
                // Initial within-column, then onto next column.
                if (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Onto next column.
                ++nextXMove;
                nextYMove = bounds.MaxY;
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Column-wise walk whose direction per column comes from IsInitialMovementDirection on X
        /// relative to MinX, with flag false. True means moving down and entering a new column at
        /// MinY; false means moving up and entering at MaxY.
        /// </summary>
        private static bool GetNextPointMovementType7(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-column movement from top to bottom.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-column.
            if (IsInitialMovementDirection(nextXMove, bounds.MinX, false))
            {
                ++nextYMove;
            }
            else
            {
                --nextYMove;
            }
            while (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
            {
                // Initial within-column, then onto next column, then onto top-most (or bottom-most, if movement is from bottom to top) point of new column.
                if (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Onto next column, then onto top-most (or bottom-most, if movement is from bottom to top) point of new column.
                ++nextXMove;
                if (IsInitialMovementDirection(nextXMove, bounds.MinX, false))
                {
                    nextYMove = bounds.MinY;
                }
                else
                {
                    nextYMove = bounds.MaxY;
                }
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Mirror of type 7 with flag true. True means moving up and entering at MaxY; false means
        /// moving down and entering at MinY.
        /// </summary>
        private static bool GetNextPointMovementType8(int x, int y, AreaBounds bounds, out int nextX, out int nextY)
        {
            // Start movement with within-column movement from bottom to top.

            // Initialize with current position.
            int nextXMove = x;
            int nextYMove = y;

            // Initial within-column.
            if (IsInitialMovementDirection(nextXMove, bounds.MinX, true))
            {
                --nextYMove;
            }
            else
            {
                ++nextYMove;
            }
            while (IsWithinBounds(nextXMove, bounds.MinX, bounds.MaxX))
            {
                // Initial within-column, then onto next column, then onto bottom-most (or top-most) point of new column.
                if (IsWithinBounds(nextYMove, bounds.MinY, bounds.MaxY))
                {
                    nextX = nextXMove;
                    nextY = nextYMove;
                    return true;
                }

                // Onto next column, then onto bottom-most (or top-most) point of new column.
                ++nextXMove;
                if (IsInitialMovementDirection(nextXMove, bounds.MinX, true))
                {
                    nextYMove = bounds.MaxY;
                }
                else
                {
                    nextYMove = bounds.MinY;
                }
            }

            nextX = 0;
            nextY = 0;
            return false;
        }

        /// <summary>
        /// Top is MinY and left is MinX, which matches the walkers, where increasing Y moves down a
        /// row and increasing X moves right.
        /// </summary>
        private static void GetTopLeftCorner(AreaBounds bounds, out int x, out int y)
        {
            x = bounds.MinX;
            y = bounds.MinY;
        }

        private static void GetTopRightCorner(AreaBounds bounds, out int x, out int y)
        {
            x = bounds.MaxX;
            y = bounds.MinY;
        }

        private static void GetBottomLeftCorner(AreaBounds bounds, out int x, out int y)
        {
            x = bounds.MinX;
            y = bounds.MaxY;
        }

        private static void GetBottomRightCorner(AreaBounds bounds, out int x, out int y)
        {
            x = bounds.MaxX;
            y = bounds.MaxY;
        }

        #endregion


        #region Integration Virtual Methods

        /// <summary>
        /// Builds the registration object that stores the group id and its handler; both parameter
        /// registration methods store what this returns.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private static ParameterRegistration CreateParameterRegistration(int groupId, CommandSubProcessor commandProcessor)
        {
            return new ParameterRegistration(groupId)
            {
                CommandProcessor = commandProcessor
            };
        }

        /// <summary>
        /// Same pattern for reports: the section id goes to the constructor and the generator goes
        /// into the property.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private static ReportRegistration CreateReportRegistration(int sectionId, ReportGenerator reportGenerator)
        {
            return new ReportRegistration(sectionId)
            {
                ReportGenerator = reportGenerator
            };
        }

        /// <summary>
        /// Returns false for every input.
        /// </summary>
        private static bool IsUnsaturatedResult(double value)
        {
            return false;
        }

        /// <summary>
        /// The fluorescence, luminescence and unsaturated checks all return false for every value;
        /// only the photometric check below can flag saturation.
        /// </summary>
        private static bool IsSaturatedResultFluoro(double value)
        {
            return false;
        }

        /// <summary>
        /// Saturated only when strictly above 4: 4.0 gives false and 4.01 gives true.
        /// </summary>
        private static bool IsSaturatedResultPhoto(double value)
        {
            return value > 4d;
        }

        private static bool IsSaturatedResultLumino(double value)
        {
            return false;
        }

        /// <summary>
        /// With the luminescence module present, writes three fixed message lines. Without it, the
        /// error goes to the next command's status via SetNextCommandStatus, and Success is
        /// returned in both cases.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedParameter.Local"), SuppressMessage("ReSharper", "ConvertCastToNullable")]
        protected virtual CommandProcessorStatus ProcessLcaCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            if (_isLuminoModuleInstalled)
            {
                // Multiple lines for each possible method so that the response does't vary depending on configured methods folder.
                var lcaResponseData = GetLcaResponseData("Calibrate luminometric measure module.");
                WriteResponseData(processingInfo.CommandInfo.CommandName, lcaResponseData);
                lcaResponseData = GetLcaResponseData("Measure reference reading for lumino (dedicated) method.");
                WriteResponseData(processingInfo.CommandInfo.CommandName, lcaResponseData);
                lcaResponseData = GetLcaResponseData("Measure reference reading for lumino (fluoro emission) method.");
                WriteResponseData(processingInfo.CommandInfo.CommandName, lcaResponseData);
            }
            else
            {
                SetNextCommandStatus(new List<int> { ErrorCodeBadModuleConfiguration });
            }

            return CommandProcessorStatus.Success;
        }

        /// <summary>
        /// Accepts two or three arguments; one or four gives false.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        protected virtual bool ValidateDmeArguments(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The first value is the vertical result and any further values form the horizontal array.
        /// For example, {5, 6, 7} gives vertical 5 and horizontal {6, 7}; a single value gives a
        /// null horizontal array; a null or empty array gives vertical 0.
        /// </summary>
        private static string[] GetCalResponseData(float[] resultValues, ulong referenceTime, uint methodId)
        {
            if (resultValues != null && resultValues.Length > 0)
            {
                var verticalResult = resultValues[0];
                if (resultValues.Length > 1)
                {
                    var horizontalResultValues = new float[resultValues.Length - 1];
                    // Copies from index 1 onward so the vertical value is not repeated in the
                    // horizontal list.
                    Array.Copy(resultValues, 1, horizontalResultValues, 0, horizontalResultValues.Length);
                    return FormatCalResponseData(verticalResult, referenceTime, methodId, horizontalResultValues);
                }
                return FormatCalResponseData(verticalResult, referenceTime, methodId, null);
            }
            return FormatCalResponseData(0, referenceTime, methodId, null);
        }

        /// <summary>
        /// Single-value overload with no horizontal part.
        /// </summary>
        private static string[] GetCalResponseData(float resultValue, ulong referenceTime, uint methodId)
        {
            return FormatCalResponseData(resultValue, referenceTime, methodId, null);
        }

        /// <summary>
        /// Polarization form: exactly one horizontal value, wrapped in a one-element array.
        /// </summary>
        private static string[] GetCalResponseDataFluoroPolarization(float verticalResultValue, ulong referenceTime, uint methodId, float horizontalResultValue)
        {
            return FormatCalResponseData(verticalResultValue, referenceTime, methodId, new[] { horizontalResultValue });
        }

        /// <summary>
        /// Four fields in invariant culture: dispenser, reference time, row, column.
        /// </summary>
        private static string[] GetDisResponseData(uint dispenser, ulong referenceTime, uint row, uint column)
        {
            return new[] { dispenser.ToString(CultureInfo.InvariantCulture), referenceTime.ToString(CultureInfo.InvariantCulture), row.ToString(CultureInfo.InvariantCulture), column.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The same four fields as GetDisResponseData, preceded by a fixed first field.
        /// </summary>
        private static string[] GetDMEDisResponseData(uint dispenser, ulong referenceTime, uint row, uint column)
        {
            return new[] { "5", dispenser.ToString(CultureInfo.InvariantCulture), referenceTime.ToString(CultureInfo.InvariantCulture), row.ToString(CultureInfo.InvariantCulture), column.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The name and value are merged by FormatUserParameter into a single response field.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private static string[] GetGetResponseData(string parameterName, string parameterValue)
        {
            return new[] { FormatUserParameter(parameterName, parameterValue) };
        }

        private static string[] GetLcaResponseData(string message)
        {
            return new[] { message };
        }

        /// <summary>
        /// Gathers what every measurement line needs: the result from GetMeasurementResult, the
        /// tick count for the given time, the array column and row computed by MeasurementPoints
        /// from the well and the point within the well, and the kinetic iteration. Each call reads
        /// a new result, which is why callers make one call per output line.
        /// </summary>
        protected void GetCommonMeasurementInfo(DateTime when, MeasurementState state, out MeasurementResult result, out ulong tickCount, out int column, out int row, out int kineticIteration)
        {
            result = GetMeasurementResult(state);
            tickCount = GetSystemTickCount(when);
            state.MeasurementPoints.GetArrayPoint(state.CurrentWell.X, state.CurrentWell.Y, state.CurrentWellPoint.X, state.CurrentWellPoint.Y, out column, out row);
            kineticIteration = state.KineticIteration;
        }

        /// <summary>
        /// The module name and line number are included only when a module name is given, so
        /// entries added without one produce two fields.
        /// </summary>
        private static string[] GetLogResponseData(uint errorCode, DateTime timestamp, string moduleName, uint lineNumber)
        {
            var firstItem = errorCode.ToString(CultureInfo.InvariantCulture);
            var secondItem = FormatDateTime(timestamp);
            if (!string.IsNullOrEmpty(moduleName))
            {
                // ErrorCode Timestamp ModuleName LineNumber
                return new[] { firstItem, secondItem, moduleName, lineNumber.ToString(CultureInfo.InvariantCulture) };
            }
            // ErrorCode Timestamp
            return new[] { firstItem, secondItem };
        }

        /// <summary>
        /// Each flag becomes "1" or "0", plate first and waste wells second.
        /// </summary>
        private static string[] GetPinResponseData(bool plateInserted, bool wasteWellsInserted)
        {
            string plateResponse;
            if (plateInserted)
            {
                plateResponse = "1";
            }
            else
            {
                plateResponse = "0";
            }
            string wasteWellsResponse;
            if (wasteWellsInserted)
            {
                wasteWellsResponse = "1";
            }
            else
            {
                wasteWellsResponse = "0";
            }
            return new[] { plateResponse, wasteWellsResponse };
        }

        /// <summary>
        /// The same byte in decimal and in two-digit uppercase hex: 255 gives "255" and "FF", and
        /// 10 gives "10" and "0A".
        /// </summary>
        private static string[] GetReaByteResponseData(byte value)
        {
            return new[] { value.ToString("D", CultureInfo.InvariantCulture), value.ToString("X2", CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// 16-bit version padded to four hex digits: 4660 gives "4660" and "1234".
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private static string[] GetReaWordResponseData(ushort value)
        {
            return new[] { value.ToString("D", CultureInfo.InvariantCulture), value.ToString("X4", CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The value field is left out when it is null or empty, so the line then holds only the
        /// section id.
        /// </summary>
        private static string[] GetRepResponseData(uint sectionId, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // SectionId Value
                return new[] { sectionId.ToString(CultureInfo.InvariantCulture), value };
            }
            // SectionId
            return new[] { sectionId.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// Wraps the message as the only response field.
        /// </summary>
        private static string[] GetLxyResponseData(string message)
        {
            return new[] { message };
        }

        /// <summary>
        /// As in the report response, the info field appears only when it is non-empty.
        /// </summary>
        private static string[] GetSreAsyncResponseData(uint statusCode, string statusInfo)
        {
            if (!string.IsNullOrEmpty(statusInfo))
            {
                // statusCode statusInfo
                return new[] { statusCode.ToString(CultureInfo.InvariantCulture), statusInfo };
            }
            // statusCode
            return new[] { statusCode.ToString(CultureInfo.InvariantCulture) };
        }
        #endregion
    }
}
