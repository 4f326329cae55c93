/*
 * Static helpers for the simulated reader turn command argument text into selectors, dispense
 * lists and dispenser settings, and turn results into the string arrays of responses, always with
 * the invariant culture. Wavelength items are expanded into excitation/emission pairs, with
 * excitation as the outer loop. The measurement chain starts with CreateProcessAllWellsTask, which
 * walks WellIterator and, for each well that has active points, runs dispenses and then
 * CreateProcessAllMeasurementPointsTask. That task resets WellPointIterator and starts a
 * wavelength task for each active point. MeasurementState carries the iterators, the current well
 * and point, the well count and the warnings between these tasks, so they must share one instance.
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
        /// <summary>
        /// Builds one response item per temperature, in input order, each formatted by
        /// FormatTemperature; an empty input array gives an empty response.
        /// </summary>
        private static string[] GetTemResponseData(decimal[] temperatures)
        {
            string[] data = new string[temperatures.Length];
            for (int i = 0; i < temperatures.Length; i++)
            {
                data[i] = FormatTemperature(temperatures[i]);
            }
            return data;
        }

        /// <summary>
        /// Packs the four readings into an array so the fixed four-value response shares the array
        /// overload's formatting, e.g. four values give four items.
        /// </summary>
        private static string[] GetTemResponseData(decimal temperature1, decimal temperature2, decimal temperature3, decimal temperature4)
        {
            return GetTemResponseData(new[] { temperature1, temperature2, temperature3, temperature4 });
        }

        /// <summary>
        /// Invariant formatting keeps the tray id free of locale group separators, e.g. 12 always
        /// becomes "12".
        /// </summary>
        private static string[] GetTraResponseData(uint plateTrayId)
        {
            return new[] { plateTrayId.ToString(CultureInfo.InvariantCulture) };
        }
        
        /// <summary>
        /// A null or empty serial number drops the third item, so the response has two items
        /// instead of three.
        /// </summary>
        private static string[] GetVerResponseData(string deviceName, string version, string serialNumber)
        {
            return string.IsNullOrEmpty(serialNumber)
                ? new[] { deviceName, version }
                : new[] { deviceName, version, serialNumber };
        }

        /// <summary>
        /// Returns null instead of throwing when the text is not an unsigned integer, so callers
        /// must test for null; negative text such as "-3" fails because the target is uint.
        /// </summary>
        private static FilterSelector GetFilterSelector(string positionValue)
        {
            uint position;
            // NumberStyles.Integer allows surrounding white space and a leading sign, so " 5 "
            // parses as position 5.
            if (!uint.TryParse(positionValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out position))
            {
                return null;
            }
            return new FilterSelector((int)position);
        }

        /// <summary>
        /// Same null-on-failure rule as GetFilterSelector, applied to a single wavelength.
        /// </summary>
        private static WavelengthSelector GetWavelengthSelector(string wavelengthValue)
        {
            uint wavelength;
            if (!uint.TryParse(wavelengthValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out wavelength))
            {
                return null;
            }
            return new WavelengthSelector((int)wavelength);
        }

        /// <summary>
        /// Needs both the range text and the step to parse, else null; e.g. start 400, stop 500
        /// around the separator and step "10" give RangeSelector(400, 500, 10).
        /// </summary>
        private static RangeSelector GetRangeSelector(string rangeValue, string stepValue)
        {
            uint start;
            uint stop;
            // The start/stop split is left to TryParseWavelengthRange so range text has a single
            // parsing rule.
            if (!TryParseWavelengthRange(rangeValue, out start, out stop))
            {
                return null;
            }

            uint step;
            // The step is parsed only after the range has succeeded, so a bad range returns null
            // without reading the step.
            if (!uint.TryParse(stepValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out step))
            {
                return null;
            }
            
            return new RangeSelector((int)start, (int)stop, (int)step);
        }

        /// <summary>
        /// Only checks that the separator is present; text with the separator but a missing number
        /// still counts as a range here, and TryParseWavelengthRange then rejects it.
        /// </summary>
        private static bool IsWavelengthRange(string value)
        {
            return value.Contains(WavelengthRangeSeparator);
        }

        /// <summary>
        /// Splits at the first separator and parses each side as an unsigned integer; on any
        /// failure both outputs are zero and the result is false, so the out values carry no
        /// meaning unless true is returned.
        /// </summary>
        private static bool TryParseWavelengthRange(string value, out uint startWavelength, out uint stopWavelength)
        {
            // A negative index means no separator, which falls through to the false result at the
            // end.
            int separatorIndex = value.IndexOf(WavelengthRangeSeparator, StringComparison.InvariantCulture);
            if (separatorIndex >= 0)
            {
                uint start;
                // Remove keeps only the text before the separator, so a separator at index 0
                // leaves an empty start that fails to parse.
                if (!uint.TryParse(value.Remove(separatorIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out start))
                {
                    startWavelength = 0;
                    stopWavelength = 0;
                    return false;
                }

                uint stop;
                // The stop text begins one character past the separator index, so this split takes
                // the separator to be one character long.
                if (!uint.TryParse(value.Substring(separatorIndex + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out stop))
                {
                    startWavelength = 0;
                    stopWavelength = 0;
                    return false;
                }

                startWavelength = start;
                stopWavelength = stop;
                return true;
            }

            // Reached only when the separator is absent.
            startWavelength = 0;
            stopWavelength = 0;
            return false;
        }

        /// <summary>
        /// True when either selector is a range; the excitation is checked first, and with both
        /// selectors null the result is false.
        /// </summary>
        private static bool IsWavelengthScanning(WavelengthItem wavelength)
        {
            if ((wavelength.Excitation != null) && (wavelength.Excitation.SelectorType == SelectorType.Range))
            {
                return true;
            }

            if ((wavelength.Emission != null) && (wavelength.Emission.SelectorType == SelectorType.Range))
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Same shape as IsWavelengthScanning but for filter selectors, so an item with one filter
        /// and one range selector satisfies both checks.
        /// </summary>
        private static bool IsFilterMeasurement(WavelengthItem wavelength)
        {
            if ((wavelength.Excitation != null) && (wavelength.Excitation.SelectorType == SelectorType.Filter))
            {
                return true;
            }

            if ((wavelength.Emission != null) && (wavelength.Emission.SelectorType == SelectorType.Filter))
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Both ends are inclusive: with min 1 and max 12, both 1 and 12 return true while 0 and 13
        /// return false.
        /// </summary>
        private static bool IsWithinBounds(int value, int min, int max)
        {
            return ((value >= min) && (value <= max));
        }

        /// <summary>
        /// Returns true when the distance from the range limit is even, measured from the max end
        /// when startAtRangeMax is set and from the min end otherwise.
        /// </summary>
        private static bool IsInitialMovementDirection(int value, int rangeLimit, bool startAtRangeMax)
        {
            int factor;
            if (startAtRangeMax)
            {
                factor = rangeLimit - value;
            }
            else
            {
                factor = value - rangeLimit;
            }
            
            // Worked example with startAtRangeMax and rangeLimit 12: value 10 gives factor 2 and
            // true, value 11 gives factor 1 and false; a negative factor such as -2 also gives
            // remainder 0 and true.
            return (factor % 2) == 0;
        }
        
        /// <summary>
        /// Wraps the four values in an ErrorLogEntry through an object initializer.
        /// </summary>
        private static ErrorLogEntry CreateErrorLogEntry(int errorCode, DateTime timestamp, string moduleName, int lineNumber)
        {
            return new ErrorLogEntry
                       {
                           ErrorCode = errorCode,
                           Timestamp = timestamp,
                           ModuleName = moduleName,
                           LineNumber = lineNumber,
                       };
        }

        private static bool IsNonNull (object value)
		{
			return value != null;
		}

		/// <summary>
		/// The position goes to the constructor and the other values are set through the
		/// initializer.
		/// </summary>
		private static FilterInfo CreateFilterInfo(int position, int wavelength, int bandwidth, string description, DateTime timestamp, int technologies)
        {
            return new FilterInfo(position)
                       {
                           Wavelength = wavelength,
                           Bandwidth = bandwidth,
                           Description = description,
                           Timestamp = timestamp,
                           Technologies = technologies,
                       };
        }

        /// <summary>
        /// The dispenser id goes to the constructor and every other setting is assigned, with the
        /// when value stored as LastModified.
        /// </summary>
        private static DispenserInfo CreateDefaultDispenserInfo(int dispenserId, int slope, int startSpeed, int topSpeed, int aspirateSpeed, int cutoffSpeed, int syringeSize, int tipType, int tipPosition, int pullbackVolume, DateTime when)
        {
            return new DispenserInfo(dispenserId)
            {
                Slope = slope,
                StartSpeed = startSpeed,
                TopSpeed = topSpeed,
                AspirateSpeed = aspirateSpeed,
                CutoffSpeed = cutoffSpeed,
                SyringeSize = syringeSize,
                TipType = tipType,
                TipPosition = tipPosition,
                PullbackVolume = pullbackVolume,
                LastModified = when,
            };
        }
        
        /// <summary>
        /// The default tip position is given to the constructor, while the current tip position is
        /// set separately and may differ from it.
        /// </summary>
        private static DispenserModule CreateDispenserModule(int dispenserId, int defaultTipPosition, int tipPosition)
        {
            return new DispenserModule(dispenserId, defaultTipPosition)
                       {
                           TipPosition = tipPosition
                       };
        }

        /// <summary>
        /// This is not an iterator, so both casts run as soon as the task is created and a wrong
        /// context or args type throws at once. The calibration processor's enumerable is returned
        /// as is.
        /// </summary>
        private static IEnumerable<WorkStatus> CreateProcessCalibrationTask(WorkState<BrimerelDevice.Timeslice> state, object context, object args)
        {
            var processingInfo = (BrimerelDevice.CommandProcessingInfo) context;
            var calibrationState = (CalibrationState) args;
            return calibrationState.MeasurementMethodInfo.CalibrationProcessor(state, processingInfo, calibrationState);
        }

        /// <summary>
        /// Lays out the response as result, reference time and method id, followed by any optional
        /// values; e.g. two optional values give a five-item array.
        /// </summary>
        private static string[] FormatCalResponseData(float resultValue, ulong referenceTime, uint methodId, float[] optionalResultValues)
        {
            string[] data;
            // A null or empty optional array both lead to the plain three-item response.
            if ((optionalResultValues != null) && (optionalResultValues.Length != 0))
            {
                string[] optionalData = optionalResultValues.Select(BrimerelDevice.FormatGenericFloatValue).ToArray();
                data = new string[3 + optionalData.Length];
                // Optional values are copied in first at offset 3, and the fixed items are then
                // written into slots 0 to 2 below.
                Array.Copy(optionalData, 0, data, 3, optionalData.Length);
            }
            else
            {
                data = new string[3];
            }
            // The result and the optional values share FormatGenericFloatValue, so both use the
            // same float text format.
            data[0] = BrimerelDevice.FormatGenericFloatValue(resultValue);
            data[1] = referenceTime.ToString(CultureInfo.InvariantCulture);
            data[2] = methodId.ToString(CultureInfo.InvariantCulture);
            return data;
        }

        /// <summary>
        /// Tries to parse <paramref name="args"/> for DMEDispense parameters.
        /// </summary>
        /// <param name="args">The string array from which to parse.</param>
        /// <param name="dispenses">The container to fill with the parsed parameters.</param>
        /// <returns><b>true</b> if the parsing was successful; <b>false</b> otherwise.</returns>
        /// <remarks>
        /// From the MCU Command Reference:<br/>
        /// (number_of_dispenses 1_syringe_number) ((1_speed) (1_volume) [(1_tip_volume_level) (2_syringe_number) (2_speed) (2_volume) [(2_tip_volume_level)]] [(2_syringe_number) (2_speed) (2_volume) [(2_tip_volume_level)]] [(3_syringe_number) (3_speed) (3_volume) [(3_tip_volume_level)]] [(4_syringe_number) (4_speed) (4_volume) [(4_tip_volume_level)]] [(5_syringe_number) (5_speed) (5_volume) [(5_tip_volume_level)]] [(6_syringe_number) (6_speed) (6_volume) [(6_tip_volume_level)]] [(7_syringe_number) (7_speed) (7_volume) [(7_tip_volume_level)]] [(8_syringe_number) (8_speed) (8_volume) [(8_tip_volume_level)]])
        /// </remarks>
        private static bool TryParseDmeArguments(string[] args, IList<DMEDispenseParm> dispenses)
        {
            // Parsing stops at the first item that is not an unsigned integer. Dispenses parsed
            // before that item stay in the list when false is returned, so callers should discard
            // the list on failure.
            uint syringeNumber;
            if (!uint.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out syringeNumber))
            {
                return false;
            }

            uint volume;
            if (!uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out volume))
            {
                return false;
            }

            uint? iteration = null;
            // Two arguments add one dispense without iteration; three add one with iteration.
            if (args.Length == 2)
            {
                dispenses.Add(new DMEDispenseParm(syringeNumber, volume, iteration));
                return true; // there are no more arguments
            }

            // The third item is an iteration count, and from here on every dispense added carries
            // one.
            if (args.Length > 2)
            {
                uint parsedIteration;
                if (!uint.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIteration))
                {
                    return false;
                }

                iteration = parsedIteration;
                dispenses.Add(new DMEDispenseParm(syringeNumber, volume, iteration));
                if (args.Length == 3)
                {
                    return true; // there are no more valid argument triplets
                }
            }

            // Further dispenses are read as full triplets of syringe, volume and iteration. Lengths
            // between triplet boundaries, such as 4 or 7, ignore the extra items and still return
            // true.
            if (args.Length >= 6)
            {
                // The second triplet reuses the syringeNumber and volume variables, so values from
                // the first dispense are already stored and are not affected.
                if (!uint.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out syringeNumber))
                {
                    return false;
                }

                if (!uint.TryParse(args[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out volume))
                {
                    return false;
                }

                uint parsedIteration;
                if (!uint.TryParse(args[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIteration))
                {
                    return false;
                }

                iteration = parsedIteration;
                dispenses.Add(new DMEDispenseParm(syringeNumber, volume, iteration));
                if (args.Length == 6)
                {
                    return true; // there are no more valid argument triplets
                }
            }

            // Each block reads the next triplet at offset 3 × n; the chain ends after the triplet
            // at indexes 12 to 14, so at most five dispenses are read.
            if (args.Length >= 9)
            {
                if (!uint.TryParse(args[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out syringeNumber))
                {
                    return false;
                }

                if (!uint.TryParse(args[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out volume))
                {
                    return false;
                }

                uint parsedIteration;
                if (!uint.TryParse(args[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIteration))
                {
                    return false;
                }

                iteration = parsedIteration;
                dispenses.Add(new DMEDispenseParm(syringeNumber, volume, iteration));
                if (args.Length == 9)
                {
                    return true; // there are no more valid argument triplets
                }
            }

            if (args.Length >= 12)
            {
                if (!uint.TryParse(args[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out syringeNumber))
                {
                    return false;
                }

                if (!uint.TryParse(args[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out volume))
                {
                    return false;
                }

                uint parsedIteration;
                if (!uint.TryParse(args[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIteration))
                {
                    return false;
                }

                iteration = parsedIteration;
                dispenses.Add(new DMEDispenseParm(syringeNumber, volume, iteration));
                if (args.Length == 12)
                {
                    return true; // there are no more valid argument triplets
                }
            }

            if (args.Length >= 15)
            {
                if (!uint.TryParse(args[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out syringeNumber))
                {
                    return false;
                }

                if (!uint.TryParse(args[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out volume))
                {
                    return false;
                }

                uint parsedIteration;
                if (!uint.TryParse(args[14], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIteration))
                {
                    return false;
                }

                iteration = parsedIteration;
                dispenses.Add(new DMEDispenseParm(syringeNumber, volume, iteration));
                if (args.Length == 15)
                {
                    return true; // there are no more valid argument triplets
                }
            }

            // Lengths above 15 land here, and any items past index 14 are ignored.
            return true;
        }

        /// <summary>
        /// Splits at the first separator, so later separators stay in the value. The flag tells a
        /// name followed by the separator and nothing after it from a bare name, because both give
        /// an empty value.
        /// </summary>
        private static void GetParameterInfo(string parameterString, out string parameterName, out string parameterValue, out bool separator)
        {
            var separatorIndex = parameterString.IndexOf(UserParameterSeparator, StringComparison.InvariantCulture);
            if (separatorIndex >= 0)
            {
                // Remove keeps the text before the separator, which is empty when the string
                // starts with the separator.
                parameterName = parameterString.Remove(separatorIndex);

                var firstValueCharIdx = separatorIndex + 1;
                // The value starts one character after the separator index and is empty when the
                // separator is the last character.
                parameterValue = parameterString.Substring(firstValueCharIdx);
                separator = true;
            }
            else
            {
                parameterName = parameterString;
                parameterValue = string.Empty;
                separator = false;
            }
        }

        /// <summary>
        /// Builds name, separator and value, which GetParameterInfo splits back apart when the name
        /// itself has no separator in it.
        /// </summary>
        private static string FormatUserParameter(string name, string value)
        {
            // string.Format uses the current culture here, which only matters if the arguments
            // format differently by culture.
            return string.Format("{0}{1}{2}", name, UserParameterSeparator, value);
        }

        /// <summary>
        /// Gets the wavelength pairs from <paramref name="item"/>.
        /// </summary>
        /// <param name="item">The wavelength item holding the excitation and/or emission selectors.</param>
        /// <returns>An array of <see cref="WavelengthPair"/>; where each <see cref="WavelengthPair"/>
        /// represents a complete excitation/emission measurement.
        /// The array has one element per complete combination: either based on
        /// two selectors, i.e. excitation and emission, or based on a single
        /// selector, either excitation or emission.</returns>
        private static WavelengthPair[] GetWavelengthPairs(WavelengthItem item)
        {
            // With both selectors set, the result is their cross product; with one selector set,
            // it has one pair per value and null on the other side.
            if ((item.Excitation != null) && (item.Emission != null))
            {
                // combine all excitation filter positions with each emission filter position
                var excitationValues = item.Excitation.GetValues();
                var emissionValues = item.Emission.GetValues();
                var wavelengthPairs = new List<WavelengthPair>();

                // Excitation is the outer loop: excitations e1, e2 with emissions m1, m2, m3 give
                // six pairs in the order e1m1, e1m2, e1m3, e2m1, e2m2, e2m3.
                for (var excIdx = 0; excIdx < excitationValues.Length; excIdx++)
                {
                    for (var emmIdx = 0; emmIdx < emissionValues.Length; emmIdx++)
                    {
                        wavelengthPairs.Add(new WavelengthPair(excitationValues[excIdx], emissionValues[emmIdx]));
                    }
                }

                return wavelengthPairs.ToArray();
            }
            else if (item.Excitation != null)
            {
                var excitationValues = item.Excitation.GetValues();
                var wavelengthPairs = new WavelengthPair[excitationValues.Length];
                for (var i = 0; i < excitationValues.Length; i++)
                {
                    wavelengthPairs[i] = new WavelengthPair(excitationValues[i], null);
                }

                return wavelengthPairs;
            }
            else if (item.Emission != null)
            {
                var emissionValues = item.Emission.GetValues();
                var wavelengthPairs = new WavelengthPair[emissionValues.Length];
                for (var i = 0; i < emissionValues.Length; i++)
                {
                    wavelengthPairs[i] = new WavelengthPair(null, emissionValues[i]);
                }

                return wavelengthPairs;
            }

            // An item with neither selector has no pair to give and is rejected.
            throw new ArgumentException();
        }

        /// <summary>
        /// Gets a list of wavelength pairs from all elements of <paramref name="items"/>.
        /// </summary>
        /// <param name="items">The <see cref="WavelengthItem"/>s to process.</param>
        /// <returns>A list of <see cref="WavelengthPair"/>; where each <see cref="WavelengthPair"/>
        /// represents a complete excitation/emission measurement.
        /// The list has one element per complete combination: either based on
        /// two selectors, i.e. excitation and emission, or based on a single
        /// selector, either excitation or emission.</returns>
        private static List<WavelengthPair> GetAllWavelengthPairs(IEnumerable<WavelengthItem> items)
        {
            // Pairs are added item by item in enumeration order, and an item without selectors
            // throws out of this call through GetWavelengthPairs.
            var wavelengths = new List<WavelengthPair>();

            foreach (var item in items)
            {
                var wavelengthPairs = GetWavelengthPairs(item);
                wavelengths.AddRange(wavelengthPairs);
            }

            return wavelengths;
        }

        /// <summary>
        /// Creates an <see cref="CoordinateIterator"/> for the indicated <paramref name="movementInfo"/>.
        /// </summary>
        /// <param name="movementInfo">The movement type info indicating the type of movement and the
        /// starting direction.</param>
        /// <param name="bounds">The bounds over which to iterate.</param>
        /// <returns>The <see cref="CoordinateIterator"/> for the indicated <paramref name="movementInfo"/>.</returns>
        private static CoordinateIterator CreateCoordinateIterator(MovementTypeInfo movementInfo, AreaBounds bounds)
        {
            // The movement info's selector picks the start corner from the bounds, and the
            // iterator is then built to begin there.
            int startX;
            int startY;
            movementInfo.InitialPointSelector(bounds, out startX, out startY);

            return new CoordinateIterator(movementInfo.Iterator, bounds, startX, startY);
        }

        /// <summary>
        /// Moves to the next measurement point in <paramref name="measurementState"/>.
        /// </summary>
        /// <param name="measurementState">The state for which to move to the next point.</param>
        /// <param name="wellChanged">Upon successful movement, indicates whether the well was changed.</param>
        /// <returns><b>true</b> if next point was found; <b>false</b> if none was left.</returns>
        private static bool MoveNextMeasurementPoint(MeasurementState measurementState, out bool wellChanged)
        {
            // Remembers whether any well move happened during this call, even when several empty
            // wells were skipped before an active point was found.
            var changed = false;
            do
            {
                // Points that are inactive in the current well are skipped by looping again
                // without leaving the well.
                if (measurementState.WellPointIterator.MoveNextPoint())
                {
                    // point found; exit loop
                    var well = measurementState.WellIterator.CurrentPoint;
                    var wellPoint = measurementState.WellPointIterator.CurrentPoint;
                    // The array is indexed by well X and Y first and then by point X and Y within
                    // that well.
                    if (measurementState.MeasurementPoints[well.X, well.Y, wellPoint.X, wellPoint.Y])
                    {
                        break;
                    }
                }
                else
                {
                    // change well
                    Point well;
                    do
                    {
                        // Once the well iterator runs out, the search ends with no point and
                        // wellChanged false.
                        changed = measurementState.WellIterator.MoveNextPoint(); // well
                        if (!changed)
                        {
                            wellChanged = false;
                            return false;
                        }

                        well = measurementState.WellIterator.CurrentPoint;
                    }
                    while (!measurementState.MeasurementPoints.ContainsActiveMeasurementPoints(well.X, well.Y));
                    // After the reset the outer loop runs again and searches the new well from its
                    // start.
                    measurementState.WellPointIterator.Reset(); // well point
                }
            }
            while (true);

            // True when at least one well move happened in this call, false when the next point
            // was in the same well.
            wellChanged = changed;
            return true;
        }

        /// <summary>
        /// Zero or a negative duration counts as no interval timing.
        /// </summary>
        private static bool IsIntervalTimingEnabled(TimeSpan intervalDuration)
        {
            return intervalDuration > TimeSpan.Zero;
        }

        /// <summary>
        /// Each warning code is stored once, however often it is raised during a measurement.
        /// </summary>
        private static void SetWarning(MeasurementState measurementState, int warningCode)
        {
            var warnings = measurementState.Warnings;
            if (!warnings.Contains(warningCode))
            {
                warnings.Add(warningCode);
            }
        }

        /// <summary>
        /// Starts from the well the iterator already points to, so the caller must position
        /// WellIterator before this task runs.
        /// </summary>
        private IEnumerable<WorkStatus> CreateProcessAllWellsTask(WorkState<BrimerelDevice.Timeslice> state, object context, object args)
        {
            var processingInfo = (BrimerelDevice.CommandProcessingInfo) context;
            var measurementState = (MeasurementState) args;

            // The do-while measures the current well before moving, so the first well is not
            // skipped.
            do  // foreach well
            {
                // wells are measured if there is at leas one measurement point defined in this well.
                var well = measurementState.WellIterator.CurrentPoint;
                if (measurementState.MeasurementPoints.ContainsActiveMeasurementPoints(well.X, well.Y))
                {
                    // DME dispenses into the well before it is measured; reports kept for the end
                    // of the measurement are written after it.
                    var dispenseReports = new List<string[]>();
                    // The dispense task is given the report list to fill, and it finishes before
                    // the points of this well are measured.
                    yield return state.StartChildTask(CreateProcessDispensesTask, processingInfo, dispenseReports);
                    yield return state.StartChildTask(CreateProcessAllMeasurementPointsTask, processingInfo, measurementState);
                    // The reports are written only after every point of the well has been
                    // measured, in the order they were added.
                    foreach (var dispenseReport in dispenseReports)
                    {
                        WriteResponseData(processingInfo.CommandInfo.CommandName, dispenseReport);
                    }
                    // The count grows only for wells that were measured; wells without active
                    // points do not count toward the group.
                    measurementState.CurrentWellCount++;

                    // On reaching the group size the loop stops without advancing, so the well
                    // iterator stays on the last measured well and the count is not reset here.
                    if (measurementState.CurrentWellCount >= measurementState.WellGroupSize)
                    {
                        break;
                    }
                }
            }
            while (measurementState.WellIterator.MoveNextPoint());

            yield return WorkStatus.Success;
        }

        /// <summary>
        /// Works on the well that WellIterator currently points to and leaves the well iterator
        /// unchanged.
        /// </summary>
        private static IEnumerable<WorkStatus> CreateProcessAllMeasurementPointsTask(WorkState<BrimerelDevice.Timeslice> state, object context, object args)
        {
            var processingInfo = (BrimerelDevice.CommandProcessingInfo) context;
            var measurementState = (MeasurementState) args;

            // The reset makes every well begin at its first point, whatever state a previous well
            // left the iterator in.
            measurementState.WellPointIterator.Reset(); // well point

            while (measurementState.WellPointIterator.MoveNextPoint())  // foreach measurement point per well
            {
                // measurement point is only measured if both well and well point are active.
                var well = measurementState.WellIterator.CurrentPoint;
                var wellPoint = measurementState.WellPointIterator.CurrentPoint;
                if (measurementState.MeasurementPoints[well.X, well.Y, wellPoint.X, wellPoint.Y])
                {
                    // The position is saved in the shared state before the wavelength task starts,
                    // since that task receives only measurementState and the processing info.
                    measurementState.CurrentWell = well;
                    measurementState.CurrentWellPoint = wellPoint;

                    // move to measurement point
                    if (measurementState.SettleDelay > TimeSpan.Zero)
                    {
                        yield return BrimerelDevice.StartWaitDurationTask(state, processingInfo, measurementState.SettleDelay);
                    }

                    yield return state.StartChildTask(CreateProcessAllWavelengthsTask, processingInfo, measurementState);
                }
            }

            yield return WorkStatus.Success;
        }
        /// <summary>
        /// Like the calibration task, this is not an iterator, so the casts run at creation and the
        /// method's measurement processor supplies the steps.
        /// </summary>
        private static IEnumerable<WorkStatus> CreateProcessWavelengthTask(WorkState<BrimerelDevice.Timeslice> state, object context, object args)
        {
            var processingInfo = (BrimerelDevice.CommandProcessingInfo) context;
            var measurementState = (MeasurementState) args;
            return measurementState.MeasurementMethodInfo.MeasurementProcessor(state, processingInfo, measurementState);
        }

        /// <summary>
        /// Only vertical and horizontal have a letter; any other value throws.
        /// </summary>
        private static string FormatPolarization(Polarization value)
        {
            switch (value)
            {
                case Polarization.Vertical:
                    return "V";

                case Polarization.Horizontal:
                    return "H";
            }

            throw new ArgumentOutOfRangeException("value");
        }
        
        /// <summary>
        /// Writes eight fixed items in order (format, saturation, value, reference time, row,
        /// column, iteration, filter) and then any optional items, e.g. three optional items give
        /// eleven.
        /// </summary>
        private static string[] FormatMeaResponseData(uint format, uint saturation, float value, ulong referenceTime, uint row, uint column, uint iteration, uint filter, string[] optionalItems)
        {
            string[] data;
            if ((optionalItems != null) && (optionalItems.Length != 0))
            {
                // Optional items are copied in at offset 8 first, and the fixed slots are filled
                // after.
                data = new string[8 + optionalItems.Length];
                Array.Copy(optionalItems, 0, data, 8, optionalItems.Length);
            }
            else
            {
                data = new string[8];
            }

            data[0] = format.ToString(CultureInfo.InvariantCulture);
            data[1] = saturation.ToString(CultureInfo.InvariantCulture);
            // The measured value uses FormatMeasurementResult, while the other fixed items are
            // written as invariant integers.
            data[2] = BrimerelDevice.FormatMeasurementResult(value);
            data[3] = referenceTime.ToString(CultureInfo.InvariantCulture);
            data[4] = row.ToString(CultureInfo.InvariantCulture);
            data[5] = column.ToString(CultureInfo.InvariantCulture);
            data[6] = iteration.ToString(CultureInfo.InvariantCulture);
            data[7] = filter.ToString(CultureInfo.InvariantCulture);
            return data;
        }

        /// <summary>
        /// Fields are read from index 1 onward and args[0] is not read. The first nine values are
        /// required, and any parse failure sets parsedArgs to null and returns false.
        /// </summary>
        private static bool TryParsePar1Arguments(string[] args, out ParsedPar1Arguments parsedArgs)
        {
            uint dispenser;
            if (!uint.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out dispenser))
            {
                parsedArgs = null;
                return false;
            }

            uint slope;
            if (!uint.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out slope))
            {
                parsedArgs = null;
                return false;
            }

            uint startSpeed;
            if (!uint.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out startSpeed))
            {
                parsedArgs = null;
                return false;
            }

            uint topSpeed;
            if (!uint.TryParse(args[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out topSpeed))
            {
                parsedArgs = null;
                return false;
            }

            uint aspirateSpeed;
            if (!uint.TryParse(args[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out aspirateSpeed))
            {
                parsedArgs = null;
                return false;
            }

            uint cutoffSpeed;
            if (!uint.TryParse(args[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out cutoffSpeed))
            {
                parsedArgs = null;
                return false;
            }

            uint syringeSize;
            if (!uint.TryParse(args[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out syringeSize))
            {
                parsedArgs = null;
                return false;
            }

            uint tipType;
            if (!uint.TryParse(args[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out tipType))
            {
                parsedArgs = null;
                return false;
            }

            uint tipPosition;
            if (!uint.TryParse(args[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out tipPosition))
            {
                parsedArgs = null;
                return false;
            }

            // The pullback volume at index 10 is optional and stays null when absent, which
            // UpdateDispenserInfo reads as keep the stored value; items past index 10 are ignored.
            uint? pullbackVolume = null;
            if (args.Length > 10)
            {
                uint parsedPullbackVolume;
                if (!uint.TryParse(args[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPullbackVolume))
                {
                    parsedArgs = null;
                    return false;
                }

                pullbackVolume = parsedPullbackVolume;
            }

            parsedArgs = CreateParsedPar1Arguments(dispenser, slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed, syringeSize, tipType, tipPosition, pullbackVolume);
            return true;
        }

        /// <summary>
        /// Copies the parsed values unchanged into a ParsedPar1Arguments through an object
        /// initializer.
        /// </summary>
        private static ParsedPar1Arguments CreateParsedPar1Arguments(uint dispenser, uint slope, uint startSpeed, uint topSpeed, uint aspirateSpeed, uint cutoffSpeed, uint syringeSize, uint tipType, uint tipPosition, uint? pullbackVolume)
        {
            return new ParsedPar1Arguments
                       {
                           Dispenser = dispenser,
                           Slope = slope,
                           StartSpeed = startSpeed,
                           TopSpeed = topSpeed,
                           AspirateSpeed = aspirateSpeed,
                           CutoffSpeed = cutoffSpeed,
                           SyringeSize = syringeSize,
                           TipType = tipType,
                           TipPosition = tipPosition,
                           PullbackVolume = pullbackVolume,
                       };
        }
        
        /// <summary>
        /// Inclusive range between the two tip position constants, so the result depends on
        /// TipPositionF1 being the lower bound.
        /// </summary>
        private static bool IsValidTipPosition(int value)
        {
            return (value >= TipPositionF1) && (value <= TipPositionL2);
        }

        /// <summary>
        /// A zero value for any setting means keep the current value, so only nonzero fields
        /// overwrite the stored settings.
        /// </summary>
        private static void UpdateDispenserInfo(DispenserInfo dispenserInfo, ParsedPar1Arguments parsedArgs, DateTime when)
        {
            if (parsedArgs.Slope > 0)
            {
                // The uint to int cast keeps the value as is for any value up to int.MaxValue.
                dispenserInfo.Slope = (int) parsedArgs.Slope;
            }
            if (parsedArgs.StartSpeed > 0)
            {
                dispenserInfo.StartSpeed = (int) parsedArgs.StartSpeed;
            }
            if (parsedArgs.TopSpeed > 0)
            {
                dispenserInfo.TopSpeed = (int) parsedArgs.TopSpeed;
            }
            if (parsedArgs.AspirateSpeed > 0)
            {
                dispenserInfo.AspirateSpeed = (int) parsedArgs.AspirateSpeed;
            }
            if (parsedArgs.CutoffSpeed > 0)
            {
                dispenserInfo.CutoffSpeed = (int) parsedArgs.CutoffSpeed;
            }
            if (parsedArgs.SyringeSize > 0)
            {
                dispenserInfo.SyringeSize = (int) parsedArgs.SyringeSize;
            }
            if (parsedArgs.TipType > 0)
            {
                dispenserInfo.TipType = (int) parsedArgs.TipType;
            }
            if (parsedArgs.TipPosition > 0)
            {
                dispenserInfo.TipPosition = (int) parsedArgs.TipPosition;
            }
            // The pullback volume uses null rather than zero to mean not given, so an explicit
            // zero is still applied.
            if (parsedArgs.PullbackVolume.HasValue)
            {
                dispenserInfo.PullbackVolume = (int) parsedArgs.PullbackVolume.Value;
            }

            // The timestamp is updated even when no other field changed.
            dispenserInfo.LastModified = when;
        }

        /// <summary>
        /// Copies every setting and the timestamp. The dispenser id passed to the constructor is
        /// not among the copied members, so the destination keeps its own.
        /// </summary>
        private static void CopyDispenserInfo(DispenserInfo source, DispenserInfo destination)
        {
            destination.Slope = source.Slope;
            destination.StartSpeed = source.StartSpeed;
            destination.TopSpeed = source.TopSpeed;
            destination.AspirateSpeed = source.AspirateSpeed;
            destination.CutoffSpeed = source.CutoffSpeed;
            destination.SyringeSize = source.SyringeSize;
            destination.TipType = source.TipType;
            destination.TipPosition = source.TipPosition;
            destination.PullbackVolume = source.PullbackVolume;
            destination.LastModified = source.LastModified;
        }
        
        /// <summary>
        /// Without setAllPoints the array is left as the constructor built it, and the caller must
        /// activate points itself.
        /// </summary>
        private static MeasurementPointArray CreateMeasurementPointArray(int wellsX, int wellsY, int wellPointsX, int wellPointsY, bool setAllPoints)
        {
            var array = new MeasurementPointArray(wellsX, wellsY, wellPointsX, wellPointsY);
            if (setAllPoints)
            {
                array.SetAll();
            }

            return array;
        }

        private static bool IsValidPmtVoltageValue(int value)
        {
            // The default and the dynamic range values are accepted alongside the voltage range.
            return ((value >= DefaultPmtVoltageValue) && (value <= HighDynamicRangeValue))
                   || IsValidPmtVoltage(value);
        }

        /// <summary>
        /// Inclusive range between MinPmtVoltage and MaxPmtVoltage.
        /// </summary>
        private static bool IsValidPmtVoltage(int value)
        {
            return (value >= MinPmtVoltage) && (value <= MaxPmtVoltage);
        }

        /// <summary>
        /// Trims all white space at both ends, then collapses runs of spaces; tabs and other white
        /// space inside the text are left alone.
        /// </summary>
        private static string CompressRepeatedWhitespace(string value)
        {
            string returnValue = value.Trim();
            do
            {
                // Each pass turns every pair of spaces into one, so a run of four spaces becomes
                // two and then one, and the loop repeats until no double space remains.
                returnValue = returnValue.Replace("  ", " ");
            }
            while (returnValue.IndexOf("  ") >= 0);
            return returnValue;
        }
        
        /// <summary>
        /// Accepts "B" or "W" in either case. Any other text, including null, gives Unknown and
        /// false.
        /// </summary>
        private static bool TryParseDataSize(string value, out DataSize dataSize)
        {
            if (string.Equals(value, "B", StringComparison.InvariantCultureIgnoreCase))
            {
                dataSize = DataSize.Byte;
                return true;
            }

            if (string.Equals(value, "W", StringComparison.InvariantCultureIgnoreCase))
            {
                dataSize = DataSize.Word;
                return true;
            }

            dataSize = DataSize.Unknown;
            return false;
        }
    }
}
