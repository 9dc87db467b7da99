/*
 * Tests OutlookGroups, a collection of groups with a default. GetGroup takes a category string and
 * returns the group of the first exactly matching name, and falls back to the default.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

public class OutlookCalendarTests
{
    private static Group Group(string name) => new Group { DisplayName = name };

    [Fact]
    public void CategoriesPickTheGroupOfTheFirstExactName()
    {
        var work = Group("Work");
        var home = Group("Home");
        var calendar = Group("Calendar");
        var groups = new OutlookGroups { work, home };
        groups.SetDefaultGroup(calendar);

        // Home comes first in the string, so it wins although Work was added first.
        Assert.Same(home, groups.GetGroup("Home; Work"));
        // Names match case-sensitively, so "work" falls back to the default.
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));
    }

    [Fact]
    public void GroupLookupNeedsADefaultGroup()
    {
        // Without a default group the lookup throws exactly Exception.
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

        // Setting a new default puts it in place of the old one, and other groups stay.
        Assert.Equal([work, second], groups);
        Assert.Same(second, groups.DefaultGroup);
    }
}
