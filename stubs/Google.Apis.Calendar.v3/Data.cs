// Stands in for the data classes of the NuGet package Google.Apis.Calendar.v3 (see CalendarService.cs),
// with the Calendar API's JSON names.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("primary")]
        public virtual bool? Primary { get; set; }

        [JsonProperty("accessRole")]
        public virtual string AccessRole { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Unlike the package's Event, which also has end, description, location and many more, this
    /// class has only these seven properties.
    /// </summary>
    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("status")]
        public virtual string Status { get; set; }

        [JsonProperty("iCalUID")]
        public virtual string ICalUID { get; set; }

        [JsonProperty("recurringEventId")]
        public virtual string RecurringEventId { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class EventDateTime
    {
        [JsonProperty("date")]
        public virtual string Date { get; set; }

        [JsonProperty("dateTime")]
        public virtual DateTime? DateTime { get; set; }
    }
}
