using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    /// <summary>
    /// What a host program sees of a simulator plug-in.
    /// </summary>
    public interface ISimulator : IDisposable
    {
        /// <summary>
        /// Raised with the text the device has sent.
        /// </summary>
        event EventHandler<CommunicationMessageEventArgs> NewResponse;

        /// <summary>
        /// Raised when the communication with the device fails.
        /// </summary>
        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        /// <summary>
        /// The product id given to <see cref="Start"/>.
        /// </summary>
        short ProductId { get; }

        /// <summary>
        /// The serial number given to <see cref="Start"/>.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Lets the host change what the simulated device does.
        /// </summary>
        ISimulatorController Controller { get; }

        /// <summary>
        /// Creates and starts the simulated device.
        /// </summary>
        bool Start(short productId, string serialNumber);

        /// <summary>
        /// Stops the simulated device.
        /// </summary>
        void Stop();

        /// <summary>
        /// Sends one command line to the device.
        /// </summary>
        bool SendCommand(string command);

        /// <summary>
        /// Stops the command that the device is running.
        /// </summary>
        bool Abort();

        /// <summary>
        /// Stores a named setting of the simulator.
        /// </summary>
        void SetProperty(string name, string value);

        /// <summary>
        /// Gets a named setting of the simulator, or null.
        /// </summary>
        string GetProperty(string name);
    }
}
