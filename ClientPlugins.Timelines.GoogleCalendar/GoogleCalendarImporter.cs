/*
 * Turns calendar groups fetched from GoogleCalendarService into activities for a time range.
 * GetEvents waits on the service's result and creates one Group per calendar through the supplied
 * factory. It then keeps each event that is not all-day and overlaps the range, and builds an
 * Activity for it that points at that shared group. Activity times are clipped to the requested
 * range, and the activities from every calendar are flattened into one array.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        /// <summary>
        /// Source of the calendar groups and their events; GetEvents waits on its result
        /// synchronously.
        /// </summary>
        private readonly GoogleCalendarService m_googleCalendarService;
        /// <summary>
        /// Read once per calendar for the day-start shift used when testing events against the
        /// requested range.
        /// </summary>
        private readonly GlobalAppSettings m_globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            m_googleCalendarService = googleCalendarService;
            m_globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// createGroup is called once per calendar and createActivity once per kept event;
        /// timelineKey and calendarIds go unchanged to the service.
        /// </summary>
        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            // .Result blocks the calling thread until the service call completes, and a failure in
            // that task surfaces here.
            return m_googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
                .Result.SelectMany(calendar => // CalendarEventGroup
                {
                    var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift(); // get snapshot once to not query each DayStartShiftAppSetting individually.
                    // One group per calendar, shared by every activity built from that calendar's
                    // events.
                    var group = createGroup();
                    group.SourceId = calendar.Id;
                    group.DisplayName = calendar.Title;
                    group.Color = calendar.Color;
                    group.DisplayKey = group.DisplayName;

                    // An event is kept only if it ends after the adjusted start and begins before
                    // the adjusted end, so an event that merely touches an edge of the range is
                    // dropped.
                    return calendar.CalendarEvents
                        .Where(calEvent => !calEvent.IsAllDay && calEvent.EndTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift) && calEvent.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift))
                        .Select(calEvent =>
                        {
                            var activity = createActivity();
                            // Prefixing the calendar id keeps source ids distinct when two
                            // calendars hold events with the same id.
                            activity.SourceId = calendar.Id + "/" + calEvent.Id;
                            activity.DisplayName = calEvent.Summary + (string.IsNullOrEmpty(calEvent.Location) ? "" : " (" + calEvent.Location + ")");
                            var description = calEvent.Description;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                            activity.Group = group;

                            if (!calEvent.IsAllDay)
                            {
                                // Clipping keeps the activity inside the range: with from 09:00,
                                // to 17:00 and an event from 08:30 to 10:00, the activity runs
                                // from 09:00 to 10:00.
                                activity.StartTime = from > calEvent.StartTime.DateTime ? from : calEvent.StartTime.DateTime;
                                activity.EndTime = to < calEvent.EndTime.DateTime ? to : calEvent.EndTime.DateTime;
                            }
                            else
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = true;
                            }

                            return activity;
                        });
                })
                .ToArray();
        }
    }
}
