/*
 * Converts a Google Calendar API event into a flat record whose start and end are clock times in
 * the event's time zone, or the calendar's zone if the event has none. FromGoogleEvent picks
 * all-day or timed parsing, and timed values go through ParseEventDate.
 */
using System;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class CalendarEvent
{
    public string Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string Summary { get; set; }
    public string Description { get; set; }
    public string Location { get; set; }
    public bool IsAllDay { get; set; }

    public static CalendarEvent FromGoogleEvent(Event googleEvent, string calendarTimeZone)
    {
        // The event's own zone takes priority over the calendar's, and a zone id the system does
        // not know makes FindSystemTimeZoneById throw.
        var eventTimeZoneId = googleEvent.Start.TimeZone ?? calendarTimeZone;
        var eventTimeZone = TimeZoneInfo.FindSystemTimeZoneById(eventTimeZoneId);
        // An event without a raw start date-time counts as all-day and is read from the date-only
        // field.
        var isAllDay = googleEvent.Start.DateTimeRaw == null;

        var startTimeWithOffset = isAllDay
            ? DateTimeOffset.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : ParseEventDate(googleEvent.Start.DateTimeRaw);

        // A timed start is converted into the event's zone, so StartTime shows the event's clock
        // time whatever offset the raw value was written in; an all-day date keeps its day.
        var dateTimeOffset = isAllDay
            ? new DateTimeOffset(startTimeWithOffset.Ticks, eventTimeZone.GetUtcOffset(startTimeWithOffset))
            : TimeZoneInfo.ConvertTime(startTimeWithOffset, eventTimeZone);

        // The all-day end date is moved back one day, so an end date one day after the start gives
        // an EndTime on the start day.
        var endTimeWithOffset = isAllDay
            ? DateTimeOffset.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddDays(-1)
            : ParseEventDate(googleEvent.End.DateTimeRaw);

        // The end is converted in the same way, with the zone's offset at the end.
        var endOffset = isAllDay
            ? new DateTimeOffset(endTimeWithOffset.Ticks, eventTimeZone.GetUtcOffset(startTimeWithOffset))
            : TimeZoneInfo.ConvertTime(endTimeWithOffset, eventTimeZone);

        // Taking .DateTime drops the offset, so the stored times hold the event-zone clock with no
        // zone attached.
        return new CalendarEvent
        {
            Id = googleEvent.Id,
            Summary = googleEvent.Summary,
            Description = googleEvent.Description,
            StartTime = dateTimeOffset.DateTime,
            EndTime = endOffset.DateTime,
            Location = googleEvent.Location,
            IsAllDay = isAllDay,
        };
    }

    /// <summary>
    /// Tries the offset form first, then a form with milliseconds and a trailing Z, and ParseExact
    /// throws a FormatException if neither matches.
    /// </summary>
    internal static DateTimeOffset ParseEventDate(string value) => DateTimeOffset.TryParseExact(
            value,
            "yyyy-MM-ddTHH:mm:sszzz",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var startTimeWithOffset)
        ? startTimeWithOffset
        : DateTimeOffset.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
}
