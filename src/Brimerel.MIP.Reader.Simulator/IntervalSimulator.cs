using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator
{
    /// <summary>
    /// A simulator that runs its device in the background, one timeslice every tick interval.
    /// </summary>
    public abstract class IntervalSimulator : IDisposable
    {
    #region Constants

        /// <summary>
        /// The property that names the folder of the configuration file.
        /// </summary>
        public const string ConfigurationFolderProperty = "ConfigurationFolder";

        /// <summary>
        /// What the simulator sends to stop the running command.
        /// </summary>
        protected const string AbortCommand = BrimerelDevice.AbortCommand;

    #endregion

    #region Data

        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private readonly Stopwatch _clock = new Stopwatch();
        private DateTime _clockStart;
        private ISimulatorDevice _device;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _serviceTask;

    #endregion

    #region Properties

        protected int DeviceType { get; set; }

        protected string SerialNumber { get; set; }

        protected bool IsInitialized => _device != null;

        /// <summary>
        /// The device's controller, or null before <see cref="Initialize"/>.
        /// </summary>
        protected ISimulatorDeviceControl ControllerInstance => _device?.Controller;

        protected abstract string DefaultConfigurationFileName { get; }

        private DateTime CurrentTime => _clockStart + _clock.Elapsed;

    #endregion

    #region Methods

        /// <summary>
        /// Creates the device for <see cref="DeviceType"/> and starts it.
        /// </summary>
        protected void Initialize()
        {
            _clockStart = DateTime.Now;
            _clock.Restart();
            ISimulatorDevice device = CreateSimulatorDevice(DeviceType);
            device.Start(CurrentTime);
            _device = device;
        }

        /// <summary>
        /// Starts running the device in the background.
        /// </summary>
        protected void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            InitializeService(_device, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Stops the background run and drops the device.
        /// </summary>
        protected void Stop()
        {
            _cancellationTokenSource?.Cancel();
            DeinitializeService(_device, true);
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _device = null;
        }

        protected abstract ISimulatorDevice CreateSimulatorDevice(int deviceType);

        /// <summary>
        /// Runs the device every tick interval until the token is cancelled.
        /// </summary>
        protected virtual void InitializeService(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            _serviceTask = Task.Factory.StartNew(() => RunDevice(device, cancellationToken), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Waits for the background run to end; cancel its token first.
        /// </summary>
        protected virtual void DeinitializeService(ISimulatorDevice device, bool normalShutdown)
        {
            if (_serviceTask != null)
            {
                TaskHelper.SafeWaitCancelableTask(_serviceTask);
                _serviceTask = null;
            }
        }

        protected void WriteDeviceData(string data)
        {
            _device?.WriteInputData(data);
        }

        /// <summary>
        /// Takes what the device has written so far.
        /// </summary>
        protected string ReadDeviceData()
        {
            return _device?.ReadOutputData() ?? string.Empty;
        }

        protected void SetProperty(string name, string value)
        {
            _properties[name] = value;
        }

        protected string GetProperty(string name)
        {
            string value;
            return _properties.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Gets the configuration file in the folder that <see cref="ConfigurationFolderProperty"/>
        /// names, else in the program's folder.
        /// </summary>
        protected string GetConfigurationFilePath()
        {
            string folder = GetProperty(ConfigurationFolderProperty) ?? AppContext.BaseDirectory;
            return Path.Combine(folder, DefaultConfigurationFileName);
        }

        private void RunDevice(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            TimeSpan tickInterval = device.TickInterval;
            while (!cancellationToken.IsCancellationRequested)
            {
                device.ProcessTimeslice(CurrentTime);
                cancellationToken.WaitHandle.WaitOne(tickInterval);
            }
        }

    #endregion

    #region Construction and Destruction

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the device, which cancels the background run before the service is deinitialized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && IsInitialized)
            {
                Stop();
            }
        }

    #endregion
    }
}
