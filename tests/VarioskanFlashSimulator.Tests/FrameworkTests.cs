/*
 * Checks the rules that every command relies on. DeviceRunner is used where a simulated clock is
 * enough, and SimulatorRunner where the running interval simulator is needed: controller statuses,
 * Abort, properties and the configuration folder. The tests show how END codes report the way a
 * command ended, that a long-running command holds back later commands, and that a timed interval
 * is waited out. They also show that non-volatile state written to the configuration file is read
 * back when the simulator starts again with the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.MIP.Reader.Simulator;
using Xunit;

namespace VarioskanFlashSimulator.Tests
{
    /// <summary>
    /// The rules of the simulator framework that every command rests on.
    /// </summary>
    public class FrameworkTests
    {
        private const string OneWellPlate = "PLA 0 0 0 0 1 1 1 1 0 0";

        [Fact]
        public void Simulator_StartsAndAnswersEachCommandWithItsEndLine()
        {
            using (SimulatorRunner runner = new SimulatorRunner())
            {
                // VER, TRA and GET write a data line before their END line. The unknown XYZ ends
                // with 2, and BWS with one argument ends with 3.
                List<string> lines = runner.Send("VER", "TRA", "XYZ", "BWS 1", "PUT NAME=abc", "GET NAME");

                Assert.Equal(new[]
                {
                    "VER VarioskanFlash 4.01.1 3001-SIMULATOR", "VER END 0", "TRA 333", "TRA END 0", "XYZ END 2", "BWS END 3",
                    "PUT END 0", "GET NAME=abc", "GET END 0",
                }, lines);
            }
        }

        [Fact]
        public void Dispatch_EndCodesTellHowTheCommandEnded()
        {
            DeviceRunner runner = new DeviceRunner();

            // CHK alone ends with 0, while an unknown command gives 2 and a surplus or bad
            // argument gives 3. A timer value equal to the largest ulong gives 1. PMT 300 gives
            // 108 only after SET 2 2.
            List<string> lines = runner.Run("CHK", "XYZ 1", "CHK 1", "BWS x 1", "WAI 1 18446744073709551615", "PMT 300", "SET 2 2", "PMT 300");

            Assert.Equal(new[] { "CHK END 0", "XYZ END 2", "CHK END 3", "BWS END 3", "WAI END 1", "PMT END 0", "SET END 0", "PMT END 108" }, lines);
        }

        [Fact]
        public void IterativeCommand_RunsOverTimeslicesAndHoldsBackTheNext()
        {
            DeviceRunner runner = new DeviceRunner();

            // VER is queued at once but answers only after SHA ends, 300 to 330 ms later.
            List<string> lines = runner.Run("SHA 300 100 50 1 20 1", "VER");

            Assert.Equal("SHA END 0", lines[0]);
            Assert.StartsWith("VER ", lines[1]);
            Assert.InRange(runner.Now - DeviceRunner.StartTime, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(330));
        }

        [Fact]
        public void TimedInterval_IsWaitedOutWhenTheWorkFinishesWithinIt()
        {
            DeviceRunner runner = new DeviceRunner();

            // These settings ask for two readings 500 apart. The single measurement finishes
            // early, so the second reading is held until the interval ends.
            List<string> lines = runner.Run(OneWellPlate, "SET 0 1 1 0 0 0 2 500 1 0", "FIL 485 535", "MEA");

            List<ulong> ticks = DeviceRunner.DataOf(lines, "MEA").Select(fields => ulong.Parse(fields[4])).ToList();
            Assert.Equal(2, ticks.Count);
            Assert.InRange(ticks[1] - ticks[0], 500UL, 520UL);
            Assert.Equal("MEA END 0", lines.Last());
        }

        [Fact]
        public void NextCommandStatus_IsReportedByTheNextCommandOnly()
        {
            using (SimulatorRunner runner = new SimulatorRunner())
            {
                // The injected status applies to one command only, and the second CHK ends with 0.
                runner.Simulator.Controller.SetNextCommandStatus(105);

                List<string> lines = runner.Send("CHK", "CHK");

                Assert.Equal(new[] { "CHK END 105", "CHK END 0" }, lines);
            }
        }

        [Fact]
        public void PendingStatus_EndsLongRunningCommands_WarningOnce_PermanentUntilEak()
        {
            using (SimulatorRunner runner = new SimulatorRunner())
            {
                runner.Send(OneWellPlate, "FIL 485 535");

                // Status 1001 ends each MEA with 1001 while CHK still ends with 0, and it stays in
                // force until EAK.
                runner.Simulator.Controller.SetStatus(1001);
                Assert.Equal(new[] { "MEA END 1001", "CHK END 0", "MEA END 1001" }, runner.Send("MEA", "CHK", "MEA"));

                List<string> afterAcknowledge = runner.Send("EAK", "MEA");
                // After EAK, MEA measures its one well and ends with 0.
                Assert.Single(DeviceRunner.DataOf(afterAcknowledge, "MEA"));
                Assert.Equal("MEA END 0", afterAcknowledge.Last());

                // Status 150 ends just one MEA, and the next MEA ends with 0.
                runner.Simulator.Controller.SetStatus(150);
                Assert.Equal("MEA END 150", runner.Send("MEA").Last());
                Assert.Equal("MEA END 0", runner.Send("MEA").Last());
            }
        }

        [Fact]
        public void Abort_EndsTheRunningMeasurementBeforeAllWells()
        {
            using (SimulatorRunner runner = new SimulatorRunner())
            {
                runner.Send("FIL 485 535");
                int firstLine = runner.LineCount;

                // Abort follows the command immediately, so the measurement is still running when
                // it arrives. With no PLA sent, the default plate would give 96 lines.
                runner.Simulator.SendCommand("MEA");
                runner.Simulator.Abort();
                List<string> lines = runner.WaitForEndLines(firstLine, 1);

                Assert.Equal("MEA END 0", lines.Last());
                Assert.True(DeviceRunner.DataOf(lines, "MEA").Count < 96);
            }
        }

        [Fact]
        public void NonVolatileState_IsWrittenToTheConfigurationFileAndReadAtTheNextStart()
        {
            string folder;
            using (SimulatorRunner runner = new SimulatorRunner())
            {
                folder = runner.Folder;
                // Other is kept as a plain property, and the configuration folder property answers
                // the runner's folder.
                runner.Simulator.SetProperty("Other", "value");
                Assert.Equal("value", runner.Simulator.GetProperty("Other"));
                Assert.Equal(runner.Folder, runner.Simulator.GetProperty(IntervalSimulator.ConfigurationFolderProperty));
                // Of this state, the filter and the PAR values of module 2 survive the restart
                // below, but the SET 7 change to module 3 does not.
                runner.Send("TIM 2024-05-06 07:08:09", "LFI 3 485 20 Blue 2024-01-02 10:00:00", "PAR 1 2 30 0 0 0 0 0 0 0 0", "SET 7 3 5 6 7 8 9");
            }

            Assert.True(File.Exists(Path.Combine(folder, "VarioskanFlashSimulator.ini")));
            // The new runner reuses the folder, so the device reads back the file written when the
            // first runner was disposed.
            using (SimulatorRunner runner = new SimulatorRunner(folder))
            {
                List<string> lines = runner.Send("REP 2 4");

                Assert.Equal(new[]
                {
                    "REP 2 3 485 20 0 2024-01-02 10:00:00 Blue",
                    "REP 4 1 20 1000 1100 1500 1000 1000 40 1 0 2000-01-01 00:00:00",
                    "REP 4 2 30 1000 1100 1500 1000 1000 40 3 0 2024-05-06 07:08:09",
                    "REP 4 3 20 1000 1100 1500 1000 1000 40 2 0 2000-01-01 00:00:00",
                    "REP END 0",
                }, lines);
            }

            using (SimulatorRunner runner = new SimulatorRunner())
            {
                // A runner made without that folder starts with no filters.
                Assert.Equal(new[] { "REP END 0" }, runner.Send("REP 2"));
            }
        }
    }
}
