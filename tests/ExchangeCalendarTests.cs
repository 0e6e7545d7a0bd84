/*
 * Runs the Exchange calendar plugin against a local calendar server fed from a JSON file. It
 * covers registration, day views and search, for both token timelines and password timelines. The
 * constructor writes events around the test day, starts the server on OS-chosen ports, and points
 * the plugin's REST and EWS endpoint variables at it. Timelines come from the host's factory with
 * their properties set directly. Results are compared as text lines of start, end, name and active
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class ExchangeCalendarTests : IDisposable
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    /// <summary>
    /// Day under test. The fixture also has events on the days either side, to show they are left
    /// out.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2026, 12, 14);
    // Eleven events on 2026-12-20: more than the service's page of ten.
    private static readonly string Meetings = string.Join(",", Enumerable.Range(10, 11).Select(h => $$"""{"id": "m{{h}}", "subject": "M", "start": "2026-12-20T{{h}}:00:00Z", "end": "2026-12-20T{{h}}:30:00Z"}"""));
    private readonly WebApplication _server;
    /// <summary>
    /// The host loads at field initialisation, before the constructor sets the endpoint variables,
    /// so the tests rely on those variables being read when a timeline loads.
    /// </summary>
    private readonly PluginHost _host = PluginHost.Load(typeof(ExchangeCalendarPlugin).Assembly);

    public ExchangeCalendarTests()
    {
        // Events on the day before, on the test day and on the day after, plus eleven meetings six
        // days later.
        var data = Path.GetTempFileName();
        File.WriteAllText(data, $$"""
            {"accessToken": "token-1", "userName": "alice", "password": "secret", "timeZone": "UTC", "calendars": [{"id": "c", "events": [
              {"id": "e0", "subject": "Before", "isAllDay": true, "start": "2026-12-13", "end": "2026-12-14"},
              {"id": "e1", "subject": "Late", "start": "2026-12-13T20:00:00Z", "end": "2026-12-13T21:00:00Z"},
              {"id": "e2", "subject": "Review", "location": "Room 4", "categories": ["Cat1", "Cat2"], "start": "2026-12-14T09:00:00Z", "end": "2026-12-14T10:00:00Z"},
              {"id": "e3", "subject": "Holiday", "isAllDay": true, "start": "2026-12-14", "end": "2026-12-15"},
              {"id": "e4", "subject": "Night", "start": "2026-12-14T23:00:00Z", "end": "2026-12-15T01:00:00Z"},
              {"id": "e5", "subject": "Next", "start": "2026-12-15T12:00:00Z", "end": "2026-12-15T13:00:00Z"},
              {"id": "e6", "subject": "Away", "isAllDay": true, "start": "2026-12-15", "end": "2026-12-16"},
              {"id": "e7", "subject": "Early", "start": "2026-12-15T05:00:00Z", "end": "2026-12-15T05:30:00Z"},
              {{Meetings}}]}]}
            """);
        // Port 0 lets the OS pick free ports. The bound URLs are read back from _server.Urls.
        _server = CalendarServer.Start(data, "http://127.0.0.1:0", "https://127.0.0.1:0");
        // The REST base gets the HTTP address, and the EWS base gets the HTTPS one.
        Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_URL", _server.Urls.First(u => u.StartsWith("http:")) + "/v1.0/");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", _server.Urls.First(u => u.StartsWith("https:")) + "/EWS/Exchange.asmx");
    }

    public void Dispose()
    {
        _host.Dispose();
        // Waited on, so the server is down before the next test starts another.
        _server.DisposeAsync().AsTask().Wait();
    }

    private ExchangeCalendarTimeline Timeline(params (string name, object value)[] properties)
    {
        // The type name serves as both arguments.
        var timeline = (ExchangeCalendarTimeline)_host.Services.GetRequiredService<ITimelineFactory>().Create(Type, Type);
        // Properties are written straight into the bag, bypassing the wizard.
        foreach (var (name, value) in properties) timeline.Properties[name] = value;
        return timeline;
    }

    /// <summary>
    /// ValidUntilUtc lies far ahead, so the token is not treated as expired.
    /// </summary>
    private ExchangeCalendarTimeline TokenTimeline(string token) =>
        Timeline(("AccessToken", token), ("ValidUntilUtc", "2100-01-01T00:00:00Z"), ("SerializedTokenCache", new int[0]));

    /// <summary>
    /// The password property holds the base64 of its UTF-8 bytes.
    /// </summary>
    private ExchangeCalendarTimeline PasswordTimeline(string password) =>
        Timeline(("UserName", "alice"), ("Password", Convert.ToBase64String(Encoding.UTF8.GetBytes(password))));

    /// <summary>
    /// Day of month and time for start and end, then the name and active flag, so lists compare as
    /// plain strings.
    /// </summary>
    private static string[] Lines(params Activity[] activities) =>
        activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} {(a.IsActive ? "active" : "inactive")}").ToArray();

    // The day's events: the all-day one over the whole day, the night one clipped at midnight; neighbouring days' events skipped.
    private static readonly string[] DayLines =
    {
        "14 00:00-15 00:00 Holiday inactive",
        "14 09:00-14 10:00 Review at Room 4 (Cat1,Cat2) active",
        "14 23:00-15 00:00 Night active"
    };

    [Fact]
    public void RegistersTimelineTypeLoaderFetcherAndWizard()
    {
        var sourceTypes = _host.Services.GetRequiredService<SourceTypeRegistry>();

        // Each registry is keyed by the timeline type name. The wizard entry is a factory, so it
        // is invoked.
        Assert.IsType<ExchangeCalendarDayViewLoader>(sourceTypes.DayViewLoaders[Type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(sourceTypes.ActivityFetchers[Type]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(sourceTypes.AddTimelineViewModelFactories[Type]());
        Assert.Contains(sourceTypes.SourceTypes, s => s.TypeName == Type);
    }

    [Fact]
    public void TokenTimelineDayViewHoldsTheDaysEvents()
    {
        // The second call covers the day with eleven meetings. All eleven must come back, although
        // the server pages ten at a time.
        Assert.Equal(DayLines, Lines(_host.LoadDayView(TokenTimeline("token-1"), Day, Day.AddDays(1)).Activities));
        Assert.Equal(11, _host.LoadDayView(TokenTimeline("token-1"), Day.AddDays(6), Day.AddDays(7)).Activities.Length);
    }

    [Fact]
    public void PasswordTimelineDayViewHoldsTheSameEventsThroughSoap()
    {
        // The expected lines are the same as on the token path.
        Assert.Equal(DayLines, Lines(_host.LoadDayView(PasswordTimeline("secret"), Day, Day.AddDays(1)).Activities));
    }

    // Newest day first; the second day's all-day event, the night event's part of each day, and with a day start shift the early event of the 15th.
    [Fact]
    public void SearchListsForEachDayWhatItsDayViewLists()
    {
        // The expected lines come from day views under the same shift, so search has to agree with
        // the day views whatever the shift.
        foreach (var shift in new[] { "00:00", "04:00" })
        {
            _host.Settings.Set("DayStartShift", shift);
            // Search from Day to Day + 1 is expected to list two days: the 15th's day view first,
            // then the 14th's.
            foreach (var timeline in new[] { TokenTimeline("token-1"), PasswordTimeline("secret") })
                Assert.Equal(Lines(_host.LoadDayView(timeline, Day.AddDays(1), Day.AddDays(2)).Activities).Concat(Lines(_host.LoadDayView(timeline, Day, Day.AddDays(1)).Activities)),
                    Lines(_host.SearchActivities(timeline, Day, Day.AddDays(1)).ToArray()));
        }
    }

    [Fact]
    public void EachTimelineIsReadWithItsOwnCredentials()
    {
        // A successful token load comes first. The failures that follow show that credentials are
        // not carried over from another timeline.
        _host.LoadDayView(TokenTimeline("token-1"), Day, Day.AddDays(1));

        // The token path reports InvalidAuthenticationToken, and the password path reports
        // unauthorized.
        Assert.Contains("InvalidAuthenticationToken", Assert.ThrowsAny<Exception>(() => _host.LoadDayView(TokenTimeline("wrong"), Day, Day.AddDays(1))).Message);
        Assert.Contains("unauthorized", Assert.ThrowsAny<Exception>(() => _host.LoadDayView(PasswordTimeline("wrong"), Day, Day.AddDays(1))).Message);
    }
}
