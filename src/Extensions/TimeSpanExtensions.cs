using System;
using System.Text;

namespace Versus.Extensions
{
    public static class TimeSpanExtensions
    {
        // Helper function to print out a duration of time without the sub seconds.
        public static string ToDuration(this TimeSpan ts)
        {
            // TotalHours folds days into the hour field. For example, 1 day 2 h 3 min 4 s gives
            // "26:03:04", and 45 s gives "00:45".
            StringBuilder result = new StringBuilder();

            // we skip the hour format if under one hour
            if ((int) ts.TotalHours > 0)
            {
                result.Append((int) ts.TotalHours);
                result.Append(":");
            }

            // minutes output need to be two spaces wide minimum after the hour
            result.Append(ts.Minutes.ToString("D2"));
            result.Append(":");

            // seconds are padded to two columns
            result.Append(ts.Seconds.ToString("D2"));

            return result.ToString();
        }
    }
}
