/*
 * Loads Office 365 calendar items for the day view on a queued work item and reports them through
 * a callback, so BeginLoad returns at once. The worker fetches items for the requested local span,
 * maps their times through the DayStartBeforeMidnight setting and keeps those that overlap the
 * span. It then calls onLoadComplete on the worker thread with one entry per timeline key. A
 * failed fetch, an empty result and a missing timeline each still produce a callback.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly IPE _iIpe;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(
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

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(delegate()
        {
            // Only the first key is used to create activities, yet every key below receives the
            // same activity array; an empty dictionary leaves timeline null.
            var timeline = timelinesWithTimestamps.Keys.FirstOrDefault();

            if (timeline != null)
            {
                var task = Task.Run(() => _office365CalenderService.GetCalendarItems(fromLocalTime, toLocalTime));
                try
                {
                    task.Wait();
                }
                catch (Exception e)
                {
                    // A failed service call is reported to every timeline with a null result and
                    // the exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                    return;
                }
                var items = task.Result;

                // A null or empty item array reports null results with no exception, the same as a
                // missing timeline.
                if (items != null && items.Length >= 1)
                {
                    var activities = new List<Activity>();
                    foreach (var item in items)
                    {
                        var activity = _timelineEntityFactory.Create<Activity>(timeline);
                        activity.DisplayName = item.subject ?? string.Empty;

                        // Unlike the activity fetcher, this loader does no all-day or weekday
                        // filtering; each item is only mapped and checked against the span.
                        var startTime = _globalAppSettings.DayStartBeforeMidnight.Apply(item.LocalStart);
                        var endTime = _globalAppSettings.DayStartBeforeMidnight.Apply(item.LocalEnd);

                        // Both bounds are inclusive, so an item ending exactly at fromLocalTime or
                        // starting exactly at toLocalTime is kept. An activity created for a
                        // rejected item is simply dropped.
                        if (startTime <= toLocalTime && endTime >= fromLocalTime)
                        {
                            activity.StartTime = startTime;
                            activity.EndTime = endTime.AddMilliseconds(1);
                            activities.Add(activity);
                        }
                    }
                    var loadedActivities = activities.ToArray();
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => new DayViewLoadResult(loadedActivities, new Folder[0], null)), null);
                }
                else
                {
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
                }
            }
            else
            {
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
            }
        });
    }
}
