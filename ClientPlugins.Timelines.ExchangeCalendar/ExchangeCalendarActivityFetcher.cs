/*
 * Turns Office 365 calendar items into timeline activities for a range of days given as integer
 * dates. Enumerate passes through the private Days iterator. Days fetches items for the range from
 * Office365CalendarService and maps each start and end through the DayStartBeforeMidnight setting.
 * It then filters the items by range, all-day status and week start, and creates one Activity per
 * remaining item through ITimelineEntityFactory. Because both methods are iterators, the service
 * call runs only when enumeration begins, not when Enumerate is called.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Newtonsoft.Json;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly IPE _iIpe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalenderService,
        IPE iIpe,
        GlobalAppSettings globalAppSettings
    )
    {
        _timelineEntityFactory = timelineEntityFactory;

        _credentials = credentials;
        _office365CalenderService = office365CalenderService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAll)
    {
        foreach (var day in Days(timeline, startDate, endDate))
        {
            yield return day;
        }
    }

    private IEnumerable<Activity> Days(Timeline timeline, int startDate, int endDate)
    {
        // The ints are read as yyyyMMdd digits: dividing by 10000 gives the year, /100 %100 the
        // month and %100 the day. Parts out of range make the DateTime constructor throw.
        var firstDayTime = new DateTime(startDate / 10000, startDate / 100 % 100, startDate % 100, 0, 0, 0, DateTimeKind.Local);
        // Adding a day makes lastDayTime the midnight after endDate, so the span covers the whole
        // last day; equal start and end dates still give 24 hours.
        var lastDayTime = new DateTime(endDate / 10000, endDate / 100 % 100, endDate % 100, 0, 0, 0, DateTimeKind.Local).AddDays(1);

        var task = Task.Run(() =>
            _office365CalenderService.GetCalendarItems(firstDayTime, lastDayTime));
        // Blocks the enumerating thread until the service call finishes; a failure in GetCalendarItems
        // surfaces here as an AggregateException.
        task.Wait();
        var items = task.Result;

        if (items != null)
        {
            // Select is lazy, so these projections and the filters below run only at ToArray.
            // MappedWeekDay is the mapped start's DayOfWeek number (Sunday 0) minus the week-start
            // number. For example, a Sunday item with weeks starting Monday gives 0 − 1 = −1.
            var mappedCalendarItems = items.Select(i =>
            {
                return new
                {
                    Subject = i.subject,
                    IsAllDay = i.isAllDay,
                    MappedDateTime = _globalAppSettings.DayStartBeforeMidnight.Apply(i.LocalStart),
                    Start = i.LocalStart,
                    MappedEndDateTime = _globalAppSettings.DayStartBeforeMidnight.Apply(i.LocalEnd),
                    End = i.LocalEnd,
                    MappedWeekDay = (int)_globalAppSettings.DayStartBeforeMidnight.Apply(i.LocalStart).DayOfWeek - (int)(_globalAppSettings.WeekStarts ?? GlobalAppSettings.DefaultWeekStarts),
                    MappedDateTimeDate = _globalAppSettings.DayStartBeforeMidnight.Apply(i.LocalStart).Date,
                    MappedEndDateTimeDate = _globalAppSettings.DayStartBeforeMidnight.Apply(i.LocalEnd).Date,
                };
            });
            // Keeps items overlapping the span: the mapped start is before the exclusive end and
            // the mapped end is at or after the first midnight.
            mappedCalendarItems = mappedCalendarItems.Where(c => c.MappedDateTime < lastDayTime && c.MappedEndDateTime >= firstDayTime);
            // When either setting is active, only all-day items remain; otherwise only timed ones
            // remain, so the two kinds never come back together.
            if (_globalAppSettings.DayStartBeforeMidnight.IsEnabled || _globalAppSettings.WeekStarts != null)
            {
                mappedCalendarItems = mappedCalendarItems.Where(c => c.IsAllDay);
            }
            else
            {
                mappedCalendarItems = mappedCalendarItems.Where(c => c.IsAllDay == false);
            }
            // Drops items whose mapped weekday comes before the week start in Sunday-first
            // numbering, such as the −1 above, and items whose mapped end date precedes their
            // mapped start date.
            mappedCalendarItems = mappedCalendarItems.Where(c => c.MappedWeekDay >= 0 && c.MappedDateTimeDate <= c.MappedEndDateTimeDate);
            if (_globalAppSettings.WeekStarts != null)
            {
                // With a week start set, only items whose mapped start date falls on that weekday
                // survive.
                mappedCalendarItems = mappedCalendarItems.Where(c => c.MappedDateTimeDate.DayOfWeek == (_globalAppSettings.WeekStarts ?? GlobalAppSettings.DefaultWeekStarts));
            }
            var calendarItems = mappedCalendarItems.ToArray();
            if (calendarItems != null && calendarItems.Length != 0)
            {
                foreach (var calendarItem in calendarItems)
                {
                    var activity = _timelineEntityFactory.Create<Activity>(timeline);
                    activity.DisplayName = calendarItem.Subject ?? string.Empty;
                    activity.StartTime = calendarItem.MappedDateTime;
                    activity.EndTime = calendarItem.MappedEndDateTime.AddMilliseconds(1);
                    yield return activity;
                }
            }
        }
    }
}
