// A stand-in for the host program that loads the simulator plug-in: it does the host's part and
// no more. Each line of standard input is a command for the device, or, when it starts with '#',
// a call of the host's own:
//   #results 1.5 2.5   Controller.SetMeasurementResults with the numbers (none removes them)
//   #status 1001       Controller.SetStatus
//   #next 105          Controller.SetNextCommandStatus
//   #abort             Abort(), at once, while the command sent before it runs
// Like a host of the real device, it waits for a command's END line before it goes on with the
// next line, unless that line is #abort.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.VarioskanFlash.Simulator;

namespace VarioskanFlashHost
{
    public static class Program
    {
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(60);
        private static int _endLineCount;

        public static int Main()
        {
            int sentCommandCount = 0;
            using (ISimulator simulator = new VarioskanFlashSimulator())
            {
                simulator.NewResponse += (sender, args) =>
                {
                    Console.Write(args.Message);
                    int endLines = args.Message.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Count(line => line.Split(' ').ElementAtOrDefault(1) == "END");
                    Interlocked.Add(ref _endLineCount, endLines);
                };
                simulator.Start(1, "0001");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    if (words[0] == "#abort")
                    {
                        simulator.Abort();
                        continue;
                    }

                    if (!WaitForAnswers(sentCommandCount))
                    {
                        Console.Error.WriteLine("No END line came for a command.");
                        return 1;
                    }

                    switch (words[0])
                    {
                        case "#results":
                            simulator.Controller.SetMeasurementResults(words.Length > 1 ? words.Skip(1).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray() : null);
                            break;
                        case "#status":
                            simulator.Controller.SetStatus(int.Parse(words[1], CultureInfo.InvariantCulture));
                            break;
                        case "#next":
                            simulator.Controller.SetNextCommandStatus(int.Parse(words[1], CultureInfo.InvariantCulture));
                            break;
                        default:
                            simulator.SendCommand(line);
                            sentCommandCount++;
                            break;
                    }
                }

                bool answered = WaitForAnswers(sentCommandCount);
                simulator.Stop();
                return answered ? 0 : 1;
            }
        }

        private static bool WaitForAnswers(int sentCommandCount)
        {
            return SpinWait.SpinUntil(() => Volatile.Read(ref _endLineCount) >= sentCommandCount, AnswerTimeout);
        }
    }
}
