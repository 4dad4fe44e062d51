/*
 * Builds the single wizard page that links a Google Calendar account to a timeline, lets the user
 * pick calendars and saves the choice. For a new timeline, the Authorize command fetches
 * credentials under a per-page id and then loads the calendar list. For an existing timeline,
 * OnViewLoaded loads the list by the timeline's key and pre-checks the stored calendars.
 * CanMoveToNextPage runs the save on a background task that marshals back to the UI dispatcher,
 * then adds or updates the timeline in the wizard state. The fields credentials,
 * cancellationTokenSource and CalendarList carry state between these steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A new id per page instance, passed to GetCredentialsAsync and GetCalendarList and later
        /// written as the new timeline's TimelineKey, so all three use the same key.
        /// </summary>
        private readonly string sourceId = Guid.NewGuid().ToString();
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Stays null until a credential request returns one; a null value blocks creating a new
        /// timeline and makes ConnectionSuccessful false for new timelines.
        /// </summary>
        private UserCredential credentials;
        /// <summary>
        /// Non-null only while Authorize awaits credentials, which is how OnCancel knows there is a
        /// request to cancel.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed rather than stored, so it is re-notified
                // whenever the status area is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(nameof(Error));

                // Assigning the same exception again does nothing, but any different value is both
                // notified and passed to ShowError, so setting Error also displays it.
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // An edited timeline counts as connected without fresh credentials, so it is true
                // whenever Error is null. A new timeline with no credentials is false even if
                // Error is null.
                return (State.EditedTimeline != null) || (credentials != null)
                    ? Error == null
                    : false;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["WebPlugins.AddGoogleCalendar.WizardName"];
            Title = Translation.Current["WebPlugins.AddGoogleCalendar.WizardName"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(Authorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// Only an existing timeline loads its calendars here; a new one waits until the user runs
        /// Authorize.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNew = State.EditedTimeline == null;

            if (!isNew)
            {
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? State.EditedTimeline.DisplayName : Translation.Current["WebPlugins.AddGoogleCalendar.WizardName"];

                // A load failure becomes the shown error instead of escaping this async void
                // method.
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Re-authorizing is offered only for new timelines, since an edited timeline keeps its
            // key.
            AuthorizeCommand.CanExecute = isNew;
        }

        private async void Authorize()
        {
            IsRefreshing = true;

            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;

                // A cancel is swallowed silently, while any other failure clears credentials and
                // shows the error. In either case the list load below still runs.
                await GetCredentialsAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Do nothing
            }
            catch (Exception ex)
            {
                credentials = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;

                // Cleared after the request ends so that a later OnCancel returns early instead of
                // cancelling a finished request.
                cancellationTokenSource = null;
            }

            try
            {
                // Runs even when no credentials were obtained; a failure here replaces Error with
                // the load exception.
                await LoadCalendarListAsync();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // credentials is a plain field, so its effect on ConnectionSuccessful has to be
            // announced by hand.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendarListAsync()
        {
            var calendarList = new GoogleCalendarListItem[0];
            var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            if (editedTimeline != null)
                calendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
            else
                calendarList = await googleCalendarService.GetCalendarList(sourceId);

            CalendarList = calendarList;

            // Items whose Id is among the stored CalendarsToShow start checked; stored ids missing
            // from the list are ignored.
            if (editedTimeline?.CalendarsToShow != null)
                CalendarList.Each(v =>
                {
                    if (editedTimeline.CalendarsToShow.Contains(v.Id))
                        v.IsChecked = true;
                });

            CalendarListVisible = true;
        }

        private async Task<bool> GetCredentialsAsync(CancellationToken cancellationToken)
        {
            credentials = await googleCalendarService.GetCredentialsAsync(sourceId, cancellationToken);

            return credentials != null;
        }

        private bool SaveTimeline()
        {
            // Called from a thread-pool task, so the save is run synchronously on the UI thread,
            // where the bound properties and wizard state are changed.
            return Application.Current.Dispatcher.Invoke(() => SaveTimelineInternal());
        }

        private bool SaveTimelineInternal()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline cannot be saved before authorization; the page simply refuses to
                // finish without showing an error.
                if (credentials == null)
                    return false;

                // The timeline takes sourceId as its key, so later calendar requests use the id
                // the credentials were requested under.
                timeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.SourceTypeName, "");
                timeline.TimelineKey = sourceId;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = "";
            }

            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["WebPlugins.AddGoogleCalendar.WizardName"];
            // Both new and edited timelines get a fixed five-minute update interval.
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            // A null list counts as empty.
            var calendarsToShow = (CalendarList ?? new GoogleCalendarListItem[0]).Where(v => v.IsChecked).ToArray();
            // At least one calendar must be checked, and none is when the list failed to load.
            // Otherwise the error is shown, nothing is added or updated, and the page does not
            // finish. The exception message is a translation key.
            if (calendarsToShow.Any() == false)
            {
                Error = new ArgumentException("WebPlugins.AddGoogleCalendar.NoSourcesSelected");
                ConnectionStatusVisible = true;
                return false;
            }

            // Only the ids of the checked calendars are stored. These are the values OnViewLoaded
            // matches against to pre-check items next time.
            timeline.CalendarsToShow = calendarsToShow.Select(v => v.Id).ToArray();

            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }

        /// <summary>
        /// The page finishes only when the save returns true.
        /// </summary>
        public override async Task<bool> CanMoveToNextPage()
        {
            return await Task.Factory
                .StartNew(() => SaveTimeline());
        }

        /// <summary>
        /// There is no following page, so saving here completes the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }

        /// <summary>
        /// Only an in-progress authorization is cancelled, and in that case the wizard is also
        /// closed with a Cancel result. Otherwise this method does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource == null)
                return;

            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();

            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
