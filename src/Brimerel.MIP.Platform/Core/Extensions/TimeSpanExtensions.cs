using System;

namespace Brimerel.MIP.Platform.Core.Extensions
{
    /// <summary>
    /// Builds time spans from numbers.
    /// </summary>
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Gets a time span of the given number of milliseconds.
        /// </summary>
        /// <param name="value">The number of milliseconds.</param>
        /// <returns>The time span.</returns>
        public static TimeSpan MilliSeconds(this double value)
        {
            return TimeSpan.FromMilliseconds(value);
        }
    }
}
