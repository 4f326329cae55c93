using System;
using System.Globalization;

namespace Brimerel.MIP.Reader.Simulator
{
    public abstract partial class BrimerelDevice
    {
    #region Constants

        private const string DateFormat = "yyyy-MM-dd";
        private const string TimeFormat = "HH:mm:ss";
        private const string ShortTimeFormat = "HH:mm";

    #endregion

    #region Durations

        /// <summary>
        /// Gets a time span of the given number of milliseconds.
        /// </summary>
        protected static TimeSpan ConvertToTimeSpan(ulong milliseconds)
        {
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        protected static TimeSpan GetTimeSpanFromMilliseconds(int milliseconds)
        {
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        /// <summary>
        /// Tells whether <paramref name="interval"/> has passed from <paramref name="since"/> to
        /// <paramref name="when"/>.
        /// </summary>
        protected static bool HasElapsed(TimeSpan interval, DateTime since, DateTime when)
        {
            return when - since >= interval;
        }

        protected static DateTime GetEndTime(DateTime startTime, TimeSpan duration)
        {
            return startTime + duration;
        }

        protected static DateTime GetStartTime(DateTime endTime, TimeSpan duration)
        {
            return endTime - duration;
        }

        protected static TimeSpan GetDuration(DateTime startTime, DateTime endTime)
        {
            return endTime - startTime;
        }

        protected static TimeSpan GetMinDuration(TimeSpan first, TimeSpan second)
        {
            return first < second ? first : second;
        }

        /// <summary>
        /// Gets how many times <paramref name="divisor"/> fits into <paramref name="duration"/>.
        /// </summary>
        protected static decimal DivideDuration(TimeSpan duration, TimeSpan divisor)
        {
            return (decimal)duration.Ticks / divisor.Ticks;
        }

        protected static TimeSpan MultiplyDuration(TimeSpan duration, decimal factor)
        {
            return new TimeSpan((long)(duration.Ticks * factor));
        }

    #endregion

    #region Fixed Point

        /// <summary>
        /// Reads a fixed-point value: 370 with factor 10 is 37.0.
        /// </summary>
        protected static decimal ConvertToDecimal(uint value, int factor)
        {
            return (decimal)value / factor;
        }

        /// <summary>
        /// Writes a fixed-point value, rounded: 37.0 with factor 10 is 370.
        /// </summary>
        protected static long ConvertToInteger(decimal value, int factor)
        {
            return (long)Math.Round(value * factor);
        }

    #endregion

    #region Formatting and Parsing

        /// <summary>
        /// Formats a date and time as the date and the time separated by a space.
        /// </summary>
        protected static string FormatDateTime(DateTime value)
        {
            string dateString;
            string timeString;
            GetFormattedDateTime(value, true, out dateString, out timeString);
            return dateString + " " + timeString;
        }

        /// <summary>
        /// Formats the date and the time of a value, the time with or without seconds.
        /// </summary>
        protected static void GetFormattedDateTime(DateTime value, bool includeSeconds, out string dateString, out string timeString)
        {
            dateString = value.ToString(DateFormat, CultureInfo.InvariantCulture);
            timeString = value.ToString(includeSeconds ? TimeFormat : ShortTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a date and a time in the format that <see cref="GetFormattedDateTime"/> writes.
        /// </summary>
        public static bool TryParseDateTime(string dateString, string timeString, out DateTime value)
        {
            return DateTime.TryParseExact(dateString + " " + timeString, new[] { DateFormat + " " + TimeFormat, DateFormat + " " + ShortTimeFormat },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }

        protected static string FormatInvariantCulture(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string FormatGenericFloatValue(float value)
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a reading with four decimals.
        /// </summary>
        public static string FormatMeasurementResult(float value)
        {
            return value.ToString("F4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a hexadecimal mask without prefix; entry i of the result is bit i, four entries
        /// for each digit.
        /// </summary>
        protected static bool TryParseHexMask(string value, out bool[] mask)
        {
            mask = new bool[value.Length * 4];
            for (int digitIndex = 0; digitIndex < value.Length; digitIndex++)
            {
                int digit;
                if (!int.TryParse(value.Substring(value.Length - 1 - digitIndex, 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out digit))
                {
                    mask = null;
                    return false;
                }

                for (int bit = 0; bit < 4; bit++)
                {
                    mask[(digitIndex * 4) + bit] = (digit & (1 << bit)) != 0;
                }
            }

            return value.Length > 0;
        }

    #endregion
    }
}
