// Stand-in for SharePoint: job schedules. ToString writes the stand-in's own plain form
// ("SPDailySchedule:BeginHour=1;..."), FromString reads it back and checks the ranges.
using System;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint
{
    public abstract class SPSchedule
    {
        private static readonly string[] Parts = { "Month", "Day", "DayOfWeek", "Hour", "Minute", "Second" };

        public override string ToString()
        {
            return GetType().Name + ":" + string.Join(";", GetType().GetProperties().OrderBy(p => p.Name)
                .Select(p => p.Name + "=" + (p.PropertyType == typeof(DateTime) ? ((DateTime)p.GetValue(this, null)).ToString("o", CultureInfo.InvariantCulture) : p.GetValue(this, null).ToString())));
        }

        /// <summary>Throws SPException for a value out of range or a begin after its end.</summary>
        public static SPSchedule FromString(string strSchedule)
        {
            // Only the Type:Name=value form written by ToString is read here. SharePoint's
            // recurrence text such as "daily at 15:00:00" names no schedule type before its first
            // colon, so it throws SPException in this stub, although SharePoint parses it.
            var colon = strSchedule.IndexOf(':');
            var type = typeof(SPSchedule).Assembly.GetType("Microsoft.SharePoint." + strSchedule.Substring(0, colon < 0 ? strSchedule.Length : colon));
            if (type == null || colon < 0) throw new SPException("Unknown schedule: " + strSchedule);
            var schedule = (SPSchedule)Activator.CreateInstance(type, true);
            foreach (var pair in strSchedule.Substring(colon + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var property = type.GetProperty(pair.Substring(0, pair.IndexOf('=')));
                var text = pair.Substring(pair.IndexOf('=') + 1);
                property.SetValue(schedule, property.PropertyType == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text) : (object)int.Parse(text, CultureInfo.InvariantCulture), null);
            }
            schedule.Check();
            return schedule;
        }

        private void Check()
        {
            int[] begin = Values("Begin"), end = Values("End");
            for (int i = 0; i < Parts.Length; i++)
            {
                int low = Parts[i] == "Month" || Parts[i] == "Day" ? 1 : 0;
                int high = new[] { 12, 31, 6, 23, 59, 59 }[i];
                foreach (var v in new[] { begin[i], end[i] })
                    if (v != -1 && (v < low || v > high))
                        throw new SPException(string.Format("The {0} value {1} is out of range ({2}-{3}).", Parts[i].ToLowerInvariant(), v, low, high));
            }
            var order = begin.Zip(end, (b, e) => b.CompareTo(e)).FirstOrDefault(c => c != 0);
            if (order > 0) throw new SPException("The schedule begins after it ends.");
        }

        private int[] Values(string prefix)
        {
            return Parts.Select(p => GetType().GetProperty(prefix + p)).Select(p => p == null ? -1 : Convert.ToInt32(p.GetValue(this, null))).ToArray();
        }
    }

    public class SPYearlySchedule : SPSchedule
    {
        public int BeginMonth { get; set; }
        public int BeginDay { get; set; }
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndMonth { get; set; }
        public int EndDay { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
    }

    public class SPMonthlySchedule : SPSchedule
    {
        public int BeginDay { get; set; }
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndDay { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
    }

    public class SPWeeklySchedule : SPSchedule
    {
        public DayOfWeek BeginDayOfWeek { get; set; }
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public DayOfWeek EndDayOfWeek { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
    }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
    }

    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }
        public int EndMinute { get; set; }
    }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        private SPOneTimeSchedule() { }
        public SPOneTimeSchedule(DateTime time) { Time = time; }
        public DateTime Time { get; set; }
    }
}
