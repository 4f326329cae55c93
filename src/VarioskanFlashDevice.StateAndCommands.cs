using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Brimerel.MIP.Platform.Core.Extensions;

using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    using Brimerel.MIP.Reader.Simulator;


    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
        /// <summary>
        /// Used by DIS
        /// </summary>
        /// <param name="movementInfo"></param>
        /// <returns></returns>
        private DispensingState CreateDispensingState(MovementTypeInfo movementInfo)
        {
            DispensingState dispensingState = new DispensingState()
            {
                // Mode
                MovementTypeInfo = movementInfo,

                // SRM / MEP
                MeasurementPoints = _measurementPoints,

                // SRM
                WellGroupSize = _measurementWellGroupSize,

                // DIS
                Dispenser = 0,
                Volume = 0,

                OptionalContext = null
            };

            AreaBounds plateWellBounds = GetPlateWellBounds();

            // Assemble well area iterator
            dispensingState.WellIterator = CreateCoordinateIterator(movementInfo, plateWellBounds);

            // Internal state
            dispensingState.CurrentWellCount = 0;
            dispensingState.CurrentWell = null;

            return dispensingState;
        }

        /// <summary>
        /// Used by FIL
        /// </summary>
        /// <param name="wavelength"></param>
        /// <returns></returns>
        private bool ValidateFilters(WavelengthItem wavelength)
        {
            // A null excitation or emission side is not checked and does not make the item
            // invalid.
            if (wavelength.Excitation != null && !ValidateFilter(wavelength.Excitation))
            {
                return false;
            }

            if (wavelength.Emission != null && !ValidateFilter(wavelength.Emission))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Used by FIL
        /// </summary>
        /// <param name="selector"></param>
        /// <returns></returns>
        private bool ValidateFilter(IWavelengthSelector selector)
        {
            if (selector.SelectorType == SelectorType.Filter)
            {
                foreach (int position in selector.GetValues())
                {
                    if (!IsValidFilterPosition(position))
                    {
                        return false;
                    }
                }

                return true;
            }

            // Any selector that is not a filter type is rejected. A monochromator-style selector
            // on a filter measurement therefore fails FIL.
            return false;
        }

        /// <summary>
        /// Position 0 is always accepted.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        private bool IsValidFilterPosition(int position)
        {
            // Position 0 is accepted without asking whether it is supported.
            if (position == 0)
            {
                return true;
            }

            return IsFilterPositionSupported(position);
        }

        /// <summary>
        /// SMM
        /// </summary>
        /// <param name="measurementInfo"></param>
        /// <param name="movementInfo"></param>
        private MeasurementState CreateMeasurementState(MeasurementMethodInfo measurementInfo, MovementTypeInfo movementInfo)
        {
            MeasurementState measurementState = new MeasurementState()
            {
                // Method / mode
                MeasurementMethodInfo = measurementInfo,
                MovementTypeInfo = movementInfo,

                // Set of measurement results for this device
                ResultProvider = _resultProvider,

                // DMI
                EnableDispense = false,
                Dispenser = 0,
                DispenseVolume = 0,
                DispenseIteration = 0,

                // SRM / MEP
                MeasurementPoints = _measurementPoints,

                // FIL
                WavelengthItems = _measurementWavelengths,

                // FIL
                Wavelengths = GetAllWavelengthPairs(_measurementWavelengths),

                // SRM
                WellGroupSize = _measurementWellGroupSize,

                // SRM
                KineticIterationCount = _measurementKineticCount,

                // TRF / AVTRF
                SettleDelay = _plateMovementSettleDelay,
                SamplingTime = _measurementSamplingTime,
                LagTime = _measurementLagTime,
                WellInterval = _measurementWellInterval,
                WellGroupInterval = _measurementWellGroupInterval,
                KineticInterval = _measurementKineticInterval,
                FilterInterval = _measurementFilterInterval,

                Warnings = new List<int>()
            };

            // Look for optional simulator context
            measurementState.OptionalContext = null;

            AreaBounds plateWellBounds = GetPlateWellBounds();
            AreaBounds wellPointBounds = GetWellPointBounds();

            // Assemble well area iterator
            measurementState.WellIterator = CreateCoordinateIterator(movementInfo, plateWellBounds);

            // Assemble well point area iterator
            measurementState.WellPointIterator = CreateCoordinateIterator(movementInfo, wellPointBounds);

            // Internal state
            measurementState.WellGroupStart = null;
            measurementState.CurrentWellCount = 0;
            measurementState.KineticIteration = 0;
            measurementState.CurrentWell = null;
            measurementState.CurrentWellPoint = null;
            measurementState.CurrentWavelength = null;
            measurementState.CurrentWavelengthIndex = 0;
            measurementState.WellIntervalTimer = null;
            measurementState.WellGroupIntervalTimer = null;
            measurementState.KineticIntervalTimer = null;
            measurementState.FilterIntervalTimer = null;

            return measurementState;
        }

        private AreaBounds GetPlateWellBounds()
        {
            // Bounds are inclusive, so the maximum index is the count minus one. For example, a
            // 12x8 plate gives columns 0-11 and rows 0-7.
            return new AreaBounds(0, 0, _plateColumns - 1, _plateRows - 1);
        }

        private AreaBounds GetWellPointBounds()
        {
            return new AreaBounds(0, 0, _plateWellXPoints - 1, _plateWellYPoints - 1);
        }

        /// <summary>
        /// Common function for reading an integer value from internal memory.
        /// </summary>
        /// <param name="dataSize"></param>
        /// <param name="memoryAddress"></param>
        /// <returns></returns>
        private string[] GetReaResponseData(DataSize dataSize, uint memoryAddress)
        {
            switch (dataSize)
            {
                case DataSize.Byte:
                    {
                        byte value = ReadInternalMemoryByte(memoryAddress);
                        return GetReaByteResponseData(value);
                    }
                case DataSize.Word:
                    {
                        ushort value = ReadInternalMemoryWord(memoryAddress);
                        return GetReaWordResponseData(value);
                    }
                default:
                    // Only byte and word reads are supported. Other sizes throw instead of
                    // returning a response.
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Used by DPA
        /// </summary>
        /// <returns></returns>
        private IEnumerable<ReportItem> GenerateAllReports()
        {
            IEnumerable<ReportRegistration> allReports = GetAllReportRegistrations();

            List<ReportItem> reportItems = new List<ReportItem>();
            foreach (ReportRegistration reportEntry in allReports)
            {
                GetReportContent(reportItems, reportEntry.ReportGenerator, reportEntry.SectionId);
            }

            return reportItems;
        }

        /// <summary>
        /// Used by RPT
        /// </summary>
        /// <param name="sectionId"></param>
        /// <returns></returns>
        private IEnumerable<ReportItem> GenerateReport(int sectionId)
        {
            ReportGenerator reportGenerator = GetReportHandler(sectionId);
            if (reportGenerator != null)
            {
                List<ReportItem> reportItems = new List<ReportItem>();
                GetReportContent(reportItems, reportGenerator, sectionId);

                return reportItems;
            }

            // Null means the section has no registered generator. This is different from an empty
            // list.
            return null;
        }

        /// <summary>
        /// Used by SRE / WAIT / WAITX / DES / DMI / DME
        /// </summary>
        /// <param name="statusCode"></param>
        /// <param name="statusInfo"></param>
        private void SetCurrentStatus(uint statusCode, string statusInfo)
        {
            // Report changes if status reports are enabled
            if (_statusReportsEnabled)
            {
                // An SRE message is only sent when the code or the info text actually changes.
                // Repeating the same status is silent, but the same code with a new remaining time
                // is sent again.
                if (statusCode != _currentStatus || statusInfo != _statusInfo)
                {
                    string[] sreResponseData = GetSreAsyncResponseData(statusCode, statusInfo);
                    WriteAsyncResponse("SRE", sreResponseData);
                }
            }

            // Update internal status
            _currentStatus = statusCode;
            _statusInfo = statusInfo;
        }

        /// <summary>
        /// Used by imp
        /// </summary>
        private void SetIdleStatus()
        {
            SetCurrentStatus(IdleState, null);
        }

        /// <summary>
        /// Used by SRE
        /// </summary>
        private void SetBusyStatus()
        {
            SetCurrentStatus(1, null);
        }

        /// <summary>
        /// Used by DMI / DME
        /// </summary>
        private void SetDispensingStatus()
        {
            SetCurrentStatus(2, null);
        }

        /// <summary>
        /// Used by DMI / DME / RES
        /// </summary>
        private void SetMeasuringStatus()
        {
            SetCurrentStatus(3, null);
        }

        /// <summary>
        /// Used by RES
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetWaitingLagTimeStatus(ulong remainingTime)
        {
            // Can't send empty string, or system will not respond!
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(4, statusInfo);
        }

        /// <summary>
        /// Used by RES
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetWaitingWellIntervalStatus(ulong remainingTime)
        {
            // Can't send empty string, or system will not respond!
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(5, statusInfo);
        }

        /// <summary>
        /// Used by RES
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetWaitingFilterIntervalStatus(ulong remainingTime)
        {
            // Can't send empty string, or system will not respond!
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(6, statusInfo);
        }

        /// <summary>
        /// Used by RES
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetWaitingKineticIntervalStatus(ulong remainingTime)
        {
            // Can't send empty string, or system will not respond!
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(7, statusInfo);
        }

        /// <summary>
        /// Used by RES / DES / DMI / DME
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetWaitingGroupIntervalStatus(ulong remainingTime)
        {
            // Can't send empty string, or system will not respond!
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(8, statusInfo);
        }

        /// <summary>
        /// Used by WAIT / WAITX
        /// </summary>
        /// <param name="timer"></param>
        /// <param name="remainingTime"></param>
        private void SetWaitingTimerStatus(uint timer, ulong remainingTime)
        {
            string statusInfo = FormatSre9StatusInfo(timer, remainingTime);
            SetCurrentStatus(9, statusInfo);
        }

        /// <summary>
        /// Used by TRAY
        /// </summary>
        private void SetExecutingDriftCompensationStatus()
        {
            SetCurrentStatus(10, null);
        }

        /// <summary>
        /// Used by WAIT
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetShakingStatus(ulong remainingTime)
        {
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(11, statusInfo);
        }

        /// <summary>
        /// Used by DES / DMI / DME
        /// </summary>
        /// <param name="dispenser"></param>
        /// <param name="endTime"></param>
        /// <param name="row"></param>
        /// <param name="column"></param>
        private void SetCompletedDispensingStatus(uint dispenser, ulong endTime, uint row, uint column)
        {
            string statusInfo = FormatSre12StatusInfo(dispenser, endTime, row, column);
            SetCurrentStatus(12, statusInfo);
        }

        /// <summary>
        /// Used by WASH
        /// </summary>
        private void SetWashingDispensersStatus()
        {
            SetCurrentStatus(13, null);
        }

        /// <summary>
        /// Used by WAITX
        /// </summary>
        /// <param name="remainingTime"></param>
        private void SetWaitingSynchronizationTimeStatus(ulong remainingTime)
        {
            string statusInfo = FormatGenericSreStatusInfo(remainingTime);
            SetCurrentStatus(14, statusInfo);
        }

        #region Persistent calibration management

        /// <summary>
        /// Used by SMA
        /// </summary>
        /// <param name="collection"></param>
        private void SetAutoCalibrationMethods(IEnumerable<int> collection)
        {
            // The set is replaced as a whole, not merged. Duplicate IDs in the input collapse into
            // one entry.
            _autoCalibrationMethods.Clear();
            _autoCalibrationMethods.UnionWith(collection);
        }

        /// <summary>
        /// Used by SMA
        /// </summary>
        private void ClearAutoCalibrationMethods()
        {
            _autoCalibrationMethods.Clear();
        }

        /// <summary>
        /// Used by CAL
        /// </summary>
        /// <returns></returns>
        private int[] GetEffectiveAutoCalibrationMethods()
        {
            HashSet<int> effectiveSet = new HashSet<int>(_autoCalibrationMethods);
            // The selected measurement method is always included, even if it is not in the
            // auto-calibration set. The set removes duplicates when it is already there.
            effectiveSet.Add(_selectedMeasurementMethod);

            return effectiveSet.ToArray();
        }

        /// <summary>
        /// Used by CAL / FCA
        /// </summary>
        /// <param name="measurementMethodId"></param>
        private bool IsPersistentCalibration(int measurementMethodId)
        {
            return (_autoCalibrationMethods.Contains(measurementMethodId));
        }

        #endregion

        #region Calibration management

        /// <summary>
        /// Used by CAL / FCA / REA
        /// </summary>
        /// <param name="measurementMethodId"></param>
        /// <returns></returns>
        private CalibrationInfo GetCalibrationInfo(int measurementMethodId)
        {
            CalibrationInfo calibrationInfo;
            if (_calibrations.TryGetValue(measurementMethodId, out calibrationInfo))
            {
                return calibrationInfo;
            }

            return null;
        }

        /// <summary>
        /// Used by CAL
        /// </summary>
        /// <param name="measurementMethodId"></param>
        /// <param name="when"></param>
        /// <param name="resultValues"></param>
        private void CalibrateNow(int measurementMethodId, DateTime when, IEnumerable<double> resultValues)
        {
            CalibrationInfo calibrationInfo = GetCalibrationInfo(measurementMethodId);
            if (calibrationInfo != null)
            {
                calibrationInfo.LastCalibration = when;
                calibrationInfo.ResultValues = resultValues.ToArray();
            }
            else
            {
                calibrationInfo = new CalibrationInfo(measurementMethodId);
                calibrationInfo.LastCalibration = when;
                calibrationInfo.ResultValues = resultValues.ToArray();
                _calibrations.Add(measurementMethodId, calibrationInfo);
            }
        }

        /// <summary>
        /// Used by FCA
        /// </summary>
        /// <param name="measurementMethodId"></param>
        private void InvalidateCalibration(int measurementMethodId)
        {
            _calibrations.Remove(measurementMethodId);
        }

        /// <summary>
        /// Used by SMA
        /// </summary>
        private void ClearCalibrations()
        {
            _calibrations.Clear();
        }

        /// <summary>
        /// Used by SPM
        /// </summary>
        /// <param name="currentMeasurementMethodId"></param>
        private void CleanUpCalibrations(int currentMeasurementMethodId)
        {
            // Determine which calibrations that should be invalidated
            List<int> keysToRemove = new List<int>();
            foreach (var calibrationInfo in _calibrations.Values)
            {
                int measurementMethodId = calibrationInfo.MeasurementMethodId;
                if (measurementMethodId != currentMeasurementMethodId && !IsPersistentCalibration(measurementMethodId))
                {
                    keysToRemove.Add(measurementMethodId);
                }
            }

            // Invalidate all of these calibrations
            foreach (int key in keysToRemove)
            {
                InvalidateCalibration(key);
            }
        }

        /// <summary>
        /// Used by DPA
        /// </summary>
        /// <param name="measurementMethodId"></param>
        /// <returns></returns>
        private TimeSpan GetCalibrationValidityTime(int measurementMethodId)
        {
            MeasurementMethodInfo measurementMethod = GetMeasurementMethod(measurementMethodId);
            if (measurementMethod != null)
            {
                return measurementMethod.CalibrationValidityTime;
            }
            else
            {
                // An unknown method reports a zero validity time instead of failing.
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Used by CAL / PAS
        /// </summary>
        /// <param name="measurementMethodId"></param>
        /// <returns></returns>
        private DateTime GetCalibrationValidityEndTime(int measurementMethodId)
        {
            CalibrationInfo calibrationInfo = GetCalibrationInfo(measurementMethodId);
            if (calibrationInfo != null)
            {
                MeasurementMethodInfo measurementMethodInfo = GetMeasurementMethod(measurementMethodId);
                if (measurementMethodInfo != null)
                {
                    return GetEndTime(calibrationInfo.LastCalibration, measurementMethodInfo.CalibrationValidityTime);
                }
            }

            // MinValue means no calibration or no known method. IsCalibrationValid then reports
            // false for any later time.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Used by CAL / PAS
        /// </summary>
        /// <param name="measurementMethodId"></param>
        /// <param name="when"></param>
        /// <returns></returns>
        private bool IsCalibrationValid(int measurementMethodId, DateTime @when)
        {
            // Validity is strict: at the exact end time the calibration already counts as expired.
            return (GetCalibrationValidityEndTime(measurementMethodId) > @when);
        }

        #endregion

        #region DIA / DIE

        /// <summary>
        /// Used by TEST/RESET/ERA/STO
        /// </summary>
        private void InitializeDispenserParameters()
        {
            IEnumerable<DispenserInfo> allNv = GetAllNonVolatileDispenserParameters();

            List<DispenserInfo> newSet = new List<DispenserInfo>();
            foreach (DispenserInfo nvInfo in allNv)
            {
                // Each entry is copied into a new DispenserInfo. Later changes to the current
                // parameters then do not alter the non-volatile set they were loaded from.
                DispenserInfo info = new DispenserInfo(nvInfo.DispenserId);
                CopyDispenserInfo(nvInfo, info);
                newSet.Add(info);
            }

            SetDispenserParameters(newSet);
        }

        /// <summary>
        /// Used by DIA / DIE / DES / WASH / DMI / DME
        /// </summary>
        /// <param name="dispenserId"></param>
        /// <returns></returns>
        private DispenserInfo GetDispenserParameters(int dispenserId)
        {
            DispenserInfo info;
            if (_currentDispenserParameters.TryGetValue(dispenserId, out info))
            {
                return info;
            }

            return null;
        }

        /// <summary>
        /// Used by DIA
        /// </summary>
        /// <returns></returns>
        private IEnumerable<DispenserInfo> GetAllDispenserParameters()
        {
            return _currentDispenserParameters.Values;
        }

        /// <summary>
        /// Used by DIA / DIE / PAS / UFD
        /// </summary>
        /// <param name="collection"></param>
        private void SetDispenserParameters(IEnumerable<DispenserInfo> collection)
        {
            _currentDispenserParameters.Clear();
            foreach (DispenserInfo info in collection)
            {
                // Dictionary.Add throws on a duplicate dispenser ID. The collection must hold each
                // ID only once.
                _currentDispenserParameters.Add(info.DispenserId, info);
            }
        }

        /// <summary>
        /// Used by DPA / TEST / RESET / ERA / STO / PAS / UFD
        /// </summary>
        /// <param name="collection"></param>
        private void SetDispenserModules(IEnumerable<DispenserModule> collection)
        {
            _dispensers.Clear();
            foreach (DispenserModule module in collection)
            {
                // Duplicate module IDs also throw here, after the old modules have already been
                // cleared.
                _dispensers.Add(module.DispenserId, module);
            }
        }

        /// <summary>
        /// Used by PAS
        /// </summary>
        private void ClearDispenserParameters()
        {
            _currentDispenserParameters.Clear();
        }

        #endregion

        #region TRF

        /// <summary>
        /// Used by TRF / DPA
        /// </summary>
        /// <param name="collection"></param>
        private void SetTrfTimings(IEnumerable<TrfTimingItem> collection)
        {
            _trfTimings.Clear();
            _trfTimings.AddRange(collection);
        }

        /// <summary>
        /// Used by TRF
        /// </summary>
        private void ClearTrfTimings()
        {
            _trfTimings.Clear();
        }

        #endregion

        /// <summary>
        /// Used by TEM
        /// </summary>
        /// <returns></returns>
        private string[] GetTemResponseData()
        {
            decimal[] sensorTemperatures = GetSensorTemperatures();
            return GetTemResponseData(sensorTemperatures);
        }

        /// <summary>
        /// Used by DPA / GetSensorTemperatures
        /// </summary>
        /// <returns></returns>
        private decimal GetCurrentTemperature()
        {
            // If no setpoint, give current ambient temperature
            return _targetTemperature != null ? _targetTemperature.Value : 20;
        }

        /// <summary>
        /// Used by TEM / SWEAR
        /// </summary>
        /// <returns></returns>
        private decimal[] GetSensorTemperatures()
        {
            decimal hsTemperature = GetCurrentTemperature();
            decimal ambientTemperature = 20;

            return CreateSensorTemperatures(hsTemperature, ambientTemperature);
        }

        #region Command Processors - BWS

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool ValidateBwsArguments(string[] args)
        {
            // Arguments are ignored by sensor
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Command BWS
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessBwsCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            // Parse cavity bool value
            uint cavityValue;
            // Only the first argument has to be a valid unsigned integer. The second is parsed but
            // never checked, and neither value is used afterwards.
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out cavityValue))
            {
                return CommandProcessorStatus.Failed;
            }

            // Parse well bool value
            uint wellValue;
            uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out wellValue);

            return CommandProcessorStatus.Completed;
        }

        #endregion

        #region Command Processors - CAL

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessCalCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            MeasurementMethodInfo measurement = GetMeasurementMethod(_selectedMeasurementMethod);
            if (measurement == null)
            {
                throw new CriticalDeviceException("Cannot find selected measurement method.");
            }

            // Setup context for processing
            CalibrationState state = CreateCalibrationState(measurement, processingInfo.CommandInfo.CommandName);

            // Assemble work iterator
            processingInfo.WorkIterator = BrimerelDevice.CreateWorkIterator(DoProcessCalibration, processingInfo);
            processingInfo.Context = state;

            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ContinueCalCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        #endregion

        #region Command Processors - CHK

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessChkCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            // CHK always succeeds and has no side effects.
            return CommandProcessorStatus.Completed;
        }

        #endregion

        #region Command Processors - DIS

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool ValidateDisArguments(string[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessDisCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            // Parse dispenser value
            uint iDispenser;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out iDispenser))
            {
                return CommandProcessorStatus.Failed;
            }

            // Parse volume value
            uint iVolume;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out iVolume))
            {
                return CommandProcessorStatus.Failed;
            }

            // Check that dispenser is installed
            if (!IsDispenserInstalled((int)iDispenser))
            {
                return CommandProcessorStatus.Failed;
            }

            // Obtain the selected movement type
            MovementTypeInfo movementInfo = GetMovementType(_measurementMovementType);
            if (movementInfo == null)
            {
                // A missing movement type is treated as a corrupt device state, not a command
                // error, so it throws instead of returning Failed.
                throw new CriticalDeviceException("Cannot find selected movement type.");
            }

            // Setup context for processing
            DispensingState state = CreateDispensingState(movementInfo);
            state.Dispenser = (int)iDispenser;
            state.Volume = (int)iVolume;

            // Assemble work iterator
            processingInfo.WorkIterator = BrimerelDevice.CreateWorkIterator(DoProcessDisCommand, processingInfo);
            processingInfo.Context = state;

            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ContinueDisCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="state"></param>
        private IEnumerable<WorkStatus> DoProcessDisCommand(WorkState<Timeslice> state)
        {
            CommandProcessingInfo processingInfo = (CommandProcessingInfo)state.Context;
            DispensingState dispensingState = (DispensingState)processingInfo.Context;

            SetDispensingStatus();
            // Each pass of the outer loop starts a new well group; the inner do-while then fills
            // it with up to WellGroupSize active wells. Example: with a group size of 4 and 10
            // active wells, the groups hold 4, 4 and 2 wells.
            while (dispensingState.WellIterator.MoveNextPoint())
            {
                dispensingState.CurrentWellCount = 0;
                do
                {
                    dispensingState.CurrentWell = dispensingState.WellIterator.CurrentPoint;
                    // Wells with no active measurement points are passed over and do not count
                    // toward the group size. If no point is active anywhere, the command completes
                    // without writing a single response line.
                    if (dispensingState.MeasurementPoints.ContainsActiveMeasurementPoints(dispensingState.CurrentWell.X, dispensingState.CurrentWell.Y))
                    {
                        // This line is required to make the -SRE- response line send during a well group...
                        yield return StartWaitDurationTask(state, processingInfo, 100.0.MilliSeconds());

                        // Write dispense result
                        ulong systemTickCount = GetSystemTickCount(state.Args.CurrentTime);
                        // Arguments are sent as row then column, so Y comes before X here, while
                        // the active-point check above takes X first.
                        string[] responseData = GetDisResponseData((uint)dispensingState.Dispenser, systemTickCount,
                                (uint)dispensingState.CurrentWell.Y, (uint)dispensingState.CurrentWell.X);
                        base.WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);

                        // Only wells that produced a response are counted, so an inactive well
                        // never closes a well group early.
                        dispensingState.CurrentWellCount = dispensingState.CurrentWellCount + 1;
                    }
                }
                // The group-size test comes first, so the iterator only advances while the group
                // still has room. The outer loop's MoveNextPoint then supplies the first well of
                // the next group without skipping one.
                while (dispensingState.CurrentWellCount < dispensingState.WellGroupSize &&
                       dispensingState.WellIterator.MoveNextPoint());
            }

            SetIdleStatus();
            yield return WorkStatus.Completed;
        }

        #endregion

        #region Command Processors - DME

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessDmeCommand(CommandProcessingInfo processingInfo,
            bool continuation, Timeslice timeslice)
        {
            // Try to parse and validate all -DMI- parameters
            List<DMEDispenseParm> dmeSequence = new List<DMEDispenseParm>();
            if (!TryParseDmeArguments(processingInfo.CommandInfo.Arguments, dmeSequence))
            {
                return CommandProcessorStatus.Failed;
            }

            // A sequence is any DME request with more than one dispense entry. Every entry in a
            // sequence has to carry an iteration number.
            bool sequence = dmeSequence.Count > 1;
            foreach (DMEDispenseParm parms in dmeSequence)
            {
                // Check that dispenser is installed
                if (!IsDispenserInstalled((int)parms.Dispenser))
                {
                    return CommandProcessorStatus.Failed;
                }

                // Iteration not applicable for reads with one flashing
                if (parms.Iteration != null)
                {
                    // Iterations are 1-based and cannot go past the kinetic count set for the
                    // measurement. A valid iteration skips the single-dispense check below.
                    if (parms.Iteration.Value >= 1 && parms.Iteration.Value <= _measurementKineticCount)
                    {
                        continue;
                    }

                    return CommandProcessorStatus.Failed;
                }

                // Without Iteration you can only do one dispense
                if (sequence)
                {
                    // An entry without an iteration is only accepted when it is the sole entry in
                    // the request.
                    return CommandProcessorStatus.Failed;
                }
            }

            // Obtain the selected method
            MeasurementMethodInfo info = GetMeasurementMethod(_selectedMeasurementMethod);
            if (info == null)
            {
                throw new CriticalDeviceException("Cannot find selected measurement method.");
            }

            // Obtain the selected movement type
            MovementTypeInfo movementInfo = GetMovementType(_measurementMovementType);
            if (movementInfo == null)
            {
                throw new CriticalDeviceException("Cannot find selected movement type.");
            }

            // Setup context for processing
            MeasurementState state = CreateMeasurementState(info, movementInfo);
            // This turns a plain measurement into a dispense-and-measure run. The dispense list
            // and report callbacks set below are used by the same DoProcessMeasurement loop that
            // ordinary measurements go through.
            state.EnableDispense = true;
            state.DMEReportDispense = DMEReportDispense;
            state.DMEReportDispenseEnd = DMEReportDispenseAtEnd;
            List<DMEDispense> dispenses = new List<DMEDispense>();
            foreach (DMEDispenseParm parm in dmeSequence)
            {
                // This converts the 1-based iteration to a 0-based index. An entry without an
                // iteration dispenses in the first iteration, so iteration 3 becomes index 2 and
                // no iteration becomes index 0.
                int iteration = parm.Iteration != null ? (int)parm.Iteration.Value - 1 : 0;
                dispenses.Add(new DMEDispense((int)parm.Dispenser, (int)parm.Volume, iteration));
            }
            state.Dispenses = dispenses;

            // Assemble work iterator
            processingInfo.WorkIterator = BrimerelDevice.CreateWorkIterator(DoProcessMeasurement, processingInfo);
            processingInfo.Context = state;

            // Hook into regular command processing
            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ContinueDmeCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            return ProcessIterativeCommand(processingInfo, timeslice);
        }

        #endregion

        #region Command Processors - EAK

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessEakCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            ClearPendingErrors();

            return CommandProcessorStatus.Completed;
        }

        #endregion

        #region Command Processors - EMP

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool ValidateEmpArguments(string[] args)
        {
            if (args.Length != 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessEmpCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            // Parse dispenser value
            uint iDispenser;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out iDispenser))
            {
                return CommandProcessorStatus.Failed;
            }

            // Parse count value
            uint iCount;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out iCount))
            {
                return CommandProcessorStatus.Failed;
            }

            // Check that dispenser is installed
            if (!IsDispenserInstalled((int)iDispenser))
            {
                return CommandProcessorStatus.Failed;
            }

            // EMP only validates its arguments and completes immediately. The count is not used.
            return CommandProcessorStatus.Completed;
        }

        #endregion

        #region Command Processors - FIL

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool ValidateFilArguments(string[] args)
        {
            if (args.Length < 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="processingInfo"></param>
        /// <param name="continuation"></param>
        /// <param name="timeslice"></param>
        /// <returns></returns>
        private CommandProcessorStatus ProcessFilCommand(CommandProcessingInfo processingInfo, bool continuation,
            Timeslice timeslice)
        {
            MeasurementMethodInfo info = GetMeasurementMethod(_selectedMeasurementMethod);

            if (info == null)
            {
                throw new CriticalDeviceException("Cannot find selected measurement method.");
            }

            // Parse wavelengths
            int iIndex = 0;
            List<WavelengthItem> wavelengths = new List<WavelengthItem>();
            // Each parser call consumes iNumArgs arguments, and the next wavelength starts where
            // the last one ended. The do-while always parses at least once, which the
            // at-least-one-argument validation allows. A parser failure rejects the whole FIL
            // command, so nothing is stored.
            do
            {
                WavelengthItem item;
                int iNumArgs;
                if (!info.WavelengthParser(processingInfo.CommandInfo.Arguments, iIndex, out item, out iNumArgs))
                {
                    // Invalid syntax
                    return CommandProcessorStatus.Failed;
                }

                wavelengths.Add(item);
                iIndex += iNumArgs;
            }
            while (iIndex < processingInfo.CommandInfo.Arguments.Length);

            // Only one spectrum is allowed
            bool bFirstIsSpectrum = false;
            // A scanning wavelength (a spectrum) is only allowed as the only item. If the first
            // item scans, any second item fails. A scan in any later position also fails, even
            // when the first item is a fixed wavelength.
            for (int i = 0; i < wavelengths.Count; i++)
            {
                if (i > 0)
                {
                    if (bFirstIsSpectrum || IsWavelengthScanning(wavelengths[i]))
                    {
                        return CommandProcessorStatus.Failed;
                    }
                }
                else
                {
                    if (IsWavelengthScanning(wavelengths[i]))
                    {
                        bFirstIsSpectrum = true;
                    }
                }
            }

            // Check that all filters are usable
            foreach (var wavelength in wavelengths)
            {
                if (IsFilterMeasurement(wavelength))
                {
                    if (!ValidateFilters(wavelength))
                    {
                        return CommandProcessorStatus.Failed;
                    }
                }
            }

            // Update wavelengths
            SetMeasurementWavelengths(wavelengths);

            return CommandProcessorStatus.Completed;
        }

        #endregion

        #region Command Processors - GET

        /// <summary>
        /// 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool ValidateGetArguments(string[] args)
        {
            // GET accepts any number of arguments, including none.
            return true;
        }
        #endregion
    }
}
