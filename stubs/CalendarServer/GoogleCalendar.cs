// Stand-in for the Google Calendar REST service the Google calendar part calls: the colours, the user's calendar
// list and a calendar's events between timeMin and timeMax, for every calendar of the data file.
using System.Globalization;
using System.Text.Json.Nodes;

public static class GoogleCalendar
{
    private static readonly string[] Palette = { "#ac725e", "#d06b64", "#f83a22", "#fa573c", "#16a765", "#4986e7" };

    /// <summary>Maps the routes under /calendar/v3/; each request needs the data file's access token as Bearer token.</summary>
    public static void Map(WebApplication app, Func<JsonNode> data)
    {
        var api = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {data()["accessToken"]}"
                ? await next(context)
                : Error(401, "Invalid Credentials"));

        // A fixed palette of six calendar colours, where the service returns its own larger set.
        api.MapGet("/colors", () => Results.Json(new JsonObject
        {
            ["kind"] = "calendar#colors",
            ["calendar"] = new JsonObject(Palette.Select((color, i) => KeyValuePair.Create((i + 1).ToString(), (JsonNode?)new JsonObject { ["background"] = color })))
        }));

        api.MapGet("/users/me/calendarList", () =>
        {
            var d = data();
            return Results.Json(new JsonObject
            {
                ["kind"] = "calendar#calendarList",
                ["items"] = new JsonArray(d["calendars"]!.AsArray().Select((c, i) => (JsonNode)new JsonObject
                {
                    ["id"] = c!["id"]!.DeepClone(),
                    ["summary"] = c["name"]!.DeepClone(),
                    ["colorId"] = (i % Palette.Length + 1).ToString(),
                    ["backgroundColor"] = Palette[i % Palette.Length],
                    ["timeZone"] = d["timeZone"]!.DeepClone()
                }).ToArray())
            });
        });

        // pageToken, singleEvents and maxResults are ignored, and all matching events come in one
        // response with no nextPageToken. The service pages its results and expands recurring
        // events when singleEvents is set.
        api.MapGet("/calendars/{calendarId}/events", (string calendarId, string timeMin, string timeMax) =>
        {
            var d = data();
            var calendar = d["calendars"]!.AsArray().FirstOrDefault(c => (string?)c!["id"] == calendarId);
            if (calendar == null) return Error(404, "Not Found");
            var zone = TimeZoneInfo.FindSystemTimeZoneById((string)d["timeZone"]!);
            var from = DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture);
            // An all-day event runs from midnight to midnight in the calendar's zone; its ends are dates.
            DateTimeOffset Time(JsonNode node, bool isAllDay) => isAllDay
                ? TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse((string)node!, CultureInfo.InvariantCulture), zone)
                : DateTimeOffset.Parse((string)node!, CultureInfo.InvariantCulture);
            var items = (calendar["events"]?.AsArray() ?? new JsonArray())
                .Select(e => (Node: e!, IsAllDay: (bool?)e!["isAllDay"] ?? false))
                .Where(e => Time(e.Node["start"]!, e.IsAllDay) < to && Time(e.Node["end"]!, e.IsAllDay) > from)
                .OrderBy(e => Time(e.Node["start"]!, e.IsAllDay))
                .Select(e => (JsonNode)new JsonObject
                {
                    ["kind"] = "calendar#event",
                    ["id"] = e.Node["id"]!.DeepClone(),
                    ["summary"] = e.Node["subject"]?.DeepClone(),
                    ["location"] = e.Node["location"]?.DeepClone(),
                    ["start"] = new JsonObject { [e.IsAllDay ? "date" : "dateTime"] = e.Node["start"]!.DeepClone() },
                    ["end"] = new JsonObject { [e.IsAllDay ? "date" : "dateTime"] = e.Node["end"]!.DeepClone() }
                });
            return Results.Json(new JsonObject { ["kind"] = "calendar#events", ["timeZone"] = d["timeZone"]!.DeepClone(), ["items"] = new JsonArray(items.ToArray()) });
        });
    }

    private static IResult Error(int code, string message) =>
        Results.Json(new { error = new { code, message, errors = new[] { new { message, reason = code == 401 ? "authError" : "notFound" } } } }, statusCode: code);
}
