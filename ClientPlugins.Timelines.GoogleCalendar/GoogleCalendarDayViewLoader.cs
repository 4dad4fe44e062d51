/*
 * Loads calendar events for the day view on a background work item and hands the results back
 * through a callback. Each timeline is fetched and reported on its own, with one callback per
 * timeline, so one failing timeline does not stop the others. Errors arrive as a null result
 * paired with the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using static Finkit.ManicTime.Shared.Helpers.ThreadHelper;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader: IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns at once; every result, including failures, is delivered only through
        // onLoadComplete from the queued work item.
        QueueUserWorkItem(action: () =>
                                  {
                                      try
                                      {
                                          foreach(var timeline in timelinesWithTimestamps.Keys)
                                          {
                                              try
                                              {
                                                  // If onLoadComplete itself throws here, the catch
                                                  // below calls it again for the same timeline with
                                                  // that exception.
                                                  onLoadComplete(
                                                      new[] { timeline }.ToDictionary(
                                                          a => a,
                                                          a =>
                                                              {
                                                                  // Events cover the whole fromLocalTime to
                                                                  // toLocalTime window, not one day at a time; a
                                                                  // timeline that is not a GoogleCalendarTimeline
                                                                  // throws on the cast and is reported through the
                                                                  // catch below.
                                                                  var activities = _googleCalendarImporter.GetEvents(
                                                                      ((GoogleCalendarTimeline)a).TimelineKey,
                                                                      () => this._timelineEntityFactory.Create<Group>(timeline),
                                                                      () => this._timelineEntityFactory.Create<Activity>(timeline),
                                                                      ((GoogleCalendarTimeline)a).CalendarsToShow,
                                                                      fromLocalTime, toLocalTime);

                                                                  // Calendar timelines supply no folders, so the
                                                                  // result carries an empty folder array and a null
                                                                  // third argument.
                                                                  return new DayViewLoadResult(activities, new Folder[]
                                                                  {
                                                                  }, null);

                                                              }), null);
                                              }
                                              catch(Exception e)
                                              {
                                                  onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                                              }
                                          }
                                      }
                                      catch(Exception e)
                                      {
                                          // This is reached only if something outside the
                                          // per-timeline try throws, such as the inner catch's
                                          // callback; it then reports a null result for every
                                          // timeline, including ones already reported.
                                          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                                      }
                                  });

    }
}
