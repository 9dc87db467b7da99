using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class OutlookCalendarTests
{
    private static Group Group(string name) => new Group { DisplayName = name };

    [Fact]
    public void PluginRegistersTimelineSourceLoaderFetcherAndWizard()
    {
        var host = Example.BuildHost(Directory.CreateTempSubdirectory().FullName);
        var sources = host.GetRequiredService<SourceTypeRegistry>();
        const string name = OutlookCalendarPlugin.TimelineTypeName;
        Assert.IsType<OutlookCalendarTimeline>(host.GetRequiredService<TimelineTypeRegistry>().TimelineFactories[name]());
        Assert.Contains(sources.SourceTypes, s => s.Name == OutlookCalendarPlugin.SourceTypeName);
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[name]);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[name]);
        Assert.Equal("AddOutlookCalendarSourceTimelineViewModel", sources.AddTimelineViewModelFactories[name]().GetType().Name);
    }

    [Fact]
    public void CategoriesPickTheGroupOfTheFirstExactName()
    {
        var work = Group("Work");
        var home = Group("Home");
        var calendar = Group("Calendar");
        var groups = new OutlookGroups { work, home };
        groups.SetDefaultGroup(calendar);

        Assert.Same(home, groups.GetGroup("Home; Work"));
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));
    }

    [Fact]
    public void GroupLookupNeedsADefaultGroup()
    {
        Assert.Throws<Exception>(() => new OutlookGroups { Group("Work") }.GetGroup("Work"));
    }

    [Fact]
    public void NewDefaultGroupReplacesOnlyThePreviousDefault()
    {
        var work = Group("Work");
        var first = Group("First calendar");
        var second = Group("Second calendar");
        var groups = new OutlookGroups { work };
        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        Assert.Equal([work, second], groups);
        Assert.Same(second, groups.DefaultGroup);
    }
}
