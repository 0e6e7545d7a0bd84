/*
 * Runs the Google calendar plugin against a local server with two calendars. A still-valid token
 * for the timeline key is stored in the plugin's content folder beforehand. The host is loaded
 * last, so the URL variable and the token are in place. Loading a range that holds events is
 * expected to throw with "hidden" in the message, while an empty range returns nothing. That
 * contrast shows which calendars and days were actually read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class GoogleCalendarTests : IDisposable
{
    // Two calendars: an all-day and a timed event on 2026-12-14 in the first, a timed event on 2026-12-16 in the second.
    private const string Data = @"{""accessToken"": ""token-1"", ""timeZone"": ""UTC"", ""calendars"": [
        {""id"": ""primary"", ""name"": ""Calendar"", ""events"": [
            {""id"": ""e1"", ""subject"": ""Review"", ""start"": ""2026-12-14T09:00:00Z"", ""end"": ""2026-12-14T10:00:00Z""},
            {""id"": ""e2"", ""subject"": ""Holiday"", ""isAllDay"": true, ""start"": ""2026-12-14"", ""end"": ""2026-12-15""}]},
        {""id"": ""team"", ""name"": ""Team"", ""events"": [
            {""id"": ""t1"", ""subject"": ""Standup"", ""start"": ""2026-12-16T08:00:00Z"", ""end"": ""2026-12-16T08:15:00Z""}]}]}";

    private readonly WebApplication _server;
    private readonly PluginHost _host;

    public GoogleCalendarTests()
    {
        // A fresh XDG_DATA_HOME per test keeps the content folder and the token store separate.
        var data = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        File.WriteAllText(Path.Combine(data, "data.json"), Data);
        // Port 0 picks a free port. Single holds because only one URL is bound.
        _server = CalendarServer.Start(Path.Combine(data, "data.json"), "http://127.0.0.1:0");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", _server.Urls.Single() + "/calendar/v3/");
        // A still valid sign-in of the timeline key, stored where the part reads it.
        new FileDataStore(new PluginContext(typeof(GoogleCalendarPlugin).Assembly).ContentDir, true)
            .StoreAsync("key", new TokenResponse { AccessToken = "token-1", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        _host = PluginHost.Load(typeof(GoogleCalendarPlugin).Assembly);
    }

    public void Dispose()
    {
        _host.Dispose();
        _server.DisposeAsync().AsTask().Wait();
    }

    /// <summary>A timeline as the wizard creates it, showing the calendars.</summary>
    private GoogleCalendarTimeline Timeline(params string[] calendars)
    {
        // The name is empty. TimelineKey ties the timeline to the token stored under "key".
        var timeline = (GoogleCalendarTimeline)_host.Services.GetRequiredService<ITimelineFactory>().Create(GoogleCalendarPlugin.TimelineTypeName, string.Empty);
        timeline.TimelineKey = "key";
        // Null is allowed here, and one test uses it for all calendars.
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    /// <summary>
    /// Loads one day of the test month, from day to day + 1, and returns only the activity count.
    /// </summary>
    private int DayView(GoogleCalendarTimeline timeline, int day) =>
        _host.LoadDayView(timeline, new DateTime(2026, 12, day), new DateTime(2026, 12, day + 1)).Activities.Length;

    /// <summary>
    /// GetBaseException reaches the innermost exception, so the check holds whether or not the
    /// error arrives wrapped.
    /// </summary>
    private static void AssertStopsAtHiddenValue(Action job) =>
        Assert.Contains("hidden", Assert.ThrowsAny<Exception>(job).GetBaseException().Message);

    [Fact]
    public void RegistersTimelineTypeLoaderFetcherAndWizard()
    {
        var sourceTypes = _host.Services.GetRequiredService<SourceTypeRegistry>();

        // The timeline type and the source type have separate names and are checked in separate
        // registries.
        Assert.Contains(_host.Services.GetRequiredService<TimelineTypeRegistry>().TimelineTypes, t => t.TypeName == GoogleCalendarPlugin.TimelineTypeName);
        Assert.Contains(sourceTypes.SourceTypes, t => t.TypeName == GoogleCalendarPlugin.SourceTypeName);
        Assert.IsType<GoogleCalendarDayViewLoader>(sourceTypes.DayViewLoaders[GoogleCalendarPlugin.TimelineTypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(sourceTypes.ActivityFetchers[GoogleCalendarPlugin.TimelineTypeName]);
        Assert.True(sourceTypes.AddTimelineViewModelFactories.ContainsKey(GoogleCalendarPlugin.TimelineTypeName));
    }

    [Fact]
    public void DayViewIsEmptyWithoutEventsAndStopsAtTheHiddenStringsWithEvents()
    {
        // Day 15 has no event in either calendar. Day 14 has two in primary.
        Assert.Equal(0, DayView(Timeline("primary", "team"), 15));
        AssertStopsAtHiddenValue(() => DayView(Timeline("primary", "team"), 14));
    }

    [Fact]
    public void SearchIsEmptyWithoutEventsAndStopsAtTheHiddenStringsWithEvents()
    {
        // Nothing falls after day 16 in the fixture.
        Assert.Empty(_host.SearchActivities(Timeline("primary", "team"), new DateTime(2026, 12, 17), new DateTime(2026, 12, 20)));
        // ToList forces the lazy search to run inside the lambda, so the throw happens there.
        AssertStopsAtHiddenValue(() => _host.SearchActivities(Timeline("primary", "team"), new DateTime(2026, 12, 13), new DateTime(2026, 12, 15)).ToList());
    }

    [Fact]
    public void EditPageShowsTheCalendarListErrorAndKeepsSignInOff()
    {
        // Changed after the host loaded. The page's calendar request to this address is expected
        // to fail.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", "http://127.0.0.1:1/calendar/v3/");
        var page = (AddGoogleCalendarTimelineViewModel)_host.Services.GetRequiredService<SourceTypeRegistry>().AddTimelineViewModelFactories[GoogleCalendarPlugin.TimelineTypeName]();
        // The page edits an existing timeline.
        page.State = new TimelineEditorWizardState { EditedTimeline = Timeline("primary") };
        var loaded = new ManualResetEventSlim();
        // The change fires once loading ends, and it is the signal to check the page.
        page.AuthorizeCommand.CanExecuteChanged += (_, _) => loaded.Set();

        page.OnViewLoaded(false);

        // Allows up to 10 s for the failed load.
        Assert.True(loaded.Wait(10000));
        Assert.False(page.AuthorizeCommand.CanExecute);
        Assert.IsType<HttpRequestException>(page.Error);
    }

    [Fact]
    public void OnlyTheTimelinesCalendarsAreReadAndAllWhenItNamesNone()
    {
        // Day 16 has an event only in team. Naming primary alone returns nothing, while null reads
        // every calendar and hits that event.
        Assert.Equal(0, DayView(Timeline("primary"), 16));
        AssertStopsAtHiddenValue(() => DayView(Timeline(null), 16));
    }
}
