/*
 * Single-page wizard model for adding or editing an Exchange calendar timeline. When an existing
 * timeline is loaded, it copies that timeline's values and stored token into the shared Office 365
 * credentials and tests the connection. The test refreshes the token silently and reads today's
 * calendar. The test's success flag gates leaving the page, and leaving the page writes the title,
 * interval, color and current credentials into the wizard state.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Properties;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Common;
using IPE = Finkit.ManicTime.Common.Servers.Repositories.IPE;
using ITimelineEntityFactory = Finkit.ManicTime.Plugins.ITimelineEntityFactory;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication office365Authentication;
        private readonly Office365Credentials office365Credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Set only when an existing timeline is loaded; its negation is passed to the silent token
        /// refresh, so tests for a new timeline pass true and tests for an edited one pass false.
        /// </summary>
        private bool isViewLoaded;
        /// <summary>
        /// Kept as text for binding; it is validated in CanMoveToNextPage and read as seconds in
        /// SaveTimeline.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        /// <summary>
        /// Written only by TestConnection and read by CanMoveToNextPage to decide whether the
        /// timeline may be saved.
        /// </summary>
        private bool isAuthSuccess;
        private Exception error;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get => this.updateInterval;
            set
            {
                // Each setter returns early when the value is unchanged, so no PropertyChanged
                // event is raised for no-op assignments; Error compares exception references.
                if (this.updateInterval == value) return;
                this.updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }
        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value) return;
                this.title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => this.connectionStatusVisible;
            set
            {
                if (this.connectionStatusVisible == value) return;
                this.connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess { get => this.isAuthSuccess; set { if (this.isAuthSuccess == value) return; this.isAuthSuccess = value; OnPropertyChanged(nameof(IsAuthSuccess)); } }

        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value) return;
                this.error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365Credentials = credentials;
            this.office365Authentication = authentication;
            this.office365CalendarService = office365CalenderService;
            this.ipe = ipe;
            this.globalAppSettings = globalAppSettings;
            this.Name = Translation.Current["new_exchange_calendar_source"];
            this.Title = Translation.Current["new_exchange_calendar_source"];
            // The interval is in seconds, so this default saves as TimeSpan.FromSeconds(1).
            this.UpdateInterval = "1";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            // The command can always run, even while an earlier test is still awaiting.
            this.TestConnectionCommand = new DelegateCommand(this.TestConnection) { CanExecute = true };
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // A new timeline gets no automatic test; the user must run the command.
            if (this.State.EditedTimeline != null)
            {
                this.Title = !string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? this.State.EditedTimeline.DisplayName : Translation.Current["new_exchange_calendar_source"];

                // Throws InvalidCastException if the edited timeline is not an Exchange calendar
                // timeline.
                var exchangeTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
                // A 300-second interval shows as "300"; a fractional value formats with decimals
                // and then fails int.TryParse in CanMoveToNextPage.
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // Without a stored token, the shared credentials keep whatever they already held.
                if (exchangeTimeline.AccessToken != null)
                {
                    this.office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
                }

                // Set before the test so its silent refresh receives false.
                this.isViewLoaded = true;
                this.TestConnection();
            }
        }

        /// <summary>
        /// Async void, so callers do not wait, and every exception must be caught here. After
        /// ConfigureAwait(false), the later property setters may run on a thread-pool thread.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                this.Error = null;
                this.ConnectionStatusVisible = false;
                await this.office365Authentication.RefreshTokenSilentlyAsync(!this.isViewLoaded).ConfigureAwait(false);
                // The fetched items are discarded; only whether the call completes matters.
                await this.office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);
                this.IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                this.Error = ex;
                this.ConnectionStatusVisible = true;
                this.IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The body is marshalled onto the UI dispatcher so the bound properties change on the
            // UI thread, while the returned task runs on the thread pool.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-integer text such as "abc" becomes "60", so int.Parse in
                // SaveTimeline does not throw for it.
                if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
                    this.UpdateInterval = "60";

                if (this.IsAuthSuccess)
                {
                    this.SaveTimeline();
                    return true;
                }

                // With no successful test, the status panel is shown and the wizard stays on this
                // page.
                this.ConnectionStatusVisible = true;
                return false;
            }));
        }

        /// <summary>
        /// An edited timeline keeps its color; a new one takes the default RGB values from
        /// settings.
        /// </summary>
        private int ExchangeColor => this.State.EditedTimeline != null ? ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(Settings.Default.NewTimelineRed, Settings.Default.NewTimelineGreen, Settings.Default.NewTimelineBlue);

        /// <summary>
        /// Creates the timeline, or takes the edited one, and gives it the page's values and the
        /// tested credentials.
        /// </summary>
        private void SaveTimeline()
        {
            var timeline = this.State.EditedTimeline == null
                ? (ExchangeCalendarTimeline)this.timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName)
                : (ExchangeCalendarTimeline)this.State.EditedTimeline;
            timeline.DisplayName = this.Title;
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(this.UpdateInterval));
            timeline.Color = this.ExchangeColor;
            // The token and cache come from the shared credentials as they stand after the last
            // test.
            timeline.AccessToken = this.office365Credentials.AccessToken;
            // The expiry is stored as an ISO 8601 string.
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.office365Credentials.ValidUntilUtc);
            timeline.SerializedTokenCacheFormat = this.office365Credentials.SerializedTokenCacheFormat;
            // Each element of the serialized cache is converted to int for storage.
            timeline.SerializedTokenCache = this.office365Credentials.SerializedTokenCache.Select(value => (int)value).ToArray();

            if (this.State.EditedTimeline == null)
                this.State.AddTimeline(timeline);
            else
                this.State.UpdateTimeline(timeline);
        }

        /// <summary>
        /// Returning null together with IsLastPage makes CanMoveToNextPage act as the finish step.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
