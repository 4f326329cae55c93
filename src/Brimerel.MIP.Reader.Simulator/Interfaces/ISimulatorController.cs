using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    /// <summary>
    /// Lets a host change what the simulated device answers.
    /// </summary>
    public interface ISimulatorController
    {
        /// <summary>
        /// Gives the readings that the next measurements report; null removes them.
        /// </summary>
        void SetMeasurementResults(IEnumerable<double> values);

        /// <summary>
        /// Makes the next long-running command end early with this status.
        /// </summary>
        void SetStatus(int statusCode);

        /// <summary>
        /// Makes the next command end with this status.
        /// </summary>
        void SetNextCommandStatus(int statusCode);
    }
}
