/*
 * Simulates a plate-reader device as a BrimerelDevice that also serves as its own
 * ISimulatorDeviceControl. The State region holds protocol status codes, integer-keyed registries
 * and the plate and measurement settings. InitializeState puts the volatile settings back to fixed
 * defaults and resets every result generator and any attached result provider. Static helpers
 * parse wavelength arguments, build measurement response records for format codes 0 to 4 through
 * FormatMeaResponseData, and produce calibration values in one iterator step. Non-volatile state
 * goes out as UTF-8 text in the order filters, dispenser parameters, dispenser modules, and comes
 * back in through DeserializeNonVolatileConfig, starting from DataFiles.DefaultConfig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;
using Brimerel.MIP.Reader.VarioskanFlash.Simulator.Properties;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
	public partial class VarioskanFlashDevice : BrimerelDevice, ISimulatorDeviceControl
	{
		#region State
		protected const int NoFilterValue = 0;

		/// <summary>
		/// GetTickInterval returns this for every device type, so the simulation advances in 10 ms
		/// ticks.
		/// </summary>
		private const int MillisecondsPerTick = 10;
		private const int TemperatureConversionFactor = 10;

		/// <summary>
		/// Error codes run from 1 to 3. Warning codes run from 100 to 105, then jump to 108.
		/// </summary>
		private const int InternalFirmwareError = 1;
		private const int InvalidCommandError = 2;
		private const int InvalidArgumentsError = 3;

		private const int LagTimeTimingWarning = 100;
		private const int WellIntervalTimingWarning = 101;
		private const int FilterIntervalTimingWarning = 102;
		private const int KineticIntervalTimingWarning = 103;
		private const int WellGroupIntervalTimingWarning = 104;
		private const int TimerExpiredWarning = 105;
		private const int NoOperationWarning = 108;

		/// <summary>
		/// InitializeState puts this value into _currentStatus.
		/// </summary>
		private const uint IdleState = 0;

		private const int PhotometricMeasurement = 2;

		private const int TipPositionNone = 0;
		private const int TipPositionF1 = 1;
		private const int TipPositionL1 = 2;
		private const int TipPositionL2 = 3;
		private const int TipPositionUnknown = 4;
		/// <summary>
		/// Each default tip position equals its plain counterpart plus 4: F1 is 1 and DefaultF1 is
		/// 5, L1 is 2 and DefaultL1 is 6, L2 is 3 and DefaultL2 is 7.
		/// </summary>
		private const int TipPositionDefaultF1 = 5;
		private const int TipPositionDefaultL1 = 6;
		private const int TipPositionDefaultL2 = 7;

		/// <summary>
		/// The selector values 0 to 4 lie below the explicit voltage bounds of 200 to 1250 declared
		/// next, so the two numeric ranges never overlap.
		/// </summary>
		private const int DefaultPmtVoltageValue = 0;
		private const int LowDynamicRangeValue = 1;
		private const int MediumLowDynamicRangeValue = 2;
		private const int MediumHighDynamicRangeValue = 3;
		private const int HighDynamicRangeValue = 4;

		private const int MinPmtVoltage = 200;
		private const int MaxPmtVoltage = 1250;

		private const uint LumiSensFlagsAddress = 0xd205;
		private const byte LumiSensFlagsValue = 0xfa;

		private const uint DefaultPlateTrayId = 333;

		/// <summary>
		/// Each generator pairs a value range with its own saturation predicate: 0 to 100 for
		/// fluorescence and luminescence, 0 to 3.99999 for photometry. InitializeState resets all
		/// three.
		/// </summary>
		protected readonly ResultGenerator ResultGeneratorFluoro = new ResultGenerator(0.0d, 100.0d, IsSaturatedResultFluoro);
		protected readonly ResultGenerator ResultGeneratorPhoto = new ResultGenerator(0.0d, 3.99999d, IsSaturatedResultPhoto);
		protected readonly ResultGenerator ResultGeneratorLumino = new ResultGenerator(0.0d, 100.0d, IsSaturatedResultLumino);

		private readonly Dictionary<int, MeasurementMethodInfo> _measurementMethods = new Dictionary<int, MeasurementMethodInfo>();
		private readonly HashSet<int> _filterPositions = new HashSet<int>();
		private readonly Dictionary<int, DispenserModule> _dispensers = new Dictionary<int, DispenserModule>();
		private readonly Dictionary<int, MovementTypeInfo> _movementTypes = new Dictionary<int, MovementTypeInfo>();

		/// <summary>
		/// InitializeState does not clear these registration maps directly. It only calls the Clear
		/// and Initialize helpers for wavelengths, calibrations, auto-calibration methods,
		/// dispenser parameters and TRF timings.
		/// </summary>
		private readonly Dictionary<int, ParameterRegistration> _nonVolatileParameterRegistrations = new Dictionary<int, ParameterRegistration>();
		private readonly Dictionary<int, ParameterRegistration> _volatileParameterRegistrations = new Dictionary<int, ParameterRegistration>();
		private readonly Dictionary<int, ReportRegistration> _reportRegistrations = new Dictionary<int, ReportRegistration>();
		/// <summary>
		/// Calibration values are drawn between 0.95 and 1.05 and consumed by the calibration
		/// processing methods below.
		/// </summary>
		private readonly ValueGenerator _calibrationResultGenerator = new ValueGenerator(0.95, 1.05);

		/// <summary>
		/// MaxErrorLogEntryCount supplies 100 as the size figure for this log, and subclasses may
		/// override it.
		/// </summary>
		private readonly List<ErrorLogEntry> _errorLog = new List<ErrorLogEntry>();

		private readonly Dictionary<string, UserParameter> _userParameters = new Dictionary<string, UserParameter>();
		private readonly Dictionary<int, FilterInfo> _filters = new Dictionary<int, FilterInfo>();
		private readonly Dictionary<int, DispenserInfo> _dispenserParameters = new Dictionary<int, DispenserInfo>();
		private readonly List<WavelengthItem> _measurementWavelengths = new List<WavelengthItem>();
		private readonly Dictionary<int, CalibrationInfo> _calibrations = new Dictionary<int, CalibrationInfo>();
		private readonly HashSet<int> _autoCalibrationMethods = new HashSet<int>();
		private readonly Dictionary<int, DispenserInfo> _currentDispenserParameters = new Dictionary<int, DispenserInfo>();
		private readonly List<TrfTimingItem> _trfTimings = new List<TrfTimingItem>();

		/// <summary>
		/// Set through ISimulatorDeviceControl.SetResultProvider and may be null.
		/// GetMeasurementResult then falls back to the method's own generator.
		/// </summary>
		private IResultProvider _resultProvider;

		/// <summary>
		/// Starts at DateTime.MinValue, and InitializeState sets it back to that value.
		/// </summary>
		private DateTime _lastTemperatureReport = DateTime.MinValue;

		/// <summary>
		/// A null value means nothing has been set. InitializeState nulls both this field and the
		/// reporting interval.
		/// </summary>
		private decimal? _targetTemperature;
		private TimeSpan? _temperatureReportingInterval;

		private ShakeParameters _backgroundShakeParameters;

		private uint _currentStatus;
		private string _statusInfo;

		/// <summary>
		/// The plate geometry fields default to a 12 by 8 plate with one measurement point per well
		/// in each direction. InitializeState reapplies these defaults.
		/// </summary>
		private int _plateTopLeftWellX;
		private int _plateTopLeftWellY;
		private int _plateBottomRightWellX;
		private int _plateBottomRightWellY;
		private int _plateColumns;
		private int _plateRows;
		private int _plateWellXPoints;
		private int _plateWellYPoints;
		private int _platePointDistance;
		private int _plateDispenseOffset;
		private MeasurementPointArray _measurementPoints;
		private int _measurementWellGroupSize;
		private int _measurementMovementType;
		private TimeSpan _measurementLagTime = TimeSpan.Zero;
		private TimeSpan _measurementWellInterval = TimeSpan.Zero;
		private TimeSpan _measurementFilterInterval = TimeSpan.Zero;
		private int _measurementKineticCount;
		private TimeSpan _measurementKineticInterval = TimeSpan.Zero;
		private TimeSpan _measurementSamplingTime = TimeSpan.Zero;
		private TimeSpan _measurementWellGroupInterval = TimeSpan.Zero;
		private int _plateMovementAcceleration;
		private int _plateMovementSpeed;
		private TimeSpan _plateMovementSettleDelay = TimeSpan.Zero;
		/// <summary>
		/// InitializeState does not reset this field, so it keeps its value across state resets.
		/// </summary>
		private bool _isLuminoModuleInstalled = true;

		private int _selectedMeasurementMethod;
		private bool _autoCalibrationEnabled;
		private bool _statusReportsEnabled;
		#endregion State

		public VarioskanFlashDevice(int deviceType)
			: base(deviceType)
		{
		}

		/// <summary>
		/// The device acts as its own controller, so the explicit interface members below are
		/// reached through this property.
		/// </summary>
		public override ISimulatorDeviceControl Controller => this;

		protected bool IsLuminoModuleInstalled => _isLuminoModuleInstalled;

		protected virtual int MaxErrorLogEntryCount => 100;

		protected virtual bool DMEReportDispense => false;

		protected virtual bool DMEReportDispenseAtEnd => true;

		/// <summary>
		/// Any reference is accepted, including null. Null makes measurements use generated results
		/// only.
		/// </summary>
		void ISimulatorDeviceControl.SetResultProvider(IResultProvider resultProvider)
		{
			_resultProvider = resultProvider;
		}

		/// <summary>
		/// Null is rejected before delegating. An empty sequence still passes through to
		/// SetPendingErrors.
		/// </summary>
		void ISimulatorDeviceControl.SetPendingStatus(IEnumerable<int> statusCodes)
		{
			if (statusCodes == null)
			{
				throw new ArgumentNullException(nameof(statusCodes));
			}
			SetPendingErrors(statusCodes);
		}

		/// <summary>
		/// The same null guard applies here before SetNextCommandStatus receives the codes.
		/// </summary>
		void ISimulatorDeviceControl.SetNextCommandStatus(IEnumerable<int> statusCodes)
		{
			if (statusCodes == null)
			{
				throw new ArgumentNullException(nameof(statusCodes));
			}
			SetNextCommandStatus(statusCodes);
		}

		/// <summary>
		/// This is an iterator, so nothing runs until the caller enumerates it. The first step
		/// draws one value, appends it to ResultValues, stamps the current simulation time, and
		/// completes.
		/// </summary>
		protected static IEnumerable<WorkStatus> ProcessCalibration(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, CalibrationState calibrationState)
		{
			var calibrationValue = calibrationState.ValueGenerator.GetValue();
			calibrationState.ResultValues.Add(calibrationValue);
			calibrationState.CalibrationTime = state.Args.CurrentTime;

			yield return WorkStatus.Completed;
		}

		/// <summary>
		/// Photometric calibration does not use the generator. It always appends exactly 1.0 and
		/// stamps the time.
		/// </summary>
		protected static IEnumerable<WorkStatus> ProcessCalibrationPhoto(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, CalibrationState calibrationState)
		{
			calibrationState.ResultValues.Add(1.0d);
			calibrationState.CalibrationTime = state.Args.CurrentTime;

			yield return WorkStatus.Completed;
		}

		protected static IEnumerable<WorkStatus> ProcessCalibrationFluoroPolarization(WorkState<Timeslice> state, CommandProcessingInfo processingInfo, CalibrationState calibrationState)
		{
			// For polarization, two values are returned
			for (var i = 0; i < 2; i++)
			{
				var calibrationValue = calibrationState.ValueGenerator.GetValue();
				calibrationState.ResultValues.Add(calibrationValue);
			}

			// The time is stamped once, after both values are appended, so both share one
			// calibration time.
			calibrationState.CalibrationTime = state.Args.CurrentTime;

			yield return WorkStatus.Completed;
		}

		/// <summary>
		/// Accepts three argument shapes: two plain wavelengths, consuming 2 arguments; a range, a
		/// wavelength and a filter, consuming 3; or a wavelength, a range and a filter, consuming
		/// 3. On success argsParsed tells the caller how far to advance. For example, with 5
		/// arguments and startIndex 3, only 2 remain, so only the two-wavelength shape can succeed.
		/// </summary>
		protected static bool TryParseWavelengthExEmMonochromator(string[] args, int startIndex, out WavelengthItem wavelength, out int argsParsed)
		{
			var remainingArgs = args.Length - startIndex;
			if (remainingArgs < 2)
			{
				// need at least two values
				wavelength = null;
				argsParsed = 0;
				return false;
			}

			var exValue = args[startIndex];
			var emValue = args[startIndex + 1];
			
			// When neither value is a range, only two arguments are read, even if a third is
			// present.
			if (!IsWavelengthRange(exValue) && !IsWavelengthRange(emValue))
			{
				// two wavelengths
				var excitationWavelength = GetWavelengthSelector(exValue);
				if (excitationWavelength == null)
				{
					wavelength = null;
					argsParsed = 0;
					return false;
				}
				
				var emissionWavelength = GetWavelengthSelector(emValue);
				if (emissionWavelength == null)
				{
					wavelength = null;
					argsParsed = 0;
					return false;
				}
				
				wavelength = new WavelengthItem(excitationWavelength, emissionWavelength);
				argsParsed = 2;
				return true;
			}

			// Exactly one range needs a third argument, and that argument goes to GetRangeSelector
			// as the filter.
			if (remainingArgs > 2)
			{
				var filter = args[startIndex + 2];

				if (IsWavelengthRange(exValue) && !IsWavelengthRange(emValue))
				{
					// range/ wavelength/ filter
					var excitationWavelength = GetRangeSelector(exValue, filter);
					if (excitationWavelength == null)
					{
						wavelength = null;
						argsParsed = 0;
						return false;
					}
					
					var emissionWavelength = GetWavelengthSelector(emValue);
					if (emissionWavelength == null)
					{
						wavelength = null;
						argsParsed = 0;
						return false;
					}
					
					wavelength = new WavelengthItem(excitationWavelength, emissionWavelength);
					argsParsed = 3;
					return true;
				}

				if (!IsWavelengthRange(exValue) && IsWavelengthRange(emValue))
				{
					// wavelength/ range/ filter
					var excitationWavelength = GetWavelengthSelector(exValue);
					if (excitationWavelength == null)
					{
						wavelength = null;
						argsParsed = 0;
						return false;
					}
					
					var emissionWavelength = GetRangeSelector(emValue, filter);
					if (emissionWavelength == null)
					{
						wavelength = null;
						argsParsed = 0;
						return false;
					}
					
					wavelength = new WavelengthItem(excitationWavelength, emissionWavelength);
					argsParsed = 3;
					return true;
				}
			}

			// Reached when both values are ranges, or when one is a range and no filter argument
			// follows. Every failure path reports 0 arguments parsed and a null wavelength.
			wavelength = null;
			argsParsed = 0;
			return false;
		}

		/// <summary>
		/// Excitation-only parsing reads a single wavelength, consuming 1 argument, or a range
		/// followed by a filter, consuming 2. The emission side of the result is null.
		/// </summary>
		protected static bool TryParseWavelengthExMonochromator(string[] args, int startIndex, out WavelengthItem wavelength, out int argsParsed)
		{
			var remainingArgs = args.Length - startIndex;
			if (remainingArgs < 1)
			{
				// need at least one value
				wavelength = null;
				argsParsed = 0;
				return false;
			}

			var exValue = args[startIndex];
			
			if (!IsWavelengthRange(exValue))
			{
				// wavelength
				var excitationWavelength = GetWavelengthSelector(exValue);
				if (excitationWavelength == null)
				{
					wavelength = null;
					argsParsed = 0;
					return false;
				}
				
				wavelength = new WavelengthItem(excitationWavelength, null);
				argsParsed = 1;
				return true;
			}

			if (remainingArgs > 1)
			{
				var filter = args[startIndex + 1];

				// range/ filter
				var excitationWavelength = GetRangeSelector(exValue, filter);
				if (excitationWavelength == null)
				{
					wavelength = null;
					argsParsed = 0;
					return false;
				}
				
				wavelength = new WavelengthItem(excitationWavelength, null);
				argsParsed = 2;
				return true;
			}

			wavelength = null;
			argsParsed = 0;
			return false;
		}

		/// <summary>
		/// Reads exactly one filter selector as the emission side and leaves excitation null. It
		/// fails only when no argument remains or GetFilterSelector returns null.
		/// </summary>
		protected static bool TryParseWavelengthEmFilter(string[] args, int startIndex, out WavelengthItem wavelength, out int argsParsed)
		{
			var remainingArgs = args.Length - startIndex;
			if (remainingArgs < 1)
			{
				// need at least one value
				wavelength = null;
				argsParsed = 0;
				return false;
			}

			var emFilter = GetFilterSelector(args[startIndex]);
			if (emFilter == null)
			{
				wavelength = null;
				argsParsed = 0;
				return false;
			}
			
			wavelength = new WavelengthItem(null, emFilter);
			argsParsed = 1;
			return true;
		}

		/// <summary>
		/// This mirrors the excitation-only parser but fills the emission side and leaves
		/// excitation null.
		/// </summary>
		protected static bool TryParseWavelengthEmMonochromator(string[] args, int startIndex, out WavelengthItem wavelength, out int argsParsed)
		{
			var remainingArgs = args.Length - startIndex;
			if (remainingArgs < 1)
			{
				// need at least one value
				wavelength = null;
				argsParsed = 0;
				return false;
			}

			var emValue = args[startIndex];
			
			if (!IsWavelengthRange(emValue))
			{
				// wavelength
				var emissionWavelength = GetWavelengthSelector(emValue);
				if (emissionWavelength == null)
				{
					wavelength = null;
					argsParsed = 0;
					return false;
				}
				
				wavelength = new WavelengthItem(null, emissionWavelength);
				argsParsed = 1;
				return true;
			}

			if (remainingArgs > 1)
			{
				var filter = args[startIndex + 1];

				// range/ filter
				var emissionWavelength = GetRangeSelector(emValue, filter);
				if (emissionWavelength == null)
				{
					wavelength = null;
					argsParsed = 0;
					return false;
				}
				
				wavelength = new WavelengthItem(null, emissionWavelength);
				argsParsed = 2;
				return true;
			}

			wavelength = null;
			argsParsed = 0;
			return false;
		}

		/// <summary>
		/// The saturation flag is converted to 1 or 0 before formatting. Every format-specific
		/// helper below passes through here with its own format code.
		/// </summary>
		protected static string[] GetMeaResponseData(uint format, bool saturated, float value, ulong referenceTime,
			uint row, uint column, uint iteration, uint filter, string[] optionalItems)
		{
			var saturatedFlag = saturated ? 1u : 0u;
			return FormatMeaResponseData(format, saturatedFlag, value, referenceTime, row, column, iteration, filter, optionalItems);
		}

		/// <summary>
		/// Format 0 carries no optional items and passes null.
		/// </summary>
		protected static string[] GetMeaFormat0ResponseData(bool saturated, float value, ulong referenceTime, uint row, uint column, uint iteration, uint filter)
		{
			return GetMeaResponseData(0, saturated, value, referenceTime, row, column, iteration, filter, null);
		}

		/// <summary>
		/// The excitation filter goes in the common filter slot, and the emission filter is the
		/// only optional item.
		/// </summary>
		protected static string[] GetMeaFormat1ResponseData(bool saturated, float value, ulong referenceTime, uint row, uint column, uint iteration,
			uint excitationFilter, uint emissionFilter)
		{
			var optionalItems = new[]
			{
				emissionFilter.ToString(CultureInfo.InvariantCulture),
			};
			return GetMeaResponseData(1, saturated, value, referenceTime, row, column, iteration, excitationFilter, optionalItems);
		}

		protected static string[] GetMeaFormat2ResponseData(bool saturated, float value, ulong referenceTime, uint row, uint column, uint iteration,
			uint excitationFilter, uint emissionFilter, Polarization polarization, float gFactor)
		{
			// The optional items are in a fixed order: emission filter, polarization, then
			// g-factor. Invariant culture always uses '.' as the decimal separator, whatever the
			// host locale.
			var optionalItems = new[]
			{
				emissionFilter.ToString(CultureInfo.InvariantCulture),
				FormatPolarization(polarization),
				gFactor.ToString(CultureInfo.InvariantCulture),
			};
			return GetMeaResponseData(2, saturated, value, referenceTime, row, column, iteration, excitationFilter, optionalItems);
		}

		protected static string[] GetMeaFormat3ResponseData(bool saturated, float value, ulong referenceTime, uint row, uint column, uint iteration,
			uint excitationFilter, uint emissionFilter, uint decayTime)
		{
			// The decay time follows the emission filter as the second optional item.
			var optionalItems = new[]
			{
				emissionFilter.ToString(CultureInfo.InvariantCulture),
				decayTime.ToString(CultureInfo.InvariantCulture),
			};
			return GetMeaResponseData(3, saturated, value, referenceTime, row, column, iteration, excitationFilter, optionalItems);
		}

		/// <summary>
		/// This has the same shape as format 0 and differs only in the format code 4.
		/// </summary>
		protected static string[] GetMeaFormat4ResponseData(bool saturated, float value, ulong referenceTime,
			uint row, uint column, uint iteration, uint filter)
		{
			return GetMeaResponseData(4, saturated, value, referenceTime, row, column, iteration, filter, null);
		}

		/// <summary>
		/// An attached provider is asked first. If there is no provider, or it returns null, the
		/// result comes from the ResultGenerator delegate of the selected method.
		/// </summary>
		protected static MeasurementResult GetMeasurementResult(MeasurementState measurementState)
		{
			var resultProvider = measurementState.ResultProvider;
			if (resultProvider != null)
			{
				var result = resultProvider.GetResult();
				if (result != null)
				{
					return result;
				}
			}

			return measurementState.MeasurementMethodInfo.ResultGenerator();
		}

		/// <summary>
		/// All three collections are gathered before any writing starts. The sections are then
		/// written in the order filters, dispenser parameters, dispenser modules, so reordering
		/// these calls changes the stream layout.
		/// </summary>
		protected override void SerializeNonVolatileState(Stream output)
		{
			var filters = GetAllFilters();
			var dispensers = GetAllDispenserModules();
			var dispenserParameters = GetAllNonVolatileDispenserParameters();

			// Passing false omits the UTF-8 byte-order mark from the output.
			var encoding = new UTF8Encoding(false);

			// The final true argument is leaveOpen, so disposing the writer leaves the caller's
			// stream open. Flush pushes the buffered text out before disposal.
			using (var writer = new StreamWriter(output, encoding, 4096, true))
			{
				SerializeFilters(writer, filters);
				SerializeDispensers(writer, dispenserParameters);
				SerializeDispenserModules(writer, dispensers);
				writer.Flush();
			}
		}

		protected override void DeserializeNonVolatileState(Stream input)
		{
			var encoding = new UTF8Encoding(false);
			// The third argument enables byte-order-mark detection, so a marked input overrides
			// the UTF-8 default. The final true argument leaves the caller's stream open.
			using (var reader = new StreamReader(input, encoding, true, 4096, true))
			{
				DeserializeNonVolatileConfig(reader);
			}
		}

		protected override Stream GetDefaultConfiguration()
		{
			// Wraps the embedded default configuration bytes in a stream that cannot be written
			// to.
			return new MemoryStream(DataFiles.DefaultConfig, false);
		}

		protected override void InitializeState()
		{
			// The base reset runs first. The device-specific defaults below are then applied on
			// top of it.
			base.InitializeState();

			this.ResultGeneratorFluoro.Reset();
			this.ResultGeneratorPhoto.Reset();
			this.ResultGeneratorLumino.Reset();
			this._calibrationResultGenerator.Reset();

			ClearMeasurementWavelengths();
			ClearCalibrations();
			ClearAutoCalibrationMethods();
			InitializeDispenserParameters();
			ClearTrfTimings();

			// This uses a null-conditional call because a provider may never have been attached.
			this._resultProvider?.Reset();

			this._targetTemperature = null;
			this._temperatureReportingInterval = null;
			this._lastTemperatureReport = DateTime.MinValue;

			this._backgroundShakeParameters = null;

			this._currentStatus = IdleState;
			this._statusInfo = null;

			this._plateTopLeftWellX = 0;
			this._plateTopLeftWellY = 0;
			this._plateBottomRightWellX = 0;
			this._plateBottomRightWellY = 0;
			this._plateColumns = 12;
			this._plateRows = 8;
			this._plateWellXPoints = 1;
			this._plateWellYPoints = 1;
			this._platePointDistance = 0;
			this._plateDispenseOffset = 0;
			// The point array is built as 12 by 8 with one point per well, matching the column,
			// row and point defaults set just above.
			this._measurementPoints = CreateMeasurementPointArray(12, 8, 1, 1, true);
			this._measurementWellGroupSize = 1;
			this._measurementMovementType = 7;
			this._measurementLagTime = TimeSpan.Zero;
			this._measurementWellInterval = TimeSpan.Zero;
			this._measurementFilterInterval = TimeSpan.Zero;
			this._measurementKineticCount = 1;
			this._measurementKineticInterval = TimeSpan.Zero;
			// The default sampling time is one unit converted through ConvertToTimeSpan. Every
			// other interval resets to TimeSpan.Zero.
			this._measurementSamplingTime = ConvertToTimeSpan(1);
			this._measurementWellGroupInterval = TimeSpan.Zero;
			this._plateMovementAcceleration = 50;
			this._plateMovementSpeed = 100;
			this._plateMovementSettleDelay = TimeSpan.Zero;
			this._selectedMeasurementMethod = 0;
			this._autoCalibrationEnabled = false;
			this._statusReportsEnabled = false;
		}

		/// <summary>
		/// The deviceType argument is ignored, and the interval is always MillisecondsPerTick.
		/// </summary>
		protected override TimeSpan GetTickInterval(int deviceType)
		{
			return GetTimeSpanFromMilliseconds(MillisecondsPerTick);
		}
	}
}
