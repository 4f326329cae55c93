/*
 * Exercises command handling through a DeviceRunner, which feeds command lines to the device and
 * steps its clock until each command has written its END line. Each test builds a fresh runner,
 * sends a batch of commands and compares the lines that come back, so an expected list holds data
 * lines and END lines in the order the device writes them. Several tests set state in one batch
 * and read it back with REP in a later batch, so the order of the batches matters. Argument checks
 * are asserted through END codes. Some malformed calls end with 3, and others end with 0 and
 * simply change nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VarioskanFlashSimulator.Tests
{
    /// <summary>
    /// Reports, memory, user parameters, the error log, the clock, reset and the remaining commands.
    /// </summary>
    public class CommandTests
    {
        [Fact]
        public void Rep_ReportsTheStateThatCommandsSet()
        {
            DeviceRunner runner = new DeviceRunner();

            // On a fresh device none of these sections holds data, so REP writes only its END
            // line.
            List<string> empty = runner.Run("REP 2 24 31 37 39 40");
            // This gives each reported section a value. It runs after the empty report, so that
            // report still sees the device as it started.
            runner.Run("LFI 3 485 20 Blue 2024-01-02 10:00:00", "PLA 1 2 3 4 2 1 1 1 0 5", "SET 0 2 3 4 5 6 7 8 9 10", "SET 1 10 20 30", "FIL 485 535",
                "SET 3 1 0 3", "SET 8 10 20", "TEM 370 500", "SHA 300 100 50 1 20 0");
            // The calibration values are computed by the device, so the CAL line minus its command
            // name becomes the expected text for REP 31.
            string calibration = string.Join(" ", DeviceRunner.Fields(runner.Run("CAL")[0]).Skip(1));
            // TEM 370 500 makes the device repeat its temperature line on its own, and those lines
            // are filtered out so only REP output is compared.
            List<string> report = runner.Run("REP").Where(line => !line.StartsWith("TEM")).ToList();

            Assert.Equal(new[] { "REP END 0" }, empty);
            // A bare REP writes every supported section in ascending section order, followed by a
            // single END line.
            Assert.Equal(new[]
            {
                "REP 0 VarioskanFlash 4.01.1 3001-SIMULATOR",
                "REP 1 0 1 2 3 4 5", "REP 1 0", "REP 1 1 0 3",
                "REP 2 3 485 20 0 2024-01-02 10:00:00 Blue",
                "REP 4 1 20 1000 1100 1500 1000 1000 40 1 0 2000-01-01 00:00:00",
                "REP 4 2 20 1000 1100 1500 1000 1000 40 3 0 2000-01-01 00:00:00",
                "REP 4 3 20 1000 1100 1500 1000 1000 40 2 0 2000-01-01 00:00:00",
                "REP 8 1 2 3 4 2 1 1 1 0 5",
                "REP 9 2 3 4 5 6 7 8 9 10",
                "REP 20 10 20 30",
                "REP 24 485 535",
                "REP 31 " + calibration,
                "REP 37 10 20",
                "REP 39 370 500",
                "REP 40 300 100 50 1 20 0",
                "REP END 0",
            }, report);
        }

        [Fact]
        public void Rep_WritesTheNamedSupportedSections()
        {
            DeviceRunner runner = new DeviceRunner();

            // Each of the four requests ends with END 0, so every line is located by its position
            // between those END lines.
            List<string> lines = runner.Run("REP 0 99", "REP 99", "REP 0 x", "REP 20");

            Assert.Equal(new[] { "REP 0 VarioskanFlash 4.01.1 3001-SIMULATOR", "REP END 0" }, lines.Take(2));
            // The END line of REP 99 lies beyond index 10, so that request writes a long report
            // rather than nothing.
            Assert.True(lines.IndexOf("REP END 0", 2) > 10);
            // The third-last line ends REP 0 x. On a fresh device, REP 20 writes the values 50 100
            // 0.
            Assert.Equal(new[] { "REP END 0", "REP 20 50 100 0", "REP END 0" }, lines.Skip(lines.Count - 3));
        }

        [Fact]
        public void Lfi_DefinesAndRemovesFilters()
        {
            DeviceRunner runner = new DeviceRunner();

            // Slot 9, month 13 and a non-numeric wavelength each end with 0 but store nothing,
            // while the short form ends with 3. Only slot 3 shows in REP 2.
            List<string> defined = runner.Run("LFI 3 485 20 Blue 2024-01-02 10:00:00", "LFI 9 485 20 Red 2024-01-02 10:00:00", "LFI 4 485 20 Red 2024-13-02 10:00:00",
                "LFI 4 x 20 Red 2024-01-02 10:00:00", "LFI 4 485", "REP 2");
            // A wavelength and width of 0 remove slot 3, which leaves REP 2 with only its END
            // line.
            List<string> removed = runner.Run("LFI 3 0 0 - 2024-01-02 10:00:00", "REP 2");

            Assert.Equal(new[] { "LFI END 0", "LFI END 0", "LFI END 0", "LFI END 0", "LFI END 3", "REP 2 3 485 20 0 2024-01-02 10:00:00 Blue", "REP END 0" }, defined);
            Assert.Equal(new[] { "LFI END 0", "REP END 0" }, removed);
        }

        [Fact]
        public void ReaAndWri_ReadAndWriteTheInternalMemory()
        {
            DeviceRunner runner = new DeviceRunner();

            // REA answers a value in decimal and then in hex. The word 4660 reads back as 1234,
            // and the byte at 21 is 18 (hex 12), so a word's high byte sits at the higher address.
            // WRI B 10 300 leaves 200 in place.
            List<string> lines = runner.Run("REA B D205", "WRI B 10 200", "REA B 10", "WRI W 20 4660", "REA W 20", "REA B 21", "WRI B 10 300", "REA B 10");

            Assert.Equal(new[]
            {
                "REA 250 FA", "REA END 0", "WRI END 0", "REA 200 C8", "REA END 0", "WRI END 0", "REA 4660 1234", "REA END 0", "REA 18 12", "REA END 0",
                "WRI END 0", "REA 200 C8", "REA END 0",
            }, lines);
        }

        [Fact]
        public void ReaAndWri_EndWithoutALineOnBadSizeOrAddress()
        {
            DeviceRunner runner = new DeviceRunner();

            // A bad size letter, a 0x-prefixed address or a non-numeric value ends with 0 and
            // writes no data line. Only a missing argument ends with 3.
            List<string> lines = runner.Run("REA X 10", "REA B 0x10", "REA B", "WRI X 10 1", "WRI B 0x10 1", "WRI B 10 x", "WRI B 10");

            Assert.Equal(new[] { "REA END 0", "REA END 0", "REA END 3", "WRI END 0", "WRI END 0", "WRI END 0", "WRI END 3" }, lines);
        }

        [Fact]
        public void PutAndGet_StoreAndAnswerUserParameters()
        {
            DeviceRunner runner = new DeviceRunner();

            // Every PUT ends with 0. GET shows the runs of spaces in A collapsed, shows nothing
            // for B after PUT B=, and lists nothing from PUT C D=1 or PUT E. A bare GET lists the
            // preset InstalledLumiSens as well.
            List<string> lines = runner.Run("PUT A=x   y  z", "PUT B=1", "PUT B=", "PUT C D=1", "PUT E", "GET A B C", "GET");

            Assert.Equal(new[]
            {
                "PUT END 0", "PUT END 0", "PUT END 0", "PUT END 0", "PUT END 0", "GET A=x y z", "GET END 0", "GET InstalledLumiSens=LS-0001", "GET A=x y z", "GET END 0",
            }, lines);
        }

        [Fact]
        public void Log_AnswersTheStartUpEntries()
        {
            DeviceRunner runner = new DeviceRunner();

            // A bare LOG answers three entries numbered from 1. LOG with an argument ends with 3
            // and writes nothing.
            List<string> lines = runner.Run("LOG", "LOG 1");

            Assert.Equal(new[] { "LOG 1 2000-01-01 00:00:00 CriticalError.c 123", "LOG 2 2000-01-01 00:00:00", "LOG 3 2000-01-01 00:00:00", "LOG END 0", "LOG END 3" }, lines);
        }

        [Fact]
        public void IdentityCommands_AnswerAsTheirCodeSays()
        {
            DeviceRunner runner = new DeviceRunner();

            // TIM needs both the date and the time, and rejects month 13.
            List<string> lines = runner.Run("PIN", "CHK", "TIM 2024-05-06 07:08:09", "TIM 2024-05-06", "TIM 2024-13-06 07:08:09");

            Assert.Equal(new[] { "PIN 1 1", "PIN END 0", "CHK END 0", "TIM END 0", "TIM END 3", "TIM END 3" }, lines);
        }

        [Theory]
        [InlineData("RST")]
        [InlineData("BOOT")]
        public void Reset_ClearsVolatileSettingsKeepsFiltersAndDropsEarlierInput(string command)
        {
            DeviceRunner runner = new DeviceRunner();
            // Every setting made here is one the reset is expected to clear or keep. WAI 1 100000
            // arms a long timer.
            runner.Run("LFI 3 485 20 Blue 2024-01-02 10:00:00", "PLA 0 0 0 0 2 1 1 1 0 0", "FIL 485 535", "CAL", "TEM 370", "WAI 1 100000", "SHA 300 100 50 1 20 0");

            // No VER line comes back, so the reset drops the input queued behind it. Run therefore
            // uses all of its timeslices waiting for a second END line.
            List<string> reset = runner.Run(command, "VER");
            // WAI 1 ends with 105, which is also what an expired timer gives. The plate fields are
            // back to 12 8 and sections 24, 31, 39 and 40 are empty, while the filter in section 2
            // remains.
            List<string> after = runner.Run("WAI 1", "REP 2 8 24 31 39 40");

            Assert.Equal(new[] { command + " END 0" }, reset.Take(1));
            Assert.DoesNotContain(reset, line => line.StartsWith("VER"));
            Assert.Equal(new[] { "WAI END 105", "REP 2 3 485 20 0 2024-01-02 10:00:00 Blue", "REP 8 0 0 0 0 12 8 1 1 0 0", "REP END 0" }, after);
        }

        [Fact]
        public void AcknowledgingCommands_CheckTheirArguments()
        {
            DeviceRunner runner = new DeviceRunner();

            // The first eleven commands probe argument counts and values. The rest are sent with
            // no arguments.
            List<string> lines = runner.Run("BWS 1 2", "BWS x 2", "LXY 1 2", "LXY 1", "POU", "POU 1", "POU 1 2", "SET 9 1", "SET 9 1 2", "SET 6 1", "SET x 1",
                "FXY", "HEX", "MO1", "MO2", "MO3", "MOV", "POS", "RAW", "RFS", "SCA", "SFS", "SYN", "SYR", "PCA");

            Assert.Equal(new[] { "BWS END 0", "BWS END 3", "LXY END 0", "LXY END 3", "POU END 0", "POU END 0", "POU END 3", "SET END 0", "SET END 3", "SET END 3", "SET END 3" },
                lines.Take(11));
            // Each of the bare commands ends with 0.
            Assert.All(lines.Skip(11), line => Assert.EndsWith(" END 0", line));
            // There are 25 lines for 25 commands, so none of them writes a data line.
            Assert.Equal(25, lines.Count);
        }
    }
}
