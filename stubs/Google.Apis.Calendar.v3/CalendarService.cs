// Stands in for the NuGet package Google.Apis.Calendar.v3, which the registry here does not serve:
// a small client of the Google Calendar API v3 (JSON over HTTP) on the served Google.Apis,
// holding only the members that ZalreTra calls.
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
        public CalendarService(BaseClientService.Initializer initializer) : base(initializer)
        {
            BaseUri = GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/calendar/v3/");
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public override IList<string> Features => new string[0];
        public override string Name => "calendar";
        public override string BaseUri { get; }
        public override string BasePath => "calendar/v3/";
        public override string BatchUri => BaseUri + "batch";
        public override string BatchPath => "batch";

        public virtual CalendarListResource CalendarList { get; }
        public virtual EventsResource Events { get; }

        public class Scope
        {
            public static string Calendar = "https://www.googleapis.com/auth/calendar";
        }
    }

    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _httpMethod;
        private readonly string _restPath;

        protected CalendarBaseServiceRequest(IClientService service, string httpMethod, string restPath) : base(service)
        {
            _httpMethod = httpMethod;
            _restPath = restPath;
            // The package's base request also registers the API's standard query parameters, such
            // as fields, key and prettyPrint, in InitParameters; this one registers none, and each
            // request adds its own parameters in its constructor.
            InitParameters();
        }

        /// <summary>
        /// The package gives the method's short name here, such as list or get; this stub repeats
        /// the REST path.
        /// </summary>
        public override string MethodName => _restPath;
        public override string HttpMethod => _httpMethod;
        public override string RestPath => _restPath;

        protected void AddParameter(string name, bool inPath)
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = inPath, ParameterType = inPath ? "path" : "query" });
        }
    }

    public class CalendarListResource
    {
        private readonly IClientService _service;

        public CalendarListResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class ListRequest : CalendarBaseServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "GET", "users/me/calendarList")
            {
                AddParameter("pageToken", false);
            }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string calendarId)
        {
            return new ListRequest(_service, calendarId);
        }

        public virtual GetRequest Get(string calendarId, string eventId)
        {
            return new GetRequest(_service, calendarId, eventId);
        }

        public virtual DeleteRequest Delete(string calendarId, string eventId)
        {
            return new DeleteRequest(_service, calendarId, eventId);
        }

        public class ListRequest : CalendarBaseServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "GET", "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
                AddParameter("calendarId", true);
                foreach (var name in new[] { "pageToken", "timeMin", "timeMax", "showDeleted", "q", "iCalUID" })
                    AddParameter(name, false);
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual DateTime? TimeMax { get; set; }

            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }

            [RequestParameter("q", RequestParameterType.Query)]
            public virtual string Q { get; set; }

            [RequestParameter("iCalUID", RequestParameterType.Query)]
            public virtual string ICalUID { get; set; }
        }

        public class GetRequest : EventRequest<Event>
        {
            public GetRequest(IClientService service, string calendarId, string eventId) : base(service, "GET", calendarId, eventId)
            {
            }
        }

        public class DeleteRequest : EventRequest<string>
        {
            public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service, "DELETE", calendarId, eventId)
            {
            }
        }

        public abstract class EventRequest<TResponse> : CalendarBaseServiceRequest<TResponse>
        {
            protected EventRequest(IClientService service, string httpMethod, string calendarId, string eventId) : base(service, httpMethod, "calendars/{calendarId}/events/{eventId}")
            {
                CalendarId = calendarId;
                EventId = eventId;
                AddParameter("calendarId", true);
                AddParameter("eventId", true);
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }
        }
    }
}
