/*
 * Outlook calendar events are turned into timeline activities in two ways. The fetcher walks days
 * backward from endDate to startDate, asks OutlookCalendarImporter for each day's events and
 * yields them. The day-view loader imports a whole time range on a worker thread and reports each
 * timeline's result through a callback. Both read the day-start shift from the current settings
 * snapshot and pass factory delegates that create groups and activities for the timeline.
 * OutlookCalendarFolder holds a calendar name and an optional id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
    {
        // The cast throws InvalidCastException if the timeline is not an OutlookCalendarTimeline.
        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
            
        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

        // The iterator is lazy, so each day's import runs only when enumeration reaches it, and a
        // caller that stops early never imports older days. For startDate 5 and endDate 7, days 7,
        // 6 and 5 are queried in that order, each from its shifted start to the next day's shifted
        // start.
        for (var day = endDate; day >= startDate; day--)
        {
            var activities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                day.AsStartDateTime(dayStartShift), (day + 1).AsStartDateTime(dayStartShift), dayStartShift);

            // Sorting is per day window, so results are newest-ending first within a day, and days
            // themselves arrive newest first.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}

public class OutlookCalendarDayViewLoader :IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns at once, and onLoadComplete runs on the worker thread, once for each
        // timeline.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The inner catch keeps one failing timeline from stopping the rest; only that
                    // timeline gets a null result together with the exception.
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                        // The snapshot is read again for each timeline, so a settings change made
                        // during the loop affects later timelines.
                        var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                            
                        var result = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                            () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                            () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                            fromLocalTime, toLocalTime, dayStartShift);

                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => new DayViewLoadResult(result, new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the per-timeline handling and reports null
                // for every key.
                ApplicationLog.WriteError(ex);
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
            }
        });
    }
}


public class OutlookCalendarFolder
{
    /// <summary>
    /// The null! initializer only silences the nullability warning, so Name is null until it is
    /// assigned.
    /// </summary>
    public string Name { get; set; } = null!;

    public string? Id { get; set; }
}
