namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// One reading of a measurement.
    /// </summary>
    public class MeasurementResult
    {
        public MeasurementResult(double value, bool saturated)
        {
            Value = value;
            Saturated = saturated;
        }

        /// <summary>
        /// The measured value.
        /// </summary>
        public double Value { get; }

        /// <summary>
        /// True when the detector was saturated.
        /// </summary>
        public bool Saturated { get; }
    }
}
