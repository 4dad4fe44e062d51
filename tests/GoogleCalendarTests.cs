using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Google.Apis.Calendar.v3;

namespace Tests;

// Times are checked on a UTC clock (utc.runsettings).
public class GoogleCalendarTests
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;

    private const string Data = """
        { "accounts": [
          { "accessToken": "anna-token", "colors": { "1": { "background": "#ac725e" } }, "calendars": [
              { "id": "work", "summary": "Work", "colorId": "1", "backgroundColor": "#000000", "events": [
                { "id": "e1", "summary": "Standup", "location": "Room 4", "start": {"dateTime": "2026-12-14T09:00:00+00:00"}, "end": {"dateTime": "2026-12-14T09:15:00+00:00"} },
                { "id": "e2", "summary": "Late", "start": {"dateTime": "2026-12-13T23:00:00+00:00"}, "end": {"dateTime": "2026-12-14T01:00:00+00:00"} },
                { "id": "e3", "summary": "Night", "start": {"dateTime": "2026-12-14T23:00:00+00:00"}, "end": {"dateTime": "2026-12-15T01:00:00+00:00"} },
                { "id": "e4", "summary": "Before", "start": {"dateTime": "2026-12-13T22:00:00+00:00"}, "end": {"dateTime": "2026-12-14T00:00:00+00:00"} },
                { "id": "e5", "summary": "Holiday", "start": {"date": "2026-12-14"}, "end": {"date": "2026-12-15"} } ] },
              { "id": "home", "summary": "Home", "backgroundColor": "#16a765", "events": [
                { "id": "h1", "summary": "Dinner", "start": {"dateTime": "2026-12-15T19:00:00+00:00"}, "end": {"dateTime": "2026-12-15T20:00:00+00:00"} } ] } ] } ] }
        """;

    private readonly TestHost _host;

    public GoogleCalendarTests()
    {
        var dataFile = Path.Combine(TestHost.NewTempDir(), "google.json");
        File.WriteAllText(dataFile, Data);
        Environment.SetEnvironmentVariable(CalendarService.DataFileVariable, dataFile);

        // The token that an earlier sign-in stored for the timeline key "g-1".
        var dataDir = TestHost.NewTempDir();
        var contentDir = Path.Combine(dataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar");
        Directory.CreateDirectory(contentDir);
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-g-1"),
            """{"access_token":"anna-token","token_type":"Bearer","expires_in":315360000,"refresh_token":"r","IssuedUtc":"2026-12-01T00:00:00Z"}""");
        _host = new TestHost(dataDir, _ => { }, typeof(GoogleCalendarPlugin).Assembly);
    }

    private GoogleCalendarTimeline NewTimeline(params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)_host.Get<ITimelineFactory>().Create(Type, "Google");
        timeline.TimelineKey = "g-1";
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    private static string[] Show(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} {a.Group.Color:x6}] {a.SourceId}").ToArray();

    [Fact]
    public void PluginRegistersItsTimelineSourceWizardLoaderAndFetcher()
    {
        var sources = _host.Get<SourceTypeRegistry>();

        Assert.Equal("help/add-google-timeline", sources.SourceTypes[GoogleCalendarPlugin.SourceTypeName].HelpTopic);
        Assert.IsType<GoogleCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<GoogleCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.True(sources.AddTimelineViewModelFactories.ContainsKey(Type));
        Assert.Equal("ManicTime.Plugin.GoogleCalendar.Name", NewTimeline().GetDefaultDisplayName());
    }

    [Fact]
    public void DayViewGroupsTimedEventsPerCalendarAndClipsThemToTheDay()
    {
        var (result, error) = _host.Host.LoadDayView(NewTimeline("work", "home"), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));

        Assert.Null(error);
        Assert.Equal([
            "14 09:00-14 09:15 Standup (Room 4) [Work ac725e] work/e1",
            "14 00:00-14 01:00 Late [Work ac725e] work/e2",
            "14 23:00-15 00:00 Night [Work ac725e] work/e3"
        ], Show(result.Activities));
        // A calendar without a colour id keeps its own background colour.
        var day = new DateOnly(2026, 12, 15).DayNumber;
        Assert.Equal(0x16a765, Assert.Single(_host.Host.Enumerate(NewTimeline("home"), day, day)).Group.Color);
    }

    [Fact]
    public void ReportVisitsTheDaysNewestFirst()
    {
        var activities = _host.Host.Enumerate(NewTimeline("work", "home"), new DateOnly(2026, 12, 14).DayNumber, new DateOnly(2026, 12, 15).DayNumber);

        Assert.Equal(["Dinner 15", "Night 15", "Night 14", "Standup (Room 4) 14", "Late 14"], activities.Select(a => $"{a.DisplayName} {a.StartTime:dd}"));
    }

    [Fact]
    public void DayViewReportsAFailingTimelineWithItsErrorWhileTheOthersLoad()
    {
        var good = NewTimeline("home");
        var failing = NewTimeline("gone");
        var reports = _host.LoadEach(Type, new DateTime(2026, 12, 15), new DateTime(2026, 12, 16), failing, good);

        var failed = Assert.Single(reports, r => r.Timeline == failing);
        Assert.Null(failed.Result);
        Assert.Contains("gone", failed.Error.InnerException?.Message ?? failed.Error.Message);
        Assert.Equal(["Dinner"], reports.Single(r => r.Timeline == good).Result.Activities.Select(a => a.DisplayName));
    }
}
