/*
 * Converts between time-of-day text and DateTime values that carry only hour and minute on a fixed
 * date of 31 December 9999.
 */
using System;

namespace Fennotor.Common.Utils
{
    public static class TimeUtils
    {
        public static DateTime TextToTime(string value)
        {
            int hour = 0;
            int minute = 0;
            try
            {
                // Example: "8.15" splits into two parts and gives 08:15; tokens after the second
                // are ignored.
                string[] s = value.Split(':', ',', '.', ' ');
                if (s.Length < 2)
                {
                    // A single token holds the hour in its first two characters and minutes after
                    // that, e.g. "1430" gives 14:30 and "7" gives 07:00.
                    string t = s[0];
                    if (t.Length <= 2)
                    {
                        hour = Convert.ToInt32(t);
                    }
                    else
                    {
                        hour = Convert.ToInt32(t.Substring(0, 2));
                    }
                    if (t.Length > 2)
                    {
                        string m = t.Substring(2);
                        minute = Convert.ToInt32(m);
                    }
                }
                else
                {
                    hour = Convert.ToInt32(s[0]);
                    minute = Convert.ToInt32(s[1]);
                }
            }
            catch
            { 
            }

            // Indsaet i intervalet 00-23
            if (hour < 0) hour = 0;
            // Out-of-range values are clamped, so "25:70" gives 23:59.
            if (hour > 23) hour = 23;

            // Indsaet minuttallet i intervalet 00-59
            if (minute < 0) minute = 0;
            if (minute > 59) minute = 59;

            return new DateTime(9999,12,31,hour,minute,0);
        }

        public static string TimeToText(DateTime time)
        {
            // Always two-digit 24-hour form, e.g. 9:05 becomes "09:05".
            return time.Hour.ToString().PadLeft(2, '0') + ":" + time.Minute.ToString().PadLeft(2, '0');
        }
    }
}
