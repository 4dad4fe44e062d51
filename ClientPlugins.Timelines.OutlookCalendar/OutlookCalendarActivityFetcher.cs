/*
 * Yields the calendar activities of a timeline, newest first, walking the days backward from
 * endDate to startDate. For each day it turns the day number into a start and end time using the
 * day-start shift. It asks OutlookCalendarImporter for that window's events and yields them by
 * descending end time. As an iterator, it does no work until the caller enumerates, and a caller
 * that stops early never loads the earlier days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    readonly ITimelineEntityFactory _timelineEntityFactory;
    readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // This is read once per enumeration, so every day in one enumeration uses the same shift.
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // The range is inclusive. For example, startDate 10 and endDate 12 gives days 12, 11 and
        // 10. If endDate is less than startDate, nothing is yielded.
        for (var day = endDate; day >= startDate; day--)
        {
            // A timeline that is not an OutlookCalendarTimeline throws InvalidCastException here,
            // on the first day enumerated.
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            var activities = OutlookCalendarImporter.GetEvents(
                outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories,
                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
                WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift),
                dayStartShift);

            foreach (var a in activities.OrderByDescending(a => a.EndTime))
            {
                yield return a;
            }
        }
    }
}
