/*
 * Tests CalendarEvent.FromGoogleEvent, which gives an event's start and end as clock times in the
 * named zone. All-day events carry Date strings, and their exclusive end becomes the last day.
 * Timed events carry DateTimeRaw with either an offset or Z. A raw time in any other format throws
 * FormatException.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Google.Apis.Calendar.v3.Data;
using Xunit;

public class GoogleCalendarTests
{
    /// <summary>
    /// Both kinds get the same id and set only Date or only DateTimeRaw, which is what picks the
    /// branch.
    /// </summary>
    private static Event Event(string start, string end, bool allDay = false) => allDay
        ? new Event { Id = "e", Start = new EventDateTime { Date = start }, End = new EventDateTime { Date = end } }
        : new Event { Id = "e", Start = new EventDateTime { DateTimeRaw = start }, End = new EventDateTime { DateTimeRaw = end } };

    [Fact]
    public void EventTimesAreTheClockTimesOfTheEventZoneInEachForm()
    {
        var allDay = CalendarEvent.FromGoogleEvent(Event("2026-12-14", "2026-12-15", allDay: true), "Europe/Berlin");
        Assert.True(allDay.IsAllDay);
        // The exclusive end date is moved back to the last day of the event.
        Assert.Equal((new DateTime(2026, 12, 14), new DateTime(2026, 12, 14)), (allDay.StartTime, allDay.EndTime));

        // +01:00 is Berlin's December offset, so 09:00 stays 09:00.
        var timed = CalendarEvent.FromGoogleEvent(Event("2026-12-14T09:00:00+01:00", "2026-12-14T10:30:00.000Z"), "Europe/Berlin");
        Assert.False(timed.IsAllDay);
        // 10:30 UTC is 11:30 in Berlin.
        Assert.Equal((new DateTime(2026, 12, 14, 9, 0, 0), new DateTime(2026, 12, 14, 11, 30, 0)), (timed.StartTime, timed.EndTime));
    }

    [Fact]
    public void EventTimeOfAnotherFormThrows()
    {
        // A day-first date is not one of the accepted forms.
        Assert.Throws<FormatException>(() => CalendarEvent.FromGoogleEvent(Event("14.12.2026 09:00", "14.12.2026 10:00"), "Europe/Berlin"));
    }
}
