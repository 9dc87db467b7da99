/*
 * Checks that building the test host registers, for each of three calendar plugins and under one
 * shared name, a timeline factory, a source type, a day view loader, an activity fetcher and an
 * add-timeline wizard factory of the expected types.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class TimelinePluginTests
{
    /// <summary>
    /// Each row's values follow the parameter order: name key, then the timeline, loader, fetcher
    /// and wizard types.
    /// </summary>
    [Theory]
    [InlineData(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, typeof(ExchangeCalendarTimeline), typeof(ExchangeCalendarDayViewLoader), typeof(ExchangeCalendarActivityFetcher), typeof(AddExchangeCalendarSourceTimelineViewModel))]
    [InlineData(GoogleCalendarPlugin.TimelineTypeName, typeof(GoogleCalendarTimeline), typeof(GoogleCalendarDayViewLoader), typeof(GoogleCalendarActivityFetcher), typeof(AddGoogleCalendarTimelineViewModel))]
    [InlineData(OutlookCalendarPlugin.TimelineTypeName, typeof(OutlookCalendarTimeline), typeof(OutlookCalendarDayViewLoader), typeof(OutlookCalendarActivityFetcher), typeof(AddOutlookCalendarSourceTimelineViewModel))]
    public void PluginRegistersTimelineSourceLoaderFetcherAndWizard(string name, Type timeline, Type loader, Type fetcher, Type wizard)
    {
        var host = TestHost.Build();
        var sources = host.GetRequiredService<SourceTypeRegistry>();
        // The timeline and wizard entries are factories, so they are invoked and the type of the
        // created object is checked.
        Assert.IsType(timeline, host.GetRequiredService<TimelineTypeRegistry>().TimelineFactories[name]());
        Assert.Contains(sources.SourceTypes, s => s.Name == name);
        // Assert.IsType demands the exact type, so a registered subclass would fail.
        Assert.IsType(loader, sources.DayViewLoaders[name]);
        Assert.IsType(fetcher, sources.ActivityFetchers[name]);
        Assert.IsType(wizard, sources.AddTimelineViewModelFactories[name]());
    }
}
