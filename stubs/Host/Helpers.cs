// Stand-in for the host's helpers: colours, texts, threads and day-start arithmetic. A day number
// counts days from 0001-01-01; a day starts at midnight plus the day-start shift.
using Finkit.ManicTime.Common;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#rrggbb" as 0xRRGGBB.</summary>
        public static int ToRgb(string color) => Convert.ToInt32(color.TrimStart('#'), 16) & 0xFFFFFF;

        /// <summary>"#rrggbb" as an opaque 0xAARRGGBB.</summary>
        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the action on the thread pool; what it throws is logged, as the host does.</summary>
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Logging.ApplicationLog.WriteError(e);
            }
        });
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTime dateTime) => dateTime.ToString("o");
    }

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.Misc
{
    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, so the same text always gets the same colour.</summary>
        public static int GetRandomColor(string text) =>
            new Random(text.Aggregate(17, (hash, c) => unchecked(hash * 31 + c))).Next(0x1000000);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public readonly struct DayStartShift(TimeSpan shift)
    {
        public TimeSpan Shift { get; } = shift;

        public DateTime GetDayStart(int day) => day.AsStartDateTime(Shift);

        public DateTime GetDayEnd(int day) => day.AsEndDateTime(Shift);

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => (day + 1).AsStartDateTime(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DateTimeHelper
    {
        /// <summary>A clock time of an event, which no day-start shift has moved.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime dateTime) => dateTime;

        /// <summary>The start of the (shifted) day that holds the time.</summary>
        public static DateTime AsStartDate(this DateTime dateTime, TimeSpan dayStartShift) =>
            (dateTime - dayStartShift).Date + dayStartShift;

        /// <summary>The time moved back by the shift, onto the clock of an unshifted day.</summary>
        public static DateTime GetShiftedTime(this DateTime dateTime, TimeSpan dayStartShift) => dateTime - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        /// <summary>A server's UTC time on this machine's clock.</summary>
        public static DateTime ToClockLocalTime(this DateTime dateTime) => dateTime.ToLocalTime();
    }
}
