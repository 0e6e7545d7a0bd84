// Stand-in for the Google.Apis.Calendar.v3 package: the calendar service, its colours, calendar list and events
// requests over the Google.Apis core; the base URI is GOOGLE_CALENDAR_URL when that is set.
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Colors = new ColorsResource(this);
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";
        public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public ColorsResource Colors { get; }
        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
    }

    /// <summary>A GET of the path under the service's base URI.</summary>
    public class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _restPath;

        public CalendarRequest(IClientService service, string restPath) : base(service)
        {
            _restPath = restPath;
            InitParameters();
        }

        /// <summary>
        /// The method name here is the rest path, where the package gives the method's own name,
        /// such as list.
        /// </summary>
        public override string MethodName => _restPath;
        public override string HttpMethod => "GET";
        public override string RestPath => _restPath;
    }

    public class ColorsResource
    {
        private readonly IClientService _service;

        public ColorsResource(IClientService service) => _service = service;

        public CalendarRequest<Colors> Get() => new CalendarRequest<Colors>(_service, "colors");
    }

    public class CalendarListResource
    {
        private readonly IClientService _service;

        public CalendarListResource(IClientService service) => _service = service;

        public CalendarRequest<Data.CalendarList> List() => new CalendarRequest<Data.CalendarList>(_service, "users/me/calendarList");
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service) => _service = service;

        public ListRequest List(string calendarId) => new ListRequest(_service, calendarId);

        /// <summary>The calendar's events that overlap TimeMin..TimeMax.</summary>
        public class ListRequest : CalendarRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public DateTime? TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            /// <summary>
            /// Only these five parameters exist; the package's request also takes others, such as
            /// maxResults, orderBy and q, which can't be set here.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", ParameterType = "query" });
                RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", ParameterType = "query" });
                RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", ParameterType = "query" });
                RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", ParameterType = "query" });
            }
        }
    }
}
