/*
 * Drives the one and only page of a wizard that creates or edits an Outlook calendar timeline.
 * When the view loads, it lists the calendar folders from OutlookCalendarImporter as checkable
 * items. When an existing timeline is being edited, it also pre-checks that timeline's calendars
 * and copies in its title, interval and category flag. Moving on runs VerifyPage on the WPF
 * dispatcher, which first normalizes the interval text. ApplyChanges then writes the checked
 * calendars onto a new or existing timeline, registers it with the wizard state and fetches
 * today's events. An empty selection or any exception keeps the user on the page with the
 * connection status shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;

        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Interval is held as text in seconds for binding, and is parsed only in ApplyChanges.
        /// </summary>
        private string updateInterval;

        public string UpdateInterval
        {
            get => this.updateInterval;
            set
            {
                if (this.updateInterval == value) return;
                this.updateInterval = value;
                OnPropertyChanged(nameof(this.UpdateInterval));
            }
        }

        private string title;

        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value) return;
                this.title = value;
                OnPropertyChanged(nameof(this.Title));
            }
        }

        private List<OutlookCalendarModelItem> outlookCalendars;

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => this.outlookCalendars;
            set
            {
                if (this.outlookCalendars == value) return;
                this.outlookCalendars = value;
                OnPropertyChanged(nameof(this.OutlookCalendars));
            }
        }

        private bool connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get { return this.connectionStatusVisible; }
            set
            {
                if (this.connectionStatusVisible == value) return;
                this.connectionStatusVisible = value;
                OnPropertyChanged(nameof(this.ConnectionStatusVisible));
            }
        }

        /// <summary>
        /// Set only by ApplyChanges when any step of saving or fetching events throws.
        /// </summary>
        private Exception error;

        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value) return;
                this.error = value;
                OnPropertyChanged(nameof(this.Error));
            }
        }

        /// <summary>
        /// Computed from OutlookCalendars, whose setter does not announce this property, so
        /// OnViewLoaded raises its change notification itself.
        /// </summary>
        public bool MultipleCalendars => this.OutlookCalendars is not null and { Count: > 1 };

        private bool useCategories;

        public bool UseCategories
        {
            get => this.useCategories;
            set
            {
                if (this.useCategories == value) return;
                this.useCategories = value;
                OnPropertyChanged(nameof(this.UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
            Name = Translation.Current[TranslationKeys.AddOutlookCalendarScreenTitle];
            Title = Translation.Current[TranslationKeys.AddOutlookCalendarScreenTitle];
            // The default is given in minutes and stored as seconds, so a constant of 5 would
            // become "300".
            UpdateInterval = TimeSpan.FromMinutes(WizardConstants.DefaultUpdateIntervalMinutes).TotalSeconds.ToString();
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var calendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            this.OutlookCalendars = calendarFolders
                .Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a, }).ToList();
            // With exactly one folder found, it is checked up front so the user need not tick it.
            if (OutlookCalendars.Count() == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            if (this.State.EditedTimeline != null)
            {
                // Calendars are matched to the edited timeline by folder Id, which assumes the
                // edited timeline is an OutlookCalendarTimeline.
                this.OutlookCalendars.Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id))
                    .Each(a =>
                    {
                        a.IsChecked = true;
                    });
                // An empty stored name is shown as the translated default name instead.
                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current[TranslationKeys.OutlookCalendarSourceDefaultName] : this.State.EditedTimeline.DisplayName;
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            // Raised after OutlookCalendars is filled, so the view can show or hide multi-calendar
            // options.
            OnPropertyChanged(nameof(this.MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // VerifyPage sets bound properties, so it is marshalled onto the UI thread from a
            // thread-pool task, which lets the caller await the result.
            return Task.Run(() => Application.Current.Dispatcher.Invoke<bool>(VerifyPage));
        }

        /// <summary>
        /// Keeps the colour a calendar already had in the edited timeline, otherwise returns a
        /// fixed RGB 102,167,231. If more than one entry shares the Id, SingleOrDefault throws, and
        /// ApplyChanges catches that and reports it through Error.
        /// </summary>
        private int GetColorForCalendar(string calendarId)
        {
            if (this.State.EditedTimeline != null)
            {
                var outlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == calendarId);
                if (outlookCalendar != null)
                {
                    return outlookCalendar.Color;
                }
            }
            return ColorHelper.RgbValuesToColor(102, 167, 231);
        }

        private bool ApplyChanges()
        {
        try
        {
            // Only ticked folders become calendars, each carrying its name, Id and colour.
            var outlookCalendars = OutlookCalendars.Where(a => a.IsChecked)
                .Select(a => new OutlookCalendar
                {
                    Name = a.OutlookCalendarFolder.Name,
                    OutlookCalendarId = a.OutlookCalendarFolder.Id,
                    Color = GetColorForCalendar(a.OutlookCalendarFolder.Id),
                }).ToList();

            // Returns false without setting Error when nothing is ticked, and VerifyPage then
            // shows the connection status.
            if (!outlookCalendars.Any())
                return false;

            OutlookCalendarTimeline editedTimeline;
            if (this.State.EditedTimeline == null)
            {
                // A new timeline is made by the factory with the plugin's type name for both
                // arguments and then tagged with the source type.
                editedTimeline = (OutlookCalendarTimeline)this.timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                editedTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }
            else
            {
                editedTimeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
            }
            editedTimeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current[TranslationKeys.OutlookCalendarSourceDefaultName] : this.Title;
            // VerifyPage calls VerifyInterval first, so the text is an integer by this point, and
            // it is read as seconds.
            editedTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(this.UpdateInterval) ? WizardConstants.DefaultUpdateIntervalMinutes : int.Parse(this.UpdateInterval));
            editedTimeline.OutlookCalendars = outlookCalendars;
            editedTimeline.UseCategories = UseCategories;

            // The timeline is given an empty source address.
            editedTimeline.SourceAddress = "";

            // A timeline that was not there when the page loaded is added, and an edited one is
            // updated.
            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(editedTimeline);
            }
            else
            {
                this.State.UpdateTimeline(editedTimeline);
            }

            // Requests only the current date's events, using the configured day start shift. Any
            // exception from Outlook is caught below, which makes the page fail.
            OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, () => timelineEntityFactory.Create<Group>(editedTimeline), () => timelineEntityFactory.Create<Activity>(editedTimeline), Clock.Now().Date, Clock.Now().Date, globalAppSettings.GetSnapshot().GetDayStartShift());
        }
        catch (Exception exception)
        {
            // The exception is kept for the view and the page reports failure.
            Error = exception;
            return false;
        }

            return true;
        }

        /// <summary>
        /// No page follows, because this is the last page of the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        private void VerifyInterval()
        {
            // Empty or non-integer text is reset to "60" seconds, while any text that int.TryParse
            // accepts, including negative values, is kept.
            if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
            {
                this.UpdateInterval = "60";
            }
        }

        private bool VerifyPage()
        {
            VerifyInterval();
            if (ApplyChanges())
            {
                return true;
            }

            // Shown for every failure, including an empty selection as well as an exception.
            ConnectionStatusVisible = true;
            return false;
        }
    }
}
