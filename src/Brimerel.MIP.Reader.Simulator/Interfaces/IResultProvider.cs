using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
    /// <summary>
    /// A source of measurement results.
    /// </summary>
    public interface IResultProvider
    {
        /// <summary>
        /// Gets the next result, or null when there is none.
        /// </summary>
        MeasurementResult GetResult();

        /// <summary>
        /// Starts the results again from the first.
        /// </summary>
        void Reset();
    }
}
