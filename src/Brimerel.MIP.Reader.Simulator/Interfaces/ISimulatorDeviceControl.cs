using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    /// <summary>
    /// What a simulator may change in its device.
    /// </summary>
    public interface ISimulatorDeviceControl
    {
        /// <summary>
        /// Sets the source of measurement results, or null for none.
        /// </summary>
        void SetResultProvider(IResultProvider resultProvider);

        /// <summary>
        /// Sets the codes that end the next long-running command early.
        /// </summary>
        void SetPendingStatus(IEnumerable<int> statusCodes);

        /// <summary>
        /// Sets the codes that the next command reports.
        /// </summary>
        void SetNextCommandStatus(IEnumerable<int> statusCodes);
    }
}
