/*
 * Nested helper types for a simulated plate reader: value records, per-command state holders and
 * plate geometry. The wavelength selectors each turn their settings into an int array, and
 * WavelengthItem pairs an excitation selector with an emission one. The configuration records tie
 * numeric method, movement, parameter-group and report-section ids to the delegates and processors
 * kept for them. The settings classes hold stored device data and parsed command arguments, while
 * the state classes are mutable holders for a measurement, calibration, dispense or shake in
 * progress. For geometry, CoordinateIterator walks an AreaBounds one point per call through a
 * movement delegate, and MeasurementPointArray maps every point of every well onto one flat grid
 * of active flags.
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
    #region Classes

        #region Wavelengths

        /// <summary>
        /// The excitation and emission selectors of one FIL item; either may be null.
        /// </summary>
        protected class WavelengthItem
        {
            public WavelengthItem(IWavelengthSelector excitation, IWavelengthSelector emission)
            {
                Excitation = excitation;
                Emission = emission;
            }

            public IWavelengthSelector Excitation { get; }

            public IWavelengthSelector Emission { get; }
        }

        /// <summary>
        /// One excitation and emission value that a measurement uses; either may be null.
        /// </summary>
        protected class WavelengthPair
        {
            public WavelengthPair(int? excitationValue, int? emissionValue)
            {
                ExcitationValue = excitationValue;
                EmissionValue = emissionValue;
            }

            public int? ExcitationValue { get; }

            public int? EmissionValue { get; }
        }

        /// <summary>
        /// The one value it returns is the position it was given, marked by SelectorType.Filter;
        /// WavelengthSelector returns the same one-element shape but marks it SingleWavelength.
        /// </summary>
        protected class FilterSelector : IWavelengthSelector
        {
            private readonly int _position;

            public FilterSelector(int position)
            {
                _position = position;
            }

            public SelectorType SelectorType => SelectorType.Filter;

            /// <summary>
            /// Builds a new one-element array on each call, so changing the returned array leaves
            /// the selector unchanged.
            /// </summary>
            public int[] GetValues()
            {
                return new[] { _position };
            }
        }

        /// <summary>
        /// Holds one wavelength and returns it as a one-element array marked SingleWavelength.
        /// </summary>
        protected class WavelengthSelector : IWavelengthSelector
        {
            private readonly int _wavelength;

            public WavelengthSelector(int wavelength)
            {
                _wavelength = wavelength;
            }

            public SelectorType SelectorType => SelectorType.SingleWavelength;

            public int[] GetValues()
            {
                return new[] { _wavelength };
            }
        }

        /// <summary>
        /// Every value from start to stop by step; a step of 0 gives the start alone.
        /// </summary>
        protected class RangeSelector : IWavelengthSelector
        {
            private readonly int _start;
            private readonly int _stop;
            private readonly int _step;

            public RangeSelector(int start, int stop, int step)
            {
                _start = start;
                _stop = stop;
                _step = step;
            }

            public SelectorType SelectorType => SelectorType.Range;

            /// <summary>
            /// Counts from start up to and including stop; for example start 400, stop 420 and step
            /// 10 give 400, 410 and 420, while a start above the stop gives an empty array because
            /// the loop body never runs.
            /// </summary>
            public int[] GetValues()
            {
                List<int> values = new List<int>();
                for (int value = _start; value <= _stop; value += _step)
                {
                    values.Add(value);
                    // The check comes after the Add, so a zero or negative step still yields the
                    // start value; without the break the value would never pass the stop and the
                    // loop would not end.
                    if (_step <= 0)
                    {
                        break;
                    }
                }

                return values.ToArray();
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Groups, under one method id, the parser, processors and result generator used for that
        /// method, together with a calibration validity time; all of them are set only by the
        /// constructor.
        /// </summary>
        protected class MeasurementMethodInfo
        {
            public MeasurementMethodInfo(int methodId, WavelengthParser wavelengthParser, MeasurementProcessor measurementProcessor,
                CalibrationProcessor calibrationProcessor, MeasurementResultGenerator resultGenerator, TimeSpan calibrationValidityTime)
            {
                MethodId = methodId;
                WavelengthParser = wavelengthParser;
                MeasurementProcessor = measurementProcessor;
                CalibrationProcessor = calibrationProcessor;
                ResultGenerator = resultGenerator;
                CalibrationValidityTime = calibrationValidityTime;
            }

            public int MethodId { get; }

            public WavelengthParser WavelengthParser { get; }

            public MeasurementProcessor MeasurementProcessor { get; }

            public CalibrationProcessor CalibrationProcessor { get; }

            public MeasurementResultGenerator ResultGenerator { get; }

            public TimeSpan CalibrationValidityTime { get; }
        }

        /// <summary>
        /// Pairs a movement id with the CoordinateIteratorFunc that a CoordinateIterator calls for
        /// each step and with the selector for the initial point.
        /// </summary>
        protected class MovementTypeInfo
        {
            public MovementTypeInfo(int movementId, CoordinateIteratorFunc iterator, InitialPointSelector initialPointSelector)
            {
                MovementId = movementId;
                Iterator = iterator;
                InitialPointSelector = initialPointSelector;
            }

            public int MovementId { get; }

            public CoordinateIteratorFunc Iterator { get; }

            public InitialPointSelector InitialPointSelector { get; }
        }

        /// <summary>
        /// GroupId is fixed at construction, but CommandProcessor has a setter and stays null until
        /// something assigns it.
        /// </summary>
        protected class ParameterRegistration
        {
            public ParameterRegistration(int groupId)
            {
                GroupId = groupId;
            }

            public int GroupId { get; }

            public CommandSubProcessor CommandProcessor { get; set; }
        }

        /// <summary>
        /// As with ParameterRegistration, the section id is fixed and ReportGenerator stays null
        /// until assigned.
        /// </summary>
        protected class ReportRegistration
        {
            public ReportRegistration(int sectionId)
            {
                SectionId = sectionId;
            }

            public int SectionId { get; }

            public ReportGenerator ReportGenerator { get; set; }
        }

        /// <summary>
        /// A finished report value as a string, tagged with the section id it belongs to.
        /// </summary>
        protected class ReportItem
        {
            public ReportItem(int sectionId, string value)
            {
                SectionId = sectionId;
                Value = value;
            }

            public int SectionId { get; }

            public string Value { get; }
        }

        #endregion

        #region Non-volatile and stored settings

        /// <summary>
        /// Only the position is fixed; the wavelength, bandwidth, description, timestamp and
        /// technologies are set after construction and keep their defaults until then.
        /// </summary>
        protected class FilterInfo
        {
            public FilterInfo(int position)
            {
                Position = position;
            }

            public int Position { get; }

            public int Wavelength { get; set; }

            public int Bandwidth { get; set; }

            public string Description { get; set; }

            public DateTime Timestamp { get; set; }

            public int Technologies { get; set; }
        }

        /// <summary>
        /// Only the dispenser id is fixed; the speeds, syringe, tip and pullback settings are ints
        /// set afterwards, and LastModified stays DateTime.MinValue until it is set.
        /// </summary>
        protected class DispenserInfo
        {
            public DispenserInfo(int dispenserId)
            {
                DispenserId = dispenserId;
            }

            public int DispenserId { get; }

            public int Slope { get; set; }

            public int StartSpeed { get; set; }

            public int TopSpeed { get; set; }

            public int AspirateSpeed { get; set; }

            public int CutoffSpeed { get; set; }

            public int SyringeSize { get; set; }

            public int TipType { get; set; }

            public int TipPosition { get; set; }

            public int PullbackVolume { get; set; }

            public DateTime LastModified { get; set; }
        }

        /// <summary>
        /// An installed dispenser; a null tip position falls back to the default one.
        /// </summary>
        protected class DispenserModule
        {
            /// <summary>
            /// Both values given here are read-only; only TipPosition can change after
            /// construction.
            /// </summary>
            public DispenserModule(int dispenserId, int defaultTipPosition)
            {
                DispenserId = dispenserId;
                DefaultTipPosition = defaultTipPosition;
            }

            public int DispenserId { get; }

            public int DefaultTipPosition { get; }

            public int? TipPosition { get; set; }
        }

        /// <summary>
        /// Has no constructor, so every field starts at its default (0, null or DateTime.MinValue)
        /// until set.
        /// </summary>
        protected class ErrorLogEntry
        {
            public int ErrorCode { get; set; }

            public DateTime Timestamp { get; set; }

            public string ModuleName { get; set; }

            public int LineNumber { get; set; }
        }

        /// <summary>
        /// A name and value pair that cannot change after construction.
        /// </summary>
        protected class UserParameter
        {
            public UserParameter(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; }

            public string Value { get; }
        }

        /// <summary>
        /// ResultValues stays null and LastCalibration stays DateTime.MinValue until they are
        /// assigned.
        /// </summary>
        protected class CalibrationInfo
        {
            public CalibrationInfo(int measurementMethodId)
            {
                MeasurementMethodId = measurementMethodId;
            }

            public int MeasurementMethodId { get; }

            public DateTime LastCalibration { get; set; }

            public double[] ResultValues { get; set; }
        }

        /// <summary>
        /// One TRF timing of SET 8: the delay and the integration time.
        /// </summary>
        protected class TrfTimingItem
        {
            public TrfTimingItem(int delayTime, int integrationTime)
            {
                DelayTime = delayTime;
                IntegrationTime = integrationTime;
            }

            public int DelayTime { get; }

            public int IntegrationTime { get; }
        }

        /// <summary>
        /// Holds PAR1 arguments as unsigned values; PullbackVolume is nullable while
        /// DispenserInfo.PullbackVolume is not, so an absent value has no direct counterpart there.
        /// </summary>
        protected class ParsedPar1Arguments
        {
            public uint Dispenser { get; set; }

            public uint Slope { get; set; }

            public uint StartSpeed { get; set; }

            public uint TopSpeed { get; set; }

            public uint AspirateSpeed { get; set; }

            public uint CutoffSpeed { get; set; }

            public uint SyringeSize { get; set; }

            public uint TipType { get; set; }

            public uint TipPosition { get; set; }

            public uint? PullbackVolume { get; set; }
        }

        /// <summary>
        /// One dispense of DME as received: dispenser, volume and the 1-based kinetic iteration.
        /// </summary>
        protected class DMEDispenseParm
        {
            /// <summary>
            /// Values are uint and Iteration may be null, whereas DMEDispense holds ints and a
            /// non-null Iteration, so building one from this needs a value for a missing iteration
            /// and numbers that fit in an int.
            /// </summary>
            public DMEDispenseParm(uint dispenser, uint volume, uint? iteration)
            {
                Dispenser = dispenser;
                Volume = volume;
                Iteration = iteration;
            }

            public uint Dispenser { get; }

            public uint Volume { get; }

            public uint? Iteration { get; }
        }

        /// <summary>
        /// One dispense of DME as run: dispenser, volume and the 0-based kinetic iteration.
        /// </summary>
        protected class DMEDispense
        {
            public DMEDispense(int dispenser, int volume, int iteration)
            {
                Dispenser = dispenser;
                Volume = volume;
                Iteration = iteration;
            }

            public int Dispenser { get; }

            public int Volume { get; }

            public int Iteration { get; }
        }

        /// <summary>
        /// The shake settings for one run; they are set only by the constructor and are read
        /// through ShakeState.
        /// </summary>
        private class ShakeParameters
        {
            public ShakeParameters(TimeSpan duration, TimeSpan onTime, TimeSpan offTime, int diameter, int speed, ShakeMode shakeMode)
            {
                Duration = duration;
                OnTime = onTime;
                OffTime = offTime;
                Diameter = diameter;
                Speed = speed;
                ShakeMode = shakeMode;
            }

            public TimeSpan Duration { get; }

            public TimeSpan OnTime { get; }

            public TimeSpan OffTime { get; }

            public int Diameter { get; }

            public int Speed { get; }

            public ShakeMode ShakeMode { get; }
        }

        #endregion

        #region Command states

        /// <summary>
        /// Mutable holder for one measurement run: the first group of properties holds the settings
        /// for the run, while the iterators, counters, current well, point and wavelength, and the
        /// nullable timers track progress. Reference properties such as the lists stay null and
        /// timers stay null until they are assigned.
        /// </summary>
        protected class MeasurementState
        {
            public MeasurementMethodInfo MeasurementMethodInfo { get; set; }

            public MovementTypeInfo MovementTypeInfo { get; set; }

            public IResultProvider ResultProvider { get; set; }

            public bool EnableDispense { get; set; }

            public int Dispenser { get; set; }

            public int DispenseVolume { get; set; }

            public int DispenseIteration { get; set; }

            public bool DMEReportDispense { get; set; }

            public bool DMEReportDispenseEnd { get; set; }

            public List<DMEDispense> Dispenses { get; set; }

            public MeasurementPointArray MeasurementPoints { get; set; }

            public List<WavelengthItem> WavelengthItems { get; set; }

            public List<WavelengthPair> Wavelengths { get; set; }

            public int WellGroupSize { get; set; }

            public int KineticIterationCount { get; set; }

            public TimeSpan SettleDelay { get; set; }

            public TimeSpan SamplingTime { get; set; }

            public TimeSpan LagTime { get; set; }

            public TimeSpan WellInterval { get; set; }

            public TimeSpan WellGroupInterval { get; set; }

            public TimeSpan KineticInterval { get; set; }

            public TimeSpan FilterInterval { get; set; }

            public List<int> Warnings { get; set; }

            public object OptionalContext { get; set; }

            public CoordinateIterator WellIterator { get; set; }

            public CoordinateIterator WellPointIterator { get; set; }

            public Point WellGroupStart { get; set; }

            public int CurrentWellCount { get; set; }

            public int KineticIteration { get; set; }

            public Point CurrentWell { get; set; }

            public Point CurrentWellPoint { get; set; }

            public WavelengthPair CurrentWavelength { get; set; }

            public int CurrentWavelengthIndex { get; set; }

            public DateTime? WellIntervalTimer { get; set; }

            public DateTime? WellGroupIntervalTimer { get; set; }

            public DateTime? KineticIntervalTimer { get; set; }

            public DateTime? FilterIntervalTimer { get; set; }
        }

        /// <summary>
        /// Mutable holder for a calibration: the method, a value generator, the response name, the
        /// values gathered so far and a calibration time that stays null until assigned.
        /// </summary>
        protected class CalibrationState
        {
            public MeasurementMethodInfo MeasurementMethodInfo { get; set; }

            public ValueGenerator ValueGenerator { get; set; }

            public string ResponseName { get; set; }

            public List<double> ResultValues { get; set; }

            public DateTime? CalibrationTime { get; set; }

            public object OptionalContext { get; set; }
        }

        /// <summary>
        /// Holds the same well-walking fields as MeasurementState (movement, point array, group
        /// size, well iterator, current well and count) plus one dispenser and volume, with no
        /// wavelengths or well points.
        /// </summary>
        protected class DispensingState
        {
            public MovementTypeInfo MovementTypeInfo { get; set; }

            public MeasurementPointArray MeasurementPoints { get; set; }

            public int WellGroupSize { get; set; }

            public int Dispenser { get; set; }

            public int Volume { get; set; }

            public object OptionalContext { get; set; }

            public CoordinateIterator WellIterator { get; set; }

            public int CurrentWellCount { get; set; }

            public Point CurrentWell { get; set; }
        }

        /// <summary>
        /// Tracks a running shake: its parameters, a start time that is null until set, the current
        /// period and the end time of a timed period.
        /// </summary>
        private class ShakeState
        {
            public ShakeParameters ShakeParameters { get; set; }

            public DateTime? StartTime { get; set; }

            public ShakePeriod CurrentShakePeriod { get; set; }

            public DateTime TimedPeriodEndTime { get; set; }
        }

        #endregion

        #region Geometry

        /// <summary>
        /// An area of a grid, its bounds included.
        /// </summary>
        protected class AreaBounds
        {
            /// <summary>
            /// The arguments are the min corner and then the max corner, not the X range and then
            /// the Y range.
            /// </summary>
            public AreaBounds(int minX, int minY, int maxX, int maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public int MinX { get; }

            public int MinY { get; }

            public int MaxX { get; }

            public int MaxY { get; }
        }

        /// <summary>
        /// Walks an area: the first move gives the start point, each later one the point that the
        /// movement function gives, until it gives none.
        /// </summary>
        protected class CoordinateIterator
        {
            private readonly CoordinateIteratorFunc _iterator;
            private readonly AreaBounds _bounds;
            private readonly int _startX;
            private readonly int _startY;
            /// <summary>
            /// _started marks that the start point has been handed out; _finished marks that the
            /// movement function has returned false.
            /// </summary>
            private bool _started;
            private bool _finished;
            private int _x;
            private int _y;

            /// <summary>
            /// Nothing is visited yet; CurrentPoint reads (0, 0) until the first MoveNextPoint,
            /// because _x and _y start at their defaults.
            /// </summary>
            public CoordinateIterator(CoordinateIteratorFunc iterator, AreaBounds bounds, int startX, int startY)
            {
                _iterator = iterator;
                _bounds = bounds;
                _startX = startX;
                _startY = startY;
            }

            public Point CurrentPoint => new Point(_x, _y);

            /// <summary>
            /// The first call sets the start point and returns true without calling the movement
            /// function; each later call passes the current point and the bounds to it and returns
            /// what it returns. Once it has returned false, further calls return false without
            /// calling it again.
            /// </summary>
            public bool MoveNextPoint()
            {
                if (!_started)
                {
                    SetState(_startX, _startY);
                    return true;
                }

                if (!_finished)
                {
                    // The function writes the next point straight into _x and _y as out arguments,
                    // so even the final call that returns false replaces the current point with
                    // whatever the function assigned.
                    _finished = !_iterator(_x, _y, _bounds, out _x, out _y);
                }

                return !_finished;
            }

            /// <summary>
            /// Puts the iterator on a point, as if it had just moved there.
            /// </summary>
            public void SetState(int x, int y)
            {
                // Because _started becomes true, the next MoveNextPoint steps onward from this
                // point through the movement function instead of returning the start point, and
                // clearing _finished lets a finished walk resume.
                _started = true;
                _finished = false;
                _x = x;
                _y = y;
            }

            /// <summary>
            /// Goes back to before the start point.
            /// </summary>
            public void Reset()
            {
                // The current coordinates are left as they are, so CurrentPoint keeps the last
                // point until the next MoveNextPoint sets the start point again.
                _started = false;
                _finished = false;
            }
        }

        /// <summary>
        /// The active flags of every point of every well. In array coordinates, a column holds the
        /// points of one well column side by side, and a row those of one well row.
        /// </summary>
        protected class MeasurementPointArray
        {
            private readonly int _wellPointsX;
            private readonly int _wellPointsY;
            /// <summary>
            /// Indexed as [column, row], with columns along X and rows along Y.
            /// </summary>
            private readonly bool[,] _points;

            /// <summary>
            /// For example 12 by 8 wells with 2 by 2 points per well give a 24 by 16 array; every
            /// flag starts as false.
            /// </summary>
            public MeasurementPointArray(int wellsX, int wellsY, int wellPointsX, int wellPointsY)
            {
                _wellPointsX = wellPointsX;
                _wellPointsY = wellPointsY;
                MeasurementPointCountX = wellsX * wellPointsX;
                MeasurementPointCountY = wellsY * wellPointsY;
                _points = new bool[MeasurementPointCountX, MeasurementPointCountY];
            }

            public int MeasurementPointCountX { get; }

            public int MeasurementPointCountY { get; }

            /// <summary>
            /// Read-only; flags are written only through SetAll, ClearAll and SetColumnValues.
            /// </summary>
            public bool this[int wellX, int wellY, int wellPointX, int wellPointY]
            {
                get
                {
                    int column;
                    int row;
                    GetArrayPoint(wellX, wellY, wellPointX, wellPointY, out column, out row);
                    return _points[column, row];
                }
            }

            public void GetArrayPoint(int wellX, int wellY, int wellPointX, int wellPointY, out int column, out int row)
            {
                // For example with 2 points per well along X, well 3 and point 1 give column 3 * 2
                // + 1 = 7.
                column = (wellX * _wellPointsX) + wellPointX;
                row = (wellY * _wellPointsY) + wellPointY;
            }

            /// <summary>
            /// Checks each point of the well and returns true at the first active one; with zero
            /// points per well the loops never run and it returns false.
            /// </summary>
            public bool ContainsActiveMeasurementPoints(int wellX, int wellY)
            {
                for (int wellPointX = 0; wellPointX < _wellPointsX; wellPointX++)
                {
                    for (int wellPointY = 0; wellPointY < _wellPointsY; wellPointY++)
                    {
                        if (this[wellX, wellY, wellPointX, wellPointY])
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            public void SetAll()
            {
                SetAllValues(true);
            }

            public void ClearAll()
            {
                SetAllValues(false);
            }

            /// <summary>
            /// Writes one column of the array; rows past the end of <paramref name="values"/> are
            /// cleared and entries past the last row are not used.
            /// </summary>
            public void SetColumnValues(int column, bool[] values)
            {
                // For example with 16 rows and 10 values, rows 0 to 9 take the values and rows 10
                // to 15 are cleared.
                for (int row = 0; row < MeasurementPointCountY; row++)
                {
                    _points[column, row] = row < values.Length && values[row];
                }
            }

            /// <summary>
            /// Visits every column and every row, so it writes each flag of the array.
            /// </summary>
            private void SetAllValues(bool value)
            {
                for (int column = 0; column < MeasurementPointCountX; column++)
                {
                    for (int row = 0; row < MeasurementPointCountY; row++)
                    {
                        _points[column, row] = value;
                    }
                }
            }
        }

        #endregion

    #endregion
    }
}
