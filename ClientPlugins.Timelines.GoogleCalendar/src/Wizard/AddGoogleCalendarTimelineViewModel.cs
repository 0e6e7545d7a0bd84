/*
 * Runs the one wizard page that adds a Google Calendar timeline or edits an existing one. In add
 * mode, the authorize command gets an OAuth credential under a random per-instance user key and
 * then loads that account's calendars for the user to tick. In edit mode, the page loads the list
 * under the timeline's own key, pre-ticks the calendars it already shows, and disables
 * authorizing. When the wizard advances, the title, a five-minute update interval and the ticked
 * calendar ids are written to a new or existing timeline, which is handed to the wizard state.
 * Failures from any step are assigned to Error, which shows them and refreshes
 * ConnectionSuccessful.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private UserCredential credential;
        /// <summary>
        /// Not null only while an authorization attempt is running, which is how OnCancel tells
        /// whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource authorizationCancellationTokenSource;
        /// <summary>
        /// Credentials are requested and calendars listed under this key, and a new timeline stores
        /// it as its TimelineKey, so the saved timeline refers to the same account.
        /// </summary>
        private readonly string user = Guid.NewGuid().ToString();
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
        }

        public string Title
        {
            get => title;
            set 
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful has no setter of its own, so it is notified along with this
                // property.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                // The error is shown as soon as it is set, and ConnectionSuccessful is re-raised
                // because its result depends on Error being null.
                WindowHost.ShowError(error);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public bool ConnectionSuccessful
        {
            // For example, if a credential was obtained but the calendar fetch then threw, Error
            // is set and this is false.
            get => (State.EditedTimeline != null || credential != null) && Error == null;
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["AddGoogleCalendar.Name"];
            Title = Translation.Current["AddGoogleCalendar.Name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }
        
        /// <summary>
        /// async void, so an exception from GetListOfCalendars is caught here and shown through
        /// Error. The edit path loads the list before sign-in is disabled.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A null EditedTimeline means add mode; only then may the user authorize.
            var allowAuthorize = State.EditedTimeline == null;
            if (!allowAuthorize)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["AddGoogleCalendar.Name"] : State.EditedTimeline.DisplayName;
                try
                {
                    await GetListOfCalendars();
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }
            AuthorizeCommand.CanExecute = allowAuthorize;
        }

        private async void OnAuthorize()
        {
            try
            {
                // A new attempt starts without the error of the last one.
                Error = null;
                IsRefreshing = true;
                ShowCancelButton = true;
                // A new source is made for each attempt, and its token lets OnCancel abort the
                // request; the resulting OperationCanceledException is swallowed below.
                authorizationCancellationTokenSource = new CancellationTokenSource();
                var token = authorizationCancellationTokenSource.Token;
                await GetCredentials(token);
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception e)
            {
                // Dropping the credential keeps ConnectionSuccessful false, and in add mode it
                // makes the page refuse to advance.
                credential = null;
                Error = e;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared once the attempt ends, so a later OnCancel finds nothing to cancel and
                // does not close the wizard.
                authorizationCancellationTokenSource = null;
            }

            try
            {
                // The list is requested under the user key once the attempt has ended, whatever
                // its outcome; a failure here lands in Error.
                await GetListOfCalendars();
            }
            catch (Exception e)
            {
                Error = e;
            }

            // Obtaining a credential changes ConnectionSuccessful without passing through any
            // setter that notifies it, so it is raised here.
            OnPropertyChanged(nameof(ConnectionSuccessful));

            ConnectionStatusVisible = false;
        }

        private async Task GetListOfCalendars()
        {
            // In edit mode the edited timeline must be a GoogleCalendarTimeline; otherwise the
            // cast throws, and both callers catch that into Error.
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(user);
            }
            else
            {
                // An existing timeline lists calendars with the key it was saved with, not this
                // instance's random key.
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                {
                    // Ticks are only added here; stored ids that are missing from the fetched list
                    // simply match nothing.
                    CalendarList.Each(cal =>
                    {
                        if (timeline.CalendarsToShow.Contains(cal.Id))
                        {
                            cal.IsChecked = true;
                        }
                    });
                }
            }
            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The check reads and sets bound properties and changes State, so it is marshalled
            // onto the UI dispatcher and wrapped in a task.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => HandleAddGoogleCalendarTimelineCommand()));
        }

        private bool HandleAddGoogleCalendarTimelineCommand()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                if (credential == null)
                {
                    // In add mode, moving on without a credential is refused without showing any
                    // message.
                    return false;
                }
                timeline = timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, string.Empty) as GoogleCalendarTimeline;
                timeline.TimelineKey = user;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = string.Empty;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["AddGoogleCalendar.Name"] : Title;
            // The same fixed refresh interval is applied to both new and edited timelines.
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);
            // A list never loaded, for example when the fetch failed, has no checked calendar.
            var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(i => i.IsChecked).ToArray();
            if (!checkedCalendars.Any())
            {
                // The message passed is a translation key; returning false keeps the wizard on
                // this page while the error is shown.
                Error = new ArgumentException("AddGoogleCalendar.NoSelectedTimelineError");
                ConnectionStatusVisible = true;
                return false;
            }
            // For example, with three listed calendars of which the second and third are ticked,
            // only those two ids are stored.
            timeline.CalendarsToShow = checkedCalendars.Select(i => i.Id).ToArray();
            if (State.EditedTimeline == null)
            {
                // The mode is checked again so a new timeline is added and an edited one is
                // updated in place.
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no following page; this page is also marked as the last one.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            if (authorizationCancellationTokenSource != null)
            {
                authorizationCancellationTokenSource.Cancel();
                // The wizard closes only when an authorization is in progress; otherwise this
                // override does nothing.
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private async Task<bool> GetCredentials(CancellationToken cancellationToken)
        {
            var googleCredential = await googleCalendarService.GetCredentialsAsync(user, cancellationToken);
            // The result is stored even when it is null, and the return value reports whether a
            // credential was obtained; OnAuthorize does not use it.
            return (credential = googleCredential) != null;
        }
    }
}
