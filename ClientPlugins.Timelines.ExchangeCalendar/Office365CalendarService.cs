/*
 * Reads Office 365 calendars, their items and the mailbox time zone setting through DataAccessApi.
 * Before reading, each public method reaches GetAuthenticationSetting, which authenticates or
 * refreshes the token when it expires within 30 minutes, and then passes the shared access token
 * to the data layer. When a timeline is supplied and a refresh happens, the new credentials are
 * copied onto that timeline and saved through the timelines message client.
 * GetCalendarViewModelItems turns the calendar list into unchecked display entries.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Timelines.Messaging.Payloads;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Shared credentials read again after each authentication step, so the token and expiry
        /// used by every call come from this object rather than from the authentication calls'
        /// results.
        /// </summary>
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from,
            DateTime to,
            ExchangeCalendarTimeline timeline = null)
        {
            await GetAuthenticationSetting(timeline).ConfigureAwait(false);

            var calendars = await this.dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);

            var selectedCalendars = timeline?.SelectedCalendars;

            // With a non-empty selection only calendars whose Id is listed are kept, e.g.
            // ["a","b"] keeps calendars a and b; with no timeline or an empty selection only
            // calendars flagged IsDefault are returned.
            var filteredCalendars = !selectedCalendars.IsNullOrEmpty()
                ? calendars.Where(c => selectedCalendars.Contains(c.Id)).ToList()
                : calendars.Where(c => c.IsDefault).ToList();

            foreach (var calendar in filteredCalendars)
            {
                // Calendars are produced one at a time, but each calendar's items are fully
                // collected into an array before it is yielded, so a consumer never sees a partial
                // item list.
                yield return new CalendarWithItems(
                    calendar,
                    await GetCalendarItems(calendar.Id, from, to)
                        .ToArrayAsync());
            }

            // Local iterator that re-yields the data layer's items for one calendar over the given
            // range.
            async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime itemsFrom, DateTime itemsTo)
            {
                await foreach (var item in this.dataAccessApi.GetCalendarItemsForCalendar(globCredentials.AccessToken, calendarId, itemsFrom, itemsTo).ConfigureAwait(false))
                    yield return item;
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await GetAuthenticationSetting(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var response = await GetCalendars().ConfigureAwait(false);
            // Entries start unchecked; a calendar with no color string gets the default Office 365
            // calendar color instead of a parsed ARGB value.
            return response.Select(calendar => new Office365CalendarViewModelItem
                {
                    Id = calendar.Id,
                    Name = calendar.Name,
                    IsChecked = false,
                    CalendarColor = ClientColorHelper.FromArgb(calendar.Color.IsNullOrEmpty()
                        ? Office365DefaultCalendarColor.Get()
                        : ColorHelper.ToArgb(calendar.Color)),
                })
                .ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await GetAuthenticationSetting(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken).ConfigureAwait(false);
        }

        private async Task GetAuthenticationSetting(ExchangeCalendarTimeline timeline, CancellationToken token = default)
        {
            // Skips authentication while the token stays valid for at least 30 more minutes, e.g.
            // expiry 10:40 UTC at 10:15 is below 10:45, so it refreshes.
            if (globCredentials.ValidUntilUtc >= DateTime.UtcNow.Add(TimeSpan.FromMinutes(30)))
            {
                return;
            }

            // Without a serialized token cache there is nothing to refresh silently, so a full
            // authentication runs; otherwise a silent refresh is attempted.
            if (globCredentials.SerializedTokenCache == null)
            {
                await authentication.AuthenticateAsync(token).ConfigureAwait(false);
            }
            else
            {
                await authentication.RefreshTokenSilentlyAsync(false, token).ConfigureAwait(false);
            }

            // Only reached after a refresh, so timelines are not rewritten while the token is
            // still fresh.
            if (timeline != null)
                UpdateTimelineCredentials(timeline);
        }

        private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
            // Each element of the token cache is cast to int for storage on the timeline.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(_ => (int)_).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            // Blocks until the save completes, then copies the returned Timestamp so the in-memory
            // timeline matches the saved one.
            var updatedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = updatedTimeline.Timestamp;
        }
    }
}
