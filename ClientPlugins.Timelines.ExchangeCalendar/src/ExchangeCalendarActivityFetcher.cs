/*
 * Supplies activities from an Exchange calendar timeline for a range of days by calling the
 * calendar importer once per day. Enumerate is an iterator, so the cast, the credential update and
 * every importer call happen only as the caller walks the results, and stopping early skips the
 * remaining days. The entity factory, calendar service, decrypt function and settings come in
 * through the constructor and are passed on unchanged to the importer.
 */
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
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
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
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAll)
        {
            // Asks the importer one day at a time, from endDate back to startDate, with each day's
            // unshifted bounds as the day view loader gets them; the importer applies the day start
            // shift itself, so each day lists what its day view lists.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Any timeline that is not an ExchangeCalendarTimeline throws InvalidCastException
            // here, on the first MoveNext rather than when Enumerate is called.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            // The token check runs once, before the first day is fetched; with a null token the
            // shared credentials are left as they are.
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
            // For startDate 3 and endDate 5 this asks for days 5, 4 and 3, each bounded by day and
            // day + 1; if endDate is below startDate nothing is yielded.
            for (var day = endDate; day >= startDate; day--)
                foreach (var activity in ExchangeCalendarImporter.GetEvents(exchangeTimeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                    day.AsStartDateTime(TimeSpan.Zero), (day + 1).AsStartDateTime(TimeSpan.Zero), _office365CalenderService, _ipe.Decrypt, dayStartShift))
                    yield return activity;
        }
    }
}
