// Stand-in for the Google.Apis.Calendar.v3 package (not served): the Calendar v3 calls the Google part
// makes (colors, calendar list, events of a calendar), as real requests through the served Google.Apis.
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

        public override string Name => "calendar";

        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        public ColorsResource Colors { get; }

        public CalendarListResource CalendarList { get; }

        public EventsResource Events { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    /// <summary>A GET request for a path of the Calendar API.</summary>
    public class CalendarGetRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string restPath;

        /// <summary>
        /// The package's requests derive from CalendarBaseServiceRequest, which also registers
        /// common query parameters such as fields and quotaUser; these requests register only their
        /// own.
        /// </summary>
        public CalendarGetRequest(IClientService service, string restPath) : base(service)
        {
            this.restPath = restPath;
            InitParameters();
        }

        /// <summary>
        /// The package names these methods get and list; here the method name is the rest path.
        /// </summary>
        public override string MethodName => restPath;

        public override string HttpMethod => "GET";

        public override string RestPath => restPath;
    }

    public class ColorsResource(IClientService service)
    {
        public CalendarGetRequest<Colors> Get() => new(service, "colors");
    }

    public class CalendarListResource(IClientService service)
    {
        public CalendarGetRequest<Data.CalendarList> List() => new(service, "users/me/calendarList");
    }

    public class EventsResource(IClientService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarGetRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; }

            public DateTime? TimeMin { get; set; }

            public DateTime? TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }

            /// <summary>
            /// Read-only here and always derived from TimeMin, whereas the package's TimeMinRaw can
            /// also be set directly.
            /// </summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMinRaw => Rfc3339(TimeMin);

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMaxRaw => Rfc3339(TimeMax);

            private static string Rfc3339(DateTime? time) =>
                time?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

            /// <summary>
            /// Only these five parameters are registered; the package's list request also takes
            /// others such as maxResults, q and orderBy, which this stub cannot send.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    public class Colors
    {
        [JsonProperty("calendar")]
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    /// <summary>
    /// The package's ColorDefinition also carries Foreground; this one reads only the background.
    /// </summary>
    public class ColorDefinition
    {
        /// <summary>"#rrggbb".</summary>
        [JsonProperty("background")]
        public string Background { get; set; }
    }

    public class CalendarList
    {
        [JsonProperty("items")]
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }

        [JsonProperty("colorId")]
        public string ColorId { get; set; }

        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")]
        public IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("start")]
        public EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public EventDateTime End { get; set; }
    }

    /// <summary>An all-day event has a Date (yyyy-MM-dd); another a DateTimeRaw (RFC 3339).</summary>
    public class EventDateTime
    {
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public string DateTimeRaw { get; set; }

        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }
    }
}
