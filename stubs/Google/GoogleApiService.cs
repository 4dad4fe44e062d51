// Stand-in for the helpers over the Calendar API client that GoogleCalendarService uses.
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public static class GoogleApiService
    {
        /// <summary>One group per asked calendar, with its events in the window on this machine's clock.</summary>
        public static Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService calendarService, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var calendars = calendarService.ListCalendars().Items;
            return Task.FromResult(calendarIds.Select(id =>
            {
                var calendar = calendars.FirstOrDefault(c => c.Id == id) ?? throw new InvalidOperationException($"Not Found: calendar {id}");
                var color = calendar.ColorId != null && colors.TryGetValue(calendar.ColorId, out var definition) ? definition.Background : calendar.BackgroundColor;
                return new CalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = Convert.ToInt32(color.TrimStart('#'), 16),
                    CalendarEvents = calendarService.ListEvents(id, from, to).Select(e => new CalendarEvent
                    {
                        Id = e.Id,
                        Summary = e.Summary,
                        Location = e.Location,
                        Description = e.Description,
                        IsAllDay = e.Start.Date != null,
                        StartTime = e.Start.AsDateTimeOffset().ToLocalTime(),
                        EndTime = e.End.AsDateTimeOffset().ToLocalTime()
                    }).ToArray()
                };
            }).ToArray());
        }

        public static Task<CalendarList> GetCalendarListAsync(CalendarService calendarService) => Task.FromResult(calendarService.ListCalendars());

        public static Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService calendarService) =>
            Task.FromResult(calendarService.GetCalendarColors());
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>RGB value, 0xRRGGBB.</summary>
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
