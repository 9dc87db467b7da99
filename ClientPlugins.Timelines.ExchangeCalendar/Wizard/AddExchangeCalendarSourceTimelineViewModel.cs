/*
 * Backs the single wizard page that adds or edits an Exchange calendar timeline through Office 365
 * sign-in. For an edited timeline, OnViewLoaded fills the title and update interval from it, loads
 * its stored credentials and runs TestConnection. TestConnection refreshes the token and fetches
 * one day of calendar items, and it exposes the outcome through IsAuthSuccess, Error and
 * ConnectionStatusVisible. CanMoveToNextPage repairs the interval text on the UI thread and saves;
 * the page is the last one, so no further page follows.
 */
using System;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication office365Authentication;
        private readonly Office365Credentials office365Credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Stays false for a new timeline and becomes true only when an existing timeline is
        /// loaded; TestConnection passes its negation to the token refresh.
        /// </summary>
        private bool loginShowDialog;

        public DelegateCommand TestConnectionCommand { get; set; }

        /// <summary>
        /// Defaults describe a new timeline: the display name as title, an interval of "60", and no
        /// successful sign-in yet.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365Credentials = credentials;
            this.office365Authentication = authentication;
            this.office365CalenderService = office365CalenderService;
            this.ipe = iIpe;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["Timelines_ExchangeCalendar_CalendarDisplayName"];
            Title = Translation.Current["Timelines_ExchangeCalendar_CalendarDisplayName"];
            UpdateInterval = "60";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;

            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };

        }

        private string updateInterval;
        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                // Like the other setters here, an unchanged value returns early so no redundant
                // PropertyChanged is raised.
                if (updateInterval == value)
                    return;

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
                if (title == value)
                    return;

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
                if (connectionStatusVisible == value)
                    return;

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
                if (isAuthSuccess == value)
                    return;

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
                // Exceptions compare by reference, so only a different exception instance raises
                // the change.
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Runs only for an existing timeline; it assumes that timeline is an
        /// ExchangeCalendarTimeline and throws on the cast otherwise.
        /// </summary>
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var editedTimeline = State.EditedTimeline;
            if (editedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Timelines_ExchangeCalendar_CalendarCalendar"] : State.EditedTimeline.DisplayName;

                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                // An interval of 90 seconds shows as "90"; a fractional value such as 90.5 shows
                // as "90.5", which later fails int.TryParse and is replaced by "10".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                // Stored credentials are applied globally only when the timeline holds an access
                // token, so the test below can use them.
                if (timeline.AccessToken != null)
                    office365Credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                loginShowDialog = true;

                TestConnection();
            }
        }

        /// <summary>
        /// The method is async void, so every failure must be caught inside; the catch records the
        /// exception, shows the status and logs it.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;

            try
            {
                await office365Authentication.RefreshTokenSilentlyAsync(!this.loginShowDialog).ConfigureAwait(false);
                // Asking for today's items, from midnight to midnight, serves only as a live check
                // that the refreshed token works; the result is discarded.
                await office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);

                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// The worker task blocks on Dispatcher.Invoke, so the interval check and SaveTimeline run
        /// on the UI thread where the bound properties live.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // An empty or non-integer value such as "abc" or "1.5" becomes "10"; "-5"
                    // parses and is kept.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var updateIntervalInt))
                        UpdateInterval = "10";

                    if (SaveTimeline())
                        return true;

                    // A failed save leaves the user on the page and reveals the connection status
                    // area.
                    ConnectionStatusVisible = true;

                    return false;
                });
            });
        }

        /// <summary>
        /// An edited timeline keeps its own color; a new one gets the RGB value 62, 110, 168.
        /// </summary>
        private int GetColor()
        {
            return State.EditedTimeline != null ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(62, 110, 168);
        }

        /// <summary>
        /// No page follows this one, which IsLastPage confirms.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }
    }
}
