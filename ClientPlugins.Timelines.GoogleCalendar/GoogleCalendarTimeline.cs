/*
 * Defines a timeline type with two extra settings, a group color and a list of calendars to show,
 * both kept in the inherited Properties dictionary rather than in fields.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
            // Uses nameof as the key, so the setter and the getter address the same Properties
            // entry.
            set => Properties[nameof(GroupColor)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
            set => Properties[nameof(CalendarsToShow)] = value;
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) 
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
