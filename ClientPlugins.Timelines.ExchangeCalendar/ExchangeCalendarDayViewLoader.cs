/*
 * Loads Exchange calendar events for several timelines at once for the day view. BeginLoad hands
 * the work to a queued work item and returns without waiting. That work item walks each timeline,
 * applies its access token to the shared credentials, fetches events for the given local time
 * range and wraps them in a day view result. The finished dictionary, or the failure, is then
 * passed to the completion callback.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _passwordProtection;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE passwordProtection, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _passwordProtection = passwordProtection;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// onLoadComplete is called from inside the queued work item, not before BeginLoad returns.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var resultDictionary = new Dictionary<Timeline, DayViewLoadResult>();
                    foreach (var key in timelinesWithTimestamps.Keys)
                    {
                        // These factories capture the current key, so entities created while
                        // importing belong to the timeline being processed.
                        Func<Group> createEmptyGroup = () => _timelineEntityFactory.Create<Group>(key);
                        Func<Activity> createEmptyActivity = () => _timelineEntityFactory.Create<Activity>(key);

                        var timeline = (ExchangeCalendarTimeline)key;
                        // Credentials are global, so each timeline's token is set just before its
                        // own fetch; a timeline with a null token keeps whatever was set last.
                        if (timeline.AccessToken != null)
                            _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                        var activities = ExchangeCalendarImporter.GetEvents(timeline, createEmptyGroup, createEmptyActivity,
                            fromLocalTime, toLocalTime, _office365CalenderService, _passwordProtection.Decrypt, _globalAppSettings.StartOfDay);
                        // The day view gets events only: the folder list is empty and the last
                        // argument is null.
                        var result = new DayViewLoadResult(activities, new Folder[0], null);
                        resultDictionary.Add(key, result);
                    }

                    // Reached only when every timeline succeeded; an exception on any timeline
                    // drops the results already built for earlier ones.
                    onLoadComplete(resultDictionary, null);
                }
                catch (Exception e)
                {
                    // A failed fetch reports every timeline with no result and the error.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }

    }
}
