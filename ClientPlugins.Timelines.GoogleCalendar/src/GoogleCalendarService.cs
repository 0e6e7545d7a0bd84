/*
 * Reads a user's calendars and events from Google Calendar with read-only access. GetColors,
 * GetCalendarList and the timeline-key overload of GetCalendarEvents each first get an OAuth user
 * credential for the given timeline key, then build a short-lived CalendarService from it.
 * GetCalendarEvents loads the calendar color palette into CalendarColors on first use. It then
 * lists the user's calendars, keeps those whose id is requested (all when the id array is null),
 * and pages through each one's events in the time range. GetCalendarList maps every calendar to an
 * unchecked list item with a WPF brush of its background color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Color = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.SolidColorBrush;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    private readonly FileDataStore _fileDataStore;
    private readonly string _clientSecret;
    private readonly string _clientId;
    /// <summary>
    /// Calendar palette keyed by color id; stays null until GetColors runs or a caller sets it, and
    /// is then reused by every later GetCalendarEvents call.
    /// </summary>
    private IDictionary<string, ColorDefinition> _calendarColors;

    public IDictionary<string, ColorDefinition> CalendarColors
    {
        get => _calendarColors;
        set => _calendarColors = value;
    }

    public GoogleCalendarService(string keyPath)
    {
        _clientSecret = Resources.GoogleCalendarService_clientSecret;
        _clientId = Resources.GoogleCalendarService_clientID;
        // Passing true makes keyPath a full folder path rather than one under the application data
        // folder; stored tokens live there.
        _fileDataStore = new FileDataStore(keyPath, true);
    }

    #region GoogleCalendarService methods

    public async Task GetColors(string timelineKey)
    {
        var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
        using var service = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credentials,
            ApplicationName = Resources.GoogleCalendarService_ApplicationName
        });

        // Only the calendar palette is kept, not the event palette, because lookups use each
        // calendar's ColorId.
        CalendarColors = (await service.Colors.Get().ExecuteAsync()).Calendar;
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var clientSecrets = new ClientSecrets
            {
                ClientId = _clientId, 
                ClientSecret = _clientSecret
            };

            var scopes = new[] {CalendarService.Scope.CalendarReadonly};

            // The timeline key is the user key for the stored token, so each timeline keeps its
            // own authorization; without a stored token the broker starts an interactive consent
            // flow.
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                clientSecrets,
                scopes,
                timelineKey,
                cancellationToken,
                _fileDataStore).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // The ArgumentException itself is dropped; callers see only the resource message.
            throw new Exception(Resources.GoogleCalendarService_InvalidGoogleApiToken_error);
        }
    }

    public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime @from, DateTime to, string[] calendarIds)
    {
        // The null check means the palette is fetched once per service instance, with its own
        // credential request.
        if (CalendarColors == null)
            await GetColors(timelineKey);

        var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
        //Authentication with Google Calendar
        using var service = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credentials,
            ApplicationName = Resources.GoogleCalendarService_ApplicationName
        });

        //Get all necessary calendars in Google Calendar 
        var calendars = (await service.CalendarList.List().ExecuteAsync()).Items
            .Where(s => calendarIds == null || calendarIds.Contains(s.Id));

        var result = new List<CalendarGroup>();

        // Calendars are handled one after another; the palette indexer throws KeyNotFoundException
        // if a calendar's ColorId is not in the cached palette.
        foreach (var calendar in calendars)
        {
            // Set calendar name and color (from calendar item -> calendar id -> corresponding color id -> corresponding color definition)
            var calendarInfo = new CalendarGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = ColorHelper.ToRgb(
                    _calendarColors[calendar.ColorId].Background),
            };

            // Reuses the service built above, so every calendar and page shares one credential.
            var calendarEvents = await GetCalendarEvents(service, calendar.Id, from, to);

            // Add the events to the calendar
            calendarInfo.CalendarEvents = calendarEvents.Items
                .Select(e => CalendarEvent.FromGoogleEvent(e, calendar.TimeZone)).ToArray();

            result.Add(calendarInfo);
        }

        return result.ToArray();
    }

    public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
    {
        var eventsListRequest = service.Events.List(calendarId);
        eventsListRequest.TimeMin = from;
        eventsListRequest.TimeMax = to;
        // SingleEvents expands recurring events into separate instances, and TimeMin/TimeMax keep
        // only events overlapping the range.
        eventsListRequest.SingleEvents = true;
        var events = await eventsListRequest.ExecuteAsync();
        // Each further page, named by NextPageToken, adds its events to the first page's.
        while (events.NextPageToken != null)
        {
            // The same request object is reused, so the calendar id, range and expansion settings
            // stay in force for every page.
            eventsListRequest.PageToken = events.NextPageToken;
            var page = await eventsListRequest.ExecuteAsync();
            events.Items = events.Items.Concat(page.Items).ToList();
            // Copying the page token drives the loop to its end, so the returned Events always has
            // a null NextPageToken.
            events.NextPageToken = page.NextPageToken;
        }
        return events;
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            
        //Authentication with Google Calendar
        using var service = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credentials,
            ApplicationName = Resources.GoogleCalendarService_ApplicationName
        });

        //Get all necessary calendars in Google Calendar 
        var items = await service.CalendarList.List().ExecuteAsync();
        // Unlike GetCalendarEvents, no id filter is applied here; all of the user's calendars are
        // returned.
        return items.Items.Select(ToGoogleCalendarListItem).ToArray();
    }

    #endregion

    #region Private methods

    private GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry source)
    {
        return new GoogleCalendarListItem
        {
            IsChecked = false,
            Summary = source.Summary,
            Id = source.Id,
            Description = source.Description,
            BackgroundColor = new MediaBrush(ToMediaColor(ColorHelper.ToArgb(source.BackgroundColor))),
        };
    }

    /// <summary>
    /// Unpacks an int in AARRGGBB order, e.g. 0xFF3366CC gives A=255, R=0x33, G=0x66, B=0xCC, into
    /// a WPF color.
    /// </summary>
    private MediaColor ToMediaColor(int source)
    {
        var sysColor = Color.FromArgb(source);
        return MediaColor.FromArgb(sysColor.A, sysColor.R, sysColor.G, sysColor.B);
    }

    #endregion
}
