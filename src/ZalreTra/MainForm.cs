/*
 * Signs a user in to Google Calendar, then shows their calendars and the events of a chosen day in
 * a Windows form. From there the user can search events by id or text, copy a trace log and event
 * JSON to the clipboard as files, or delete events. Signing in sets _service and fills _calendars.
 * Choosing a calendar or a day refills listEvents and the row-aligned _events list, which the save
 * and delete paths read back by row index. Searching, saving and deleting all need the calendar
 * list loaded first. Event files written for the clipboard are deleted, along with the trace log,
 * when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using log4net;
using ZalreTra.Api;
using ZalreTra.Utils;
using log4net.Config;

namespace ZalreTra
{
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once when the form is built; supplies the saved account name shown at load and
        /// the base URI for the calendar service.
        /// </summary>
        private readonly Settings _settings = Settings.GetSettings();
        /// <summary>
        /// Token store handed to the auth helper; it is created on the first authenticate click and
        /// reused afterwards, even if the account text changes.
        /// </summary>
        private volatile MemoryDataStore _dataStore = null;
        private volatile GoogleAuthHelper _authHelper = new GoogleAuthHelper();
        /// <summary>
        /// Assigned only after authentication succeeds; the request paths check that _calendars is
        /// non-empty, which can only happen after this is set.
        /// </summary>
        private volatile CalendarService _service;
        /// <summary>
        /// Non-null while a sign-in run is in progress; a second click on the button cancels that
        /// run instead of starting another.
        /// </summary>
        private volatile CancellationTokenSource _cancelToken = null;
        /// <summary>
        /// Kept in the same order as the lstCalendars items, so a list box index picks the matching
        /// entry here.
        /// </summary>
        private volatile List<CalendarListEntry> _calendars = new List<CalendarListEntry>();
        /// <summary>
        /// Row-aligned with the listEvents items: the pair key is the calendar id the event came
        /// from and the value is the event; GetSelectedEvents reads it back by row index.
        /// </summary>
        private volatile List<KeyValuePair<string, Event>> _events = new List<KeyValuePair<string, Event>>();
        /// <summary>
        /// Event dump files written for the clipboard, deleted when the form closes.
        /// </summary>
        private volatile List<string> _createdEventFiles = new List<string>();
        public static readonly ILog _log = LogManager.GetLogger(typeof(MainForm));

        private IContainer components = null;
        private Label lblUser;
        private TextBox tbUser;
        private Button btnAuthenticate;
        private ListBox lstCalendars;
        private Label label1;
        private Label lblEventsDate;
        private MonthCalendar dtPicker;
        private Label label2;
        private ListView listEvents;
        private ColumnHeader columnDate;
        private ColumnHeader columnTitle;
        private Button btnCopyToClipboard;
        private Button btnSaveEvent;
        private TextBox tbFindEventsById;
        private Label lblFindEventsById;
        private Button btnFindEventsById;
        private Button btnFindEventsByQuery;
        private Label lblFindEventsByQuery;
        private TextBox tbFindEventsByQuery;
        private Button btnDelEvents;

        public MainForm()
        {
            XmlConfigurator.Configure();
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            _log.InfoFormat("Test tool started. ({0})", ver);

            // The column widths below must come after InitializeComponent, because they replace
            // the widths the designer sets there.
            InitializeComponent();
            //Width
            listEvents.Columns[0].Width = 110;
            listEvents.Columns[1].Width = 500;
            // Removes any trace log left from an earlier run, so a log found later was written
            // after this point.
            ClearPrevLog();
        }

        private void ClearPrevLog()
        {
            // File.Delete does not fail on a missing file, and any other exception here is
            // swallowed.
            try
            {
                var logFileName = Path.Combine(GetParentDir(), "System.Net.trace.log");
                File.Delete(logFileName);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Signs in, builds the calendar service and loads the account's calendars; errors are
        /// logged and shown in a message box.
        /// </summary>
        private async void btnAuthenticate_Click(object sender, EventArgs e)
        {
            // A click during a running sign-in only requests cancellation through the token passed
            // to Authenticate; the finally block of that earlier run clears the field.
            if (this._cancelToken != null)
            {
                this._cancelToken.Cancel();
                return;
            }

            try
            {
                this._cancelToken = new CancellationTokenSource();
                this.Cursor = Cursors.WaitCursor;

                var user = tbUser.Text;
                // An empty account returns here; the finally block still resets the token and the
                // cursor.
                if (string.IsNullOrWhiteSpace(user))
                {
                    MessageBox.Show(this, "Enter your Google email address.", "Warning", MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                    tbUser.Focus();
                    return;
                }

                if (_dataStore == null)
                {
                    _dataStore = new MemoryDataStore(GoogleAuthHelper.ClientId, user, Path.Combine(Path.GetDirectoryName(Settings.GetFilePath()), "OAuth"), false);
                }
                // Awaits the sign-in with the cancellable token, then activates the form so it
                // regains focus.
                var initializer = await _authHelper.Authenticate(user, this._cancelToken.Token, _dataStore);
                this.Activate();

                // Create Google Calendar API service.
                initializer.BaseUri = _settings.GoogleCalendarUri;
                // The service targets the base URI from settings rather than its built-in default.
                _service = new CalendarService(initializer);

                //
                // Retrieve all calendar entries.
                //
                var calendarListRequest = _service.CalendarList.List();
                // An empty token requests the first page; the loop follows NextPageToken until the
                // service returns none.
                var pageToken = "";
                var calendars = new List<CalendarListEntry>();
                do
                {
                    calendarListRequest.PageToken = pageToken;
                    var calendarList = await calendarListRequest.ExecuteAsync();
                    // Calendars with a blank summary are dropped, since the list box shows only
                    // the summary.
                    calendars.AddRange(calendarList.Items.Where(cal => !string.IsNullOrWhiteSpace(cal.Summary)));
                    pageToken = calendarList.NextPageToken;
                } while (!string.IsNullOrEmpty(pageToken));


                //Perform sort
                try
                {
                    // Order is the primary calendar first, then calendars whose access role is
                    // owner, then by name ignoring case. For example, a primary "Work", an owned
                    // "Home" and a shared "Alpha" sort as Work, Home, Alpha. An exception from
                    // Sort is logged and the list is used as it stands.
                    calendars.Sort((c1, c2) =>
                    {
                        //primary on top
                        if (c1.Primary == true) return -1;
                        if (c2.Primary == true) return 1;

                        //owner on top
                        if (c1.AccessRole != null && c1.AccessRole == "owner") return -1;
                        if (c2.AccessRole != null && c2.AccessRole == "owner") return 1;

                        //by calendar name
                        return string.Compare(c1.Summary, c2.Summary, StringComparison.OrdinalIgnoreCase);
                    });
                }
                catch (Exception ex)
                {
                    _log.Warn("Can't sort calendars.", ex);
                }

                //Fill list of Calendars
                lstCalendars.Items.Clear();
                // Both lists are rebuilt in the same order, so an index in one is valid in the
                // other.
                _calendars.Clear();

                foreach (var calendarListEntry in calendars)
                {
                    _calendars.Add(calendarListEntry);
                    lstCalendars.Items.Add(calendarListEntry.Summary);
                }
                // Selecting the first row raises SelectedIndexChanged, which loads that calendar's
                // events. If no calendar survived the filter, this assignment throws and the catch
                // below reports it.
                lstCalendars.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                _log.Error("Can't authenticate on Google.", ex);
                MessageBox.Show(this, "Error: " + StringUtils.GetExceptionMessage(ex), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            finally
            {
                // Cleared on every exit path, so the next click starts a new run.
                this._cancelToken = null;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Prefills the account box from saved settings.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            tbUser.Text = _settings.GoogleUser;
        }

        private async void lstCalendars_SelectedIndexChanged(object sender, EventArgs e)
        {
            await RefreshEvents();
        }

        /// <summary>
        /// Loads the selected calendar's events for the picked day and fills the list; errors are
        /// logged and shown, not rethrown.
        /// </summary>
        private async Task RefreshEvents()
        {
            try
            {
                // Nothing to load before sign-in, or while no calendar row is selected.
                if (_calendars.Count <= 0 || lstCalendars.SelectedIndex < 0)
                    return;

                this.Cursor = Cursors.WaitCursor;

                //
                // List events.
                //
                var calId = _calendars[lstCalendars.SelectedIndex].Id;
                var eventListRequest = _service.Events.List(calId);
                // dtPicker allows only one selected day, so the window runs from that day's
                // midnight to the next one: day D gives TimeMin D 00:00 and TimeMax D+1 00:00.
                eventListRequest.TimeMin = dtPicker.SelectionRange.Start.Date;
                eventListRequest.TimeMax = dtPicker.SelectionRange.End.Date.AddDays(1);
                eventListRequest.ShowDeleted = false;

                string pageToken = null;
                var resEvents = new List<KeyValuePair<string, Event>>();
                do
                {
                    eventListRequest.PageToken = pageToken;
                    var events = await eventListRequest.ExecuteAsync();
                    pageToken = events.NextPageToken;
                    // Events without a summary or id are left out; each kept event is paired with
                    // its calendar id for the later lookup and delete calls.
                    resEvents.AddRange(events.Items.Where(oneEvent => !string.IsNullOrWhiteSpace(oneEvent.Summary) && !string.IsNullOrWhiteSpace(oneEvent.Id))
                        .Select(oneEvent => new KeyValuePair<string, Event>(calId, oneEvent)));
                } while (!string.IsNullOrEmpty(pageToken));
                // Sorts by start time, with all-day events placed at their date's midnight; equal
                // starts, or a missing start, fall back to summary order.
                resEvents.Sort((e1, e2) =>
                {
                    if (e1.Value.Start != null && e2.Value.Start != null)
                    {
                        DateTime dt = GetDateTime(e1.Value.Start).Key;
                        DateTime dt2 = GetDateTime(e2.Value.Start).Key;
                        if (dt < dt2) return -1;
                        if (dt > dt2) return 1;
                    }
                    return string.Compare(e1.Value.Summary, e2.Value.Summary, StringComparison.OrdinalIgnoreCase);
                });
                //Fill list of events
                SetResEventsToList(resEvents);
            }
            catch (Exception e)
            {
                _log.Error("Can't refresh events list.", e);
                MessageBox.Show(this, "Can't refresh events list: " + e.Message + "\n" + e.StackTrace, "Error", MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Replaces both the visible rows and _events in one pass, so row i and _events[i] always
        /// refer to the same event.
        /// </summary>
        private void SetResEventsToList(List<KeyValuePair<string, Event>> resEvents)
        {
            listEvents.Items.Clear();
            _events.Clear();
            foreach (var oneEvent in resEvents)
            {
                var dtflag = GetDateTime(oneEvent.Value.Start);
                // All-day starts show only the date in the short date pattern "d"; timed starts
                // show short date and time "g"; both use the current culture.
                var item = new ListViewItem(new[] { (dtflag.Value ? dtflag.Key.Date : dtflag.Key).ToString(dtflag.Value ? "d" : "g", CultureInfo.CurrentCulture), oneEvent.Value.Summary });
                listEvents.Items.Add(item);
                _events.Add(oneEvent);
            }
        }
        /// <summary>
        /// Returns the start as a DateTime plus a flag that is true for all-day values. A timed
        /// value wins when present; otherwise the date string is parsed exactly as yyyy-MM-dd,
        /// which gives midnight of that day with the flag set.
        /// </summary>
        private static KeyValuePair<DateTime, bool> GetDateTime(EventDateTime dt)
        {
            if (dt.DateTime.HasValue)
                return new KeyValuePair<DateTime, bool>(dt.DateTime.Value, false);
            DateTime date = DateTime.ParseExact(dt.Date, @"yyyy'-'MM'-'dd",
                                          CultureInfo.InvariantCulture);
            return new KeyValuePair<DateTime, bool>(date, true);
        }

        /// <summary>
        /// Changing the day reloads the list through RefreshEvents, just as changing the calendar
        /// does.
        /// </summary>
        private async void dtPicker_DateChanged(object sender, DateRangeEventArgs e)
        {
            await RefreshEvents();
        }

        /// <summary>
        /// Returns the parent of the executable's folder: an exe in X\bin gives X. The trace log
        /// and the Events folder both live there.
        /// </summary>
        private string GetParentDir()
        {
            return Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
        }

        /// <summary>
        /// Writes the selected calendar's JSON, then each selected or related event's JSON after a
        /// separator line holding its id. There is no catch here, so failures reach the caller's
        /// handler.
        /// </summary>
        private async Task SaveEventsToFile(string filePath)
        {
            try
            {
                var cal = _calendars[lstCalendars.SelectedIndex];
                // FileMode.Create truncates any existing file with this name, so the calendar
                // entry is always first.
                using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    var serializer = new NewtonsoftJsonSerializer();
                    serializer.Serialize(cal, stream);
                }


                this.Cursor = Cursors.WaitCursor;

                //
                // List events.
                //
                var events = await GetSelectedEvents();


                // Skips events whose id was already written; GetSelectedEvents has already removed
                // duplicate ids, so this is a second guard.
                var dupList = new List<string>();
                foreach (var oneEvent in events.Select(pair => pair.Value))
                {
                    if (dupList.Contains(oneEvent.Id))
                        continue;

                    dupList.Add(oneEvent.Id);

                    //Write event
                    using (var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write))
                    {
                        var textEventBytes = Encoding.UTF8.GetBytes("\r\n\r\n------------- " + oneEvent.Id + "\r\n\r\n");
                        stream.Write(textEventBytes, 0, textEventBytes.Length);
                        var serializer = new NewtonsoftJsonSerializer();
                        serializer.Serialize(oneEvent, stream);
                    }
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        private async void btnSaveEvent_Click(object sender, EventArgs e)
        {
            try
            {
                var items = listEvents.SelectedIndices;
                // Proceeds when rows are selected, or when the list holds exactly one row, which
                // is then used. For example, nothing selected with three rows shows the warning,
                // while nothing selected with one row continues.
                if (items.Count <= 0 && listEvents.Items.Count != 1)
                {
                    MessageBox.Show(this, "Select at least one event to copy to clipboard.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    listEvents.Focus();
                    return;
                }

                await CopyLogAndEventsToCb(true);
            }
            catch (Exception ex)
            {
                _log.Error("Can't save events.", ex);
                MessageBox.Show(this, "Can't save events: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
        }

        private async void btnCopyToClipboard_Click(object sender, EventArgs e)
        {
            await CopyLogAndEventsToCb(false);
        }

        /// <summary>
        /// Puts the trace log on the clipboard as a file drop list, plus an event dump file when
        /// needCopyEvents is set, so the files can be pasted into a message.
        /// </summary>
        private async Task CopyLogAndEventsToCb(bool needCopyEvents)
        {
            try
            {
                var logFileName = Path.Combine(GetParentDir(), "System.Net.trace.log");
                // The log must exist; it is removed at startup, so the prompt asks the user to
                // load calendars first.
                if (!File.Exists(logFileName))
                {
                    MessageBox.Show(this, "Log file is absent. Please click \"Get Calendars\" button before copying.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var fileList = new StringCollection();
                fileList.Add(logFileName);

                // Uses the same selection rule as the save button; if the rule fails here, only
                // the log is copied.
                if (needCopyEvents && (listEvents.SelectedIndices.Count > 0 || listEvents.Items.Count == 1))
                {
                    var eventsDir = Path.Combine(GetParentDir(), "Events");
                    Directory.CreateDirectory(eventsDir);
                    // The name comes from the current local time, so two saves within the same
                    // second share a name and the second file replaces the first.
                    var eventsFileName = Path.Combine(eventsDir, "Events_" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".txt");
                    await SaveEventsToFile(eventsFileName);

                    // Recorded so MainForm_FormClosed deletes it.
                    _createdEventFiles.Add(eventsFileName);
                    fileList.Add(eventsFileName);
                }

                Clipboard.SetFileDropList(fileList);

                MessageBox.Show(this, "File is copied to clipboard. Create new email and click Edit/Paste action.", "Events", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _log.Error("Can't copy to clipboard.", ex);
                MessageBox.Show(this, "Can't copy to clipboard: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
        }

        private async void btnFindEventsById_Click(object sender, EventArgs e)
        {
            var findStr = tbFindEventsById.Text;
            if (string.IsNullOrWhiteSpace(findStr))
            {
                MessageBox.Show(this, "Please enter event ID.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tbFindEventsById.Focus();
                return;
            }
            // Passing null for the query means only the id lookup runs.
            await FindEvents(findStr, null);
        }

        private async void btnFindEventsByQuery_Click(object sender, EventArgs e)
        {
            var findStr = tbFindEventsByQuery.Text;
            if (string.IsNullOrWhiteSpace(findStr))
            {
                MessageBox.Show(this, "Please enter event query.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tbFindEventsByQuery.Focus();
                return;
            }
            await FindEvents(null, findStr);
        }

        /// <summary>
        /// Searches every loaded calendar by exact id, by free-text query, or both, and replaces
        /// the list with the hits.
        /// </summary>
        private async Task FindEvents(string eventId, string eventQuery)
        {
            try
            {
                if (_calendars.Count <= 0)
                {
                    MessageBox.Show(this, "Please get calendars list first.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.Cursor = Cursors.WaitCursor;

                //Start list of tasks
                var tasksIds = new List<KeyValuePair<string, Task<Event>>>();
                var tasksQueries = new List<KeyValuePair<string, Task<Events>>>();
                // All requests are started in this loop and awaited only afterwards, so the
                // calendars are queried concurrently.
                foreach (var calendarListEntry in _calendars)
                {
                    if (!string.IsNullOrWhiteSpace(eventId))
                        tasksIds.Add(new KeyValuePair<string, Task<Event>>(calendarListEntry.Id, _service.Events.Get(calendarListEntry.Id, eventId).ExecuteAsync()));

                    if (!string.IsNullOrWhiteSpace(eventQuery))
                    {
                        var eventListRequest = _service.Events.List(calendarListEntry.Id);
                        eventListRequest.Q = eventQuery;
                        eventListRequest.ShowDeleted = false;
                        tasksQueries.Add(new KeyValuePair<string, Task<Events>>(calendarListEntry.Id, eventListRequest.ExecuteAsync()));
                    }
                }


                var resEvents = new List<KeyValuePair<string, Event>>();
                foreach (var task in tasksIds)
                {
                    Event oneEvent = null;
                    // A calendar that does not hold this id answers with 404, and that case is
                    // skipped; any other API error is rethrown to the outer catch.
                    try
                    {
                        oneEvent = await task.Value;
                    }
                    catch (GoogleApiException ex)
                    {
                        //Just skip not found Events
                        if (ex.HttpStatusCode != HttpStatusCode.NotFound)
                            throw;
                    }
                    if (oneEvent != null)
                        resEvents.Add(new KeyValuePair<string, Event>(task.Key, oneEvent));
                }

                foreach (var task in tasksQueries)
                {
                    var events = await task.Value;
                    foreach (var oneEvent in events.Items)
                    {
                        // Only events with a status other than cancelled are kept; a blank status
                        // also drops the event.
                        if (!string.IsNullOrWhiteSpace(oneEvent.Status) && string.Compare(oneEvent.Status, "cancelled", true) != 0)
                        {
                            resEvents.Add(new KeyValuePair<string, Event>(task.Key, oneEvent));
                            // Stops adding from this calendar once more than 50 results are
                            // collected; the loop for the next calendar starts again and can add
                            // more.
                            if (resEvents.Count > 50)
                                break;
                        }
                    }
                }

                // An empty result leaves the current list untouched.
                if (resEvents.Count <= 0)
                {
                    MessageBox.Show(this, "Can't find at least one event with this request.", "Events search", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                //Fill list of events
                SetResEventsToList(resEvents);
            }
            catch (Exception e)
            {
                _log.Error("Can't find events.", e);
                MessageBox.Show(this, "Can't find events: " + e.Message + "\n" + e.StackTrace, "Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Uses the selected rows, or every row when none is selected, and adds each event's
        /// related events from FindRelatedEvents. Ids are deduplicated across all rows, so an event
        /// reached from two rows appears once.
        /// </summary>
        private async Task<List<KeyValuePair<string, Event>>> GetSelectedEvents()
        {
            var selectedEvents = new List<KeyValuePair<string, Event>>();
            var dupIds = new List<string>();

            var ids = new List<int>();
            if (listEvents.SelectedIndices.Count > 0)
                ids.AddRange(listEvents.SelectedIndices.Cast<int>());
            else
            {
                for (int i = 0; i < listEvents.Items.Count; i++)
                    ids.Add(i);
            }
            foreach (var id in ids)
            {
                // _events is row-aligned with listEvents, so the row index picks both the event
                // and its calendar id.
                var oneEvent = _events[id];
                if (!string.IsNullOrEmpty(oneEvent.Value.Id) && !dupIds.Contains(oneEvent.Value.Id))
                {
                    dupIds.Add(oneEvent.Value.Id);
                    selectedEvents.Add(oneEvent);
                }

                // Runs one lookup per row, awaited in turn; related events keep the calendar id of
                // the row they came from.
                var items = await FindRelatedEvents(oneEvent.Key, oneEvent.Value);
                foreach (var itemEvent in items)
                {
                    if (!string.IsNullOrEmpty(itemEvent.Id) && !dupIds.Contains(itemEvent.Id))
                    {
                        dupIds.Add(itemEvent.Id);
                        selectedEvents.Add(new KeyValuePair<string, Event>(oneEvent.Key, itemEvent));
                    }
                }
            }

            //Perform sorting for Events
            selectedEvents.Sort((e1, e2) =>
            {
                // Sorted by id ignoring case; a blank id compares equal to anything.
                if (string.IsNullOrWhiteSpace(e1.Value.Id) || string.IsNullOrWhiteSpace(e2.Value.Id))
                    return 0;

                return string.Compare(e1.Value.Id, e2.Value.Id, true);
            });

            return selectedEvents;
        }
        /// <summary>
        /// Returns the event plus every event in the same calendar that shares its ICalUID, fetched
        /// page by page. The dictionary is keyed by id, so the event itself is never added twice.
        /// </summary>
        private async Task<List<Event>> FindRelatedEvents(string calId, Event oneEvent)
        {
            var dupIds = new Dictionary<string , Event>();
            dupIds.Add(oneEvent.Id, oneEvent);
            if (!string.IsNullOrWhiteSpace(oneEvent.ICalUID))
            {
                var eventListRequest = _service.Events.List(calId);
                eventListRequest.ICalUID = oneEvent.ICalUID;
                string pageToken = null;
                
                do
                {
                    eventListRequest.PageToken = pageToken;
                    var events = await eventListRequest.ExecuteAsync();
                    pageToken = events.NextPageToken;
                    foreach (var item in events.Items)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Id) && !dupIds.ContainsKey(item.Id))
                            dupIds.Add(item.Id, item);
                    }
                } while (!string.IsNullOrWhiteSpace(pageToken));
                
            }

            return new List<Event>(dupIds.Values);
        }

        /// <summary>
        /// Deletes the event files created this session, then the trace log. One failed delete ends
        /// the loop and leaves the later files in place.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                foreach (var createdEventFile in _createdEventFiles)
                {
                    if (File.Exists(createdEventFile))
                        File.Delete(createdEventFile);
                }

            }
            catch (Exception)
            {

            }

            ClearPrevLog();
        }

        private void tbFindEventsById_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter runs the same code as the Find button; that handler ignores its sender and
            // args, so nulls are passed.
            if (e.KeyCode == Keys.Enter)
                btnFindEventsById_Click(null, null);
        }

        private void tbFindEventsByQuery_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
                btnFindEventsByQuery_Click(null, null);
        }

        /// <summary>
        /// Asks for confirmation, then deletes the events of the selected rows and their related
        /// events, using the same row rule as the save button.
        /// </summary>
        private async void btnDelEvents_Click(object sender, EventArgs e)
        {
            try
            {
                var items = listEvents.SelectedIndices;
                if (items.Count <= 0 && listEvents.Items.Count != 1)
                {
                    MessageBox.Show(this, "Select at least one event to Delete.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    listEvents.Focus();
                    return;
                }

                if (DialogResult.Yes != MessageBox.Show(this, "Are you sure you want to delete selected event(s)?", "Deleting", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                    return;
                this.Cursor = Cursors.WaitCursor;
                await DeleteSelectedEvents();
            }
            catch (Exception ex)
            {
                _log.Error("Can't save events.", ex);
                MessageBox.Show(this, "Can't save events: " + ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Collects the events to delete, sends one delete request per pair of calendar id and
        /// event id, then reloads the list.
        /// </summary>
        private async Task DeleteSelectedEvents()
        {
            var events = await GetSelectedEvents();

            var dupIds = new List<KeyValuePair<string, string>>();
            foreach (var e in events)
            {
                // For an instance of a recurring event, the series id is used instead, so all
                // instances of one series reduce to a single pair. KeyValuePair compares both key
                // and value, so Contains finds exact repeats.
                var id = new KeyValuePair<string, string>(e.Key, !string.IsNullOrEmpty(e.Value.RecurringEventId) ? e.Value.RecurringEventId : e.Value.Id);
                if(!dupIds.Contains(id))
                    dupIds.Add(id);
            }

            foreach (var id in dupIds)
            {
                // Deletes run one at a time. A failure stops the rest, keeps the earlier deletes
                // and skips the refresh; the button handler shows the error.
                await _service.Events.Delete(id.Key, id.Value).ExecuteAsync();
            }

            // Reloads the date view for the selected calendar, which also replaces any search
            // results shown before.
            await RefreshEvents();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: creates and positions the controls, and wires the click, key, date,
        /// selection, load and close handlers used above.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblUser = new System.Windows.Forms.Label();
            this.tbUser = new System.Windows.Forms.TextBox();
            this.btnAuthenticate = new System.Windows.Forms.Button();
            this.lstCalendars = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lblEventsDate = new System.Windows.Forms.Label();
            this.dtPicker = new System.Windows.Forms.MonthCalendar();
            this.label2 = new System.Windows.Forms.Label();
            this.listEvents = new System.Windows.Forms.ListView();
            this.columnDate = new System.Windows.Forms.ColumnHeader();
            this.columnTitle = new System.Windows.Forms.ColumnHeader();
            this.btnCopyToClipboard = new System.Windows.Forms.Button();
            this.btnSaveEvent = new System.Windows.Forms.Button();
            this.tbFindEventsById = new System.Windows.Forms.TextBox();
            this.lblFindEventsById = new System.Windows.Forms.Label();
            this.btnFindEventsById = new System.Windows.Forms.Button();
            this.btnFindEventsByQuery = new System.Windows.Forms.Button();
            this.lblFindEventsByQuery = new System.Windows.Forms.Label();
            this.tbFindEventsByQuery = new System.Windows.Forms.TextBox();
            this.btnDelEvents = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblUser
            // 
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(12, 9);
            this.lblUser.Name = "lblUser";
            this.lblUser.Size = new System.Drawing.Size(160, 17);
            this.lblUser.TabIndex = 0;
            this.lblUser.Text = "Google Account (email):";
            // 
            // tbUser
            // 
            this.tbUser.Location = new System.Drawing.Point(178, 6);
            this.tbUser.Name = "tbUser";
            this.tbUser.Size = new System.Drawing.Size(308, 22);
            this.tbUser.TabIndex = 1;
            // 
            // btnAuthenticate
            // 
            this.btnAuthenticate.Location = new System.Drawing.Point(495, 6);
            this.btnAuthenticate.Name = "btnAuthenticate";
            this.btnAuthenticate.Size = new System.Drawing.Size(125, 23);
            this.btnAuthenticate.TabIndex = 2;
            this.btnAuthenticate.Text = "Get Calendars";
            this.btnAuthenticate.UseVisualStyleBackColor = true;
            this.btnAuthenticate.Click += new System.EventHandler(this.btnAuthenticate_Click);
            // 
            // lstCalendars
            // 
            this.lstCalendars.FormattingEnabled = true;
            this.lstCalendars.ItemHeight = 16;
            this.lstCalendars.Location = new System.Drawing.Point(15, 62);
            this.lstCalendars.Name = "lstCalendars";
            this.lstCalendars.Size = new System.Drawing.Size(330, 196);
            this.lstCalendars.TabIndex = 3;
            this.lstCalendars.SelectedIndexChanged += new System.EventHandler(this.lstCalendars_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 17);
            this.label1.TabIndex = 5;
            this.label1.Text = "Select calendar:";
            // 
            // lblEventsDate
            // 
            this.lblEventsDate.AutoSize = true;
            this.lblEventsDate.Location = new System.Drawing.Point(425, 42);
            this.lblEventsDate.Name = "lblEventsDate";
            this.lblEventsDate.Size = new System.Drawing.Size(83, 17);
            this.lblEventsDate.TabIndex = 6;
            this.lblEventsDate.Text = "Select date:";
            // 
            // dtPicker
            // 
            this.dtPicker.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.dtPicker.Location = new System.Drawing.Point(371, 59);
            this.dtPicker.MaxSelectionCount = 1;
            this.dtPicker.Name = "dtPicker";
            this.dtPicker.TabIndex = 7;
            this.dtPicker.DateChanged += new System.Windows.Forms.DateRangeEventHandler(this.dtPicker_DateChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 353);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(90, 17);
            this.label2.TabIndex = 8;
            this.label2.Text = "Select event:";
            // 
            // listEvents
            // 
            this.listEvents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listEvents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnDate,
            this.columnTitle});
            this.listEvents.FullRowSelect = true;
            this.listEvents.GridLines = true;
            this.listEvents.Location = new System.Drawing.Point(15, 373);
            this.listEvents.Name = "listEvents";
            this.listEvents.Size = new System.Drawing.Size(625, 224);
            this.listEvents.TabIndex = 9;
            this.listEvents.UseCompatibleStateImageBehavior = false;
            this.listEvents.View = System.Windows.Forms.View.Details;
            // 
            // columnDate
            // 
            this.columnDate.Text = "Date";
            this.columnDate.Width = 122;
            // 
            // columnTitle
            // 
            this.columnTitle.Text = "Title";
            this.columnTitle.Width = 486;
            // 
            // btnCopyToClipboard
            // 
            this.btnCopyToClipboard.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCopyToClipboard.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.btnCopyToClipboard.Location = new System.Drawing.Point(15, 603);
            this.btnCopyToClipboard.Name = "btnCopyToClipboard";
            this.btnCopyToClipboard.Size = new System.Drawing.Size(221, 27);
            this.btnCopyToClipboard.TabIndex = 11;
            this.btnCopyToClipboard.Text = "Copy log to clipboard";
            this.btnCopyToClipboard.UseVisualStyleBackColor = true;
            this.btnCopyToClipboard.Click += new System.EventHandler(this.btnCopyToClipboard_Click);
            // 
            // btnSaveEvent
            // 
            this.btnSaveEvent.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnSaveEvent.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.btnSaveEvent.Location = new System.Drawing.Point(242, 603);
            this.btnSaveEvent.Name = "btnSaveEvent";
            this.btnSaveEvent.Size = new System.Drawing.Size(244, 27);
            this.btnSaveEvent.TabIndex = 10;
            this.btnSaveEvent.Text = "Copy events to clipboard";
            this.btnSaveEvent.UseVisualStyleBackColor = true;
            this.btnSaveEvent.Click += new System.EventHandler(this.btnSaveEvent_Click);
            // 
            // tbFindEventsById
            // 
            this.tbFindEventsById.Location = new System.Drawing.Point(162, 281);
            this.tbFindEventsById.Name = "tbFindEventsById";
            this.tbFindEventsById.Size = new System.Drawing.Size(364, 22);
            this.tbFindEventsById.TabIndex = 12;
            this.tbFindEventsById.KeyUp += new System.Windows.Forms.KeyEventHandler(this.tbFindEventsById_KeyUp);
            // 
            // lblFindEventsById
            // 
            this.lblFindEventsById.AutoSize = true;
            this.lblFindEventsById.Location = new System.Drawing.Point(12, 284);
            this.lblFindEventsById.Name = "lblFindEventsById";
            this.lblFindEventsById.Size = new System.Drawing.Size(121, 17);
            this.lblFindEventsById.TabIndex = 13;
            this.lblFindEventsById.Text = "Find events by ID:";
            // 
            // btnFindEventsById
            // 
            this.btnFindEventsById.Location = new System.Drawing.Point(532, 278);
            this.btnFindEventsById.Name = "btnFindEventsById";
            this.btnFindEventsById.Size = new System.Drawing.Size(108, 23);
            this.btnFindEventsById.TabIndex = 14;
            this.btnFindEventsById.Text = "Find";
            this.btnFindEventsById.UseVisualStyleBackColor = true;
            this.btnFindEventsById.Click += new System.EventHandler(this.btnFindEventsById_Click);
            // 
            // btnFindEventsByQuery
            // 
            this.btnFindEventsByQuery.Location = new System.Drawing.Point(532, 318);
            this.btnFindEventsByQuery.Name = "btnFindEventsByQuery";
            this.btnFindEventsByQuery.Size = new System.Drawing.Size(108, 23);
            this.btnFindEventsByQuery.TabIndex = 17;
            this.btnFindEventsByQuery.Text = "Find";
            this.btnFindEventsByQuery.UseVisualStyleBackColor = true;
            this.btnFindEventsByQuery.Click += new System.EventHandler(this.btnFindEventsByQuery_Click);
            // 
            // lblFindEventsByQuery
            // 
            this.lblFindEventsByQuery.AutoSize = true;
            this.lblFindEventsByQuery.Location = new System.Drawing.Point(12, 321);
            this.lblFindEventsByQuery.Name = "lblFindEventsByQuery";
            this.lblFindEventsByQuery.Size = new System.Drawing.Size(144, 17);
            this.lblFindEventsByQuery.TabIndex = 16;
            this.lblFindEventsByQuery.Text = "Find events by query:";
            // 
            // tbFindEventsByQuery
            // 
            this.tbFindEventsByQuery.Location = new System.Drawing.Point(162, 318);
            this.tbFindEventsByQuery.Name = "tbFindEventsByQuery";
            this.tbFindEventsByQuery.Size = new System.Drawing.Size(364, 22);
            this.tbFindEventsByQuery.TabIndex = 15;
            this.tbFindEventsByQuery.KeyUp += new System.Windows.Forms.KeyEventHandler(this.tbFindEventsByQuery_KeyUp);
            // 
            // btnDelEvents
            // 
            this.btnDelEvents.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDelEvents.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.btnDelEvents.Location = new System.Drawing.Point(495, 603);
            this.btnDelEvents.Name = "btnDelEvents";
            this.btnDelEvents.Size = new System.Drawing.Size(145, 27);
            this.btnDelEvents.TabIndex = 18;
            this.btnDelEvents.Text = "Delete events";
            this.btnDelEvents.UseVisualStyleBackColor = true;
            this.btnDelEvents.Click += new System.EventHandler(this.btnDelEvents_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(652, 640);
            this.Controls.Add(this.btnDelEvents);
            this.Controls.Add(this.btnFindEventsByQuery);
            this.Controls.Add(this.lblFindEventsByQuery);
            this.Controls.Add(this.tbFindEventsByQuery);
            this.Controls.Add(this.btnFindEventsById);
            this.Controls.Add(this.lblFindEventsById);
            this.Controls.Add(this.tbFindEventsById);
            this.Controls.Add(this.btnCopyToClipboard);
            this.Controls.Add(this.btnSaveEvent);
            this.Controls.Add(this.listEvents);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dtPicker);
            this.Controls.Add(this.lblEventsDate);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lstCalendars);
            this.Controls.Add(this.btnAuthenticate);
            this.Controls.Add(this.tbUser);
            this.Controls.Add(this.lblUser);
            this.MinimumSize = new System.Drawing.Size(550, 550);
            this.Name = "MainForm";
            this.Text = "Google Calendar Demo Application";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
