/*
 * Turns calendar entries into ManicTime activities for one timeline and one time window. The
 * public GetEvents chooses a data source. If the timeline's properties hold both a stored password
 * and a username, it reads items through the legacy EWS client. Otherwise, if the timeline has an
 * access token, it reads the selected Office 365 calendars. Each path passes the items to a
 * private overload. That overload filters all-day items, builds the display text, clips times to
 * the window and puts each activity in a group. The caller supplies the activity and group
 * factories, so this class only fills in objects it is given.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Entry point. The caller supplies the window (from, to), a password decryptor and the
    /// day-start shift. Callers must handle the exception thrown when neither the EWS credentials
    /// nor an access token are present.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalenderService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift
    )
    {
        // If we have EWS config (Note: This is old fashioned access which is not supported anymore by Microsoft and will be deprecated soon!)
        if (timeline.Properties.TryGetValue(nameof(TimelinePropertyKeys.ManicTimePasswordHashKey), out var password))
            if (timeline.Properties.TryGetValue(nameof(TimelinePropertyKeys.UsernameKey), out var username))
            {
                // The query window is moved by the BoundaryConstants day offsets, so items near
                // the edges are fetched. They are clipped back to from/to later. The stored
                // password is decrypted just before the call.
                var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword.Invoke((string)password), from.AddDays(BoundaryConstants.FromDateExpansionInDays), to.AddDays(BoundaryConstants.ToDateExpansionInDays));
                return GetEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }

        // Otherwise, use the new API (Note: Requires ManicTime session and is estabilished after timeline creation!)
        if (timeline.AccessToken != null)
        {
            // Blocks on the async enumeration with .Result, so the whole call runs synchronously
            // on the caller's thread.
            var calendars =
                office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(BoundaryConstants.FromDateExpansionInDays), to.AddDays(BoundaryConstants.ToDateExpansionInDays),
                        timeline)
                    .ToArrayAsync().Result;

            // The mailbox time zone is fetched per call. The overload uses it to read item times.
            var userTimeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
            // When no calendars are selected, aggregateAllCalendars is true and every activity is
            // labelled "All calendars" instead of with its own calendar's name.
            return GetEvents(getNewActivity, getNewGroup, calendars, from, to, dayStartShift, userTimeZone, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Reached only when the EWS credentials are incomplete and the timeline has no access
        // token.
        throw new Exception("Access token is unavailable! Please authenticate again.");
    }

    private static Activity[] GetEvents(
        Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendars, DateTime from,
        DateTime to, TimeSpan dayStartShift, Office365TimeZone userTimeZone, bool aggregateAllCalendars
    )
    {
        var resultList = new List<Activity>();
        // Resolves the mailbox time-zone id against the system list. FindSystemTimeZoneById throws
        // if the id is not known on this machine.
        var userTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(userTimeZone.TimeZone);

        foreach (var calendar in calendars)
        {
            // Each calendar gets a fresh Group from the factory. In aggregate mode all of these
            // share the SourceId and DisplayKey "All calendars". Otherwise the calendar's name is
            // used as the key.
            var group = aggregateAllCalendars ? ResetGroup(getNewGroup()) : CreateOrSetGroup(getNewGroup(), calendar.CalendarData.Name, calendar.CalendarData.Color);

            foreach (var calendarItem in calendar.Items)
            {
                // An all-day item is kept only when its start equals the window start shifted by
                // dayStartShift. This stops multi-day or neighbouring all-day items from showing
                // on the wrong day.
                if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime) continue;

                // GetTimes works in the user's time zone against the shifted window. For timed
                // items, null means the item falls outside the window.
                var times = CalendarItemService.GetTimes(calendarItem, userTimeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                // All-day items skip the null check because they take their times from the window
                // below.
                if (!calendarItem.IsAllDay && times == null) continue;

                var activity = getNewActivity();
                activity.SourceId = calendarItem.Id;
                // Example: subject "Sync", location "Room 4", categories Red and Blue give "Sync @
                // Room 4. [Red, Blue]". Missing parts add nothing.
                activity.DisplayName = calendarItem.Subject +
                                       (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : " @ " + calendarItem.Location.DisplayName + ".") +
                                       (calendarItem.Categories != null && calendarItem.Categories.Count > 0
                                           ? " [" + string.Join(", ", calendarItem.Categories) + "]"
                                           : "");

                // All-day items cover the whole window and are marked inactive.
                if (calendarItem.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = times.StartTime;
                    activity.EndTime = times.EndTime;
                }

                // The raw subject serves as the title for the tooltip and details text, while the
                // longer display name is the body.
                var title = calendarItem.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(title);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(title);

                activity.Group = group;
                resultList.Add(activity);
            }
        }

        return resultList.ToArray();
    }

    /// <summary>
    /// Gives the shared aggregate identity: the name "All calendars", which also serves as SourceId
    /// and DisplayKey, and the default RGB (37, 133, 87).
    /// </summary>
    private static Group ResetGroup(this Group group)
    {
        group.DisplayName = "All calendars";
        group.Color = ColorHelper.RgbValuesToColor(37, 133, 87);
        group.SourceId = "All calendars";
        group.DisplayKey = group.DisplayName;
        return group;
    }

    /// <summary>
    /// The calendar name serves as display name, key and SourceId, so two calendars with the same
    /// name share a key.
    /// </summary>
    private static Group CreateOrSetGroup(this Group group, string name, string? color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        // A calendar without a color gets the same default RGB as the aggregate group.
        group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(37, 133, 87);
        group.SourceId = name;
        return group;
    }

    /// <summary>
    /// Legacy EWS path. Every item goes into a single "All calendars" group built the same way as
    /// ResetGroup.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from,
        DateTime to, TimeSpan dayStartShift
    )
    {
        var resultList = new List<Activity>();
        var group = getNewGroup();
        group.DisplayName = "All calendars";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(37, 133, 87);
        group.SourceId = "All calendars";

        foreach (var calendarItem in calendarItems)
        {
            // The same all-day rule as the Office 365 path, but it compares the item start
            // converted with ToClockLocalTime.
            if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime()) continue;

            var activity = getNewActivity();
            activity.SourceId = calendarItem.ItemId.Id;
            activity.DisplayName = calendarItem.Subject +
                                   (string.IsNullOrEmpty(calendarItem.Location) ? "" : " @ " + calendarItem.Location + ".") +
                                   (calendarItem.Categories == null || calendarItem.Categories.Length == 0
                                       ? ""
                                       : " [" + string.Join(", ", calendarItem.Categories) + "]");

            if (calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Clips the item to the window. For example, a window of 09:00–17:00 and a meeting
                // from 08:30 to 10:00 give 09:00–10:00.
                activity.StartTime = from > calendarItem.Start.ToClockLocalTime()
                    ? from
                    : calendarItem.Start.ToClockLocalTime();
                activity.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
            }

            var title = calendarItem.Subject;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(title);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(title);

            activity.Group = group;
            resultList.Add(activity);
        }

        return resultList.ToArray();
    }
}
