/*
 * Loads, defaults and uses the simulated reader's stored settings, and computes shake and
 * calibration timing. DeserializeNonVolatileConfig reads a sectioned text stream and replaces the
 * filters, dispenser parameters and dispenser modules, but only for sections that held entries.
 * The Configure and Initialize methods build the default filter positions, dispensers, movement
 * types and dispenser parameters. InitializeDefaultDispenserParameters creates entries only for
 * modules already registered, so it depends on ConfigureDispensers or a load having added them.
 * For shaking, GetShakeState builds the parameters and InitializeShakeState finds the period in
 * effect at the start. DoProcessShake then steps from period to period until the shake's end, and
 * DoProcessCalibration runs a child task before it stores and reports the calibration results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
        #region Non-volatile configuration

        /// <summary>
        /// Lines are read until end of stream. A header line switches the current section, and
        /// every other line is handed to that section's deserializer. Entries are collected first
        /// and applied only after the whole stream is read. A section with no entries leaves the
        /// existing values in place rather than clearing them. For example, a stream with only
        /// filter lines replaces the filters and keeps the current dispenser parameters and
        /// modules.
        /// </summary>
        private void DeserializeNonVolatileConfig(StreamReader reader)
        {
            List<FilterInfo> filters = new List<FilterInfo>();
            List<DispenserInfo> dispenserParameters = new List<DispenserInfo>();
            List<DispenserModule> dispensers = new List<DispenserModule>();
            NonVolatileSettingType settingType = NonVolatileSettingType.None;
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    break;
                }

                // Headers are matched by exact string equality, so a header line with extra
                // whitespace is treated as a data line of whatever section is current.
                if (line == FiltersSectionHeader)
                {
                    settingType = NonVolatileSettingType.Filter;
                    continue;
                }

                if (line == DispenserParametersSectionHeader)
                {
                    settingType = NonVolatileSettingType.DispenserParameter;
                    continue;
                }

                if (line == DispenserModulesSectionHeader)
                {
                    settingType = NonVolatileSettingType.DispenserModule;
                    continue;
                }

                // While no header has been seen, settingType is None and no case matches, so any
                // leading lines are dropped silently.
                switch (settingType)
                {
                    case NonVolatileSettingType.Filter:
                        FilterInfo filterInfo = DeserializeFilterInfo(line);
                        filters.Add(filterInfo);
                        break;

                    case NonVolatileSettingType.DispenserParameter:
                        DispenserInfo dispenserInfo = DeserializeDispenserInfo(line);
                        dispenserParameters.Add(dispenserInfo);
                        break;

                    case NonVolatileSettingType.DispenserModule:
                        DispenserModule dispenserModule = DeserializeDispenserModule(line);
                        dispensers.Add(dispenserModule);
                        break;
                }
            }

            // The old filters are cleared before the new ones are set, so filter positions absent
            // from the stream do not keep stale entries.
            if (filters.Count() > 0)
            {
                ClearFilters();
                foreach (FilterInfo filter in filters)
                {
                    SetFilter(filter.Position, filter.Wavelength, filter.Bandwidth, filter.Description, filter.Timestamp, filter.Technologies);
                }
            }

            if (dispenserParameters.Count() > 0)
            {
                // Parameters are stored keyed by DispenserId through Add, so two entries with the
                // same id cannot both be stored.
                ClearNonVolatileDispenserParameters();
                SetNonVolatileDispenserParameters(dispenserParameters);
            }

            if (dispensers.Count() > 0)
            {
                // Modules are removed and then re-added in stream order. Any module missing from
                // the stream is gone after loading.
                ClearDispenserModules();
                foreach (DispenserModule dispenser in dispensers)
                {
                    AddDispenserModule(dispenser);
                }
            }
        }

        #endregion

        #region Default configuration

        /// <summary>
        /// Registers the eight filter positions numbered 1 to 8.
        /// </summary>
        private void ConfigureFilterPositions()
        {
            AddFilterPosition(1);
            AddFilterPosition(2);
            AddFilterPosition(3);
            AddFilterPosition(4);
            AddFilterPosition(5);
            AddFilterPosition(6);
            AddFilterPosition(7);
            AddFilterPosition(8);
        }

        /// <summary>
        /// Registers dispensers 1, 2 and 3, each with its default tip position. The loop then gives
        /// every registered module, including any added earlier, a current TipPosition equal to its
        /// default. Because of this, GetEffectiveTipPositionValue uses the module's own value for
        /// these modules instead of the fallback mapping.
        /// </summary>
        private void ConfigureDispensers()
        {
            AddDispenserModule(new DispenserModule(1, TipPositionF1));
            AddDispenserModule(new DispenserModule(2, TipPositionL2));
            AddDispenserModule(new DispenserModule(3, TipPositionL1));

            IEnumerable<DispenserModule> dispensers = GetAllDispenserModules();
            foreach (DispenserModule dispenser in dispensers)
            {
                dispenser.TipPosition = dispenser.DefaultTipPosition;
            }
        }

        /// <summary>
        /// Each movement type pairs a next-point function with a starting corner. Types 1, 3, 5 and
        /// 7 start top-left, types 2 and 4 start top-right, and types 6 and 8 start bottom-left.
        /// </summary>
        private void ConfigureMovementTypes()
        {
            AddMovementType(new MovementTypeInfo(1, GetNextPointMovementType1, GetTopLeftCorner));
            AddMovementType(new MovementTypeInfo(2, GetNextPointMovementType2, GetTopRightCorner));
            AddMovementType(new MovementTypeInfo(3, GetNextPointMovementType3, GetTopLeftCorner));
            AddMovementType(new MovementTypeInfo(4, GetNextPointMovementType4, GetTopRightCorner));
            AddMovementType(new MovementTypeInfo(5, GetNextPointMovementType5, GetTopLeftCorner));
            AddMovementType(new MovementTypeInfo(6, GetNextPointMovementType6, GetBottomLeftCorner));
            AddMovementType(new MovementTypeInfo(7, GetNextPointMovementType7, GetTopLeftCorner));
            AddMovementType(new MovementTypeInfo(8, GetNextPointMovementType8, GetBottomLeftCorner));
        }

        /// <summary>
        /// Each supported position becomes a key holding null, so every position exists but has no
        /// filter assigned until SetFilter fills it.
        /// </summary>
        private void InitializeFilters()
        {
            int[] filterPositions = GetSupportedFilterPositions();
            _filters.Clear();
            foreach (int position in filterPositions)
            {
                _filters.Add(position, null);
            }
        }

        /// <summary>
        /// Every registered module gets the same fixed numeric values, its own default tip position
        /// and the timestamp when. The resulting list then replaces all stored parameters.
        /// </summary>
        private void InitializeDefaultDispenserParameters(DateTime when)
        {
            IEnumerable<DispenserModule> dispensers = GetAllDispenserModules();
            List<DispenserInfo> dispenserList = new List<DispenserInfo>();
            foreach (DispenserModule dispenser in dispensers)
            {
                // The literal arguments are passed through to CreateDefaultDispenserInfo
                // unchanged, and each module differs only in its id and default tip position.
                DispenserInfo dispenserInfo = CreateDefaultDispenserInfo(dispenser.DispenserId, 20, 1000, 1100, 1500, 1000, 1000, 40, dispenser.DefaultTipPosition, 0, when);
                dispenserList.Add(dispenserInfo);
            }

            SetNonVolatileDispenserParameters(dispenserList);
        }

        #endregion

        #region Non-volatile dispenser parameters

        /// <summary>
        /// A missing id yields null rather than an exception, so callers must handle null.
        /// </summary>
        private DispenserInfo GetNonVolatileDispenserParameters(int dispenserId)
        {
            DispenserInfo dispenserInfo;
            if (_dispenserParameters.TryGetValue(dispenserId, out dispenserInfo))
            {
                return dispenserInfo;
            }

            return null;
        }

        private IEnumerable<DispenserInfo> GetAllNonVolatileDispenserParameters()
        {
            return _dispenserParameters.Values;
        }

        /// <summary>
        /// The dictionary is cleared before the entries are added, so this call replaces the stored
        /// parameters instead of merging with them.
        /// </summary>
        private void SetNonVolatileDispenserParameters(IEnumerable<DispenserInfo> collection)
        {
            _dispenserParameters.Clear();
            foreach (DispenserInfo dispenserInfo in collection)
            {
                _dispenserParameters.Add(dispenserInfo.DispenserId, dispenserInfo);
            }
        }

        private void ClearNonVolatileDispenserParameters()
        {
            _dispenserParameters.Clear();
        }

        #endregion

        #region Measurement wavelengths

        /// <summary>
        /// The list is cleared before the range is added, so the collection replaces the previous
        /// wavelengths instead of extending them.
        /// </summary>
        private void SetMeasurementWavelengths(IEnumerable<WavelengthItem> collection)
        {
            _measurementWavelengths.Clear();
            _measurementWavelengths.AddRange(collection);
        }

        private void ClearMeasurementWavelengths()
        {
            _measurementWavelengths.Clear();
        }

        #endregion

        #region Non-Volatile Configuration Settings

        /// <summary>
        /// The generator delegate is called once for sectionId. Each line it returns becomes a
        /// ReportItem tagged with that id and is appended after any items already in reports. A
        /// null result adds nothing.
        /// </summary>
        private static void GetReportContent(List<ReportItem> reports, ReportGenerator reportGenerator, int sectionId)
        {
            IEnumerable<string> lines = reportGenerator(sectionId);
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    reports.Add(new ReportItem(sectionId, line));
                }
            }
        }

        #region Dispensers

        /// <summary>
        /// A new DispenserInfo is created for the module's id, and any stored parameters are copied
        /// into it. Its tip position is then replaced: the module's current TipPosition is used if
        /// set. Otherwise the value held by the new object is mapped through the fallback table.
        /// </summary>
        private static DispenserInfo GetEffectiveDispenserInfo(DispenserInfo dispenserInfo, DispenserModule dispenser)
        {

            // determine and set effective tip position
            DispenserInfo effectiveDispenserInfo = new DispenserInfo(dispenser.DispenserId);
            if (dispenserInfo != null)
            {
                CopyDispenserInfo(dispenserInfo, effectiveDispenserInfo);
            }

            // When the module has no current tip position, the value already held by
            // effectiveDispenserInfo must be one of the three tip-position constants, or the
            // fallback throws ArgumentOutOfRangeException.
            effectiveDispenserInfo.TipPosition = GetEffectiveTipPositionValue(dispenser, effectiveDispenserInfo.TipPosition);
            return effectiveDispenserInfo;
        }

        private static int GetEffectiveTipPositionValue(DispenserModule dispenser, int defaultTipPosition)
        {
            // The ?? operator falls back only when the module's TipPosition is null. A set value,
            // even an unusual one, is returned unchanged.
            return dispenser.TipPosition ?? GetFallbackTipPositionValue(defaultTipPosition);
        }

        private static int GetFallbackTipPositionValue(int defaultTipPosition)
        {
            // Each of the three tip-position constants maps to its own default counterpart. Any
            // other value throws.
            switch (defaultTipPosition)
            {
                case TipPositionF1:
                    return TipPositionDefaultF1;

                case TipPositionL1:
                    return TipPositionDefaultL1;

                case TipPositionL2:
                    return TipPositionDefaultL2;

                default:
                    throw new ArgumentOutOfRangeException("defaultTipPosition");
            }
        }

        private static bool ConvertToBoolean(uint value)
        {
            // Any nonzero value counts as true, so 1, 2 and uint.MaxValue all give true.
            return value != 0U;
        }

        /// <summary>
        /// Overwrites the slope and the four speeds and stamps LastModified with when. The tip
        /// position and any other fields are left as they were.
        /// </summary>
        private static void SetDispenserInfo(DispenserInfo dispenserInfo,
            int slope,
            int startSpeed,
            int topSpeed,
            int aspirateSpeed,
            int cutoffSpeed,
            DateTime when)
        {
            dispenserInfo.Slope = slope;
            dispenserInfo.StartSpeed = startSpeed;
            dispenserInfo.TopSpeed = topSpeed;
            dispenserInfo.AspirateSpeed = aspirateSpeed;
            dispenserInfo.CutoffSpeed = cutoffSpeed;
            dispenserInfo.LastModified = when;
        }

        #endregion

        #region TRF

        /// <summary>
        /// Reads two invariant-culture unsigned integers starting at startIndex, the delay time
        /// followed by the integration time. On success argsParsed is 2, so the caller can advance
        /// its index past them. For example, args {"X", "100", "400"} with startIndex 1 gives delay
        /// 100, integration 400 and argsParsed 2. Any failure returns false with a null item and
        /// argsParsed 0.
        /// </summary>
        private static bool TryParseTrfTiming(string[] args, int startIndex, out TrfTimingItem trfTiming, out int argsParsed)
        {
            // The length is checked before indexing, so fewer than two remaining arguments fail
            // without touching args. A startIndex past the end makes the difference negative and
            // fails the same way.
            if (args.Length - startIndex < 2)
            {
                trfTiming = null;
                argsParsed = 0;
                return false;
            }

            uint delayTime;
            if (!uint.TryParse(args[startIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out delayTime))
            {
                trfTiming = null;
                argsParsed = 0;
                return false;
            }

            uint integrationTime;
            if (!uint.TryParse(args[startIndex + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out integrationTime))
            {
                trfTiming = null;
                argsParsed = 0;
                return false;
            }

            // Both values are cast from uint to int when the item is built.
            trfTiming = new TrfTimingItem((int)delayTime, (int)integrationTime);
            argsParsed = 2;
            return true;
        }

        #endregion

        #region SHA

        /// <summary>
        /// The text is parsed as a byte, so anything outside 0 to 255 fails at the parse step.
        /// Within that range, only 0, 1 and 2 map to a mode, and every other value gives Unknown
        /// and false.
        /// </summary>
        private static bool TryParseShakeMode(string value, out ShakeMode shakeMode)
        {
            byte numShakeMode;
            if (!byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out numShakeMode))
            {
                shakeMode = ShakeMode.Unknown;
                return false;
            }

            switch (numShakeMode)
            {
                case 0:
                    shakeMode = ShakeMode.Background;
                    return true;
                case 1:
                    shakeMode = ShakeMode.EndWithOnTime;
                    return true;
                case 2:
                    shakeMode = ShakeMode.StartWithOnTime;
                    return true;
                default:
                    shakeMode = ShakeMode.Unknown;
                    return false;
            }
        }

        /// <summary>
        /// The parameters are placed in a fresh, empty state. StartTime, the current period and the
        /// period end stay at their initial values until InitializeShakeState runs.
        /// </summary>
        private static ShakeState GetShakeState(TimeSpan duration, TimeSpan onTime, TimeSpan offTime, int diameter, int speed, ShakeMode shakeMode)
        {
            ShakeState state = CreateShakeState();
            state.ShakeParameters = new ShakeParameters(
                duration,
                onTime,
                offTime,
                diameter,
                speed,
                shakeMode);
            return state;
        }

        private static ShakeState CreateShakeState()
        {
            // The end time starts at DateTime.MinValue and the period at None, which mark a state
            // that has not been initialized for a run.
            return new ShakeState()
            {
                ShakeParameters = null,
                StartTime = null,
                CurrentShakePeriod = ShakePeriod.None,
                TimedPeriodEndTime = DateTime.MinValue,
            };
        }

        /// <summary>
        /// when is set equal to startTime, so the period found is the one in effect at the very
        /// start of the shake. Its end time becomes the first wait target used by DoProcessShake.
        /// </summary>
        private static void InitializeShakeState(ShakeState state, DateTime startTime)
        {
            ShakePeriod period;
            DateTime endTime;
            GetShakePeriodInfo(state.ShakeParameters, startTime, startTime, out period, out endTime);
            state.StartTime = startTime;
            state.CurrentShakePeriod = period;
            state.TimedPeriodEndTime = endTime;
        }

        /// <summary>
        /// Picks the direction in which periods are laid out. Only alternating shakes whose mode
        /// ends with on-time lay out backwards from the shake's end, and Background counts as such
        /// a mode. StartWithOnTime and the single-phase types lay out forwards from the start. An
        /// alternating shake with mode Unknown throws in GetShakeModeInfo.
        /// </summary>
        private static void GetShakePeriodInfo(ShakeParameters parameters, DateTime startTime, DateTime when, out ShakePeriod period, out DateTime endTime)
        {
            bool reverseIteration;
            ShakeType shakeType = GetShakeType(parameters);
            switch (shakeType)
            {
                case ShakeType.None:
                    reverseIteration = false;
                    break;

                case ShakeType.AlternatingOnOff:
                    bool endsWithOnTime, backgroundShake;
                    GetShakeModeInfo(parameters.ShakeMode, out endsWithOnTime, out backgroundShake);
                    if (endsWithOnTime)
                    {
                        reverseIteration = true;
                    }
                    else
                    {
                        reverseIteration = false;
                    }
                    break;

                case ShakeType.OnTimeOnly:
                case ShakeType.OffTimeOnly:
                    reverseIteration = false;
                    break;

                default:
                    throw new Exception();
            }

            GetShakePeriodInfo(parameters, startTime, when, shakeType, reverseIteration, out period, out endTime);
        }

        /// <summary>
        /// A time counts as present only when it is strictly positive. For example, an on-time of 5
        /// s with an off-time of zero gives OnTimeOnly, and both zero gives None.
        /// </summary>
        private static ShakeType GetShakeType(ShakeParameters parameters)
        {
            if (parameters.OnTime > TimeSpan.Zero)
            {
                if (parameters.OffTime > TimeSpan.Zero)
                {
                    return ShakeType.AlternatingOnOff;
                }
                else
                {
                    return ShakeType.OnTimeOnly;
                }
            }
            else
            {
                if (parameters.OffTime > TimeSpan.Zero)
                {
                    return ShakeType.OffTimeOnly;
                }
                else
                {
                    return ShakeType.None;
                }
            }
        }

        /// <summary>
        /// Background and EndWithOnTime both report that the shake ends with on-time, and they
        /// differ only in backgroundShake. Unknown or any other mode throws.
        /// </summary>
        private static void GetShakeModeInfo(ShakeMode mode, out bool endsWithOnTime, out bool backgroundShake)
        {
            switch (mode)
            {
                case ShakeMode.Background:
                    endsWithOnTime = true;
                    backgroundShake = true;
                    break;

                case ShakeMode.EndWithOnTime:
                    endsWithOnTime = true;
                    backgroundShake = false;
                    break;

                case ShakeMode.StartWithOnTime:
                    endsWithOnTime = false;
                    backgroundShake = false;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("mode");
            }
        }

        /// <summary>
        /// Finds the period that contains when, together with that period's end time. In reverse
        /// mode the first period is placed so that it ends exactly at the shake's end, and earlier
        /// periods are stacked before it. In forward mode the first period starts at startTime. In
        /// both modes, each further period is bounded by totalRemainingDuration so the periods
        /// never add up to more than Duration.
        /// </summary>
        private static void GetShakePeriodInfo(ShakeParameters parameters, DateTime startTime, DateTime when, ShakeType shakeType, bool reverseIteration, out ShakePeriod period, out DateTime endTime)
        {

            if (reverseIteration)
            {

                // calculate first period from end time
                DateTime endOfShake = GetEndTime(startTime, parameters.Duration);

                ShakePeriod currentShakePeriod;
                TimeSpan remainingDuration;
                GetFirstShakePeriodInfo(parameters,
                    shakeType,
                    out currentShakePeriod,
                    out remainingDuration);

                DateTime periodStartTime = GetStartTime(endOfShake, remainingDuration);
                TimeSpan totalRemainingDuration = parameters.Duration - remainingDuration;

                // The loop keeps stepping back while the current period still starts after when.
                // It stops early once the remaining time is used up, because
                // TryGetNextShakePeriodInfo then returns false.
                while (periodStartTime > when)
                {

                    ShakePeriod nextShakePeriod;
                    TimeSpan nextDuration;
                    bool hasNextPeriod = TryGetNextShakePeriodInfo(parameters,
                        totalRemainingDuration,
                        shakeType,
                        currentShakePeriod,
                        out nextShakePeriod,
                        out nextDuration);

                    if (!hasNextPeriod)
                    {
                        break;
                    }

                    currentShakePeriod = nextShakePeriod;
                    remainingDuration = nextDuration;
                    // In reverse mode the next period lies before the current one, so its start is
                    // the current start minus its own length.
                    periodStartTime = GetStartTime(periodStartTime, nextDuration);
                    totalRemainingDuration -= nextDuration;
                }

                period = currentShakePeriod;
                endTime = GetEndTime(periodStartTime, remainingDuration);
            }
            else
            {

                // calculate first period from start time
                ShakePeriod currentShakePeriod;
                TimeSpan remainingDuration;
                GetFirstShakePeriodInfo(parameters,
                    shakeType,
                    out currentShakePeriod,
                    out remainingDuration);

                DateTime periodStartTime = startTime;
                TimeSpan totalRemainingDuration = parameters.Duration - remainingDuration;

                // The loop advances while the current period ends at or before when. With when
                // equal to startTime, as InitializeShakeState passes it, the loop runs only if the
                // first period has zero length.
                while (GetEndTime(periodStartTime, remainingDuration) <= when)
                {

                    ShakePeriod nextShakePeriod;
                    TimeSpan nextDuration;
                    bool hasNextPeriod = TryGetNextShakePeriodInfo(parameters,
                        totalRemainingDuration,
                        shakeType,
                        currentShakePeriod,
                        out nextShakePeriod,
                        out nextDuration);

                    if (!hasNextPeriod)
                    {
                        break;
                    }

                    currentShakePeriod = nextShakePeriod;
                    remainingDuration = nextDuration;
                    periodStartTime = GetEndTime(periodStartTime, nextDuration);
                    totalRemainingDuration -= nextDuration;
                }

                period = currentShakePeriod;
                endTime = GetEndTime(periodStartTime, remainingDuration);
            }
        }

        /// <summary>
        /// For a None type the whole Duration is one idle period. For the other types the first
        /// phase is the on-time, or the off-time for OffTimeOnly, clipped to Duration. For example,
        /// an on-time of 30 s in a 10 s shake gives a 10 s on period.
        /// </summary>
        private static void GetFirstShakePeriodInfo(ShakeParameters parameters, ShakeType shakeType, out ShakePeriod period, out TimeSpan duration)
        {
            switch (shakeType)
            {
                case ShakeType.None:
                    {
                        period = ShakePeriod.None;
                        duration = parameters.Duration;
                        break;
                    }

                case ShakeType.AlternatingOnOff:
                    {
                        period = ShakePeriod.OnTime;
                        duration = GetMinDuration(parameters.OnTime, parameters.Duration);
                        break;
                    }

                case ShakeType.OnTimeOnly:
                    {
                        period = ShakePeriod.OnTime;
                        duration = GetMinDuration(parameters.OnTime, parameters.Duration);
                        break;
                    }

                case ShakeType.OffTimeOnly:
                    {
                        period = ShakePeriod.OffTime;
                        duration = GetMinDuration(parameters.OffTime, parameters.Duration);
                        break;
                    }

                default:
                    throw new ArgumentOutOfRangeException("shakeType");
            }
        }

        /// <summary>
        /// Once maxDuration is zero or less, there is no next period and false is returned. An
        /// alternating shake flips between on and off, each clipped to maxDuration. The
        /// single-phase types and None fill all remaining time with one None period. So OnTimeOnly
        /// with on 3 s in a 10 s shake gives 3 s on followed by 7 s None.
        /// </summary>
        private static bool TryGetNextShakePeriodInfo(ShakeParameters parameters, TimeSpan maxDuration, ShakeType shakeType, ShakePeriod currentPeriod, out ShakePeriod nextPeriod, out TimeSpan duration)
        {
            if (maxDuration > TimeSpan.Zero)
            {
                switch (shakeType)
                {
                    case ShakeType.None:
                        {
                            nextPeriod = ShakePeriod.None;
                            duration = maxDuration;
                            return true;
                        }

                    case ShakeType.AlternatingOnOff:
                        {
                            if (currentPeriod == ShakePeriod.OnTime)
                            {
                                nextPeriod = ShakePeriod.OffTime;
                                duration = GetMinDuration(parameters.OffTime, maxDuration);
                            }
                            else if (currentPeriod == ShakePeriod.OffTime)
                            {
                                nextPeriod = ShakePeriod.OnTime;
                                duration = GetMinDuration(parameters.OnTime, maxDuration);
                            }
                            else
                            {
                                nextPeriod = ShakePeriod.None;
                                duration = maxDuration;
                            }

                            return true;
                        }

                    case ShakeType.OnTimeOnly:
                    case ShakeType.OffTimeOnly:
                        {
                            nextPeriod = ShakePeriod.None;
                            duration = maxDuration;
                            return true;
                        }

                    default:
                        throw new ArgumentOutOfRangeException("shakeType");
                }
            }
            else
            {
                nextPeriod = ShakePeriod.None;
                duration = TimeSpan.Zero;
                return false;
            }
        }

        /// <summary>
        /// Runs the shake as a resumable work iterator. It initializes the state at the current
        /// simulated time, then repeatedly reports the remaining time and waits until the current
        /// period ends. It then moves to the next period, clipped to the time left before the
        /// overall end. When the shake is over, the device is returned to idle.
        /// </summary>
        private IEnumerable<WorkStatus> DoProcessShake(WorkState<Timeslice> state)
        {

            // extract parameters
            CommandProcessingInfo processingInfo = (CommandProcessingInfo)state.Context;
            ShakeState shakeState = (ShakeState)processingInfo.Context;

            // calculate start and end time
            DateTime startTime = state.Args.CurrentTime;
            InitializeShakeState(shakeState, startTime);
            DateTime endTime = GetEndTime(startTime, shakeState.ShakeParameters.Duration);

            ShakeType shakeType = GetShakeType(shakeState.ShakeParameters);

            // iterate over shake periods while shaking
            while (true)
            {
                // The remaining time until the overall end is reported in whole milliseconds, and
                // the cast to ulong drops any fraction.
                SetShakingStatus((ulong)GetDuration(state.Args.CurrentTime, endTime).TotalMilliseconds);

                // estimate delta time by waiting for current shake duration to end
                yield return StartWaitUntilTask(state, processingInfo, shakeState.TimedPeriodEndTime);

                // Reaching or passing the overall end stops the loop, so no period is scheduled
                // after the shake has finished.
                if (!(shakeState.TimedPeriodEndTime < endTime))
                {
                    break;
                }

                // update current shake period info
                ShakePeriod nextShakePeriod;
                TimeSpan nextDuration;
                // The next period is bounded by the time from the current period's end to the
                // overall end, so the last period is cut short rather than overrunning the shake.
                TimeSpan maxDuration = GetDuration(shakeState.TimedPeriodEndTime, endTime);
                bool hasNextPeriod = TryGetNextShakePeriodInfo(shakeState.ShakeParameters,
                    maxDuration,
                    shakeType,
                    shakeState.CurrentShakePeriod,
                    out nextShakePeriod,
                    out nextDuration);

                if (!hasNextPeriod)
                {
                    break;
                }

                shakeState.CurrentShakePeriod = nextShakePeriod;
                // The new period end is measured from the previous period end rather than from the
                // current time, so a late resume does not shift the schedule.
                shakeState.TimedPeriodEndTime = GetEndTime(shakeState.TimedPeriodEndTime, nextDuration);
            }

            SetIdleStatus();
            yield return WorkStatus.Completed;
        }

        /// <summary>
        /// Only on-periods are adjusted, to a whole number of shake cycles. None and off periods
        /// keep their duration unchanged. Any other period value throws.
        /// </summary>
        private static void GetEffectiveShakePeriodInfo(ShakeParameters parameters, ShakePeriod period, TimeSpan duration, bool roundUpwards, out ShakePeriod effectivePeriod, out TimeSpan effectiveDuration)
        {
            switch (period)
            {
                case ShakePeriod.None:
                    effectivePeriod = ShakePeriod.None;
                    effectiveDuration = duration;
                    break;

                case ShakePeriod.OnTime:
                    GetShakeOnPeriodInfo(parameters,
                        duration,
                        roundUpwards,
                        out effectivePeriod,
                        out effectiveDuration);
                    break;

                case ShakePeriod.OffTime:
                    effectivePeriod = ShakePeriod.OffTime;
                    effectiveDuration = duration;
                    break;

                default:
                    throw new ArgumentOutOfRangeException("period");
            }
        }

        /// <summary>
        /// The span is rounded to whole cycles at the configured speed. If the rounded span is
        /// zero, for example a span shorter than one cycle rounded down, the period becomes None
        /// and keeps the full maxDuration.
        /// </summary>
        private static void GetShakeOnPeriodInfo(ShakeParameters parameters, TimeSpan maxDuration, bool roundUpwards, out ShakePeriod period, out TimeSpan duration)
        {
            TimeSpan cycleDuration = GetCycleDuration(parameters.Speed);
            TimeSpan effectiveDuration = GetShakeDuration(maxDuration,
                cycleDuration,
                roundUpwards);
            if (effectiveDuration > TimeSpan.Zero)
            {
                period = ShakePeriod.OnTime;
                duration = effectiveDuration;
            }
            else
            {
                period = ShakePeriod.None;
                duration = maxDuration;
            }
        }

        /// <summary>
        /// Ticks per second are divided by the frequency, so 1000 gives 10,000 ticks, one
        /// millisecond. The integer division truncates, and a frequency of zero throws
        /// DivideByZeroException.
        /// </summary>
        private static TimeSpan GetCycleDuration(int frequency)
        {
            return new TimeSpan(TimeSpan.TicksPerSecond / frequency);
        }

        /// <summary>
        /// DivideDuration gives the span as a decimal count of cycles, which is then rounded up or
        /// down to whole cycles and converted back to a span. For example, 2.5 ms with a 1 ms cycle
        /// gives 3 ms when rounding up and 2 ms when rounding down.
        /// </summary>
        private static TimeSpan GetShakeDuration(TimeSpan duration, TimeSpan cycleDuration, bool roundUpwards)
        {
            decimal cycles = DivideDuration(duration, cycleDuration);
            decimal wholeCycles;
            if (roundUpwards)
            {
                wholeCycles = Math.Ceiling(cycles);
            }
            else
            {
                wholeCycles = Math.Floor(cycles);
            }

            return MultiplyDuration(cycleDuration, wholeCycles);
        }

        #endregion

        #region SRE

        private static string FormatGenericSreStatusInfo(ulong remainingTime)
        {
            // Invariant culture keeps the output as plain digits whatever the host locale.
            return remainingTime.ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatSre9StatusInfo(uint timer, ulong remainingTime)
        {
            // The D format writes each integer as plain decimal digits, and the fields are
            // separated by single spaces.
            return FormatInvariantCulture("{0:D} {1:D}", timer, remainingTime);
        }

        private static string FormatSre12StatusInfo(uint dispenser, ulong endTime, uint row, uint column)
        {
            return FormatInvariantCulture("{0:D} {1:D} {2:D} {3:D}", dispenser, endTime, row, column);
        }

        #endregion

        #region TEM

        /// <summary>
        /// Both arguments are optional. A missing one comes back as null, while a present one that
        /// fails to parse makes the whole call fail with both outputs null. Arguments after the
        /// second are ignored. For example, {"370"} gives temperature 370 and a null interval.
        /// </summary>
        private static bool TryParseTemArguments(string[] args, out uint? temperature, out uint? interval)
        {
            uint? temperatureValue = null;
            uint? intervalValue = null;

            if (args.Length > 0)
            {
                uint parsedTemperature;
                if (!uint.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedTemperature))
                {
                    temperature = null;
                    interval = null;
                    return false;
                }

                temperatureValue = parsedTemperature;
            }

            if (args.Length > 1)
            {
                uint parsedInterval;
                if (!uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInterval))
                {
                    temperature = null;
                    interval = null;
                    return false;
                }

                intervalValue = parsedInterval;
            }

            temperature = temperatureValue;
            interval = intervalValue;
            return true;
        }

        private static decimal[] CreateSensorTemperatures(decimal temperature, decimal ambientTemperature)
        {
            // The four entries all hold the requested temperature.
            return new decimal[] { temperature, temperature, temperature, temperature };
        }

        /// <summary>
        /// decimal.MinValue and decimal.MaxValue act as out-of-range markers and are written as
        /// text. Any other value is converted with TemperatureConversionFactor and written as an
        /// invariant-culture integer.
        /// </summary>
        private static string FormatTemperature(decimal value)
        {
            if (value == decimal.MinValue)
            {
                return "<MIN";
            }

            if (value == decimal.MaxValue)
            {
                return ">MAX";
            }

            return ConvertToInteger(value, TemperatureConversionFactor).ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region WAI

        /// <summary>
        /// The first argument is required and read without a length check, so callers must pass at
        /// least one argument or args[0] throws. The second argument is optional, and any further
        /// arguments are ignored.
        /// </summary>
        private static bool TryParseWaiArguments(string[] args, out uint timer, out ulong? duration)
        {
            uint timerValue;
            ulong? durationValue = null;

            if (!uint.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out timerValue))
            {
                timer = 0U;
                duration = null;
                return false;
            }

            if (args.Length > 1)
            {
                ulong parsedDuration;
                if (!ulong.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDuration))
                {
                    timer = 0U;
                    duration = null;
                    return false;
                }

                durationValue = parsedDuration;
            }

            timer = timerValue;
            duration = durationValue;
            return true;
        }

        /// <summary>
        /// Each decimal digit of the number is taken as one dispenser id, kept in written order.
        /// For example, "123" gives [1, 2, 3] and "11" gives [1, 1]. Because the text is parsed as
        /// a number first, leading zeros are lost, so "012" gives [1, 2].
        /// </summary>
        private static bool TryParseDispenserList(string value, out int[] dispensers)
        {
            uint dispenserDigits;
            if (!uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out dispenserDigits))
            {
                dispensers = null;
                return false;
            }

            List<int> dispenserList = new List<int>();
            uint numRemaining = dispenserDigits;
            // The do-while runs at least once, so "0" still yields the single id 0.
            do
            {
                int currentDispenser = (int)(numRemaining % 10U);
                // Digits come out least significant first, so inserting each one at the front
                // restores the written order.
                dispenserList.Insert(0, currentDispenser);
                numRemaining /= 10U;
            } while (numRemaining > 0);

            dispensers = dispenserList.ToArray();
            return true;
        }

        #endregion

        #endregion

        #region Calibration handling

        /// <summary>
        /// The result list starts empty and the calibration time starts unset. The child task fills
        /// them in, and DoProcessCalibration reads them afterwards.
        /// </summary>
        private CalibrationState CreateCalibrationState(MeasurementMethodInfo measurementInfo, string responseName)
        {
            return new CalibrationState()
            {
                MeasurementMethodInfo = measurementInfo,
                ValueGenerator = _calibrationResultGenerator,
                ResponseName = responseName,
                ResultValues = new List<double>(),
                CalibrationTime = null,
                OptionalContext = null,
            };
        }

        /// <summary>
        /// The calibration work runs in a child task. Afterwards the results are stored through
        /// CalibrateNow and written as a response under the state's response name.
        /// </summary>
        private IEnumerable<WorkStatus> DoProcessCalibration(WorkState<Timeslice> state)
        {
            CommandProcessingInfo processingInfo = (CommandProcessingInfo)state.Context;
            CalibrationState calibrationState = (CalibrationState)processingInfo.Context;

            // The code after this yield reads the results and time that the child task wrote into
            // calibrationState, so it relies on that task having finished before this iterator
            // resumes.
            yield return state.StartChildTask(CreateProcessCalibrationTask, processingInfo, calibrationState);

            // If the child task did not record a calibration time, the current simulated time is
            // used instead.
            DateTime completedTime = calibrationState.CalibrationTime ?? state.Args.CurrentTime;
            CalibrateNow(calibrationState.MeasurementMethodInfo.MethodId, completedTime, calibrationState.ResultValues);

            // The double results are narrowed to float for the response, so digits beyond float
            // precision are lost.
            float[] calData = calibrationState.ResultValues.Select(Convert.ToSingle).ToArray();
            ulong ticks = GetSystemTickCount(completedTime);
            string[] response = GetCalResponseData(calData, ticks, (uint)calibrationState.MeasurementMethodInfo.MethodId);
            WriteResponseData(calibrationState.ResponseName, response);

            yield return WorkStatus.Completed;
        }

        #endregion
    }
}
