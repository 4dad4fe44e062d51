/*
 * Reads a user's Google Calendar data through the Google Calendar API, authorising each timeline
 * separately. Each public call builds a fresh CalendarService after getting credentials from the
 * OAuth broker, which keeps tokens in a FileDataStore under keyPath. Event queries load the
 * calendar colour definitions on their first use and reuse them afterwards. The calendar list is
 * turned into items that start checked and carry a WPF brush for display.
 */
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Threading;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// Shared by every authorisation; the true flag makes keyPath a full folder path instead of
        /// a name under the application data folder.
        /// </summary>
        private readonly FileDataStore _dataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;

        /// <summary>
        /// Stays null until the first event query fills it; setting the property back to null makes
        /// the next event query fetch the colours again.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;
        public IDictionary<string, ColorDefinition> CalendarColors { get => _calendarColors; set => _calendarColors = value; }

        public GoogleCalendarService(string keyPath)
        {
            this._clientSecret = "{Your Clien secret}";
            this._clientId = "{Your Client ID}";

            _dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// timelineKey is passed as the broker's user key, so each timeline has its own stored
        /// token, and the only scope asked for is read-only calendar access. An ArgumentException
        /// is replaced by a general Exception with a fixed message.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecret = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                string[] googleScopes = new[] { CalendarService.Scope.CalendarReadonly };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    clientSecret,
                    googleScopes,
                    timelineKey,
                    cancellationToken,
                    _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception("Failed to load client_secret.json. Ensure that the file path is correct.");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // The colours are loaded before the events so that the lookup handed on is filled on
            // the first call.
            if (CalendarColors == null)
                await UpdateColorsAsync(timelineKey).ConfigureAwait(false);

            CalendarService calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            var calendarList = await GoogleApiService.GetCalendarListAsync(calendarService);

            // Every entry becomes a checked item, so all calendars start out selected.
            return calendarList.Items.Select(CalendarListEntryToGoogleCalendarListItem).ToArray();
        }

        private async Task UpdateColorsAsync(string timelineKey)
        {
            var calendarService = await GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        /// <summary>
        /// Every API call goes through here, so each one authorises again and gets a new service;
        /// the broker can reuse a token held in the data store.
        /// </summary>
        private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            UserCredential credential = await this.GetCredentialsAsync(timelineKey, System.Threading.CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "Google Calendar Client Plugin for ManicTime",
            });
        }

        private System.Windows.Media.Color GetColor(Int32 argb)
        {
            // The colour is a packed ARGB value; for example 0xFF336699 gives A 255, R 51, G
            // 102, B 153.
            var drawingColor = System.Drawing.Color.FromArgb(argb);
            return System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }

        private GoogleCalendarListItem CalendarListEntryToGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            return new GoogleCalendarListItem()
            {
                IsChecked = true,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor = new SolidColorBrush(GetColor(calendarListEntry.BackgroundColor.ToArgb()))
            };
        }
    }
}
