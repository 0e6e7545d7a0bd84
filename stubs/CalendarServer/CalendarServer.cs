// Stand-in for the calendar services the calendar parts call (Graph REST, EWS SOAP, Google Calendar REST): serves the calendars
// of a JSON data file, checks the credentials and filters by the range asked.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

public static class CalendarServer
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    /// <summary>Starts serving the data file on the urls; an https url uses localhost.pem beside the server.</summary>
    public static WebApplication Start(string dataFile, params string[] urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.WebHost.UseKestrelHttpsConfiguration();
        var dir = AppContext.BaseDirectory;
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
            h.ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "localhost.pem"), Path.Combine(dir, "localhost.key"))));
        var app = builder.Build();
        JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;

        app.MapGet("/v1.0/me/calendarview", (HttpRequest request) =>
        {
            var data = Data();
            if (request.Headers.Authorization != $"Bearer {data["accessToken"]}") return InvalidToken;
            var select = request.Query["$select"].ToString().Split(',');
            // Unlike the service, this stub ignores a Prefer: outlook.timezone header and always
            // returns UTC times, gives every event showAs busy, and serves only the data file's
            // first calendar.
            var events = Events(data, ParseUtc(request.Query["startDateTime"]!), ParseUtc(request.Query["endDateTime"]!), TimeZoneInfo.Utc)
                .Select(e => new JsonObject(new Dictionary<string, JsonNode?>
                {
                    ["id"] = e.Node["id"]?.DeepClone(),
                    ["subject"] = e.Node["subject"]?.DeepClone(),
                    ["isAllDay"] = e.IsAllDay,
                    ["start"] = GraphTime(e.Start),
                    ["end"] = GraphTime(e.End),
                    ["showAs"] = "busy",
                    ["location"] = new JsonObject { ["displayName"] = e.Node["location"]?.DeepClone() ?? "" },
                    ["categories"] = e.Node["categories"]?.DeepClone() ?? new JsonArray()
                }.Where(p => p.Key == "id" || select.Contains(p.Key)))).ToArray<JsonNode>();
            // Ten events a page, as the service gives them; "@odata.nextLink" asks for the next page.
            const int pageSize = 10;
            // $top is ignored, so a page always holds at most ten events, where the service
            // honours the requested page size.
            var skip = int.Parse(request.Query["$skip"].FirstOrDefault() ?? "0");
            var page = new JsonObject { ["value"] = new JsonArray(events.Skip(skip).Take(pageSize).ToArray()) };
            if (skip + pageSize < events.Length)
                page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}" + QueryString.Create(request.Query.Where(q => q.Key != "$skip").Append(new("$skip", (skip + pageSize).ToString())));
            return Results.Json(page);
        });
        app.MapGet("/v1.0/me/mailboxSettings/timeZone", (HttpRequest request) =>
        {
            var data = Data();
            if (request.Headers.Authorization != $"Bearer {data["accessToken"]}") return InvalidToken;
            return Results.Json(new JsonObject { ["value"] = data["timeZone"]!.DeepClone() });
        });

        app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request) =>
        {
            var data = Data();
            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["userName"]}:{data["password"]}"));
            if (request.Headers.Authorization != basic)
            {
                request.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"calendar\"";
                return Results.StatusCode(401);
            }
            var body = await XDocument.LoadAsync(request.Body, LoadOptions.None, default);
            // MaxEntriesReturned and the item shape are ignored: every event in the range comes
            // back with the same fields, where the service caps the count and returns only the
            // fields asked for.
            var view = body.Descendants(M + "CalendarView").Single();
            var folder = body.Descendants(T + "DistinguishedFolderId").Single();
            var zone = TimeZoneInfo.FindSystemTimeZoneById((string)data["timeZone"]!);
            var message = folder.Attribute("Id")!.Value != "calendar" || data["calendars"]!.AsArray().Count == 0
                ? new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(M + "MessageText", "The specified folder could not be found in the store."),
                    new XElement(M + "ResponseCode", "ErrorFolderNotFound"))
                : new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(M + "ResponseCode", "NoError"),
                    new XElement(M + "RootFolder", new XElement(T + "Items",
                        Events(data, DateTimeOffset.Parse(view.Attribute("StartDate")!.Value).UtcDateTime, DateTimeOffset.Parse(view.Attribute("EndDate")!.Value).UtcDateTime, zone)
                            .Select(e => new XElement(T + "CalendarItem",
                                new XElement(T + "ItemId", new XAttribute("Id", (string)e.Node["id"]!)),
                                new XElement(T + "Subject", (string?)e.Node["subject"]),
                                new XElement(T + "Categories", (e.Node["categories"]?.AsArray() ?? new JsonArray()).Select(c => new XElement(T + "String", (string?)c))),
                                new XElement(T + "Start", e.Start.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                                new XElement(T + "End", e.End.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                                new XElement(T + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                                new XElement(T + "Location", (string?)e.Node["location"]))))));
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XElement(M + "ResponseMessages", message))));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });

        GoogleCalendar.Map(app, Data);

        app.Start();
        return app;
    }

    private static readonly IResult InvalidToken =
        Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is invalid." } }, statusCode: 401);

    private static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static JsonObject GraphTime(DateTime utc) =>
        new JsonObject { ["dateTime"] = utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" };

    /// <summary>
    /// The first calendar's events overlapping from..to, ordered by start, in UTC. An all-day event
    /// runs from midnight to midnight in the given zone.
    /// </summary>
    private static IEnumerable<(JsonNode Node, bool IsAllDay, DateTime Start, DateTime End)> Events(JsonNode data, DateTime from, DateTime to, TimeZoneInfo allDayZone)
    {
        DateTime Utc(JsonNode node, bool isAllDay) => isAllDay
            ? TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse((string)node!, CultureInfo.InvariantCulture), allDayZone)
            : ParseUtc((string)node!);
        return (data["calendars"]!.AsArray().FirstOrDefault()?["events"]?.AsArray() ?? new JsonArray())
            .Select(e => (Node: e!, IsAllDay: (bool?)e!["isAllDay"] ?? false))
            .Select(e => (e.Node, e.IsAllDay, Start: Utc(e.Node["start"]!, e.IsAllDay), End: Utc(e.Node["end"]!, e.IsAllDay)))
            .Where(e => e.Start < to && e.End > from)
            .OrderBy(e => e.Start);
    }
}
