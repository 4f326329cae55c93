using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MIP.Platform.Core.Extensions;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
    {
    #region Constants

        private const string FiltersSectionHeader = "[Filters]";
        private const string DispenserParametersSectionHeader = "[DispenserParameters]";
        private const string DispenserModulesSectionHeader = "[DispenserModules]";

        private const string UserParameterSeparator = "=";
        private const string WavelengthRangeSeparator = "-";

        private const string InstalledLumiSensParameterName = "InstalledLumiSens";
        private const string LumiSensSerialNumber = "LS-0001";

        /// <summary>
        /// How long a calibration stays valid, the same for every method.
        /// </summary>
        private static readonly TimeSpan CalibrationValidityTime = TimeSpan.FromHours(1);

    #endregion

    #region Measurement methods

        /// <summary>
        /// One method for each measurement processor. Method 0 is selected at start; method 2 is
        /// the photometric one.
        /// </summary>
        private void ConfigureMeasurementMethods()
        {
            AddMeasurementMethod(new MeasurementMethodInfo(0, TryParseWavelengthExEmMonochromator, ProcessMeasurementFluoro, ProcessCalibration, ResultGeneratorFluoro.GetResult, CalibrationValidityTime));
            AddMeasurementMethod(new MeasurementMethodInfo(1, TryParseWavelengthExEmMonochromator, ProcessMeasurementTrfDecay, ProcessCalibration, ResultGeneratorFluoro.GetResult, CalibrationValidityTime));
            AddMeasurementMethod(new MeasurementMethodInfo(PhotometricMeasurement, TryParseWavelengthExMonochromator, ProcessMeasurementPhoto, ProcessCalibrationPhoto, ResultGeneratorPhoto.GetResult, CalibrationValidityTime));
            AddMeasurementMethod(new MeasurementMethodInfo(3, TryParseWavelengthEmFilter, ProcessMeasurementLumino, ProcessCalibration, ResultGeneratorLumino.GetResult, CalibrationValidityTime));
            AddMeasurementMethod(new MeasurementMethodInfo(4, TryParseWavelengthEmMonochromator, ProcessMeasurementLumino, ProcessCalibration, ResultGeneratorLumino.GetResult, CalibrationValidityTime));
            AddMeasurementMethod(new MeasurementMethodInfo(5, TryParseWavelengthExEmMonochromator, ProcessMeasurementFluoroPolarization, ProcessCalibrationFluoroPolarization, ResultGeneratorFluoro.GetResult, CalibrationValidityTime));
        }

        /// <summary>
        /// The reading scaled by the selected method's calibration value, when it has one.
        /// </summary>
        protected double GetResultOutputValue(MeasurementResult result)
        {
            CalibrationInfo calibrationInfo = GetCalibrationInfo(_selectedMeasurementMethod);
            if (calibrationInfo != null && calibrationInfo.ResultValues.Length > 0)
            {
                return result.Value * calibrationInfo.ResultValues[0];
            }

            return result.Value;
        }

        /// <summary>
        /// The polarization G-factor from the method's vertical and horizontal calibration values,
        /// 1 when it is not calibrated.
        /// </summary>
        private float GetPolarizationGFactor(int measurementMethodId)
        {
            CalibrationInfo calibrationInfo = GetCalibrationInfo(measurementMethodId);
            if (calibrationInfo != null && calibrationInfo.ResultValues.Length > 1)
            {
                return (float)(calibrationInfo.ResultValues[0] / calibrationInfo.ResultValues[1]);
            }

            return 1.0f;
        }

        /// <summary>
        /// DME: dispenses into the current well before it is measured, in the kinetic iteration
        /// that each dispense names. A report is written at once, or handed back in
        /// <paramref name="args"/> to be written after the measurement.
        /// </summary>
        private IEnumerable<WorkStatus> CreateProcessDispensesTask(WorkState<Timeslice> state, object context, object args)
        {
            CommandProcessingInfo processingInfo = (CommandProcessingInfo)context;
            MeasurementState measurementState = (MeasurementState)processingInfo.Context;
            List<string[]> dispenseReports = (List<string[]>)args;

            if (measurementState.EnableDispense)
            {
                foreach (DMEDispense dispense in measurementState.Dispenses.Where(item => item.Iteration == measurementState.KineticIteration))
                {
                    // A dispense takes as long as one well of DIS.
                    yield return StartWaitDurationTask(state, processingInfo, 100.0.MilliSeconds());

                    Point well = measurementState.WellIterator.CurrentPoint;
                    string[] responseData = GetDMEDisResponseData((uint)dispense.Dispenser, GetSystemTickCount(state.Args.CurrentTime), (uint)well.Y, (uint)well.X);
                    if (measurementState.DMEReportDispense)
                    {
                        WriteResponseData(processingInfo.CommandInfo.CommandName, responseData);
                    }
                    else if (measurementState.DMEReportDispenseEnd)
                    {
                        dispenseReports.Add(responseData);
                    }
                }
            }

            yield return WorkStatus.Completed;
        }

    #endregion

    #region Command Processors - BOOT, FCA, PCA

        private CommandProcessorStatus ProcessBootCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // A restart of the simulated device is a reset.
            return ProcessRstCommand(processingInfo, continuation, timeslice);
        }

        /// <summary>
        /// Forgets the calibrations, except those of the persistent methods.
        /// </summary>
        private CommandProcessorStatus ProcessFcaCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            foreach (int measurementMethodId in _calibrations.Keys.ToArray())
            {
                if (!IsPersistentCalibration(measurementMethodId))
                {
                    InvalidateCalibration(measurementMethodId);
                }
            }

            return CommandProcessorStatus.Completed;
        }

        private CommandProcessorStatus ProcessPcaCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // The photometric calibration needs nothing from the simulated device.
            return CommandProcessorStatus.Completed;
        }

    #endregion

    #region Command Processors - WAI

        private CommandProcessorStatus ContinueWaiCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            return ProcessIterativeCommand(processingInfo, timeslice);
        }

    #endregion

    #region Command Processors - WRI

        private bool ValidateWriArguments(string[] args)
        {
            // Data size, hexadecimal address and value.
            return args.Length == 3;
        }

        /// <summary>
        /// Writes a byte or a word of the internal memory that REA reads. Like REA, an argument
        /// that does not parse, or a value too large for the size, ends the command with no change.
        /// </summary>
        private CommandProcessorStatus ProcessWriCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            DataSize dataSize;
            if (!TryParseDataSize(processingInfo.CommandInfo.Arguments[0], out dataSize))
            {
                return CommandProcessorStatus.Success;
            }

            uint memoryAddress;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out memoryAddress))
            {
                return CommandProcessorStatus.Success;
            }

            uint value;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return CommandProcessorStatus.Success;
            }

            if (dataSize == DataSize.Byte && value <= byte.MaxValue)
            {
                WriteInternalMemoryByte(memoryAddress, (byte)value);
            }
            else if (dataSize == DataSize.Word && value <= ushort.MaxValue)
            {
                WriteInternalMemoryWord(memoryAddress, (ushort)value);
            }

            return CommandProcessorStatus.Success;
        }

    #endregion

    #region Command Processors - WSH

        private bool ValidateWshArguments(string[] args)
        {
            // The dispenser to wash.
            return args.Length == 1;
        }

        private CommandProcessorStatus ProcessWshCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            uint dispenser;
            if (!uint.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out dispenser))
            {
                return CommandProcessorStatus.Failed;
            }

            if (!IsDispenserInstalled((int)dispenser))
            {
                return CommandProcessorStatus.Failed;
            }

            return CommandProcessorStatus.Completed;
        }

    #endregion

    #region Command Processors - acknowledged only

        // These commands move or adjust hardware that the simulated device does not have; like
        // CHK, they only acknowledge.
        private CommandProcessorStatus ProcessFxyCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessHexCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessMo1Command(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessMo2Command(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessMo3Command(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessMovCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessPosCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessRawCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessRfsCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessScaCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessSfsCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessSynCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

        private CommandProcessorStatus ProcessSyrCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice) => ProcessChkCommand(processingInfo, continuation, timeslice);

    #endregion

    #region Reports

        /// <summary>
        /// Device info: name, software version and serial number.
        /// </summary>
        private IEnumerable<string> GenerateRep0Content(int sectionId)
        {
            yield return string.Join(" ", GetVerResponseData(CurrentInfo.DeviceName, CurrentInfo.EmbeddedSoftwareVersion, CurrentInfo.SerialNumber));
        }

        /// <summary>
        /// Measurement methods: the supported ids, the selected one, then whether auto calibration
        /// is on, followed by its methods.
        /// </summary>
        private IEnumerable<string> GenerateRep1Content(int sectionId)
        {
            yield return string.Join(" ", GetSupportedMeasurementMethods());
            yield return _selectedMeasurementMethod.ToString(CultureInfo.InvariantCulture);
            yield return string.Join(" ", new[] { _autoCalibrationEnabled ? 1 : 0 }.Concat(_autoCalibrationMethods));
        }

        /// <summary>
        /// Defined filters (LFI), in the configuration file's form.
        /// </summary>
        private IEnumerable<string> GenerateRep2Content(int sectionId)
        {
            return GetAllFilters().Select(SerializeFilterInfo);
        }

        /// <summary>
        /// Dispenser modules with their current parameters (PAR 1, SET 7) and effective tip position.
        /// </summary>
        private IEnumerable<string> GenerateRep4Content(int sectionId)
        {
            return GetAllDispenserModules().Select(module => SerializeDispenserInfo(GetEffectiveDispenserInfo(GetDispenserParameters(module.DispenserId), module)));
        }

        /// <summary>
        /// Plate geometry (PLA), in the order of its arguments.
        /// </summary>
        private IEnumerable<string> GenerateRep8Content(int sectionId)
        {
            yield return FormatInvariantCulture("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9}", _plateTopLeftWellX, _plateTopLeftWellY, _plateBottomRightWellX, _plateBottomRightWellY,
                _plateColumns, _plateRows, _plateWellXPoints, _plateWellYPoints, _platePointDistance, _plateDispenseOffset);
        }

        /// <summary>
        /// Measurement settings (SET 0), in the order of its arguments, times in milliseconds.
        /// </summary>
        private IEnumerable<string> GenerateRep9Content(int sectionId)
        {
            yield return FormatInvariantCulture("{0} {1} {2} {3} {4} {5} {6} {7} {8}", _measurementWellGroupSize, _measurementMovementType, FormatMilliseconds(_measurementLagTime),
                FormatMilliseconds(_measurementWellInterval), FormatMilliseconds(_measurementFilterInterval), _measurementKineticCount, FormatMilliseconds(_measurementKineticInterval),
                FormatMilliseconds(_measurementSamplingTime), FormatMilliseconds(_measurementWellGroupInterval));
        }

        /// <summary>
        /// Plate movement (SET 1): acceleration, speed and settle delay in milliseconds.
        /// </summary>
        private IEnumerable<string> GenerateRep20Content(int sectionId)
        {
            yield return FormatInvariantCulture("{0} {1} {2}", _plateMovementAcceleration, _plateMovementSpeed, FormatMilliseconds(_plateMovementSettleDelay));
        }

        /// <summary>
        /// Measurement wavelengths (FIL): excitation and emission of each pair, 0 for none.
        /// </summary>
        private IEnumerable<string> GenerateRep24Content(int sectionId)
        {
            return GetAllWavelengthPairs(_measurementWavelengths)
                .Select(pair => FormatInvariantCulture("{0} {1}", pair.ExcitationValue ?? NoFilterValue, pair.EmissionValue ?? NoFilterValue));
        }

        /// <summary>
        /// Calibrations (CAL), each as its CAL line: value, tick count, method id and further values.
        /// </summary>
        private IEnumerable<string> GenerateRep31Content(int sectionId)
        {
            return _calibrations.Values.Select(calibration => string.Join(" ", GetCalResponseData(calibration.ResultValues.Select(Convert.ToSingle).ToArray(),
                GetSystemTickCount(calibration.LastCalibration), (uint)calibration.MeasurementMethodId)));
        }

        /// <summary>
        /// TRF timings (SET 8): delay and integration time of each.
        /// </summary>
        private IEnumerable<string> GenerateRep37Content(int sectionId)
        {
            return _trfTimings.Select(timing => FormatInvariantCulture("{0} {1}", timing.DelayTime, timing.IntegrationTime));
        }

        /// <summary>
        /// Temperature (TEM): target and reporting interval in milliseconds, 0 for none.
        /// </summary>
        private IEnumerable<string> GenerateRep39Content(int sectionId)
        {
            if (_targetTemperature != null || _temperatureReportingInterval != null)
            {
                yield return FormatInvariantCulture("{0} {1}", FormatTemperature(_targetTemperature ?? 0), FormatMilliseconds(_temperatureReportingInterval ?? TimeSpan.Zero));
            }
        }

        /// <summary>
        /// Background shake (SHA mode 0): duration, on and off time in milliseconds, then the two
        /// further values and the mode.
        /// </summary>
        private IEnumerable<string> GenerateRep40Content(int sectionId)
        {
            ShakeParameters parameters = _backgroundShakeParameters;
            if (parameters != null)
            {
                yield return FormatInvariantCulture("{0} {1} {2} {3} {4} {5}", FormatMilliseconds(parameters.Duration), FormatMilliseconds(parameters.OnTime),
                    FormatMilliseconds(parameters.OffTime), parameters.Diameter, parameters.Speed, (int)parameters.ShakeMode);
            }
        }

        private static string FormatMilliseconds(TimeSpan value)
        {
            return ((long)value.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
        }

    #endregion
    }
}
