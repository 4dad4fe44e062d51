// Stand-in for the Google Calendar API client (Google.Apis.Calendar.v3, not served) and the
// calendar server behind it: it serves the account whose access token the credential holds,
// from the data file that the environment variable GOOGLE_CALENDAR_DATA names at run time.
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService(BaseClientService.Initializer initializer)
    {
        public const string DataFileVariable = "GOOGLE_CALENDAR_DATA";

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public CalendarList ListCalendars() => new() { Items = GetAccount().Calendars.Cast<CalendarListEntry>().ToList() };

        public IDictionary<string, ColorDefinition> GetCalendarColors() => GetAccount().Colors;

        /// <summary>The calendar's events that end after timeMin and start before timeMax.</summary>
        public IList<Event> ListEvents(string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax) =>
            (GetAccount().Calendars.FirstOrDefault(c => c.Id == calendarId) ?? throw new InvalidOperationException($"Not Found: calendar {calendarId}"))
                .Events.Where(e => e.End.AsDateTimeOffset() > timeMin && e.Start.AsDateTimeOffset() < timeMax)
                .ToList();

        private Account GetAccount()
        {
            var accessToken = ((UserCredential)initializer.HttpClientInitializer).Token.AccessToken;
            var dataFile = Environment.GetEnvironmentVariable(DataFileVariable) ?? throw new InvalidOperationException($"{DataFileVariable} names no data file.");
            return JsonSerializer.Deserialize<DataFile>(File.ReadAllText(dataFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                .Accounts.FirstOrDefault(a => a.AccessToken == accessToken) ?? throw new UnauthorizedAccessException("Invalid Credentials");
        }

        private class DataFile
        {
            public Account[] Accounts { get; set; } = [];
        }

        private class Account
        {
            public string AccessToken { get; set; }
            public StoredCalendar[] Calendars { get; set; } = [];
            public Dictionary<string, ColorDefinition> Colors { get; set; } = new();
        }

        private class StoredCalendar : CalendarListEntry
        {
            public Event[] Events { get; set; } = [];
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        /// <summary>Key of the calendar's colour in the colour definitions.</summary>
        public string ColorId { get; set; }
        /// <summary>"#rrggbb".</summary>
        public string BackgroundColor { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>A time with its offset, or for an all-day event only a date ("yyyy-MM-dd").</summary>
    public class EventDateTime
    {
        public string Date { get; set; }
        [JsonPropertyName("dateTime")]
        public DateTimeOffset? DateTimeDateTimeOffset { get; set; }

        public DateTimeOffset AsDateTimeOffset() =>
            DateTimeDateTimeOffset ?? new DateTimeOffset(DateTime.Parse(Date, System.Globalization.CultureInfo.InvariantCulture));
    }
}
