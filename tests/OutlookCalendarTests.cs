using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Tests;

public class OutlookCalendarTests
{
    private const string Type = OutlookCalendarPlugin.TimelineTypeName;

    private readonly TestHost _host = new(typeof(OutlookCalendarPlugin).Assembly);

    private OutlookCalendarTimeline NewTimeline() => (OutlookCalendarTimeline)_host.Get<ITimelineFactory>().Create(Type, "Outlook");

    [Fact]
    public void PluginRegistersItsTimelineSourceWizardLoaderAndFetcher()
    {
        var sources = _host.Get<SourceTypeRegistry>();

        Assert.Equal("help/add-outlook-timeline", sources.SourceTypes[OutlookCalendarPlugin.SourceTypeName].HelpTopic);
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.True(sources.AddTimelineViewModelFactories.ContainsKey(Type));
        Assert.Equal("ManicTime.Plugin.OutlookCalendar.Name", NewTimeline().GetDefaultDisplayName());
    }

    [Fact]
    public void CategoriesPickTheirGroupAndFallBackToTheCalendarsGroup()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Shared" };

        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        Assert.Equal(["Work", "Travel", "Shared"], groups.Select(g => g.DisplayName));
        Assert.Same(second, groups.GetGroup(""));
        Assert.Same(second, groups.GetGroup(null));
        Assert.Equal("Travel", groups.GetGroup(" Travel ; Work").DisplayName);
        Assert.Same(second, groups.GetGroup("Unknown; Work"));
        Assert.Same(second, groups.GetGroup("work"));
    }

    [Fact]
    public void ColourMapCoversZeroToTwentyFive()
    {
        Assert.Equal(0xfaa0a0, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x004080, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }

    [Fact]
    public void DayViewReportsEachTimelineWithTheErrorWhenTheMailClientCantBeReached()
    {
        Timeline[] timelines = [NewTimeline(), NewTimeline()];
        var reports = _host.LoadEach(Type, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), timelines);

        Assert.Equal(timelines, reports.Select(r => r.Timeline));
        Assert.All(reports, r => Assert.Null(r.Result));
        Assert.All(reports, r => Assert.NotNull(r.Error));
    }

    [Fact]
    public void CalendarsAndUseCategoriesSavedOnTheTimelineAreReadBack()
    {
        var timeline = NewTimeline();
        Assert.True(timeline.UseCategories);
        Assert.Empty(timeline.OutlookCalendars);

        timeline.OutlookCalendars = [new OutlookCalendar { Name = "Team", Color = 0xff0000, OutlookCalendarId = "id-1" }];
        timeline.UseCategories = false;

        Assert.Equal("id-1", Assert.Single(timeline.OutlookCalendars).OutlookCalendarId);
        Assert.False(timeline.UseCategories);

        var file = Path.Combine(_host.DataDir, "outlook.json");
        File.WriteAllText(file, """{"type": "ManicTime/OutlookCalendar", "properties": {"OutlookCalendar": [{"Name": "Team", "Color": 255, "OutlookCalendarId": "id-2"}], "UseCategories": false}}""");
        var loaded = (OutlookCalendarTimeline)_host.Host.LoadTimeline(file);
        Assert.Equal(("Team", 255, "id-2"), (loaded.OutlookCalendars[0].Name, loaded.OutlookCalendars[0].Color, loaded.OutlookCalendars[0].OutlookCalendarId));
        Assert.False(loaded.UseCategories);
    }
}
