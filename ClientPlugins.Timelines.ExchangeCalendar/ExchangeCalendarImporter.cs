/*
 * Turns calendar events into timeline activities, taking one of two paths. GetEvents checks the
 * timeline's properties first: when both "Url" and "DecryptedEmailAddress" are set, it fetches
 * items through the legacy Exchange service and converts them in GetLegacyEvents. Otherwise, when
 * an access token is set, it fetches events and the mailbox time zone from the Office 365 service
 * and converts them in the private GetEvents overload. Each converter makes one gray "Exchange
 * Calendar" group that every activity it returns shares, keeps all-day events only when they start
 * at the shifted start of the requested day, and clamps timed events to the requested range.
 */
using Exchange365WS;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Throws when neither the legacy properties nor an access token is present; the legacy
        /// path wins when both are available.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue("Url", out var urlObject))
            {
                if (timeline.Properties.TryGetValue("DecryptedEmailAddress", out var emailObject))
                {
                    var email = (string)emailObject;
                    var password = decryptPassword((string)urlObject);
                    // The fetch window is one day wider than the requested range on each side, so
                    // events that cross its edges are returned; the converters then clamp them to
                    // the range.
                    var items = ExchangeCalendarService.GetCalendarItems(email, password, from.AddDays(-1), to.AddDays(1));

                    return GetLegacyEvents(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken is not null)
            {

                // Same one-day widening on each side as the legacy path.
                var o365Events = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline);

                var timeZoneSettings = office365CalenderService.GetTimezoneSetting(timeline);
                // .Result blocks the calling thread until each task completes, and a faulted task
                // throws an AggregateException here.
                return GetEvents(getNewActivity, getNewGroup, o365Events.Result, from, to, dayStartShift, timeZoneSettings.Result);
            }

            throw new Exception("ExchangeCalendarImporter.GetEvents: unable to retrieve calendar environment");

        }

        /// <summary>
        /// Converts Graph events, reading each event's times in the mailbox time zone named by
        /// timeZoneSetting.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] items, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZoneSetting timeZoneSetting)
        {
            var results = new List<Activity>();
            // One group object per call; every returned activity points at it.
            var groupExchangeCalendar = getNewGroup();
            groupExchangeCalendar.DisplayName = "Exchange Calendar";
            groupExchangeCalendar.SourceId = "Exchange Calendar";
            groupExchangeCalendar.Color = ColorHelper.RgbValuesToColor(136, 136, 136);
            groupExchangeCalendar.DisplayKey = groupExchangeCalendar.DisplayName;
             
            // Throws TimeZoneNotFoundException when the setting's id is not a time zone known to
            // this system.
            var timeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(timeZoneSetting.TimeZone);

            for (var i = 0; i < items.Length; i++)
            {
                var exOutlookEvent = items[i];
                // An all-day event is kept only if its start equals the shifted start of from;
                // every other all-day event is skipped.
                if (exOutlookEvent.isAllDay && from.GetShiftedTime(dayStartShift) != exOutlookEvent.start.dateTime)
                {
                    continue;
                }

                // The offset is taken at the event start and used for both ends, so an event that
                // crosses a daylight-saving change also gets the start's offset at its end.
                TimeSpan offSet = timeZoneInfo.GetUtcOffset(exOutlookEvent.start.dateTime);

                // Adds the offset to the stored time and tags the result with that offset: 09:00
                // with a +02:00 offset becomes 11:00 +02:00.
                var start = new DateTimeOffset(exOutlookEvent.start.dateTime.Add(offSet), offSet);
                var end = new DateTimeOffset(exOutlookEvent.end.dateTime.Add(offSet), offSet);
                // The shifted range bounds take the event's offset, so they are compared with
                // start and end on the same footing.
                DateTimeOffset fromOffset = new DateTimeOffset(from.GetShiftedTime(dayStartShift), start.Offset);
                DateTimeOffset toOffset = new DateTimeOffset(to.GetShiftedTime(dayStartShift), start.Offset);

                if (!exOutlookEvent.isAllDay)
                {
                    // Eliminate timeslices that are outside the range beeing loaded
                    // This is needed since a timeslice that was outside the range in the last load
                    // is currently turned into a timeslice in within the range 
                    if (start > toOffset)
                        continue;
                    if (end < fromOffset)
                        continue;
                }

                var activity = getNewActivity();
                activity.SourceId = exOutlookEvent.id;
                // Builds "subject in location [cat1, cat2]". For example, subject Standup,
                // location Room 1 and categories Work and Team give "Standup in Room 1 [Work,
                // Team]". The location part is left out when its name is empty, and the bracket
                // part when there are no categories.
                activity.DisplayName = exOutlookEvent.subject + (string.IsNullOrEmpty(exOutlookEvent.location.displayName) ? "" : " in " + exOutlookEvent.location.displayName) + (exOutlookEvent.categories is not null && exOutlookEvent.categories.Count > 0 ? $" [{string.Join(", ", exOutlookEvent.categories)}]" : "");
                var eventName = exOutlookEvent.subject;

                activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, eventName);
                activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, eventName);
                activity.Group = groupExchangeCalendar;

                // All-day events cover the whole requested range and are marked inactive.
                if (exOutlookEvent.isAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Clamps the event to the range: an event from 08:00 to 10:00, loaded from
                    // 09:00, becomes 09:00 to 10:00.
                    activity.StartTime = start > fromOffset ? start : fromOffset;
                    activity.EndTime = end < toOffset ? end : toOffset;
                }

                results.Add(activity);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Converts legacy EWS items into activities in the same shape, but turns Start and End
        /// into local time with ToLocalTime instead of using a mailbox time zone.
        /// </summary>
        private static Activity[] GetLegacyEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] exchangeCalendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var results = new List<Activity>();

            var groupExchangeCalendar = getNewGroup();
            groupExchangeCalendar.DisplayName = "Exchange Calendar";
            groupExchangeCalendar.SourceId = "Exchange Calendar";
            groupExchangeCalendar.Color = ColorHelper.RgbValuesToColor(136, 136, 136);
            groupExchangeCalendar.DisplayKey = groupExchangeCalendar.DisplayName;

            for (var i = 0; i < exchangeCalendarItems.Length; i++)
            {
                var exOutlookEvent = exchangeCalendarItems[i];
                if (exOutlookEvent.IsAllDayEvent)
                {
                    // An all-day item is kept only when its local start equals the shifted start
                    // of from.
                    if (from.GetShiftedTime(dayStartShift) != exOutlookEvent.Start.ToLocalTime())
                    {
                        continue;
                    }
                }

                var activity = getNewActivity();
                // The EWS item id becomes the activity's SourceId.
                activity.SourceId = exOutlookEvent.ItemId.Id;

                // Same "subject in location [categories]" format as the Graph path; a null or
                // empty category array leaves out the brackets.
                activity.DisplayName = exOutlookEvent.Subject + (string.IsNullOrEmpty(exOutlookEvent.Location) ? "" : " in " + exOutlookEvent.Location) + ((exOutlookEvent.Categories is null || exOutlookEvent.Categories.Length == 0) ? "" : " [" + string.Join(", ", exOutlookEvent.Categories) + "]");
                var eventName = exOutlookEvent.Subject;
                activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, eventName);
                activity.Group = groupExchangeCalendar;
                activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, eventName);

                if (exOutlookEvent.IsAllDayEvent)
                {
                    // All-day items span the whole requested range and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Clamps to from and to by comparing local times: an item from 16:00 to 18:00,
                    // loaded up to 17:00, ends at 17:00.
                    activity.StartTime = from > exOutlookEvent.Start.ToLocalTime() ? from : exOutlookEvent.Start.ToLocalTime();
                    activity.EndTime = to < exOutlookEvent.End.ToLocalTime() ? to : exOutlookEvent.End.ToLocalTime();
                }


                results.Add(activity);
            }

            return results.ToArray();
        }
    }
}
