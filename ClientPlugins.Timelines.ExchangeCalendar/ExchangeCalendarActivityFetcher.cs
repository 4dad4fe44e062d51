/*
 * Supplies a timeline's Exchange calendar events as activities for a range of day numbers.
 * Enumerate widens the days to local day boundaries using the configured start of day, applies the
 * timeline's access token to the shared credentials when one is present, asks the importer for
 * events, and yields them ordered by end time, latest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _passwordProtection;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE passwordProtection, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _passwordProtection = passwordProtection;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Being an iterator, nothing here runs, including the credential update and the fetch,
        /// until the caller starts enumerating the result.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            var shift = new DayStartShift(_globalAppSettings.StartOfDay);

            var fromLocal = shift.GetDayStart(startDate);
            var toLocal = shift.GetDayEnd(endDate);

            Func<Group> createEmptyGroup = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> createEmptyActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

            // A timeline of any other type makes this cast throw InvalidCastException on first
            // enumeration.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            // The credentials object is shared, so the token must be applied before GetEvents
            // runs; a null token leaves whatever credentials were set last.
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
            var exchangeActivities = ExchangeCalendarImporter.GetEvents(exchangeTimeline, createEmptyGroup, createEmptyActivity,
                fromLocal, toLocal, _office365CalenderService, _passwordProtection.Decrypt, shift);

            // Sorting needs the whole event set first, so every event is fetched before the first
            // one is yielded.
            foreach (var activity in exchangeActivities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
