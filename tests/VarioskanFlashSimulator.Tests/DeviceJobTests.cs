/*
 * Covers the dispenser, shaker, timer and temperature commands and the status reports they send.
 * The checks read the runner's simulated clock and the tick fields of data lines. Timing bounds
 * allow a small margin above the requested time, because DeviceRunner advances its clock one tick
 * interval per timeslice and stops only once the END line has appeared. Dispenser parameters are
 * checked through the rows of REP 4, which end with a timestamp taken from the clock set by TIM.
 * That timestamp shows which module a call changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace VarioskanFlashSimulator.Tests
{
    /// <summary>
    /// Dispensing, shaking, timers, temperature and status reports.
    /// </summary>
    public class DeviceJobTests
    {
        private const string TwoByTwoPlate = "PLA 0 0 0 0 2 2 1 1 0 0";

        [Fact]
        public void Dis_DispensesIntoEachActiveWellInMovementOrder()
        {
            DeviceRunner runner = new DeviceRunner();

            // SEL 0 1 1 leaves one well out, so DIS writes three lines rather than four. Field 1
            // names dispenser 2, and fields 3 and 4 give each well's position.
            List<string> lines = runner.Run(TwoByTwoPlate, "SET 0 2 5 0 0 0 1 0 1 0", "SEL 0 1 1", "DIS 2 10");

            List<string[]> data = DeviceRunner.DataOf(lines, "DIS");
            Assert.Equal(new[] { "2 0 0", "2 1 0", "2 0 1" }, data.Select(fields => string.Join(" ", fields[1], fields[3], fields[4])));
            List<ulong> ticks = data.Select(fields => ulong.Parse(fields[2])).ToList();
            // The tick values of consecutive dispense lines differ by 100 to 110.
            Assert.All(ticks.Zip(ticks.Skip(1), (first, second) => second - first), gap => Assert.InRange(gap, 100UL, 110UL));
            Assert.Equal("DIS END 0", lines.Last());
        }

        [Fact]
        public void DispenserCommands_CheckTheirArgumentsAndTheDispenser()
        {
            DeviceRunner runner = new DeviceRunner();

            // Each dispenser command rejects a missing dispenser (9), a missing argument or a
            // non-numeric value with 3.
            List<string> lines = runner.Run("DIS 9 10", "DIS 1", "EMP 1 2", "EMP 9 2", "EMP 1 x", "PRI 1 1", "PRI 1", "PTI 1 1", "PTI 1", "WSH 1", "WSH 9", "WSH");

            Assert.Equal(new[]
            {
                "DIS END 3", "DIS END 3", "EMP END 0", "EMP END 3", "EMP END 3", "PRI END 0", "PRI END 3", "PTI END 0", "PTI END 3",
                "WSH END 0", "WSH END 3", "WSH END 3",
            }, lines);
        }

        [Fact]
        public void DispenserParameters_ParChangesBothSetsAndSet7TheCurrentOnly()
        {
            DeviceRunner runner = new DeviceRunner();

            // PAR changes module 2 and stamps it with the TIM time, and SET 7 changes module 3,
            // whose row also takes the stamp.
            List<string> changed = runner.Run("TIM 2024-05-06 07:08:09", "PAR 1 2 30 0 0 0 0 0 0 0 7", "SET 7 3 5 6 7 8 9", "REP 4");
            runner.Run("RST");
            // After RST, module 2 keeps its PAR values while module 3 is back at its defaults, so
            // SET 7 changed only the current set.
            List<string> afterReset = runner.Run("REP 4");

            Assert.Equal(new[]
            {
                "REP 4 1 20 1000 1100 1500 1000 1000 40 1 0 2000-01-01 00:00:00",
                "REP 4 2 30 1000 1100 1500 1000 1000 40 3 7 2024-05-06 07:08:09",
                "REP 4 3 5 6 7 8 9 1000 40 2 0 2024-05-06 07:08:09",
            }, changed.Where(line => line.StartsWith("REP 4")));
            Assert.Contains("REP 4 2 30 1000 1100 1500 1000 1000 40 3 7 2024-05-06 07:08:09", afterReset);
            Assert.Contains("REP 4 3 20 1000 1100 1500 1000 1000 40 2 0 2000-01-01 00:00:00", afterReset);
        }

        [Fact]
        public void Rep4_ReportsAModuleWithoutParametersAtItsOwnTipPosition()
        {
            string configurationFile = Path.GetTempFileName();
            // This configuration file lists modules 1 and 4. Module 4 gets no parameters from it.
            File.WriteAllText(configurationFile, "[DispenserModules]\r\n1 1 1\r\n4 2 2\r\n");
            DeviceRunner runner = new DeviceRunner(configurationFile);

            List<string> lines = runner.Run("REP 4");

            // The second data row belongs to module 4. Its parameter fields are zero and are
            // followed by 2.
            Assert.Equal("REP 4 4 0 0 0 0 0 0 0 2", string.Join(" ", DeviceRunner.DataOf(lines, "REP")[1].Take(11)));
            Assert.Equal("REP END 0", lines.Last());
        }

        [Fact]
        public void Par_IgnoresBadArgumentsAndMissingDispensers()
        {
            DeviceRunner runner = new DeviceRunner();

            // Too few values, dispenser 9, a non-numeric value and PAR 2 1 all end with 0, and
            // only a bare PAR ends with 3. SET 7 with dispenser 9 also ends with 3.
            List<string> lines = runner.Run("PAR 1 2 30 0 0 0 0 0 0", "PAR 1 9 30 0 0 0 0 0 0 0", "PAR 1 2 x 0 0 0 0 0 0 0", "PAR 2 1", "PAR 1", "SET 7 9 5 6 7 8 9", "REP 4");

            Assert.Equal(new[] { "PAR END 0", "PAR END 0", "PAR END 0", "PAR END 0", "PAR END 3", "SET END 3" }, lines.Take(6));
            // Field 3 of every REP 4 row is still 20, so none of these calls changed a module.
            Assert.All(DeviceRunner.DataOf(lines, "REP"), fields => Assert.Equal("20", fields[3]));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public void Sha_ShakesForItsDuration(string mode)
        {
            DeviceRunner runner = new DeviceRunner();

            // Modes 1 and 2 both hold the command until its 300 ms duration has passed on the
            // simulated clock.
            List<string> lines = runner.Run("SHA 300 100 50 1 20 " + mode);

            Assert.Equal(new[] { "SHA END 0" }, lines);
            // The extra 30 ms covers the ticks before the END line is read.
            Assert.InRange(runner.Now - DeviceRunner.StartTime, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(330));
        }

        [Fact]
        public void Sha_BackgroundModeStoresItsParametersAndEndsAtOnce()
        {
            DeviceRunner runner = new DeviceRunner();

            // Mode 0 ends at once and keeps its values for REP 40. Mode 3, a zero fourth or fifth
            // value, and the short form all end with 3.
            List<string> lines = runner.Run("SHA 300 100 50 1 20 0", "SHA 300 100 50 1 20 3", "SHA 300 100 50 0 20 1", "SHA 300 100 50 1 0 1", "SHA 300", "REP 40");

            Assert.Equal(new[] { "SHA END 0", "SHA END 3", "SHA END 3", "SHA END 3", "SHA END 3", "REP 40 300 100 50 1 20 0", "REP END 0" }, lines);
            // Less than 10 ms pass, so no call waited out its 300 ms.
            Assert.InRange(runner.Now - DeviceRunner.StartTime, TimeSpan.Zero, TimeSpan.FromMilliseconds(10));
        }

        [Fact]
        public void Wai_ArmsATimerThenWaitsUntilItRunsOut()
        {
            DeviceRunner runner = new DeviceRunner();

            // With two arguments, WAI arms timer 1 for 200 ms and ends at once. With one argument,
            // it waits until the timer runs out.
            List<string> armed = runner.Run("WAI 1 200");
            DateTime armedAt = runner.Now;
            List<string> waited = runner.Run("WAI 1");
            TimeSpan waitedFor = runner.Now - armedAt;
            // Waiting on the expired timer ends with 105. Timers 0 and 6 and a non-numeric number
            // end with 3, even with a value given.
            List<string> expired = runner.Run("WAI 1", "WAI 0", "WAI 6", "WAI 6 100", "WAI x");

            Assert.Equal(new[] { "WAI END 0" }, armed);
            Assert.Equal(new[] { "WAI END 0" }, waited);
            // The window of 180 to 210 ms allows for the ticks that pass on either side of reading
            // Now.
            Assert.InRange(waitedFor, TimeSpan.FromMilliseconds(180), TimeSpan.FromMilliseconds(210));
            Assert.Equal(new[] { "WAI END 105", "WAI END 3", "WAI END 3", "WAI END 3", "WAI END 3" }, expired);
        }

        [Fact]
        public void Tem_SetsTheTargetAndReportsItEveryInterval()
        {
            DeviceRunner runner = new DeviceRunner();

            // TEM answers a line repeating its target four times before its END line, and TEM 0
            // answers too. A non-numeric value or three arguments end with 3.
            List<string> target = runner.Run("TEM 370", "TEM 0", "TEM x", "TEM 1 2 3");
            // With 200 as the second argument, the TEM line repeats unprompted. One simulated
            // second gives four or five lines, depending on how the ticks fall.
            runner.Run("TEM 370 200");
            List<string> reporting = runner.RunFor(TimeSpan.FromMilliseconds(1000));
            // TEM 0 0 stops the repeated lines, so the next second writes nothing.
            runner.Run("TEM 0 0");
            List<string> stopped = runner.RunFor(TimeSpan.FromMilliseconds(1000));

            Assert.Equal(new[] { "TEM 370 370 370 370", "TEM END 0", "TEM 200 200 200 200", "TEM END 0", "TEM END 3", "TEM END 3" }, target);
            Assert.InRange(reporting.Count, 4, 5);
            Assert.All(reporting, line => Assert.Equal("TEM 370 370 370 370", line));
            Assert.Empty(stopped);
        }

        [Fact]
        public void StatusReports_AreSentWhileEnabledForEachLongRunningCommand()
        {
            DeviceRunner runner = new DeviceRunner();
            // A one-well plate and a filter keep MEA and DIS short.
            runner.Run("PLA 0 0 0 0 1 1 1 1 0 0", "FIL 485 535");

            // SET 4 1 turns status reports on. MEA, DIS, SHA and the timer wait each send their
            // own SRE code and then SRE 0, with four SRE 11 lines during the shake.
            List<string> enabled = runner.Run("SET 4 1", "MEA", "DIS 1 10", "SHA 300 100 50 1 20 1", "WAI 2 100", "WAI 2").Where(line => line.StartsWith("SRE")).ToList();
            // After SET 4 0, the same commands send no SRE line.
            List<string> disabled = runner.Run("SET 4 0", "MEA", "DIS 1 10", "SHA 300 100 50 1 20 1", "WAI 2 100", "WAI 2");

            Assert.Equal(new[] { "SRE 3", "SRE 0", "SRE 2", "SRE 0", "SRE 11 300", "SRE 11 250", "SRE 11 150", "SRE 11 100", "SRE 0", "SRE 9 2 100", "SRE 0" }, enabled);
            Assert.DoesNotContain(disabled, line => line.StartsWith("SRE"));
        }
    }
}
