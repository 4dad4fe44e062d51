/*
 * Drives the single-page wizard that adds or edits a Microsoft calendar timeline. A connection
 * test refreshes the authentication token and then fills CalendarList, re-checking the calendars
 * that the edited timeline already had selected. The test starts from the command, or by itself
 * when an existing timeline is loaded. Moving on runs validation through CanMoveToNextPage, which
 * hops to the UI dispatcher, normalizes UpdateInterval and calls SaveTimeline. SaveTimeline copies
 * the title, interval, color, shared credentials and checked calendar ids onto a new or the edited
 * timeline. The cts field is shared between a running test and OnCancel, and the status flags set
 * along the way drive what the view shows.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// This is the only wizard page: GetNextPage returns null and IsLastPage is true, so
    /// CanMoveToNextPage acts as the save step.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        /// <summary>
        /// The shared credential holder is loaded from the edited timeline on view load and read
        /// back in SaveTimeline, so the saved token values are whatever the last authentication
        /// left in it.
        /// </summary>
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;

        /// <summary>
        /// This stays false for a new timeline and is set to true when editing; its negation is
        /// passed as the first argument to RefreshTokenSilentlyAsync.
        /// </summary>
        private bool silentRetryAlreadyDone;
        private DelegateCommand testConnectionCommand;
        public DelegateCommand TestConnectionCommand
        {
            get { return testConnectionCommand; }
            set { testConnectionCommand = value; }
        }
        /// <summary>
        /// The interval in seconds is kept as text for binding. SaveTimeline parses it as an int,
        /// and CanMoveCore first replaces empty or non-integer text with "5".
        /// </summary>
        private string updateInterval;

        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                if (updateInterval == value) return;
                updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged("Title");
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        private bool isAuthSuccess;
        public bool IsAuthSuccess
        {
            get { return isAuthSuccess; }
            set
            {
                if (isAuthSuccess == value) return;
                isAuthSuccess = value;
                OnPropertyChanged("IsAuthSuccess");
            }
        }

        private Exception error;
        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged("Error");
            }
        }

        private bool noCalendarsSelectedMessageVisible;
        public bool NoCalendarsSelectedMessageVisible
        {
            get { return noCalendarsSelectedMessageVisible; }
            set
            {
                if (noCalendarsSelectedMessageVisible == value) return;
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged("NoCalendarsSelectedMessageVisible");
            }
        }

        private string connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value) return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        /// <summary>
        /// The list stays null until a connection test succeeds. SaveTimeline enumerates it, so
        /// saving before a successful test ends in its catch block and returns false.
        /// </summary>
        private Office365CalendarViewModelItem[] calendarList;
        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }
        /// <summary>
        /// This is non-null only while InitTestConnection runs.
        /// </summary>
        private CancellationTokenSource cts;

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalenderService = office365CalenderService;
            Name = Translation.Current["Microsoft"];
            Title = Translation.Current["Microsoft"];
            // Five seconds is the same fallback that SaveTimeline and CanMoveCore use.
            UpdateInterval = "5";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // The manual test starts enabled for a new timeline; OnViewLoaded disables it when an
            // existing timeline is edited.
            TestConnectionCommand = new DelegateCommand(InitTestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                // An empty display name falls back to the translated default, the same rule
                // SaveTimeline applies.
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Microsoft"] : State.EditedTimeline.DisplayName;

                var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // The interval is shown as total seconds in invariant culture, for example "300"
                // for a five-minute TimeSpan. A fractional value such as "2.5" would fail
                // int.TryParse in CanMoveCore and be reset to "5".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The shared credentials are overwritten only when the timeline holds a stored
                // token; otherwise the current credentials remain as they are.
                if (editedTimeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);

                // Editing disables the manual test button and then starts the connection test on
                // load; the button is re-enabled only if that test fails.
                silentRetryAlreadyDone = true;
                TestConnectionCommand.CanExecute = false;
                InitTestConnection();
            }
        }

        /// <summary>
        /// Being async void lets this serve as the command handler. Every failure is caught here,
        /// so no exception escapes to the command. The method clears earlier status, refreshes the
        /// token, then loads calendars.
        /// </summary>
        private async void InitTestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;
            try
            {
                IsRefreshing = true;
                cts = new CancellationTokenSource();
                ShowCancelButton = true;

                // ConfigureAwait(false) lets the rest of the method, including catch and finally,
                // run off the UI thread. That is why re-enabling the command goes through the
                // Dispatcher.
                await authentication.RefreshTokenSilentlyAsync(!silentRetryAlreadyDone, cts.Token).ConfigureAwait(false);

                // Calendars load only after the token refresh has succeeded; a failure in either
                // call goes to the catch block.
                await RefreshCalendarListViewModel().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                IsAuthSuccess = false;
                // This re-enables the manual test so the user can retry, including when the
                // automatic test for an edited timeline failed.
                System.Windows.Application.Current.Dispatcher.Invoke<bool>(EnableRefreshForDirectAuth);
                ConnectionStatusVisible = true;
                CalendarListVisible = false;
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Clearing the field tells OnCancel that no test is running any more.
                cts = null;
            }
        }

        /// <summary>
        /// The whole list is replaced, then each item whose Id appears in the edited timeline's
        /// SelectedCalendars is checked. For a new timeline, items stay as the service returned
        /// them.
        /// </summary>
        private async Task RefreshCalendarListViewModel()
        {
            var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await office365CalenderService.GetCalendarViewModelItems();

            if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
                CalendarList.Each(d =>
                {
                    if (editedTimeline.SelectedCalendars.Contains(d.Id))
                        d.IsChecked = true;
                });

            CalendarListVisible = true;
        }

        private int GetSelectedColor()
        {
            // Editing keeps the timeline's own color; a new timeline gets the fixed RGB value 69,
            // 121, 196.
            return State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(69, 121, 196);
        }

        /// <summary>
        /// Returns false when no calendar is checked or when any step throws; a thrown exception
        /// goes to Error and clears IsAuthSuccess. Fields are assigned before the calendar check,
        /// so an edited timeline object can already be changed when false is returned.
        /// </summary>
        private bool SaveTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "Microsoft");
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Microsoft"] : Title;
                // For example, "60" gives a 60-second interval. Non-numeric text would throw here
                // and land in the catch block, but CanMoveCore normally resets it first.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 5 : int.Parse(UpdateInterval));
                timeline.Color = GetSelectedColor();
                timeline.ValidUntilUtc = credentials.ValidUntilUtc.FormatIso8601();
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                // Token fields come from the shared credentials. The two property keys below are
                // removed, and TryRemove leaves the dictionary unchanged when a key is absent.
                timeline.AccessToken = credentials.AccessToken;
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("OutlookAccessToken", out _);
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("OutlookApiUrl", out _);
                // Each element of the token cache is cast to int before storing; a null cache
                // leaves the timeline's existing value untouched.
                if (credentials.SerializedTokenCache != null)
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                timeline.SourceAddress = "";

                var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();
                // With an empty selection, a message is shown and
                // NoCalendarsSelectedMessageVisible is set, which CanMoveCore uses to keep the
                // connection status hidden; the move is blocked.
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(System.Windows.Application.Current.MainWindow,
                        Translation.Current["None of the active calendars have userofweek selected for import"],
                        Translation.Current["Information"],
                        MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

                // Adding or updating is decided by the same EditedTimeline check used at the top
                // of the method.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
            }
            catch (Exception ex)
            {
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        protected override void OnCancel()
        {
            // Cancel only has an effect while a connection test is running, because cts is set for
            // that call and cleared in its finally block; the page closes only in that case. It is
            // read once, since that finally block may clear it on another thread.
            var tokenSource = cts;
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Validation starts on a thread-pool thread, which then blocks on the UI dispatcher
        /// through CanMoveNow.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(() => CanMoveNow());

        /// <summary>
        /// This returns bool only to fit Dispatcher.Invoke&lt;bool&gt;; the caller ignores the
        /// value.
        /// </summary>
        private bool EnableRefreshForDirectAuth()
        {
            TestConnectionCommand.CanExecute = true;
            return true;
        }
        /// <summary>
        /// Validation runs inside Task.Run, so this hops back to the UI dispatcher; SaveTimeline
        /// reads bound properties, shows a message box and changes the timeline, all of which must
        /// happen on the UI thread.
        /// </summary>
        private bool CanMoveNow() => System.Windows.Application.Current.Dispatcher.Invoke(() => CanMoveCore());
        /// <summary>
        /// For example, an UpdateInterval of "abc" or "" becomes "5" before saving. When saving
        /// fails, the connection status is shown unless the no-calendars message is already
        /// showing, so only one of the two appears.
        /// </summary>
        private bool CanMoveCore()
        {
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                UpdateInterval = "5";

            if (!SaveTimeline())
            {
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }

            return true;
        }
    }
}
