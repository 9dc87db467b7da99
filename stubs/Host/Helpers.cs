// Stand-in for the host program's settings and helpers: only the members the plug-ins call.
using System.IO;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>A day that starts before midnight: times move forward by Offset while it is enabled.</summary>
    public class DayStartBeforeMidnight
    {
        public bool IsEnabled { get; set; }

        public TimeSpan Offset { get; set; }

        public DateTime Apply(DateTime time) => IsEnabled ? time.Add(Offset) : time;
    }

    public class GlobalAppSettings
    {
        public const DayOfWeek DefaultWeekStarts = DayOfWeek.Sunday;

        public DayStartBeforeMidnight DayStartBeforeMidnight { get; set; } = new DayStartBeforeMidnight();

        public DayOfWeek? WeekStarts { get; set; }

        public TimeSpan DayStartShift { get; set; }

        public GlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettingsSnapshot(DayStartShift);
    }

    public class GlobalAppSettingsSnapshot(TimeSpan dayStartShift)
    {
        public TimeSpan GetDayStartShift() => dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The yyyyMMdd date's local midnight plus the shift.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            new DateTime(date / 10000, date / 100 % 100, date % 100, 0, 0, 0, DateTimeKind.Local).Add(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftExtensions
    {
        /// <summary>The time moved by the day-start shift.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.Add(dayStartShift);

        /// <summary>The start of the time's day, moved by the day-start shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Date.Add(dayStartShift);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class DateTimeHelper
    {
        /// <summary>The calendar day of a time that carries no day-start shift.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class IOHelper
    {
        /// <summary>Runs the action, again after a short pause while it fails with an IOException (three tries).</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>0xAARRGGBB with alpha 255.</summary>
        public static int RgbValuesToColor(byte red, byte green, byte blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>"#rrggbb" as an opaque 0xAARRGGBB colour.</summary>
        public static int ToRgb(this string color) => ToArgb(color) | unchecked((int)0xFF000000);

        /// <summary>"#rrggbb" (alpha 255) or "#aarrggbb" as 0xAARRGGBB.</summary>
        public static int ToArgb(this string color)
        {
            var hex = color.TrimStart('#');
            var value = Convert.ToUInt32(hex, 16);
            return unchecked((int)(hex.Length <= 6 ? value | 0xFF000000 : value));
        }
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on the thread pool; an exception that escapes it is logged.</summary>
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Logging.ApplicationLog.WriteError(e);
            }
        });
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the name, so one name always gets the same colour.</summary>
        public static int GetRandomColor(string name)
        {
            var random = new Random(name.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default { get; } = new JsonSerializerSettings();
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    using Finkit.ManicTime.Plugins.Timelines;

    /// <summary>The host saves timelines on its server; the stand-in has none and hands the timeline back.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken) => Task.FromResult(timeline);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        /// <summary>The name, then the details on a line of their own.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string details) =>
            string.IsNullOrEmpty(details) ? displayName : displayName + Environment.NewLine + details;

        /// <summary>The details, or the name where there are none.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string details) =>
            string.IsNullOrEmpty(details) ? displayName : details;
    }
}
