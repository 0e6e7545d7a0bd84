/*
 * Checks the Outlook calendar plugin's registrations in a fresh host, its colour-code table, and
 * how category text picks a group. OutlookGroups is used on its own, with no calendar data.
 */
using System;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class OutlookCalendarTests
{
    private const string Type = OutlookCalendarPlugin.TimelineTypeName;

    [Fact]
    public void PluginRegistersTimelineSourceLoaderFetcherAndWizard()
    {
        using var host = PluginHost.Load(typeof(OutlookCalendarPlugin).Assembly);
        var sources = host.Services.GetRequiredService<SourceTypeRegistry>();

        Assert.IsType<OutlookCalendarTimeline>(host.Services.GetRequiredService<ITimelineFactory>().Create(Type, Type));
        // Exactly one source type is registered.
        Assert.Equal(OutlookCalendarPlugin.SourceTypeName, sources.SourceTypes.Single().TypeName);
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[Type]());
    }

    [Fact]
    public void ColourCodesMapUpTo25AndOthersThrow()
    {
        // Codes 0 and 25 are the ends of the table. 26 is out of range.
        Assert.Equal(ColorHelper.RgbValuesToColor(234, 134, 134), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(67, 68, 96), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void FirstCategoryPicksItsGroupAndTheRestGoToTheCalendarDefault()
    {
        var groups = new OutlookGroups();
        // A lookup before any group or default exists throws.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Red"));

        var red = new Group { DisplayName = "Red" };
        var blue = new Group { DisplayName = "Blue" };
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Team" };
        groups.AddRange(new[] { red, blue });
        groups.SetDefaultGroup(first);
        // A second default replaces the first: the list ends with Team, and Calendar is gone.
        groups.SetDefaultGroup(second);

        Assert.Equal(new[] { red, blue, second }, groups);
        // Only the first name of a comma list is used: "Blue, Red" gives Blue.
        Assert.Same(blue, groups.GetGroup("Blue, Red"));
        // Green has no group, so the default answers even though Red comes next.
        Assert.Same(second, groups.GetGroup("Green, Red"));
        // Empty text gives the default.
        Assert.Same(second, groups.GetGroup(""));
    }
}
