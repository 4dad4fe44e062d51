/*
 * Lets the user pick Outlook calendar folders, a title, an update interval in seconds and whether
 * to use categories, then creates or updates an Outlook calendar timeline from those choices.
 * OnViewLoaded fills the folder list from the importer. When State holds a timeline being edited,
 * it also copies that timeline's settings and checked folders into the page. CanMoveToNextPage
 * runs Connect on the UI dispatcher. Connect turns the checked folders into calendar entries and
 * writes every setting onto a new or the edited timeline; for a new one it also fetches today's
 * events before adding it to State.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.TimeProviders;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// A non-null State.EditedTimeline means edit mode, and it is cast to OutlookCalendarTimeline
    /// in several places, so it must be of that type.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Kept as text for the input field and read as whole seconds in Connect.
        /// </summary>
        private string updateInterval;
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value) return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string title;
        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// The setter notifies only when the whole list is replaced, and it raises
        /// MultipleCalendars as well so that value is re-read.
        /// </summary>
        private List<OutlookCalendarModelItem> outlookCalendars;
        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value) return;
                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
                OnPropertyChanged(nameof(MultipleCalendars));
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        /// <summary>
        /// Receives any exception caught in Connect; nothing here clears it once set.
        /// </summary>
        private Exception error;
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Only reads the current list; the OutlookCalendars setter raises the change notification
        /// for this property when the list is replaced.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        private bool useCategories;
        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value) return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings
            )
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["PluginsOutlookCalendar_AddCalendarTimeline_WizardTitle"];
            Title = Translation.Current["PluginsOutlookCalendar_AddCalendarTimeline_WizardTitle"];
            // Read as seconds, so the default interval is one minute.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;

            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // If listing the folders throws, the error is shown and the wizard closes as
            // cancelled; the early return keeps the code below from touching a null list.
            try
            {
                OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(d => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = d
                }).ToList();
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // With a single folder the selection is made for the user, since MultipleCalendars is
            // then false.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            if (State.EditedTimeline != null)
            {
                // Checks each listed folder whose Id matches a calendar stored on the edited
                // timeline. Stored calendars whose folder is no longer listed cannot be checked,
                // so Connect drops them.
                OutlookCalendars.Where(t => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(d => d.OutlookCalendarId == t.OutlookCalendarFolder.Id)).Each(d => d.IsChecked = true);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["PluginsOutlookCalendar_AddCalendarTimeline_WizardTitle"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so 90 seconds becomes "90", but 1.5 seconds becomes
                // "1.5", which CanMoveToNextPage then resets to "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // Raised unconditionally because the setter stays silent when the edited value equals
            // the default true.
            OnPropertyChanged("UseCategories");
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The returned task completes with Connect's result, while the body runs on the UI
            // dispatcher, where the bound properties are read and written.
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Resets text that int.TryParse rejects, so the later int.Parse in Connect
                    // sees a valid number; for example "abc" becomes "60".
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
                    {
                        UpdateInterval = "60";
                    }

                    // A false result keeps the wizard on this page. It covers both an exception
                    // and the case where no folder is checked.
                    if (!Connect())
                    {
                        ConnectionStatusVisible = true;
                        return false;
                    }

                    return true;
                });
            });
        }

        /// <summary>
        /// Keeps a calendar's stored color when the edited timeline already has an entry with this
        /// id; any other calendar gets pure red. If two stored entries share the id,
        /// SingleOrDefault throws, and Connect puts that exception into Error.
        /// </summary>
        private int GetColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                var existingOutlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == id);
                if (existingOutlookCalendar != null)
                {
                    return existingOutlookCalendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(255, 0, 0);
        }

        private bool Connect()
        {
            try
            {
                // Builds a fresh list from the checked items only, which replaces the timeline's
                // whole calendar list.
                var outlookCalendars = OutlookCalendars.Where(d => d.IsChecked).Select(d => new OutlookCalendar
                {
                    Name = d.OutlookCalendarFolder.Name,
                    OutlookCalendarId = d.OutlookCalendarFolder.Id,
                    Color = GetColor(d.OutlookCalendarFolder.Id),
                }).ToList();

                // Returns false without setting Error, so the page shows the connection status but
                // no exception.
                if (!outlookCalendars.Any())
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                // A new timeline comes from the factory with the plugin's type names; in edit mode
                // the existing object is changed in place.
                if (State.EditedTimeline == null)
                {
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, nameof(OutlookCalendarTimeline));
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                // An empty title falls back to the default display name text, not to the wizard
                // title.
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["PluginsOutlookCalendar_AddCalendarTimeline_Wizard_TimelineDisplayNameDefault"] : Title;
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
                timeline.OutlookCalendars = outlookCalendars;

                timeline.UseCategories = UseCategories;

                timeline.SourceAddress = "";

                if (State.EditedTimeline == null)
                {
                    // Only a new timeline gets a first import, covering today's date up to
                    // tomorrow's date with the configured day-start shift. The two factories
                    // create groups and activities tied to this timeline. If the import throws,
                    // AddTimeline is skipped and the exception goes to Error.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

                    OutlookCalendarImporter.GetEvents(
                        outlookCalendars,
                        UseCategories,
                        () => timelineEntityFactory.Create<Group>(timeline),
                        () => timelineEntityFactory.Create<Activity>(timeline),
                        Clock.Now().Date,
                        Clock.Now().AddDays(1).Date,
                        dayStartShift);

                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Connect then returns false, so the page stays open and the view can show Error.
                Error = ex;
            }

            return false;
        }

        /// <summary>
        /// The page is the wizard's last, so there is nothing to move to.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
