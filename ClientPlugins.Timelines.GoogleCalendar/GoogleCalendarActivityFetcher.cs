/*
 * Lists calendar activities for a range of day numbers, newest day first. For each day it turns
 * the day number into a start and end time using the configured day start shift. It then asks the
 * shared importer for that window's events, creating groups and activities through the timeline
 * entity factory, and yields them one by one.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

using static Finkit.ManicTime.Common.WindowsDayStartShiftHelper;
using static Finkit.ManicTime.Shared.DayStartShifting.DayStartShiftAppSettingsExtensions;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        this._timelineEntityFactory = timelineEntityFactory;
        this._googleCalendarImporter = googleCalendarImporter;
        this._globalAppSettings = globalAppSettings;

    }
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The setting is read once per enumeration; because the method is an iterator, this runs
        // on the first MoveNext, not when Enumerate is called.
        var dayStartShift = this._globalAppSettings.GetSnapshot().GetDayStartShift();

        // The loop is inclusive and descending: startDate 3 and endDate 5 visit days 5, 4, 3,
        // while a startDate greater than endDate yields nothing.
        for(var loopToDate = endDate; loopToDate >= startDate; loopToDate -= 1)
        {
            var asStartDateTime = loopToDate.AsStartDateTime(dayStartShift);
            var asEndDateTime = loopToDate.AsEndDateTime(dayStartShift);

            // The timeline must be a GoogleCalendarTimeline or the cast throws
            // InvalidCastException; the factory lambdas tie each new group and activity to this
            // timeline.
            foreach(var @event in _googleCalendarImporter.GetEvents(
                ((GoogleCalendarTimeline)timeline).TimelineKey,
                () => this._timelineEntityFactory.Create<Group>(timeline),
                () => this._timelineEntityFactory.Create<Activity>(timeline),
                ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                 asStartDateTime, asEndDateTime).OrderByDescending(a => a.EndTime)) // Order by descending EndTime is needed ManicTime to report full days
            {

                yield return @event;

            }
        }
    }


    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;
}
