/*
 * Produces measurement results from a seeded ValueGenerator and flags each as saturated by the
 * caller's test. GetResult never returns null, so measurements never run out, and Reset replays
 * the same sequence of results.
 */
using System;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// Gives seeded pseudo-random measurement results from a range, each judged by a saturation test.
    /// </summary>
    public class ResultGenerator : IResultProvider
    {
        private readonly ValueGenerator _valueGenerator;
        private readonly Func<double, bool> _isSaturated;

        public ResultGenerator(double minValue, double maxValue, Func<double, bool> isSaturated)
        {
            _valueGenerator = new ValueGenerator(minValue, maxValue);
            _isSaturated = isSaturated;
        }

        public MeasurementResult GetResult()
        {
            double value = _valueGenerator.GetValue();
            // The saturation test sees only the generated value, never the calibrated output.
            return new MeasurementResult(value, _isSaturated(value));
        }

        public void Reset()
        {
            _valueGenerator.Reset();
        }
    }
}
