using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// Hands out given values in order as unsaturated results, then null.
    /// </summary>
    public class ResultProvider : IResultProvider
    {
        private double[] _values = new double[0];
        private int _nextIndex;

        /// <summary>
        /// Replaces the values and starts again from the first.
        /// </summary>
        public void SetResults(IEnumerable<double> values)
        {
            _values = values.ToArray();
            _nextIndex = 0;
        }

        public MeasurementResult GetResult()
        {
            if (_nextIndex >= _values.Length)
            {
                return null;
            }

            return new MeasurementResult(_values[_nextIndex++], false);
        }

        public void Reset()
        {
            _nextIndex = 0;
        }
    }
}
