/*
 * Reads the signed-in user's calendar events and mailbox time zone from Microsoft Graph, using
 * EXCHANGE_GRAPH_URL as the base address when it is set. GetCalendarItems and GetTimezoneSetting
 * build request addresses and pass them to SendAsync. SendAsync first makes sure the shared
 * credentials hold a token that is still valid for at least two more minutes. It then sends an
 * authenticated GET and returns the body text, or throws on a non-success status. When a timeline
 * is passed in and the token is renewed, the new credentials are copied onto that timeline and
 * saved through the messaging client.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication auth;
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;

        public Office365CalendarService(Office365Credentials globCredentials,
                                        Office365Authentication authentication,
                                        TimelinesMessageClient timelinesMessageClient)
        {
            this.globCredentials = globCredentials;
            auth = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from,
                                                                    DateTime to,
                                                                    ExchangeCalendarTimeline timeline = null)
        {
            // The "s" format writes each bound as yyyy-MM-ddTHH:mm:ss with no zone designator, and
            // the results are ordered by their start time.
            var uri = (Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0/") + "me/calendarview" + "?$orderby=start/dateTime"
                     + "&$select=subject,start,isAllDay,end,id,showAs,location,categories" + $"&startDateTime={from:s}&endDateTime={to:s}";

            var page = JToken.Parse(await SendAsync(uri, timeline).ConfigureAwait(false));
            var value = page["value"];
            // The view comes in pages; each page's "@odata.nextLink" is the address of the next.
            while (value is JArray items && page["@odata.nextLink"] != null)
            {
                page = JToken.Parse(await SendAsync((string)page["@odata.nextLink"], timeline).ConfigureAwait(false));
                // Merge appends the next page's items to the first page's array, which value still
                // refers to, so after the loop value holds the items from every page.
                items.Merge(page["value"]);
            }
            // If the first page has no "value" member, the method returns null rather than an
            // empty array.
            if (value != null)
                return JsonConvert.DeserializeObject<Office365CalendarItem[]>(value.ToString(), JsonSettings.Default);
            return null;
        }

        public async Task<Office365TimeZoneSetting> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            var uri = (Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0/") + "me/mailboxSettings/timeZone";
            var json = await SendAsync(uri, timeline).ConfigureAwait(false);
            // The response body is an object whose "value" member holds the time zone name, and
            // only that name is passed on.
            return new Office365TimeZoneSetting(JsonConvert
                                                         .DeserializeObject<Office365TimeZoneSettingDto>(json,
                                                              JsonSettings.Default)
                                                         .value);
        }

        public async Task<string> SendAsync(string url, ExchangeCalendarTimeline timeline = null)
        {
            // This must run before the header is built, because the header copies AccessToken as
            // it stands at that moment.
            await UpdateTokenIfNecessity(timeline).ConfigureAwait(false);

            var token = new AuthenticationHeaderValue("Bearer", globCredentials.AccessToken);

            // A new client is created for each request and disposed when the method returns.
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = token;
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.Add("ConsistencyLevel", "eventual");

            var response = await httpClient.GetAsync(url).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The body is read before the status check so that the exception message can include
            // the error text the server sent.
            if (!response.IsSuccessStatusCode)
                throw new Exception(
                    $"Calendar query to URL {url} error {response.StatusCode}: {content}");
            return content;
        }

        private async Task UpdateTokenIfNecessity(ExchangeCalendarTimeline timeline)
        {
            // Renewal starts when the token expires within two minutes. For example, with
            // ValidUntilUtc at 10:01 and the current time 10:00, 10:02 is later than 10:01, so the
            // token is renewed.
            if (globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(2))
            {
                if (globCredentials.SerializedTokenCache == null)
                    await auth.AuthenticateAsync().ConfigureAwait(false);
                else
                    await auth.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);

                // The timeline is written only when a renewal happened.
                if (timeline != null)
                    UpdateCredentials(timeline);
            }
        }

        private void UpdateCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            // Each element of the cache is cast to int to build the array that is stored on the
            // timeline.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(value => (int)value).ToArray();
            // The save is awaited synchronously with .Result, and the returned Timestamp is kept
            // on the timeline so it matches the stored copy.
            var result = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = result.Timestamp;
        }
    }
}
