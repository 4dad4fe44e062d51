/*
 * Reads appointments from a running or newly started Outlook through late-bound COM calls and
 * turns them into timeline activities, and lists the calendar folders a user can choose from.
 * GetEvents gets the Outlook application and loads its categories into an OutlookGroups list. For
 * each requested calendar it then restricts the items to the from–to range, walks them with
 * GetFirst and GetNext, and builds one Activity per matching appointment, grouped either by first
 * category or by subject. GetAllCalendarFolders walks the folder tree recursively through
 * GetFolders. COM objects are released with Marshal.ReleaseComObject once used, and the
 * application object is released in a finally block.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Misc;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Importer of Outlook events.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for appointments overlapping from..to in each listed calendar.
        /// getNewGroup and getNewActivity supply fresh instances, so the caller decides their
        /// concrete types.
        /// </summary>
        public static Activity[] GetEvents(
            List<OutlookCalendar> outlookCalendars,
            bool useCategories,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            object outlook = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaching to an already running Outlook is tried first, so an open
                        // session is reused.
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException whose message contains "Operation
                        // unavailable" is logged and retried once; any other FileNotFoundException
                        // is rethrown to the caller.
                        if (!ex.Message.Contains("Operation unavailable"))
                            throw;

                        ApplicationLog.WriteError(ex);

                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // A COMException from either attach attempt, including the retry, lands here
                    // and falls back to starting a new Outlook instance from its ProgID.
                    ApplicationLog.WriteError(ex);

                    var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                    outlook = Activator.CreateInstance(outlookType);
                }

                // All later calls go through the MAPI namespace, reached by late binding rather
                // than through interop types.
                var ns = outlook.GetType().InvokeMember("GetNamespace", System.Reflection.BindingFlags.InvokeMethod, null, outlook, new[] { "MAPI" });
                var activities = new List<Activity>();

                var groups = new OutlookGroups();
                // A COM failure while reading categories is swallowed and leaves only default
                // groups, so GetGroup then returns the calendar's own group for every event.
                try
                {
                    var categories = (System.Collections.IEnumerable)InvokeMember(ns, "Categories", BindingFlags.GetProperty);
                    foreach (var category in categories)
                    {
                        Group group = getNewGroup();
                        group.DisplayName = InvokeMember(category, "Name", BindingFlags.GetProperty).ToString();
                        group.DisplayKey = group.DisplayName;
                        // MapOutlookColorToColor throws ArgumentOutOfRangeException for an index
                        // outside 0–25, and that exception is not caught by the COMException
                        // handler.
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color", BindingFlags.GetProperty));
                        group.SourceId = group.DisplayName;
                        groups.Add(group);
                        Marshal.ReleaseComObject(category);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // Dates use the current culture's general "g" pattern, and the condition keeps
                // items that start before the range ends and end after it begins, which is any
                // overlap.
                var query = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";

                foreach (var calendar in outlookCalendars)
                {
                    // A null OutlookCalendarId takes the store's default folder of the requested
                    // kind; otherwise the folder is looked up by its EntryID.
                    var calendarSource = calendar.OutlookCalendarId is null
                        ? ns.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, ns, new object[] { 9 })
                        : ns.GetType().InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, null, ns, new object[] { calendar.OutlookCalendarId });

                    var calendarItems = InvokeMember(calendarSource, "Items", BindingFlags.InvokeMethod);
                    // Sorting by [Start] ascending and setting IncludeRecurrences both come before
                    // Restrict, because Outlook expands recurring appointments into single
                    // occurrences only on a Start-sorted collection with that flag set.
                    calendarItems.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, calendarItems, new object[] { "[Start]", false });
                    calendarItems.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, calendarItems, new object[] { true });

                    // we use restriction as it filters good enough
                    var filteredEvents = calendarItems.GetType().InvokeMember("Restrict", System.Reflection.BindingFlags.InvokeMethod, null, calendarItems, new object[] { query });

                    // Each calendar gets a default group named after it. SetDefaultGroup swaps out
                    // the previous calendar's default in the shared list, so GetGroup falls back
                    // to the current calendar.
                    Group group = getNewGroup();
                    group.DisplayName = calendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = calendar.OutlookCalendarId;
                    group.Color = calendar.Color;
                    groups.SetDefaultGroup(group);

                    // Subject groups are keyed by lower-cased subject and rebuilt for each
                    // calendar, so the same subject in two calendars yields two separate groups.
                    var subjectGroups = new Dictionary<string, Group>();
                    var item = filteredEvents.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, filteredEvents, null);
                    while (!(item is null))
                    {
                        var start = (DateTime)item.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, item, null);
                        var end = (DateTime)item.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, item, null);
                        var allDayEvent = (bool)item.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, item, null);
                        // Restrict is rechecked here. A timed event must overlap the range and
                        // have positive length, so a 10:00–10:00 item is dropped. An all-day event
                        // is kept when its start, passed through
                        // DateTimeHelper.FromUnshiftedDateTime, is not after
                        // from.AsStartDate(dayStartShift).
                        if ((!allDayEvent && start <= to && end >= from && start < end) ||
                            (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            var subject = item.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();
                            var requiredAttendees = InvokeMember(item, "RequiredAttendees", BindingFlags.GetProperty).ToString();
                            var location = InvokeMember(item, "Location", BindingFlags.GetProperty).ToString();
                            var entryId = InvokeMember(item, "EntryID", BindingFlags.GetProperty).ToString();
                            var body = InvokeMember(item, "Body", BindingFlags.GetProperty).ToString();

                            Activity activity = getNewActivity();
                            activity.SourceId = entryId;
                            // A location is appended in parentheses: subject "Review" with
                            // location "Room 2" displays as "Review (Room 2)".
                            activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");
                            var categories = item.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, item, null).ToString();

                            if (useCategories)
                            {
                                // Only the first listed category picks the group; unknown or empty
                                // categories fall back to this calendar's default group.
                                activity.Group = groups.GetGroup(categories);
                            }
                            else
                            {
                                // The first casing seen becomes the group name: "Standup" followed
                                // by "standup" both land in one group displayed as "Standup".
                                if (!subjectGroups.ContainsKey(subject.ToLower()))
                                {
                                    var newGroup = getNewGroup();
                                    newGroup.DisplayName = subject;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(subject);
                                    newGroup.SourceId = subject;
                                    subjectGroups.Add(subject.ToLower(), newGroup);
                                }

                                activity.Group = subjectGroups[subject.ToLower()];
                            }

                            string description;
                            // Attendees come first on their own line, then the body. Attendees "A;
                            // B" with body "Agenda" give "Required attendees: A; B", a newline,
                            // then "Agenda". An empty body leaves only the attendees line.
                            if (string.IsNullOrEmpty(requiredAttendees) && string.IsNullOrEmpty(body))
                                description = "";
                            else if (!string.IsNullOrEmpty(requiredAttendees))
                                description = string.IsNullOrEmpty(body)
                                    ? "Required attendees: " + requiredAttendees
                                    : "Required attendees: " + requiredAttendees + Environment.NewLine + body;
                            else
                                description = body;

                            activity.TooltipDescription = description;

                            // The details and tooltip texts are both built by the shared report
                            // helpers from the display name plus the plain description.
                            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
                            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);

                            if (allDayEvent)
                            {
                                // All-day events cover the whole requested range and are marked
                                // inactive instead of keeping their own times.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clipped to the range: with from 9:00 and to
                                // 17:00, an 8:00–10:00 meeting becomes 9:00–10:00.
                                activity.StartTime = from > start ? from : start;
                                activity.EndTime = to < end ? to : end;
                            }
                            activities.Add(activity);
                        }
                        // Each item is released before the next is fetched, so references do not
                        // pile up over long calendars.
                        Marshal.ReleaseComObject(item);
                        item = filteredEvents.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, filteredEvents, null);
                    }
                    Marshal.ReleaseComObject(filteredEvents);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendarSource);
                }

                Marshal.ReleaseComObject(ns);

                return activities.ToArray();
            }
            finally
            {
                // The application object is released even when an exception escapes, because it
                // may have been obtained before the failure.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Lists calendar folders across all stores, each with a slash-separated display path and
        /// its EntryID. Unlike GetEvents, it always creates the Outlook object from its ProgID
        /// instead of attaching to a running one.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");

                // A null type means the ProgID is not registered, and this is reported as
                // InvalidOperationException.
                if (outlookType == null)
                {
                    throw new InvalidOperationException("Outlook is not installed.");
                }

                outlook = Activator.CreateInstance(outlookType);

                var ns = outlook.GetType().InvokeMember("GetNamespace", System.Reflection.BindingFlags.InvokeMethod, null, outlook, new[] { "MAPI" });

                var folders = InvokeMember(ns, "Folders", BindingFlags.GetProperty);

                var calendarFolders = new List<OutlookCalendarFolder>();
                // Recursion starts at depth 0 with an empty path, so top-level folders are named
                // without a prefix.
                GetFolders(calendarFolders, "", folders, 0);
                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(folders);
                return calendarFolders;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Appends to calendarFolders every calendar folder found under folders, descending into
        /// subfolders as allowed by depth.
        /// </summary>
        private static void GetFolders(
            List<OutlookCalendarFolder> calendarFolders,
            string currentDisplayPath,
            object folders,
            int depth)
        {
            object folder = folders.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
            while (!(folder is null))
            {
                try
                {
                    object defaultFolderType = folder.GetType().InvokeMember("DefaultItemType", System.Reflection.BindingFlags.GetProperty, null, folder, null);

                    var folderName = folder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, folder, null);
                    // A default item type of 1 (appointment items) marks a calendar folder.
                    if ((int)defaultFolderType == 1)
                    {
                        // The display path joins ancestor names with " / ", as in "Mailbox /
                        // Calendar / Team".
                        calendarFolders.Add(
                            new OutlookCalendarFolder()
                            {
                                Name = string.IsNullOrEmpty(currentDisplayPath)
                                    ? folderName.ToString()
                                    : currentDisplayPath + " / " + (folderName?.ToString()),
                                Id = folder.GetType()
                                    .InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, folder, null)
                                    .ToString()
                            });
                    }

                    var subFolders = folder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, folder, null);
                    // Calendar folders are always descended into, but other folders only at depths
                    // 0 and 1. A non-calendar folder at depth 2 is not searched, so a calendar
                    // below it is found only when its parent is itself a calendar.
                    if ((int)defaultFolderType == 1 || depth <= 1)
                    {
                        GetFolders(calendarFolders, string.IsNullOrEmpty(currentDisplayPath)
                            ? folderName.ToString()
                            : currentDisplayPath + " / " + (folderName?.ToString()), subFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    // A failure on one folder is logged and skipped, so its siblings are still
                    // listed.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(folder);
                    // Advancing inside finally keeps the loop moving even after an exception.
                    folder = folders.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
                }
            }
        }

        /// <summary>
        /// Makes a late-bound call on a COM object through its runtime type; args is an empty array
        /// when none are passed.
        /// </summary>
        private static object InvokeMember(object target, string name, BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }
    }
}
