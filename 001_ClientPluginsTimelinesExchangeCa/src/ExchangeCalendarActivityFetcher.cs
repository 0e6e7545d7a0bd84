using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Turns calendar events in a day range into timeline activities for the activity search. The
    /// query and matchAll arguments are ignored, so every event in the range is returned.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = iIpe;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
        {
            // Converts the whole-day numbers into a time range using the configured day start
            // shift, so a day boundary matches the one the app uses elsewhere.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            var dateTimeRange = new DayStartShift(dayStartShift).GetDateTimeRange(startDate, endDate);
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
            return ExchangeCalendarImporter.GetEvents(exchangeTimeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                dateTimeRange.Start, dateTimeRange.End, _office365CalenderService, _ipe.Decrypt, dayStartShift);
        }
    }
}
