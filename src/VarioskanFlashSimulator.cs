/*
 * Adapts the interval-based simulator framework to the ISimulator and ISimulatorController
 * interfaces. Commands are written straight to the simulated device. A long-running background
 * task polls the device every 100 ms and raises NewResponse for each non-empty reply. The service
 * starts that task when it initializes and waits for it on deinitialization and on disposal.
 * Controller calls that inject results or status codes are ignored until the simulator is
 * initialized, and ISimulator.Start stores the product id and serial number before initializing
 * and starting the base simulator.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;
using Brimerel.MIP.Reader.VarioskanFlash.Simulator.Properties;

namespace Brimerel.MIP.Reader.VarioskanFlash.Simulator
{
    #region Class VarioskanFlashSimulator

    /// <summary>
    /// This class meets the new requirements of ISimulator.
    /// </summary>
    public class VarioskanFlashSimulator : IntervalSimulator, ISimulator
                                                            , ISimulatorController
    {
    #region Methods

        #region SetMeasurementResults

        /// <summary>
        /// Requirement of the new ISimulator interface. 
        /// </summary>
        /// <param name="values">The measurement results.</param>
        void ISimulatorController.SetMeasurementResults(IEnumerable<double> values)
        {
            // Before initialization the call is dropped silently, with no error reported.
            if (!IsInitialized)
            {
                return;
            }

            // A null sequence clears the result provider; otherwise the values are wrapped in a
            // new ResultProvider.
            if (values is null)
            {
                ControllerInstance.SetResultProvider(null);
            }
            else
            {
                ControllerInstance.SetResultProvider(CreateResultProvider(values));
            }
        }

        #endregion

        #region SetStatus

        /// <summary>
        /// Sets the status for the upcoming aborted measurement.
        /// </summary>
        /// <param name="statusCode">Status code for upcoming measurement.</param>
        void ISimulatorController.SetStatus(int statusCode)
        {
            if (!IsInitialized)
            {
                return;
            }

            // The single code is wrapped in a one-element array for the controller's pending
            // status.
            ControllerInstance.SetPendingStatus(new[] { statusCode });
        }

        #endregion

        #region SetNextCommandStatus

        void ISimulatorController.SetNextCommandStatus(int statusCode)
        {
            if (!IsInitialized)
            {
                return;
            }

            ControllerInstance.SetNextCommandStatus(new[] { statusCode });
        }

        #endregion

    #endregion

    #region Construction and Destruction

        /// <summary>
        /// The base class is disposed first. The response task is then waited for before
        /// Task.Dispose, which throws for a task that has not finished. Finally the field is
        /// cleared, so a second Dispose skips this block.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (_responseTask is not null)
                {
                    TaskHelper.SafeWaitCancelableTask(_responseTask);
                    _responseTask.Dispose();
                    _responseTask = null;
                }
            }
        }

    #endregion

    #region Overrides

        #region CreateSimulatorDevice

        /// <summary>
        /// Creates the low-level simulator device.
        /// </summary>
        /// <returns>The new low-level simulator device.</returns>
        protected override ISimulatorDevice CreateSimulatorDevice(int deviceType)
        {
            // The configuration path is set in the object initializer, so the device already holds
            // it when it is returned.
            return new VarioskanFlashDevice(deviceType)
            {
                ConfigurationFilePath = GetConfigurationFilePath()
            };
        }

        #endregion

        #region InitializeService

        protected override void InitializeService(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            base.InitializeService(device, cancellationToken);
            // The token is passed both as the state argument, which ResponseThread casts back, and
            // as the task's cancellation token. LongRunning asks for a dedicated thread for the
            // polling loop rather than a pool thread.
            _responseTask = new Task(ResponseThread, cancellationToken, cancellationToken, TaskCreationOptions.LongRunning);
            _responseTask.Start();
        }

        #endregion

        #region DeinitializeService

        protected override void DeinitializeService(ISimulatorDevice device, bool normalShutdown)
        {
            base.DeinitializeService(device, normalShutdown);
            // Only waits here; disposing the task is left to Dispose.
            if (_responseTask is not null)
            {
                TaskHelper.SafeWaitCancelableTask(_responseTask);
            }
        }

        #endregion

        #region DefaultConfigurationFileName

        /// <summary>
        /// Gets the default name of the configuration file.
        /// </summary>
        /// <value>The default name of the configuration file.</value>
        protected override string DefaultConfigurationFileName
        {
            get { return "VarioskanFlashSimulator.ini"; }
        }

        #endregion

    #endregion

    #region Internal

        #region CreateResultProvider

        private static ResultProvider CreateResultProvider(IEnumerable<double> values)
        {
            var resultProvider = new ResultProvider();
            resultProvider.SetResults(values);

            return resultProvider;
        }

        #endregion

        #region ResponseThread

        /// <summary>
        /// The do-while form reads at least once, even if cancellation was already requested.
        /// Cancellation is checked only after each 100 ms sleep, so stopping can take up to one
        /// poll interval plus the time of the read.
        /// </summary>
        private void ResponseThread(object obj)
        {
            var cancellationToken = (CancellationToken)obj;

            do
            {
                var response = ReadDeviceData();
                if (response.Length > 0)
                {
                    OnNewResponse(response);
                }

                Thread.Sleep(100);
            } while (!cancellationToken.IsCancellationRequested);
        }

        #endregion

        #region OnNewResponse

        private void OnNewResponse(string response)
        {
            var args = new CommunicationMessageEventArgs();
            args.Message = response;
            args.Type = CommunicationMessageType.Reply;

            // Handlers run on the background polling thread, not on the thread that sent the
            // command.
            EventHelper.RaiseEvent(_newResponseInternal, this, args);
        }

        #endregion

    #endregion

    #region Data

        private Task _responseTask;

    #endregion

    #region Events

        /// <summary>
        /// Backing field for ISimulator.NewResponse; unlike the error event, it starts as null.
        /// </summary>
        private event EventHandler<CommunicationMessageEventArgs> _newResponseInternal;
        event EventHandler<CommunicationMessageEventArgs> ISimulator.NewResponse
        {
            add => _newResponseInternal += value;
            remove => _newResponseInternal -= value;
        }

        /// <summary>
        /// Starts with an empty handler that subscribers cannot remove, so this delegate is never
        /// null.
        /// </summary>
        private event EventHandler<CommunicationMessageEventArgs> _communicationErrorInternal = delegate { };
        event EventHandler<CommunicationMessageEventArgs> ISimulator.CommunicationError
        {
            add => _communicationErrorInternal += value;
            remove => _communicationErrorInternal -= value;
        }

    #endregion

    #region Public Properties

        /// <summary>
        /// DeviceType is cast back to short, matching the short productId that Start stores.
        /// </summary>
        short ISimulator.ProductId => (short)DeviceType;

        string ISimulator.SerialNumber => SerialNumber;

        ISimulatorController ISimulator.Controller => this;

    #endregion

    #region Methods

        bool ISimulator.Start(short productId, string serialNumber)
        {
            // The identity is stored before Initialize and Start, so both calls run with the
            // requested device type and serial number.
            DeviceType = productId;
            SerialNumber = serialNumber;
            Initialize();
            Start();

            return true;
        }

        void ISimulator.Stop()
        {
            // Stopping a simulator that is not initialized does nothing.
            if (IsInitialized)
            {
                Stop();
            }
        }

        /// <summary>
        /// Always returns true whatever WriteDeviceData does with the command; replies arrive later
        /// from the polling task through NewResponse.
        /// </summary>
        bool ISimulator.SendCommand(string command)
        {
            WriteDeviceData(command);

            return true;
        }

        bool ISimulator.Abort()
        {
            // Returns true even when the simulator is not initialized and no abort was sent.
            if (IsInitialized)
            {
                WriteDeviceData(AbortCommand);
            }

            return true;
        }

        void ISimulator.SetProperty(string name, string value)
        {
            SetProperty(name, value);
        }

        string ISimulator.GetProperty(string name)
        {
            return GetProperty(name);
        }

    #endregion
    }
    #endregion
}
