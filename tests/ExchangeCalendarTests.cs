using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

// Times are checked on a UTC clock (utc.runsettings); the mailbox is in Tokyo, UTC+9.
public class ExchangeCalendarTests
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    private const string Data = """
        { "accounts": [
          { "user": "anna", "timeZone": "Asia/Tokyo", "calendars": [
              { "id": "work", "name": "Work", "color": "#4579c4", "isDefault": true, "items": [
                { "id": "m1", "subject": "Sync", "start": {"dateTime": "2026-12-14T18:00:00"}, "end": {"dateTime": "2026-12-14T19:00:00"}, "location": {"displayName": "Room 4"}, "categories": ["A", "B"] },
                { "id": "m2", "subject": "Review", "start": {"dateTime": "2026-12-15T08:00:00"}, "end": {"dateTime": "2026-12-15T10:00:00"} },
                { "id": "m3", "subject": "Offsite", "start": {"dateTime": "2026-12-14T00:00:00"}, "end": {"dateTime": "2026-12-16T00:00:00"}, "isAllDay": true } ] },
              { "id": "home", "name": "Home", "items": [
                { "id": "h1", "subject": "Dentist", "start": {"dateTime": "2026-12-14T20:00:00"}, "end": {"dateTime": "2026-12-14T21:00:00"} } ] } ] },
          { "user": "bob", "timeZone": "UTC", "calendars": [
              { "id": "work", "name": "Bob", "isDefault": true, "items": [
                { "id": "b1", "subject": "Bob only", "start": {"dateTime": "2026-12-14T10:00:00"}, "end": {"dateTime": "2026-12-14T11:00:00"} } ] } ] } ] }
        """;

    private readonly TestHost _host;

    public ExchangeCalendarTests()
    {
        var dataFile = Path.Combine(TestHost.NewTempDir(), "office365.json");
        File.WriteAllText(dataFile, Data);
        _host = new TestHost(TestHost.NewTempDir(), services => services.AddSingleton(new Office365CalendarServer(dataFile)),
            typeof(ExchangeCalendarPlugin).Assembly);
    }

    private ExchangeCalendarTimeline NewTimeline(params string[] selectedCalendars)
    {
        var timeline = (ExchangeCalendarTimeline)_host.Get<ITimelineFactory>().Create(Type, "Office");
        timeline.AccessToken = "stored-token";
        timeline.SelectedCalendars = selectedCalendars;
        return timeline;
    }

    private static int Day(int day) => new DateOnly(2026, 12, day).DayNumber;

    private static string[] Show(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} {a.Group.Color:x6}]{(a.IsActive ? "" : " inactive")}").ToArray();

    private string[] DayView(ExchangeCalendarTimeline timeline, int day)
    {
        var (result, error) = _host.Host.LoadDayView(timeline, new DateTime(2026, 12, day), new DateTime(2026, 12, day + 1));
        Assert.Null(error);
        return Show(result.Activities);
    }

    [Fact]
    public void PluginRegistersItsTimelineSourceWizardLoaderAndFetcher()
    {
        var sources = _host.Get<SourceTypeRegistry>();

        var sourceType = sources.SourceTypes[ExchangeCalendarLoaderPluginConstants.SourceTypeName];
        Assert.Equal("help/add-exchange-timeline", sourceType.HelpTopic);
        Assert.EndsWith("component/Resources/office365.png", sourceType.Icon32Path);
        Assert.Equal("ManicTime.Plugin.ExchangeCalendar.Description", sourceType.GetDescription());
        Assert.IsType<ExchangeCalendarDayViewLoader>(sources.DayViewLoaders[Type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(sources.ActivityFetchers[Type]);
        Assert.True(sources.AddTimelineViewModelFactories.ContainsKey(Type));
        var timeline = NewTimeline();
        Assert.Equal("ManicTime.Plugin.ExchangeCalendar.Name", timeline.GetDefaultDisplayName());
        Assert.IsType<SingleGroupActivity>(_host.Get<TimelineTypeRegistry>().Create<Activity>(timeline));
    }

    [Fact]
    public void DayViewShowsTheSelectedCalendarsInTheirGroupsOnThisClockClippedToTheDay()
    {
        Assert.Equal([
            "14 09:00-14 10:00 Sync @ Room 4. [A, B] [Work 4579c4]",
            "14 23:00-15 00:00 Review [Work 4579c4]",
            "14 00:00-15 00:00 Offsite [Work 4579c4] inactive",
            "14 11:00-14 12:00 Dentist [Home 258557]"
        ], DayView(NewTimeline("work", "home"), 14));
    }

    [Fact]
    public void WithNoCalendarSelectedTheDefaultCalendarsShareOneGroup()
    {
        Assert.All(DayView(NewTimeline(), 14), a => Assert.EndsWith("[All calendars 258557]", a.Replace(" inactive", "")));
        Assert.Equal(3, DayView(NewTimeline(), 14).Length);
    }

    [Fact]
    public void AllDayItemsShowOnlyOnTheDayTheyStart()
    {
        Assert.Equal(["15 00:00-15 01:00 Review [Work 4579c4]"], DayView(NewTimeline("work"), 15));
    }

    [Fact]
    public void ReportGivesTheRangeLatestEndFirst()
    {
        var activities = _host.Host.Enumerate(NewTimeline("work", "home"), Day(14), Day(15)).ToArray();

        Assert.Equal(["Offsite", "Review", "Dentist", "Sync @ Room 4. [A, B]"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void SignInCopiesTheNewTokenIntoTheSavedTimeline()
    {
        var timeline = NewTimeline("work");

        _host.Host.Enumerate(timeline, Day(14), Day(14)).ToArray();

        var credentials = _host.Get<Office365Credentials>();
        var saved = Assert.Single(_host.Get<TimelinesMessageClient>().SavedTimelines);
        Assert.NotEqual("stored-token", timeline.AccessToken);
        Assert.Equal(credentials.AccessToken, timeline.AccessToken);
        Assert.Equal(timeline.AccessToken, saved.Properties[nameof(ExchangeCalendarTimeline.AccessToken)]);
        Assert.Equal(saved.Timestamp, timeline.Timestamp);
        Assert.Equal("anna", Encoding.UTF8.GetString(timeline.SerializedTokenCache.Select(b => (byte)b).ToArray()));

        // A token still valid for more than 30 minutes is used as it is.
        _host.Host.Enumerate(timeline, Day(14), Day(14)).ToArray();
        Assert.Single(_host.Get<TimelinesMessageClient>().SavedTimelines);
    }

    [Fact]
    public void TokenExpiringWithinHalfAnHourIsRefreshedSilentlyFromTheTimelinesCache()
    {
        var timeline = SignedInAs("bob", DateTime.UtcNow.AddMinutes(29));

        var activities = _host.Host.Enumerate(timeline, Day(14), Day(14)).ToArray();

        Assert.Equal(["Bob only"], activities.Select(a => a.DisplayName));
        var saved = Assert.Single(_host.Get<TimelinesMessageClient>().SavedTimelines);
        Assert.Equal(_host.Get<Office365Credentials>().AccessToken, saved.Properties["AccessToken"]);
        Assert.Equal("bob", Encoding.UTF8.GetString(((int[])saved.Properties["SerializedTokenCache"]).Select(b => (byte)b).ToArray()));
    }

    [Fact]
    public void EachTimelineOfADayViewLoadsWithItsOwnSignIn()
    {
        var bob = SignedInAs("bob", new DateTime(2020, 1, 1));
        var anna = SignedInAs("anna", new DateTime(2020, 1, 1));

        var reports = _host.LoadEach(Type, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), bob, anna);

        Assert.Equal(["Bob only"], reports.Single(r => r.Timeline == bob).Result.Activities.Select(a => a.DisplayName));
        Assert.Equal(["Sync @ Room 4. [A, B]", "Review", "Offsite"], reports.Single(r => r.Timeline == anna).Result.Activities.Select(a => a.DisplayName));
    }

    private ExchangeCalendarTimeline SignedInAs(string user, DateTime validUntilUtc)
    {
        var timeline = NewTimeline();
        timeline.ValidUntilUtc = validUntilUtc.ToString("o");
        timeline.SerializedTokenCache = Encoding.UTF8.GetBytes(user).Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat = Office365Credentials.TokenCacheFormat;
        return timeline;
    }

    [Fact]
    public void TimelineWithoutTokenOrUserNameCantLoad()
    {
        var timeline = NewTimeline();
        timeline.AccessToken = null;

        var error = Assert.Throws<Exception>(() => _host.Host.Enumerate(timeline, Day(14), Day(14)).ToArray());
        var report = Assert.Single(_host.LoadEach(Type, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), timeline));

        Assert.Equal("Access token is unavailable! Please authenticate again.", error.Message);
        Assert.Null(report.Result);
        Assert.Equal(error.Message, report.Error.Message);
    }
}
