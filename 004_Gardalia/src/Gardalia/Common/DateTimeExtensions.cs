/*
 * Measures time between a DateTime and the local clock, and formats a date for status text.
 */
using System;

namespace Gardalia.Common
{
    public static class DateTimeExtensions
    {
        public static double SecondsUntilNow(this DateTime value)
        {
            DateTime dt = DateTime.Now;

            // Positive for a past value; a value 90 seconds ago gives 90.
            double seconds = dt.Subtract(value).TotalSeconds;
            return seconds;
        }

        public static double SecondsFromNow(this DateTime value)
        {
            // Sign is reversed from SecondsUntilNow: a value 90 seconds ahead gives 90, and a past
            // value gives a negative number.
            double seconds = value.Subtract(DateTime.Now).TotalSeconds;
            return seconds;
        }

        public static double MinutesUntilNow(this DateTime value)
        {
            DateTime dt = DateTime.Now;

            double minutes = dt.Subtract(value).TotalMinutes;
            return minutes;
        }

        public static string StatusDateWithSuffix(this DateTime dt)
        {
            return string.Format("{0:d MMMM yyyy HH:mm}", dt);
        }
    }
}
