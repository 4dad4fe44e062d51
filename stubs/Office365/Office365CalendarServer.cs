// Stand-in for the Office 365 calendar server and its sign-in: it serves the accounts of a data
// file named at run time, issues access tokens, and answers only for the account of a valid token.
using System.Collections.Concurrent;
using System.Text.Json;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class Office365CalendarServer
    {
        public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly Account[] _accounts;
        private readonly ConcurrentDictionary<string, (Account Account, DateTime ValidUntilUtc)> _tokens = new();

        /// <param name="dataFile">{"accounts": [{"user", "timeZone", "calendars": [{"id", "name", "color", "isDefault", "items": [...]}]}]}; null serves no account.</param>
        public Office365CalendarServer(string dataFile)
        {
            _accounts = dataFile == null
                ? []
                : JsonSerializer.Deserialize<DataFile>(File.ReadAllText(dataFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).Accounts;
        }

        /// <summary>A new access token for the user; with no user, for the account that signs in at the browser (the first).</summary>
        public (string AccessToken, DateTime ValidUntilUtc, string User) IssueToken(string user)
        {
            var account = user == null
                ? _accounts.FirstOrDefault() ?? throw new UnauthorizedAccessException("No account can sign in.")
                : _accounts.FirstOrDefault(a => a.User == user) ?? throw new UnauthorizedAccessException($"Unknown user {user}.");
            var token = Guid.NewGuid().ToString("N");
            var validUntilUtc = DateTime.UtcNow.Add(TokenLifetime);
            _tokens[token] = (account, validUntilUtc);
            return (token, validUntilUtc, account.User);
        }

        internal Account GetAccount(string accessToken) =>
            accessToken != null && _tokens.TryGetValue(accessToken, out var issued) && issued.ValidUntilUtc > DateTime.UtcNow
                ? issued.Account
                : throw new UnauthorizedAccessException("The access token is invalid or expired.");

        internal class DataFile
        {
            public Account[] Accounts { get; set; } = [];
        }

        internal class Account
        {
            public string User { get; set; }
            public string TimeZone { get; set; }
            public StoredCalendar[] Calendars { get; set; } = [];
        }

        internal class StoredCalendar : Office365CalendarData
        {
            public CalendarItem[] Items { get; set; } = [];
        }
    }

    /// <summary>The calendar client: each call answers for the account of the access token.</summary>
    public class DataAccessApi(Office365CalendarServer server)
    {
        public Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            Task.FromResult(server.GetAccount(accessToken).Calendars
                .Select(c => new Office365CalendarData { Id = c.Id, Name = c.Name, Color = c.Color, IsDefault = c.IsDefault })
                .ToArray());

        /// <summary>The calendar's items that overlap the window of this machine's local time.</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            var account = server.GetAccount(accessToken);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(account.TimeZone);
            foreach (var item in account.Calendars.Where(c => c.Id == calendarId).SelectMany(c => c.Items))
            {
                if (CalendarItemService.GetTimes(item, timeZone, from, to) != null)
                    yield return item;
            }

            await Task.CompletedTask;
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Task.FromResult(new Office365TimeZone { TimeZone = server.GetAccount(accessToken).TimeZone });
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times, given in the mailbox's time zone, on this machine's clock and clipped to
        /// the window; null when the item lies outside it.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            if (end <= from || start >= to)
                return null;

            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The colour of a calendar that has none, as ARGB.</summary>
        public static int Get() => unchecked((int)0xFF4579C4);
    }
}

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"#rrggbb", or null.</summary>
        public string Color { get; set; }
        public bool IsDefault { get; set; }
    }

    public class CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        public Office365CalendarData CalendarData { get; } = calendarData;
        public CalendarItem[] Items { get; } = items;
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public bool IsAllDay { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    /// <summary>A clock time in the mailbox's time zone.</summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365TimeZone
    {
        /// <summary>The time zone id of the mailbox.</summary>
        public string TimeZone { get; set; }
    }

    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
}
