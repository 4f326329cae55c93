using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// The base of a simulated device: it takes command lines, runs the registered command handlers
    /// one timeslice at a time and writes their replies, each command ended by a line
    /// "NAME END status".
    /// </summary>
    public abstract partial class BrimerelDevice : ISimulatorDevice
    {
    #region Constants

        /// <summary>
        /// The input that stops the running command at once.
        /// </summary>
        public const string AbortCommand = "\u001B";

        /// <summary>
        /// A permanent error: a module the command needs is missing or misconfigured.
        /// </summary>
        protected const int ErrorCodeBadModuleConfiguration = 1000;

        private const int InternalErrorStatus = 1;
        private const int UnknownCommandStatus = 2;
        private const int InvalidArgumentsStatus = 3;

    #endregion

    #region Data

        private readonly int _deviceType;
        private readonly object _syncRoot = new object();
        private readonly object _inputLock = new object();
        private readonly object _outputLock = new object();
        private readonly Dictionary<string, RegisteredCommand> _commands = new Dictionary<string, RegisteredCommand>();
        private readonly Queue<string> _inputLines = new Queue<string>();
        private readonly StringBuilder _output = new StringBuilder();
        private readonly List<int> _pendingErrors = new List<int>();
        private List<int> _nextCommandStatus = new List<int>();
        private CommandProcessingInfo _runningCommand;
        private CommandProcessor _runningContinuation;
        private bool _abortRequested;
        private bool _dirty;

    #endregion

    #region Construction

        protected BrimerelDevice(int deviceType)
        {
            _deviceType = deviceType;
        }

    #endregion

    #region Delegates

        /// <summary>
        /// Turns the text after a command's name into its arguments.
        /// </summary>
        public delegate string[] CommandArgumentParser(string value);

        /// <summary>
        /// Says whether a command's arguments are acceptable.
        /// </summary>
        public delegate bool CommandArgumentValidator(string[] args);

        /// <summary>
        /// Handles a command, or goes on with one that is still running.
        /// </summary>
        public delegate CommandProcessorStatus CommandProcessor(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice);

    #endregion

    #region Public Properties

        /// <summary>
        /// The file that holds the non-volatile state; null keeps it in memory only.
        /// </summary>
        public string ConfigurationFilePath { get; set; }

        public abstract ISimulatorDeviceControl Controller { get; }

        public TimeSpan TickInterval => GetTickInterval(_deviceType);

    #endregion

    #region ISimulatorDevice

        /// <summary>
        /// Configures the device, loads the default configuration and then the configuration file
        /// over it, and sets the volatile state.
        /// </summary>
        public void Start(DateTime currentTime)
        {
            lock (_syncRoot)
            {
                ConfigureDevice(_deviceType);
                CurrentInfo = new DeviceInfo();
                InitializeDefaultDeviceInfo(CurrentInfo);
                InitializeNonVolatileState(_deviceType);
                using (Stream defaultConfiguration = GetDefaultConfiguration())
                {
                    DeserializeNonVolatileState(defaultConfiguration);
                }

                if (!string.IsNullOrEmpty(ConfigurationFilePath) && File.Exists(ConfigurationFilePath))
                {
                    using (Stream configuration = File.OpenRead(ConfigurationFilePath))
                    {
                        DeserializeNonVolatileState(configuration);
                    }
                }

                CustomizeNonVolatileState(_deviceType);
                _startTime = currentTime;
                SetInternalClock(DefaultClockTime, currentTime);
                InitializeState();
            }
        }

        /// <summary>
        /// Services the asynchronous events, then runs commands until one needs a later timeslice
        /// or no input is left.
        /// </summary>
        public void ProcessTimeslice(DateTime currentTime)
        {
            lock (_syncRoot)
            {
                Timeslice timeslice = new Timeslice(currentTime);
                ServiceAsynchronousEvents(currentTime);
                while (true)
                {
                    if (_runningCommand != null)
                    {
                        RunCommand(_runningCommand, _runningContinuation, _runningContinuation, true, timeslice);
                        if (_runningCommand != null)
                        {
                            break;
                        }
                    }

                    string line = TakeInputLine();
                    if (line == null)
                    {
                        break;
                    }

                    StartCommand(line, timeslice);
                    if (_runningCommand != null)
                    {
                        break;
                    }
                }

                if (TakeAbortRequest() && _runningCommand != null)
                {
                    EndCommand(_runningCommand, _runningCommand.StatusCode);
                }

                SaveNonVolatileStateIfDirty();
            }
        }

        /// <summary>
        /// Queues each line of <paramref name="data"/> as a command; <see cref="AbortCommand"/>
        /// asks for the running command to stop instead.
        /// </summary>
        public void WriteInputData(string data)
        {
            lock (_inputLock)
            {
                if (data == AbortCommand)
                {
                    _abortRequested = true;
                    return;
                }

                foreach (string line in data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    _inputLines.Enqueue(line);
                }
            }
        }

        public string ReadOutputData()
        {
            lock (_outputLock)
            {
                string output = _output.ToString();
                _output.Clear();
                return output;
            }
        }

    #endregion

    #region Command Registration and Dispatch

        protected void RegisterCommand(string name, CommandArgumentParser parser, CommandArgumentValidator validator, CommandProcessor processor, CommandProcessor continuation = null)
        {
            _commands[name] = new RegisteredCommand(parser, validator, processor, continuation ?? processor);
        }

        protected static bool ValidateEmptyArguments(string[] args)
        {
            return args.Length == 0;
        }

        /// <summary>
        /// Drops the command lines that have not been run yet.
        /// </summary>
        protected void ClearInputData()
        {
            lock (_inputLock)
            {
                _inputLines.Clear();
            }
        }

        private string TakeInputLine()
        {
            lock (_inputLock)
            {
                return _inputLines.Count > 0 ? _inputLines.Dequeue() : null;
            }
        }

        private bool TakeAbortRequest()
        {
            lock (_inputLock)
            {
                bool abortRequested = _abortRequested;
                _abortRequested = false;
                return abortRequested;
            }
        }

        private void StartCommand(string line, Timeslice timeslice)
        {
            // The name ends at the first space; the rest is the raw argument text.
            string name = line;
            string argumentText = string.Empty;
            int separatorIndex = line.IndexOf(' ');
            if (separatorIndex >= 0)
            {
                name = line.Substring(0, separatorIndex);
                argumentText = line.Substring(separatorIndex + 1);
            }

            RegisteredCommand command;
            _commands.TryGetValue(name, out command);
            string[] args = command?.Parser != null
                ? command.Parser(argumentText)
                : argumentText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            CommandProcessingInfo processingInfo = new CommandProcessingInfo(new CommandInfo(name, args));
            // A status set for the next command belongs to this one, even if this one sets another.
            if (_nextCommandStatus.Count > 0)
            {
                processingInfo.ReportedStatus = _nextCommandStatus[0];
                _nextCommandStatus = new List<int>();
            }

            if (command == null)
            {
                EndCommand(processingInfo, UnknownCommandStatus);
            }
            else if (command.Validator != null && !command.Validator(args))
            {
                EndCommand(processingInfo, InvalidArgumentsStatus);
            }
            else
            {
                RunCommand(processingInfo, command.Processor, command.Continuation, false, timeslice);
            }
        }

        private void RunCommand(CommandProcessingInfo processingInfo, CommandProcessor processor, CommandProcessor continuation, bool continuing, Timeslice timeslice)
        {
            CommandProcessorStatus status;
            try
            {
                status = processor(processingInfo, continuing, timeslice);
            }
            catch (Exception)
            {
                EndCommand(processingInfo, InternalErrorStatus);
                return;
            }

            if (status == CommandProcessorStatus.InProgress)
            {
                // A pending error ends a long-running command early.
                int pendingError = TakePendingError();
                if (pendingError != 0)
                {
                    EndCommand(processingInfo, pendingError);
                    return;
                }

                _runningCommand = processingInfo;
                _runningContinuation = continuation;
                return;
            }

            EndCommand(processingInfo, status == CommandProcessorStatus.Error ? InvalidArgumentsStatus : processingInfo.StatusCode);
        }

        private void EndCommand(CommandProcessingInfo processingInfo, int statusCode)
        {
            int reportedStatus = processingInfo.ReportedStatus ?? statusCode;
            WriteResponseData(processingInfo.CommandInfo.CommandName, new[] { "END", reportedStatus.ToString(CultureInfo.InvariantCulture) });
            _runningCommand = null;
            _runningContinuation = null;
        }

    #endregion

    #region Output

        /// <summary>
        /// Writes one reply line: the name, then the fields, separated by single spaces.
        /// </summary>
        protected void WriteResponseData(string commandName, string[] data)
        {
            lock (_outputLock)
            {
                _output.Append(commandName);
                foreach (string item in data)
                {
                    _output.Append(' ').Append(item);
                }

                _output.Append("\r\n");
            }
        }

        /// <summary>
        /// Writes an unsolicited line in the same form as a reply.
        /// </summary>
        protected void WriteAsyncResponse(string name, string[] data)
        {
            WriteResponseData(name, data);
        }

    #endregion

    #region Status

        /// <summary>
        /// Sets the status that the command's END line reports when the command succeeds.
        /// </summary>
        public static void SetStatusCode(CommandProcessingInfo processingInfo, int statusCode)
        {
            processingInfo.StatusCode = statusCode;
        }

        /// <summary>
        /// Makes the next command report the first of these codes instead of its own status.
        /// </summary>
        protected void SetNextCommandStatus(IEnumerable<int> statusCodes)
        {
            lock (_syncRoot)
            {
                _nextCommandStatus = statusCodes.ToList();
            }
        }

        /// <summary>
        /// Sets the codes that end the next long-running command early.
        /// </summary>
        protected void SetPendingErrors(IEnumerable<int> statusCodes)
        {
            lock (_syncRoot)
            {
                _pendingErrors.Clear();
                _pendingErrors.AddRange(statusCodes);
            }
        }

        protected void ClearPendingErrors()
        {
            lock (_syncRoot)
            {
                _pendingErrors.Clear();
            }
        }

        protected abstract StatusCodeType GetStatusCodeType(int statusCode);

        /// <summary>
        /// Gets the first pending error, or 0. A warning is dropped once taken; a permanent error
        /// stays until the errors are cleared.
        /// </summary>
        private int TakePendingError()
        {
            while (_pendingErrors.Count > 0)
            {
                int statusCode = _pendingErrors[0];
                StatusCodeType statusCodeType = GetStatusCodeType(statusCode);
                if (statusCodeType != StatusCodeType.Permanent)
                {
                    _pendingErrors.RemoveAt(0);
                }

                if (statusCodeType != StatusCodeType.NoError)
                {
                    return statusCode;
                }
            }

            return 0;
        }

    #endregion

    #region Non-volatile State

        /// <summary>
        /// Makes the device write its non-volatile state to the configuration file at the end of
        /// the timeslice.
        /// </summary>
        protected void SetDirtyState()
        {
            _dirty = true;
        }

        protected abstract void SerializeNonVolatileState(Stream output);

        protected abstract void DeserializeNonVolatileState(Stream input);

        protected abstract Stream GetDefaultConfiguration();

        private void SaveNonVolatileStateIfDirty()
        {
            if (_dirty && !string.IsNullOrEmpty(ConfigurationFilePath))
            {
                using (Stream output = File.Create(ConfigurationFilePath))
                {
                    SerializeNonVolatileState(output);
                }
            }

            _dirty = false;
        }

    #endregion

    #region Nested Types

        /// <summary>
        /// How a command handler left the command.
        /// </summary>
        public enum CommandProcessorStatus
        {
            /// <summary>
            /// The command goes on in a later timeslice.
            /// </summary>
            InProgress,

            /// <summary>
            /// The command is done.
            /// </summary>
            Success,

            Completed = Success,

            Done = Success,

            /// <summary>
            /// The command's arguments were not acceptable.
            /// </summary>
            Error,

            Failed = Error
        }

        /// <summary>
        /// The time at which a timeslice runs.
        /// </summary>
        public class Timeslice
        {
            public Timeslice(DateTime currentTime)
            {
                CurrentTime = currentTime;
            }

            public DateTime CurrentTime { get; }
        }

        /// <summary>
        /// A command's name and arguments.
        /// </summary>
        public class CommandInfo
        {
            public CommandInfo(string commandName, string[] arguments)
            {
                CommandName = commandName;
                Arguments = arguments;
            }

            public string CommandName { get; }

            public string[] Arguments { get; }
        }

        /// <summary>
        /// A command while it runs: what was received, and what its handlers keep between
        /// timeslices.
        /// </summary>
        public class CommandProcessingInfo
        {
            public CommandProcessingInfo(CommandInfo commandInfo)
            {
                CommandInfo = commandInfo;
            }

            public CommandInfo CommandInfo { get; }

            public object Context { get; set; }

            public WorkIterator<Timeslice> WorkIterator { get; set; }

            internal int StatusCode { get; set; }

            internal int? ReportedStatus { get; set; }
        }

        private class RegisteredCommand
        {
            public RegisteredCommand(CommandArgumentParser parser, CommandArgumentValidator validator, CommandProcessor processor, CommandProcessor continuation)
            {
                Parser = parser;
                Validator = validator;
                Processor = processor;
                Continuation = continuation;
            }

            public CommandArgumentParser Parser { get; }

            public CommandArgumentValidator Validator { get; }

            public CommandProcessor Processor { get; }

            public CommandProcessor Continuation { get; }
        }

    #endregion
    }
}
