/*
 * A wizard page that adds or edits a Google Calendar timeline. For a new timeline, the authorize
 * command fetches credentials under a per-instance random tag and then loads the calendar list
 * under that same tag. For an existing timeline, the list is loaded when the view loads, using the
 * timeline's key, and saved selections are pre-checked. When the wizard advances, the checked
 * calendars are written to a new or edited timeline on the UI dispatcher and then added to or
 * updated in the wizard state.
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
        /// <summary>
        /// The random tag keys both the credential request and the calendar list fetch for a new
        /// timeline, and it is stored as that timeline's TimelineKey, which is the key later used
        /// to load its calendars when editing.
        /// </summary>
        private readonly string CALENDAR_SERVICE_TAG = Guid.NewGuid().ToString();

        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService 
            _googleCalendarService;

        /// <summary>
        /// Stays null until authorization returns credentials; with no edited timeline, null keeps
        /// ConnectionSuccessful false and makes UpdateCalendarListData refuse to save.
        /// </summary>
        private UserCredential _credentials;
        /// <summary>
        /// Non-null only while an authorization is running, which is how OnCancel knows there is
        /// something to cancel.
        /// </summary>
        private CancellationTokenSource _cancel;

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is computed, so it is raised here too for bindings to
                // re-evaluate when the status is shown or hidden.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        private Exception _error;
        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value) return;
                _error = value;
                // Raises ConnectionSuccessful rather than Error, and ShowError is called on every
                // change of value, including assignments of null.
                OnPropertyChanged(nameof(ConnectionSuccessful));
                ViewHelper.ShowError(WindowHost, _error);
            }
        }

        private GoogleCalendarListItem[] _calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                if (_calendarList == value) return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        private bool _calendarListVisible;
        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value) return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// An edited timeline counts as connected without fresh credentials; a new one needs
        /// credentials. Either way, any stored error makes this false.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || _credentials != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current["googlecalendar_timeline_name"];
            Title = Translation.Current["googlecalendar_timeline_name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? State.EditedTimeline.DisplayName
                    : Translation.Current["googlecalendar_timeline_name"];
                try
                {
                    await UpdateCalendarList();
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }

            // Authorization is offered only for new timelines; an edited timeline reuses its
            // stored key.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Because this is async void, every exception is caught here. A cancelled authorization is
        /// swallowed without setting Error. The calendar list is still loaded afterwards whatever
        /// the outcome, and the connection status is shown at the end.
        /// </summary>
        private async void OnAuthorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                _cancel = new CancellationTokenSource();
                await GetExistingCredentials(_cancel.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                _credentials = null;
                Error = e;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Once this is cleared, OnCancel no longer cancels anything or closes the wizard.
                _cancel = null;
            }
            try
            {
                await UpdateCalendarList();
            }
            catch (Exception e)
            {
                Error = e;
            }

            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task<bool> GetExistingCredentials(CancellationToken cancellationToken)
        {
            _credentials = await _googleCalendarService.GetCredentialsAsync(CALENDAR_SERVICE_TAG, cancellationToken);
            // Returns whether credentials were obtained; the field is also overwritten with null
            // when the service returns none.
            return _credentials != null;
        }

        private async Task UpdateCalendarList()
        {
            // Null for a new timeline, which loads the list under the per-instance tag instead of
            // a stored key.
            var timeline = (GoogleCalendarTimeline) State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await _googleCalendarService.GetCalendarList(CALENDAR_SERVICE_TAG);
                CalendarListVisible = true;
                return;
            }

            CalendarList = await _googleCalendarService.GetCalendarList(timeline.TimelineKey);
            if (timeline.CalendarsToShow != null)
                CalendarList.Each(x => { if (timeline.CalendarsToShow.Contains(x.Id)) x.IsChecked = true; });
            CalendarListVisible = true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while authorization is running: cancelling the token makes OnAuthorize swallow
        /// the cancellation, and the wizard is closed with Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            if (_cancel != null)
            {
                _cancel.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Starts a background task that immediately marshals UpdateCalendarListData back onto
            // the UI dispatcher, so the property setters and state changes run on the UI thread
            // while the caller awaits.
            return await Task.Factory.StartNew(GetConnectionData);
        }

        private bool GetConnectionData()
        {
            return Application.Current.Dispatcher.Invoke(new Func<bool>(UpdateCalendarListData));
        }

        private bool UpdateCalendarListData()
        {
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline googleCalendarTimeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline cannot be created before authorization; this returns false
                // without setting an error.
                if (_credentials == null) return false;
                googleCalendarTimeline = (GoogleCalendarTimeline)_timelineFactory
                    .Create(GoogleCalendarPlugin.TimelineTypeName, "googlecalendar_timeline_type_name");
                // The key must match the tag the credentials were obtained under, because the same
                // key is later passed to GetCalendarList when the timeline is edited.
                googleCalendarTimeline.TimelineKey = CALENDAR_SERVICE_TAG;
                googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                googleCalendarTimeline.SourceAddress = "";
            }
            else googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            googleCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["googlecalendar_timeline_name"];
            googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(1);
            // CalendarList is null if loading never succeeded, which counts as no calendar checked.
            var calendarList = (CalendarList ?? new GoogleCalendarListItem[0]).Where(item => item.IsChecked).ToArray();
            // If nothing is checked, the error is set and the status is shown, and returning false
            // keeps the wizard from advancing.
            if (!calendarList.Any())
            {
                Error = new ArgumentException("Calendar");
                ConnectionStatusVisible = true;
                return false;
            }
            googleCalendarTimeline.CalendarsToShow = calendarList.Select(item => item.Id).ToArray();
            // A null EditedTimeline means this timeline was created above and must be added;
            // otherwise the edited one is updated in place.
            if (State.EditedTimeline == null) State.AddTimeline(googleCalendarTimeline);
            else State.UpdateTimeline(googleCalendarTimeline);
            return true;
        }
    }
}
