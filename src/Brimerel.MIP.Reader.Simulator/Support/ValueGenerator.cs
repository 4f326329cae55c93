using System;

namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// Gives seeded pseudo-random values from a range; <see cref="Reset"/> restarts the same sequence.
    /// </summary>
    public class ValueGenerator
    {
        private const int Seed = 4711;

        private readonly double _minValue;
        private readonly double _maxValue;
        private Random _random = new Random(Seed);

        public ValueGenerator(double minValue, double maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        /// <summary>
        /// Gets the next value, from the minimum up to the maximum.
        /// </summary>
        public double GetValue()
        {
            return _minValue + (_random.NextDouble() * (_maxValue - _minValue));
        }

        /// <summary>
        /// Starts the sequence again from its first value.
        /// </summary>
        public void Reset()
        {
            _random = new Random(Seed);
        }
    }
}
