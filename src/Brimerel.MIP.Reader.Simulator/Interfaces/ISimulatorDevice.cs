using System;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    /// <summary>
    /// A simulated device that a simulator runs one timeslice at a time.
    /// </summary>
    public interface ISimulatorDevice
    {
        /// <summary>
        /// Lets the simulator change what the device answers.
        /// </summary>
        ISimulatorDeviceControl Controller { get; }

        /// <summary>
        /// How often the device wants a timeslice.
        /// </summary>
        TimeSpan TickInterval { get; }

        /// <summary>
        /// Configures the device and loads its state; <paramref name="currentTime"/> is its start.
        /// </summary>
        void Start(DateTime currentTime);

        /// <summary>
        /// Runs the device for the timeslice that ends at <paramref name="currentTime"/>.
        /// </summary>
        void ProcessTimeslice(DateTime currentTime);

        /// <summary>
        /// Receives one command line.
        /// </summary>
        void WriteInputData(string data);

        /// <summary>
        /// Takes the text the device has written since the last call.
        /// </summary>
        string ReadOutputData();
    }
}
