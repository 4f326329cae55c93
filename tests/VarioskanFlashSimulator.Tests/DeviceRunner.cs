using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.VarioskanFlash.Simulator;

namespace VarioskanFlashSimulator.Tests
{
    /// <summary>
    /// Runs the device as the interval simulator does, one timeslice every tick, but on a clock of
    /// its own so that a test does not wait.
    /// </summary>
    internal sealed class DeviceRunner
    {
        public static readonly DateTime StartTime = new DateTime(2024, 1, 1, 12, 0, 0);
        private const int MaxTimeslices = 20000;
        private readonly ISimulatorDevice _device;

        public DeviceRunner(string configurationFilePath = null)
        {
            _device = new VarioskanFlashDevice(1) { ConfigurationFilePath = configurationFilePath };
            Now = StartTime;
            _device.Start(Now);
        }

        public DateTime Now { get; private set; }

        public ISimulatorDeviceControl Controller => _device.Controller;

        /// <summary>
        /// Sends the commands and runs timeslices until each has its END line; gives every line
        /// written meanwhile.
        /// </summary>
        public List<string> Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                _device.WriteInputData(command);
            }

            List<string> lines = new List<string>();
            for (int timeslice = 0; timeslice < MaxTimeslices && lines.Count(IsEndLine) < commands.Length; timeslice++)
            {
                lines.AddRange(Step());
            }

            return lines;
        }

        /// <summary>
        /// Runs timeslices for the given time; gives every line written meanwhile.
        /// </summary>
        public List<string> RunFor(TimeSpan duration)
        {
            List<string> lines = new List<string>();
            DateTime endTime = Now + duration;
            while (Now < endTime)
            {
                lines.AddRange(Step());
            }

            return lines;
        }

        public static bool IsEndLine(string line)
        {
            return Fields(line).ElementAtOrDefault(1) == "END";
        }

        public static string[] Fields(string line)
        {
            return line.Split(' ');
        }

        /// <summary>
        /// The data lines of a command, without its END line.
        /// </summary>
        public static List<string[]> DataOf(IEnumerable<string> lines, string commandName)
        {
            return lines.Where(line => !IsEndLine(line)).Select(Fields).Where(fields => fields[0] == commandName).ToList();
        }

        private IEnumerable<string> Step()
        {
            _device.ProcessTimeslice(Now);
            Now += _device.TickInterval;
            return _device.ReadOutputData().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
