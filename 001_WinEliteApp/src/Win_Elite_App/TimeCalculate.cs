/*
 * Formats seconds as hh:mm:ss and drops fractions; 3725.9 gives 01:02:05, and more than 99 hours
 * prints more digits.
 */
using System;

namespace Win_Elite_App
{
    public static class TimeCalculate
    {
        public static string ConvertToTimeSpan(double time)
        {
            double hour = Math.Floor(time / (60 * 60));
            double min = Math.Floor((time % (60 * 60)) / 60);
            double sec = Math.Floor(time % 60);
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:00}:{1:00}:{2:00}", hour, min, sec);
        }
    }
}
