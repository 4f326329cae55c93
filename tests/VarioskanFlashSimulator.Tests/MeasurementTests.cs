/*
 * Tests MEA, DME and CAL together with the settings they depend on: the plate (PLA), point
 * selection (SEL), settings (SET 0, SET 2, SET 8) and wavelengths (FIL). The tests read the fields
 * of the data lines by position. Most tests use DeviceRunner. Injected results come either through
 * SimulatorRunner's controller or through a ResultProvider set on DeviceRunner.Controller. The
 * method chosen with SET 2 decides how many values FIL accepts, the format code in field 1 and how
 * many lines each well writes. Overrun intervals and PMT values surface as warning END codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.MIP.Reader.Simulator.Support;
using Xunit;

namespace VarioskanFlashSimulator.Tests
{
    /// <summary>
    /// MEA, DME, CAL and what they rest on: plate, point selection, settings and wavelengths.
    /// </summary>
    public class MeasurementTests
    {
        /// <summary>
        /// Both plates are set with PLA and differ only in their fifth and sixth values.
        /// </summary>
        private const string TwoByTwoPlate = "PLA 0 0 0 0 2 2 1 1 0 0";
        private const string OneWellPlate = "PLA 0 0 0 0 1 1 1 1 0 0";

        [Fact]
        public void Mea_MeasuresEachWellAndIterationInMovementOrder()
        {
            DeviceRunner runner = new DeviceRunner();

            // Two iterations on four wells give eight lines, with field 7 changing fastest, then
            // field 6, then field 5. Fields 1 and 2 are 1 and 0, and the FIL pair ends every line.
            List<string> lines = runner.Run(TwoByTwoPlate, "SET 0 1 1 0 0 0 2 0 1 0", "SET 2 0", "FIL 485 535", "MEA");

            List<string[]> data = DeviceRunner.DataOf(lines, "MEA");
            Assert.All(data, fields => Assert.Equal(new[] { "1", "0" }, fields.Skip(1).Take(2)));
            Assert.All(data, fields => Assert.Equal(new[] { "485", "535" }, fields.Skip(8)));
            Assert.Equal(new[] { "0 0 0", "0 0 1", "0 1 0", "0 1 1", "1 0 0", "1 0 1", "1 1 0", "1 1 1" },
                data.Select(fields => string.Join(" ", fields.Skip(5).Take(3))));
            Assert.Equal("MEA END 0", lines.Last());
        }

        [Fact]
        public void Sel_LeavesAClearedWellOut()
        {
            DeviceRunner runner = new DeviceRunner();

            // Column 1 keeps row 1 only, so the well in row 0, column 1 is not measured.
            List<string> lines = runner.Run(TwoByTwoPlate, "SET 0 1 1 0 0 0 1 0 1 0", "FIL 485 535", "SEL 0 1 2", "MEA");

            // Only three lines come back, and position 0 1 is missing.
            Assert.Equal(new[] { "0 0", "1 0", "1 1" }, DeviceRunner.DataOf(lines, "MEA").Select(fields => fields[5] + " " + fields[6]));
        }

        [Fact]
        public void Sel_RejectsMasksOutsideThePlate()
        {
            DeviceRunner runner = new DeviceRunner();

            // An extra mask, the values 4 and G, and a missing mask each end with 3. With 1 as its
            // first value, the four-value form is accepted.
            List<string> lines = runner.Run(TwoByTwoPlate, "SEL 0 1 1 1", "SEL 0 0 4", "SEL 0 0 G", "SEL 0 0", "SEL 1 0 1 1");

            Assert.Equal(new[] { "SEL END 3", "SEL END 3", "SEL END 3", "SEL END 3", "SEL END 0" }, lines.Skip(1).Take(5));
        }

        [Fact]
        public void Fil_RejectsBadWavelengthsAndKeepsTheOldOnes()
        {
            DeviceRunner runner = new DeviceRunner();

            // Under SET 2 3, FIL accepts 1 but rejects 9 and x. Under SET 2 0, a single value and
            // an extra range are both rejected, so REP 24 still holds the accepted 1.
            List<string> lines = runner.Run("SET 2 3", "FIL 1", "FIL 9", "FIL x", "SET 2 0", "FIL 485", "FIL 485 535 400-500 535 10", "REP 24");

            Assert.Equal(new[] { "SET END 0", "FIL END 0", "FIL END 3", "FIL END 3", "SET END 0", "FIL END 3", "FIL END 3", "REP 24 0 1", "REP END 0" }, lines);
        }

        /// <summary>
        /// Each row gives the SET 2 method, an FIL call it accepts, the format code expected in
        /// field 1, and the number of lines per well.
        /// </summary>
        [Theory]
        [InlineData(0, "FIL 485 535", "1", 1)]
        [InlineData(1, "FIL 485 535", "3", 2)]
        [InlineData(2, "FIL 450", "0", 1)]
        [InlineData(3, "FIL 1", "0", 1)]
        [InlineData(4, "FIL 535", "0", 1)]
        [InlineData(5, "FIL 485 535", "2", 2)]
        public void Mea_EachMethodWritesItsFormat(int method, string fil, string format, int linesPerWell)
        {
            DeviceRunner runner = new DeviceRunner();

            // SET 8 is sent first because the method 1 row depends on its values.
            List<string> lines = runner.Run(OneWellPlate, "SET 8 10 20 30 40", "SET 2 " + method, fil, "MEA");

            List<string[]> data = DeviceRunner.DataOf(lines, "MEA");
            Assert.Equal(linesPerWell, data.Count);
            Assert.All(data, fields => Assert.Equal(format, fields[1]));
            Assert.Equal("MEA END 0", lines.Last());
        }

        [Fact]
        public void Mea_PolarizationAndTrfLinesCarryTheirOwnItems()
        {
            DeviceRunner runner = new DeviceRunner();

            // Polarization writes a V line and an H line. Under TRF, the two lines carry the first
            // and third SET 8 values (10 and 30).
            List<string> polarization = runner.Run(OneWellPlate, "SET 2 5", "FIL 485 535", "MEA");
            List<string> trf = runner.Run("SET 8 10 20 30 40", "SET 2 1", "MEA");

            Assert.Equal(new[] { "535 V 1", "535 H 1" }, DeviceRunner.DataOf(polarization, "MEA").Select(fields => string.Join(" ", fields.Skip(9))));
            Assert.Equal(new[] { "535 10", "535 30" }, DeviceRunner.DataOf(trf, "MEA").Select(fields => string.Join(" ", fields.Skip(9))));
        }

        [Fact]
        public void Mea_ReportsInjectedResultsThenGeneratedOnes()
        {
            using (SimulatorRunner runner = new SimulatorRunner())
            {
                runner.Send("PLA 0 0 0 0 3 1 1 1 0 0", "FIL 485 535");

                // The two injected values fill the first two wells with four decimals, and the
                // third well gets a generated value. Passing null returns to generated values
                // only.
                runner.Simulator.Controller.SetMeasurementResults(new[] { 1.5, 2.5 });
                List<string> injected = DeviceRunner.DataOf(runner.Send("MEA"), "MEA").Select(fields => fields[3]).ToList();
                runner.Simulator.Controller.SetMeasurementResults(null);
                List<string> generated = DeviceRunner.DataOf(runner.Send("MEA"), "MEA").Select(fields => fields[3]).ToList();

                Assert.Equal(new[] { "1.5000", "2.5000" }, injected.Take(2));
                Assert.Equal(3, injected.Count);
                Assert.DoesNotContain("1.5000", generated);
            }
        }

        /// <summary>
        /// Each row gives settings that overrun their interval, and MEA ends with the first
        /// warning, 103 or 102.
        /// </summary>
        [Theory]
        [InlineData("SET 0 1 1 0 0 0 2 1 20 0", "FIL 485 535", "103")]
        [InlineData("SET 0 1 1 0 0 1 1 0 20 0", "FIL 485 535 490 540", "102")]
        [InlineData("SET 0 1 1 0 0 1 2 1 20 0", "FIL 485 535 490 540", "102")]
        public void Mea_OverrunIntervalEndsWithTheFirstWarning(string settings, string fil, string warning)
        {
            DeviceRunner runner = new DeviceRunner();

            List<string> lines = runner.Run(OneWellPlate, settings, fil, "MEA");

            Assert.Equal("MEA END " + warning, lines.Last());
        }

        [Fact]
        public void Cal_ScalesLaterFluorometricReadings()
        {
            DeviceRunner runner = new DeviceRunner();
            runner.Run(OneWellPlate, "FIL 485 535");

            // CAL answers a factor near 1 in field 1 and 0 in field 3. The ResultProvider fixes
            // the raw result at 10, so the reading must equal 10 times the factor to three
            // decimals.
            string[] calibration = DeviceRunner.Fields(runner.Run("CAL")[0]);
            ResultProvider results = new ResultProvider();
            results.SetResults(new[] { 10.0 });
            runner.Controller.SetResultProvider(results);
            string[] reading = DeviceRunner.DataOf(runner.Run("MEA"), "MEA")[0];

            Assert.Equal(new[] { "CAL", "0" }, new[] { calibration[0], calibration[3] });
            double factor = double.Parse(calibration[1], CultureInfo.InvariantCulture);
            Assert.InRange(factor, 0.95, 1.05);
            Assert.Equal(10.0 * factor, double.Parse(reading[3], CultureInfo.InvariantCulture), 3);
        }

        [Fact]
        public void Cal_WritesTheValuesOfTheSelectedMethod()
        {
            DeviceRunner runner = new DeviceRunner();

            // Index 1 skips the SET END line. Under method 5, the CAL line has five fields with 5
            // in field 3. Under method 2, fields 1 and 3 are 1 and 2.
            string[] polarization = DeviceRunner.Fields(runner.Run("SET 2 5", "CAL")[1]);
            string[] photometric = DeviceRunner.Fields(runner.Run("SET 2 2", "CAL")[1]);
            List<string> lumino = runner.Run("LCA");

            Assert.Equal(5, polarization.Length);
            Assert.Equal("5", polarization[3]);
            Assert.Equal(new[] { "CAL", "1", "2" }, new[] { photometric[0], photometric[1], photometric[3] });
            Assert.Equal(3, DeviceRunner.DataOf(lumino, "LCA").Count);
        }

        [Fact]
        public void Calibrations_AreForgottenUnlessPersistent()
        {
            DeviceRunner runner = new DeviceRunner();

            // FCA forgets the calibration unless SET 3 1 0 has made it persistent. After SET 3 0,
            // switching the method with SET 2 3 also leaves REP 31 empty.
            List<string> forgotten = runner.Run("CAL", "FCA", "REP 31");
            List<string> persistent = runner.Run("SET 3 1 0", "CAL", "FCA", "REP 31");
            List<string> switchedMethod = runner.Run("SET 3 0", "CAL", "SET 2 3", "REP 31");

            Assert.Empty(DeviceRunner.DataOf(forgotten, "REP"));
            Assert.Single(DeviceRunner.DataOf(persistent, "REP"));
            Assert.Empty(DeviceRunner.DataOf(switchedMethod, "REP"));
        }

        [Fact]
        public void Dme_DispensesIntoEachWellInTheNamedIterationAndReportsIt()
        {
            DeviceRunner runner = new DeviceRunner();

            // Field 1 equal to 5 marks a dispense line, and field 7 labels each measurement. Each
            // of the two wells reports iterations 0 and 1 and then one dispense.
            List<string> lines = runner.Run("PLA 0 0 0 0 2 1 1 1 0 0", "SET 0 1 1 0 0 0 2 0 1 0", "FIL 485 535", "DME 2 10 2");

            List<string> order = lines.Where(line => line.StartsWith("DME ") && !DeviceRunner.IsEndLine(line))
                .Select(line => DeviceRunner.Fields(line)[1] == "5" ? "dispense" : "measure " + DeviceRunner.Fields(line)[7]).ToList();
            Assert.Equal(new[] { "measure 0", "measure 1", "dispense", "measure 0", "measure 1", "dispense" }, order);
            List<string[]> dispenses = DeviceRunner.DataOf(lines, "DME").Where(fields => fields[1] == "5").ToList();
            // Both dispense lines name dispenser 2, and their wells are 0 0 and 0 1.
            Assert.Equal(new[] { "2 0 0", "2 0 1" }, dispenses.Select(fields => string.Join(" ", fields[2], fields[4], fields[5])));
            Assert.Equal("DME END 0", lines.Last());
        }

        [Fact]
        public void Dme_RejectsMissingDispensersAndIterations()
        {
            DeviceRunner runner = new DeviceRunner();

            // Dispenser 9, iteration 2 without settings that provide it, iteration 0, a
            // non-numeric dispenser and the short form all end with 3.
            List<string> lines = runner.Run("DME 9 10", "DME 1 10 2", "DME 1 10 0", "DME x 10", "DME 1");

            Assert.Equal(new[] { "DME END 3", "DME END 3", "DME END 3", "DME END 3", "DME END 3" }, lines);
        }

        [Fact]
        public void Pmt_WarnsUnderPhotometryAndIgnoresOtherValues()
        {
            DeviceRunner runner = new DeviceRunner();

            // PMT 300 gives 108 only while SET 2 2 is active. PMT 100 and PMT x end with 0, as PMT
            // 300 does after SET 2 0.
            List<string> lines = runner.Run("SET 2 2", "PMT 300", "PMT 100", "PMT x", "SET 2 0", "PMT 300");

            Assert.Equal(new[] { "SET END 0", "PMT END 108", "PMT END 0", "PMT END 0", "SET END 0", "PMT END 0" }, lines);
        }
    }
}
