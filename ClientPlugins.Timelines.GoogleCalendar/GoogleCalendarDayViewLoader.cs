/*
 * Loads Google Calendar events for day-view timelines on a background work item and reports each
 * timeline separately through the completion callback. For each timeline it reads the key and
 * calendar list from the GoogleCalendarTimeline and has the importer fetch events between
 * fromLocalTime and toLocalTime. Groups and activities are created through the entity factory for
 * that timeline. The events are wrapped in a DayViewLoadResult with no folders. The timestamp
 * values of the dictionary are never read, only its keys.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{

    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns before any loading happens, and onLoadComplete is invoked on the
            // worker thread, once per timeline on success.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A failure for one timeline, including a failed cast or a throwing
                        // importer, is reported for that timeline alone, and the loop moves on. If
                        // the callback itself throws after a successful load, it is called again
                        // for that timeline with a null result and the exception.
                        try
                        {
                            onLoadComplete(
                                new[] {timeline}.ToDictionary(
                                    a => a,
                                    a =>
                                    {
                                        // Both this cast and the one for CalendarsToShow throw if
                                        // the timeline is not a GoogleCalendarTimeline. The inner
                                        // catch turns that into a null result for this timeline.
                                        var timelineKey = ((GoogleCalendarTimeline) a).TimelineKey;
                                        // This call blocks the worker thread until the service
                                        // returns.
                                        var result = _googleCalendarImporter.GetEvents(
                                            timelineKey, 
                                            createGroup: () => _timelineEntityFactory.Create<Group>(timeline),
                                            createActivity: () => _timelineEntityFactory.Create<Activity>(timeline),
                                            ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                            from: fromLocalTime, 
                                            to: toLocalTime
                                            );
                                        return new DayViewLoadResult(result,
                                            Array.Empty<Finkit.ManicTime.Plugins.Folders.Folder>(),
                                            null);
                                    }),
                                null);
                        }
                        catch (Exception e)
                        {
                            // A single-entry dictionary keeps the callback shape the same as on
                            // success. A null result together with the exception marks the
                            // failure.
                            onLoadComplete(
                                new[] {timeline}.ToDictionary(a => a, a => (DayViewLoadResult) null),
                                e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This is reached only if something outside the per-timeline handler throws,
                    // such as the catch's own callback. Every timeline is then reported with a
                    // null result.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null),
                        e);
                }
            });
        }
    }
}
