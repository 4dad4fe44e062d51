/*
 * Loads calendar events for the day view on a background work item and reports each timeline
 * separately through onLoadComplete. For each timeline key, it casts to OutlookCalendarTimeline
 * and fetches events between fromLocalTime and toLocalTime with the current day-start shift. It
 * then passes a one-entry dictionary holding those events and no folders. The timestamp values of
 * timelinesWithTimestamps are never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    readonly ITimelineEntityFactory _timelineEntityFactory;
    readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns at once. onLoadComplete runs on the worker thread, once per timeline
        // rather than once overall.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // A failure for one timeline is logged and reported as a null result with its
                    // exception, and the loop goes on to the next timeline. If onLoadComplete
                    // itself throws while reporting a success, this catch reports the same
                    // timeline again with that exception.
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                        // The day-start shift is read again from a fresh snapshot for each
                        // timeline.
                        onLoadComplete(
                            new[]
                            {
                                timeline
                            }.ToDictionary(
                                a => a,
                                a => new DayViewLoadResult(
                                    OutlookCalendarImporter.GetEvents(
                                        outlookCalendarTimeline.OutlookCalendars,
                                        outlookCalendarTimeline.UseCategories,
                                        () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                        () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                        fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                    Array.Empty<Folder>(), null)),
                            null);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.WriteError(exception);
                        onLoadComplete(
                            new[]
                            {
                                timeline
                            }.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
                    }
                }
            }
            catch (Exception exception)
            {
                // This is reached only when something outside the per-timeline handler throws, for
                // example onLoadComplete throwing inside the inner catch. Every timeline then gets
                // a null result, including timelines already reported.
                ApplicationLog.WriteError(exception);
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
            }
        });
    }
}
