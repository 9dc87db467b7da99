using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// One event of the Graph calendar view, in Graph's JSON shape; timed events come in UTC, all-day
/// events as their dates at midnight.
/// </summary>
public class Office365CalendarItem
{
    public string id { get; set; }
    public string subject { get; set; }
    public bool isAllDay { get; set; }
    public Office365DateTime start { get; set; }
    public Office365DateTime end { get; set; }
    public Office365Location location { get; set; }
    public List<string> categories { get; set; }

    /// <summary>The start in local time; an all-day event keeps its date.</summary>
    public DateTime LocalStart => isAllDay ? start.dateTime : start.dateTime.ToLocalTime();

    /// <summary>The end in local time; an all-day event keeps its date.</summary>
    public DateTime LocalEnd => isAllDay ? end.dateTime : end.dateTime.ToLocalTime();
}

public class Office365DateTime
{
    public DateTime dateTime { get; set; }
    public string timeZone { get; set; }
}

public class Office365Location
{
    public string displayName { get; set; }
}
