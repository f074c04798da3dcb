// Stands in for Google's Calendar API v3 and Google's sign-in, which can't be had here.
// It keeps calendars and events in memory, read from a JSON file, and answers the Calendar API's
// calls that ZalreTra makes on http://127.0.0.1:<port>/calendar/v3/. Google's sign-in is not rebuilt:
// at start it saves a new random access token for the file's account, as the AldeMex product would after
// a sign-in, and answers only requests that carry it. It also writes the AldeMex settings.cfg with that
// user and the setting GoogleCalendarUri pointing at it.
//   mono CalendarServer.exe <data.json> <port> [pageSize]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;
using Newtonsoft.Json.Linq;

namespace CalendarServer
{
    public class CalendarApiServer : IDisposable
    {
        private const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private const int DefaultPageSize = 250;
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly int _pageSize;
        private readonly string _token = Guid.NewGuid().ToString("N");

        public string Uri { get; }

        public CalendarApiServer(JObject data, int port, int pageSize = DefaultPageSize)
        {
            _data = data;
            _pageSize = pageSize;
            foreach (var ev in Calendars.SelectMany(cal => Events(cal)))
                if (ev["status"] == null)
                    ev["status"] = "confirmed";
            Uri = "http://127.0.0.1:" + port + "/calendar/v3/";
            _listener.Prefixes.Add(Uri);
        }

        public static void Main(string[] args)
        {
            var server = new CalendarApiServer(JObject.Parse(File.ReadAllText(args[0])), int.Parse(args[1]),
                args.Length > 2 ? int.Parse(args[2]) : DefaultPageSize);
            server.Start();
            Console.WriteLine("Calendar API stand-in for {0} on {1}", server.Account, server.Uri);
            Thread.Sleep(Timeout.Infinite);
        }

        public string Account => (string)_data["account"];

        private IEnumerable<JObject> Calendars => ((JArray)_data["calendars"]).Cast<JObject>();

        private static JArray Events(JObject calendar)
        {
            return (JArray)(calendar["events"] ?? (calendar["events"] = new JArray()));
        }

        /// <summary>Saves the sign-in and settings.cfg, then answers requests.</summary>
        public void Start()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldeMex");
            Directory.CreateDirectory(Path.Combine(dir, "OAuth"));
            var token = new TokenResponse
            {
                AccessToken = _token,
                TokenType = "Bearer",
                ExpiresInSeconds = 3600,
                RefreshToken = Guid.NewGuid().ToString("N"),
                Scope = "https://www.googleapis.com/auth/calendar https://www.google.com/m8/feeds",
                IssuedUtc = DateTime.UtcNow
            };
            File.WriteAllText(Path.Combine(dir, "OAuth", ClientId + "-" + Account + ".json"), NewtonsoftJsonSerializer.Instance.Serialize(token));
            File.WriteAllText(Path.Combine(dir, "settings.cfg"), "<?xml version=\"1.0\"?>\n<Settings>\n  <GoogleUser>" + SecurityElement.Escape(Account) +
                "</GoogleUser>\n  <GoogleCalendarUri>" + Uri + "</GoogleCalendarUri>\n</Settings>\n");

            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            int status;
            JObject body;
            lock (_data)
                status = Answer(context.Request, out body);
            context.Response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.ContentType = "application/json; charset=UTF-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private int Answer(HttpListenerRequest request, out JObject body)
        {
            body = null;
            if (request.Headers["Authorization"] != "Bearer " + _token)
                return Error(401, "Invalid Credentials", out body);

            var path = request.RawUrl.Split('?')[0].Substring("/calendar/v3/".Length).Split('/').Select(System.Uri.UnescapeDataString).ToArray();
            var query = request.QueryString;
            if (request.HttpMethod == "GET" && path.Length == 3 && path[0] == "users" && path[1] == "me" && path[2] == "calendarList")
            {
                body = Page(Calendars.Select(cal => new JObject(cal.Properties().Where(p => p.Name != "events"))), query["pageToken"]);
                return 200;
            }

            var calendar = path.Length >= 3 && path[0] == "calendars" && path[2] == "events" ? Calendars.FirstOrDefault(cal => (string)cal["id"] == path[1]) : null;
            if (calendar == null)
                return Error(404, "Not Found", out body);
            var events = Events(calendar);

            if (request.HttpMethod == "GET" && path.Length == 3)
            {
                body = Page(events.Cast<JObject>().Where(ev => Matches(ev, query)), query["pageToken"]);
                return 200;
            }
            if (path.Length == 4)
            {
                var found = events.Cast<JObject>().Where(ev => (string)ev["id"] == path[3]).ToList();
                if (request.HttpMethod == "GET" && found.Count == 1)
                {
                    body = found[0];
                    return 200;
                }
                found.AddRange(events.Cast<JObject>().Where(ev => (string)ev["recurringEventId"] == path[3]));
                if (request.HttpMethod == "DELETE" && found.Count > 0)
                {
                    // Here a deleted event is removed from the data, together with each event
                    // whose recurringEventId names it; the Calendar API instead keeps deleted
                    // events with status cancelled, which a list with showDeleted=true still
                    // returns.
                    found.ForEach(ev => ev.Remove());
                    return 204;
                }
            }
            return Error(404, "Not Found", out body);
        }

        private static bool Matches(JObject ev, System.Collections.Specialized.NameValueCollection query)
        {
            if (query["timeMax"] != null && Time(ev["start"]) >= Time(query["timeMax"]))
                return false;
            if (query["timeMin"] != null && Time(ev["end"] ?? ev["start"]) <= Time(query["timeMin"]))
                return false;
            if (query["showDeleted"] != "true" && (string)ev["status"] == "cancelled")
                return false;
            if (query["iCalUID"] != null && (string)ev["iCalUID"] != query["iCalUID"])
                return false;
            var text = string.Join("\n", new[] { "summary", "description", "location" }.Select(name => (string)ev[name]));
            // This stub searches only summary, description and location, matching when each
            // space-separated word occurs in them in any case; the Calendar API's q also covers
            // other fields, such as attendees.
            return query["q"] == null || query["q"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(word => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>A time of the query, or of an event's start or end: a date is that day from 00:00 UTC.</summary>
        private static DateTime Time(JToken time)
        {
            var text = time.Type == JTokenType.Object ? (string)(time["dateTime"] ?? time["date"]) : (string)time;
            // A date is taken as midnight UTC here, whereas the Calendar API places an all-day
            // event in the calendar's time zone.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private JObject Page(IEnumerable<JObject> items, string pageToken)
        {
            var all = items.ToList();
            // Page tokens here are plain offsets into the filtered list: with 250 per page, the
            // token "250" starts at the 251st item; the Calendar API's tokens are opaque strings.
            var start = string.IsNullOrEmpty(pageToken) ? 0 : int.Parse(pageToken);
            var page = new JObject { ["items"] = new JArray(all.Skip(start).Take(_pageSize)) };
            if (start + _pageSize < all.Count)
                page["nextPageToken"] = (start + _pageSize).ToString();
            return page;
        }

        private static int Error(int code, string message, out JObject body)
        {
            body = JObject.FromObject(new { error = new { code, message, errors = new[] { new { domain = "global", reason = code == 401 ? "authError" : "notFound", message } } } });
            return code;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
