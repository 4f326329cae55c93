/*
 * Drives the simulator as a host would: it sets a configuration folder, collects each response
 * line in a shared list under a lock, and lets tests send commands and wait until their END lines
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace VarioskanFlashSimulator.Tests
{
    /// <summary>
    /// Talks to the plug-in as a host does, with its configuration file in a folder of its own.
    /// </summary>
    internal sealed class SimulatorRunner : IDisposable
    {
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);
        private readonly List<string> _lines = new List<string>();

        public SimulatorRunner(string folder = null)
        {
            // Without a folder, a new temporary subdirectory gives each runner its own
            // configuration.
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            Simulator = new Brimerel.MIP.Reader.VarioskanFlash.Simulator.VarioskanFlashSimulator();
            // The folder and the response handler are set before Start, so responses at startup
            // are not missed.
            Simulator.SetProperty(IntervalSimulator.ConfigurationFolderProperty, Folder);
            Simulator.NewResponse += (sender, args) =>
            {
                lock (_lines)
                {
                    // Splitting on CRLF and dropping empty pieces turns one message into its
                    // separate lines.
                    _lines.AddRange(args.Message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
                }
            };
            Simulator.Start(1, "T-1");
        }

        public string Folder { get; }

        public ISimulator Simulator { get; }

        /// <summary>
        /// Sends the commands, then waits until each has its END line; gives the lines that came.
        /// </summary>
        public List<string> Send(params string[] commands)
        {
            int firstLine;
            lock (_lines)
            {
                // The count taken before sending marks where this batch's answers begin.
                firstLine = _lines.Count;
            }

            foreach (string command in commands)
            {
                Simulator.SendCommand(command);
            }

            return WaitForEndLines(firstLine, commands.Length);
        }

        public List<string> WaitForEndLines(int firstLine, int count)
        {
            List<string> lines = new List<string>();
            // A timeout is not reported; the lines collected so far come back. With firstLine 5
            // and count 2, the lines from index 5 on return once two of them are END lines.
            SpinWait.SpinUntil(() =>
            {
                lock (_lines)
                {
                    lines = _lines.Skip(firstLine).ToList();
                }

                return lines.Count(DeviceRunner.IsEndLine) >= count;
            }, AnswerTimeout);
            return lines;
        }

        public int LineCount
        {
            get
            {
                lock (_lines)
                {
                    return _lines.Count;
                }
            }
        }

        public void Dispose()
        {
            // The simulator is stopped before it is disposed.
            Simulator.Stop();
            Simulator.Dispose();
        }
    }
}
