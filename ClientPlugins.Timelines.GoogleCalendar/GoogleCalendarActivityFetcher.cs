namespace ClientPlugins.Timelines.GoogleCalendar;

using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

/// <summary>
/// A Class That Fetches Activities For The Specified Timeline.
/// </summary>
public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    /// <summary>
    /// The timeline entity factory.
    /// </summary>
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    /// <summary>
    /// The google calendar importer.
    /// </summary>
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    /// <summary>
    /// The global app settings.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="GoogleCalendarActivityFetcher" /> class.
    /// </summary>
    /// <param name="timelineEntityFactory">The timeline entity factory.</param>
    /// <param name="googleCalendarImporter">The google calendar importer.</param>
    /// <param name="globalAppSettings">The global app settings.</param>
    public GoogleCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Enumerates activities for the specified timeline and time interval.
    /// Optional search query can be specified, in which case only activities
    /// containing the search query are returned.
    /// Optional matchAll parameter determines whether all query words must
    /// be contained in the description or at least one query word.
    /// </summary>
    /// <param name="timeline">The timeline.</param>
    /// <param name="startDate">The start date.</param>
    /// <param name="endDate">The end date.</param>
    /// <param name="query">The query.</param>
    /// <param name="matchAll">if set to <c>true</c> [match all].</param>
    /// <returns>
    /// The collection of activities.
    /// </returns>
    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string? query,
        bool matchAll)
    {
        // The shift is read once per call, so every day in the range uses the same boundary even
        // if settings change during enumeration.
        var dayStartShift =
            this._globalAppSettings.GetSnapshot()
                .GetDayStartShift();

        // Dates are whole-day numbers, and the range is half-open: endDate itself is never
        // fetched. With startDate 10 and endDate 13, days 10, 11 and 12 are imported. If endDate
        // is not after startDate, nothing is returned.
        for (var date = startDate;
             date < endDate;
             ++date)
        {
            // Each day is bounded by its own shifted start and the next day's shifted start. An
            // event is therefore read against the user's day boundary rather than midnight. The
            // timeline must be a GoogleCalendarTimeline, or the casts throw.
            var activities =
                this._googleCalendarImporter.GetEvents(
                    ((GoogleCalendarTimeline)timeline).TimelineKey,
                    () =>
                        this._timelineEntityFactory
                            .Create<Group>(timeline),
                    () =>
                        this._timelineEntityFactory
                            .Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    WindowsDayStartShiftHelper.AsStartDateTime(
                        date,
                        dayStartShift),
                    WindowsDayStartShiftHelper.AsStartDateTime(
                        date + 1,
                        dayStartShift));

            // Sorting happens within one day only, so the overall stream runs oldest day first
            // and, inside each day, latest ending first.
            foreach (var a in activities.OrderByDescending(a => a.EndTime))
            {
                // Results are yielded lazily, so the next day is not fetched until the caller asks
                // for more.
                yield return a;
            }
        }
    }
}
