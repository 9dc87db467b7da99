/*
 * Turns calendar data from GoogleCalendarService into Activity records grouped by calendar. Each
 * entry returned by the service becomes one Group carrying its id, title and color. The events of
 * that entry are filtered to those that are all-day or fall within the requested range by start
 * date. Each kept event becomes an Activity clipped to [from, to]. Groups and activities come from
 * caller-supplied factories, so the caller decides which timeline owns them.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(
            GoogleCalendarService googleCalendarService,
            GlobalAppSettings globalAppSettings
            )
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            // Result blocks the calling thread on the async fetch. A failed fetch surfaces here as
            // an AggregateException.
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(e =>
            {
                var group = createGroup();
                group.SourceId = e.Id;
                group.DisplayName = e.Title;
                group.DisplayKey = group.DisplayName;
                group.Color = e.Color;
                // The day-start shift is read from a fresh settings snapshot for each calendar
                // entry.
                var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                // All-day events are always kept; other events are kept when their unshifted start
                // and end overlap the shifted start dates of from and to.
                return e.CalendarEvents.Where(c => c.IsAllDay ||
                (DateTimeHelper.FromUnshiftedDateTime(c.StartTime) <= to.AsStartDate(dayStartShift)
                && (DateTimeHelper.FromUnshiftedDateTime(c.EndTime) >= from.AsStartDate(dayStartShift)))
                ).Select(c =>
                {
                    var activity = createActivity();
                    activity.SourceId = c.Id;
                    activity.Group = group;
                    // For example, Summary "Standup" with Location "Room 2" gives "Standup (Room
                    // 2)", and an empty or null location gives just "Standup".
                    activity.DisplayName = c.Summary +
                    (string.IsNullOrEmpty(c.Location) ? "" : $" ({c.Location})");

                    var details = c.Description;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);

                    if (c.IsAllDay)
                    {
                        // All-day events are stretched over the whole requested range and marked
                        // inactive, whatever their own dates.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        // Timed events are clipped to the range. With from 09:00, to 18:00 and an
                        // event from 08:30 to 10:00, the activity runs from 09:00 to 10:00.
                        activity.StartTime = from > c.StartTime ? from : c.StartTime;
                        activity.EndTime = to < c.EndTime ? to : c.EndTime;
                    }
                    return activity;
                });
            }).ToArray();
        }
    }
}
