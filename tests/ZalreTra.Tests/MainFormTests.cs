/*
 * Drives the main window end to end against a local Calendar API server seeded with Data. Each
 * test gets a fresh config folder, a server whose event dates are rewritten to the current UTC
 * days, and a shown MainForm; Dispose closes the form and then stops the server. Tests click
 * buttons through the Ui helpers and pump messages until the events list shows the expected
 * titles. Ui.AnswerBox answers any message box and returns its text. Most tests first call
 * Ui.GetCalendars(_form, 4), because the other buttons act on the calendars and events it loads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalreTra.Tests
{
    /// <summary>What the main window does, against the Calendar API stand-in.</summary>
    [Collection("Program")]
    public class MainFormTests : IDisposable
    {
        // Times are UTC: TODAY, TOMORROW and YESTERDAY are replaced by those dates.
        private const string Data = @"{'account': 'alice@example.com', 'calendars': [
            {'id': 'zeta@example.com', 'summary': 'Zeta', 'accessRole': 'owner', 'events': [
                {'id': 'z1', 'summary': 'Code review', 'start': {'dateTime': 'TODAYT10:00:00Z'}, 'end': {'dateTime': 'TODAYT11:00:00Z'}}]},
            {'id': 'beta@example.com', 'summary': 'Beta', 'accessRole': 'reader', 'events': [
                {'id': 'b1', 'summary': 'Board review', 'start': {'dateTime': 'TOMORROWT10:00:00Z'}, 'end': {'dateTime': 'TOMORROWT11:00:00Z'}}]},
            {'id': 'alice@example.com', 'summary': 'Alice', 'primary': true, 'accessRole': 'owner', 'events': [
                {'id': 'e1', 'summary': 'Standup', 'start': {'dateTime': 'TODAYT09:00:00Z'}, 'end': {'dateTime': 'TODAYT09:15:00Z'}},
                {'id': 'h1', 'summary': 'Holiday', 'start': {'date': 'TODAY'}, 'end': {'date': 'TOMORROW'}},
                {'id': 'c1', 'summary': 'Cancelled review', 'status': 'cancelled', 'start': {'dateTime': 'TODAYT11:00:00Z'}, 'end': {'dateTime': 'TODAYT12:00:00Z'}},
                {'id': 'o1', 'summary': 'Old', 'start': {'dateTime': 'YESTERDAYT09:00:00Z'}, 'end': {'dateTime': 'YESTERDAYT10:00:00Z'}},
                {'id': 'w1_1', 'recurringEventId': 'w1', 'iCalUID': 'w1@example.com', 'summary': 'Weekly', 'start': {'dateTime': 'TODAYT14:00:00Z'}, 'end': {'dateTime': 'TODAYT15:00:00Z'}},
                {'id': 'w1_2', 'recurringEventId': 'w1', 'iCalUID': 'w1@example.com', 'summary': 'Weekly', 'start': {'dateTime': 'TOMORROWT14:00:00Z'}, 'end': {'dateTime': 'TOMORROWT15:00:00Z'}},
                {'id': 't1', 'summary': 'Trip', 'start': {'dateTime': 'TOMORROWT08:00:00Z'}, 'end': {'dateTime': 'TOMORROWT09:00:00Z'}}]},
            {'id': 'alpha@example.com', 'summary': 'Alpha', 'accessRole': 'owner'}]}";

        /// <summary>
        /// Stopped in Dispose only after the form is closed.
        /// </summary>
        private readonly IDisposable _server;
        private readonly MainForm _form;

        public MainFormTests()
        {
            // Points XDG_CONFIG_HOME at a new empty temp folder with no settings.cfg, so no test
            // sees settings or a sign-in that another test left behind.
            Ui.NewConfigHome(null);
            // UTC, because the event times in Data end in Z; it is computed once so that all three
            // replacements use the same day.
            var today = DateTime.UtcNow.Date;
            // None of the three markers contains another, so the order of the Replace calls does
            // not change the result. The page size of 2 is smaller than the four calendars.
            _server = Ui.StartServer(Data.Replace("TODAY", Day(today)).Replace("TOMORROW", Day(today.AddDays(1))).Replace("YESTERDAY", Day(today.AddDays(-1))), 2);
            _form = Ui.Open();
        }

        private static string Day(DateTime day)
        {
            // Invariant culture keeps the yyyy-MM-dd form that the JSON dates need, whatever the
            // current culture is.
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            // A test may already have closed the form, as the clipboard test does, so Close is
            // called only while it is still open.
            if (!_form.IsDisposed)
                _form.Close();
            _server.Dispose();
        }

        [Fact]
        public void GetCalendarsListsCalendarsAndTheDaysEvents()
        {
            // Four calendars: Zeta, Beta, Alice and Alpha. Alpha has no events.
            Ui.GetCalendars(_form, 4);

            var calendars = Ui.Find<ListBox>(_form, "lstCalendars");
            // The primary calendar comes first, then the owner calendars by name, and the reader
            // calendar comes last even though Beta sorts before Zeta.
            Assert.Equal(new[] { "Alice", "Alpha", "Zeta", "Beta" }, calendars.Items.Cast<string>());
            // The primary calendar starts selected, so its events are listed.
            Assert.Equal(0, calendars.SelectedIndex);
            // Only today's Alice events are listed: the all-day Holiday comes first, then Standup
            // at 09:00 UTC and Weekly at 14:00 UTC. The cancelled review, yesterday's Old,
            // tomorrow's Trip and the second Weekly occurrence are left out.
            Assert.Equal(new[] { "Holiday", "Standup", "Weekly" }, Ui.Titles(_form));
            var dates = Ui.Find<ListView>(_form, "listEvents").Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
            // An all-day event shows only the local short date.
            Assert.Equal(DateTime.Today.ToString("d"), dates[0]);
            // A timed event shows its 09:00 UTC start converted to local time in general format.
            Assert.Equal(DateTime.UtcNow.Date.AddHours(9).ToLocalTime().ToString("g"), dates[1]);
        }

        [Fact]
        public void AnotherDateListsThatDaysEvents()
        {
            Ui.GetCalendars(_form, 4);

            // Changing the date reloads the list with no button click, so the test only pumps
            // messages.
            Ui.Find<MonthCalendar>(_form, "dtPicker").SetDate(DateTime.Today.AddDays(1));

            // Weekly appears on both days, so the wait is for Trip, which appears only once the
            // new day is loaded.
            Ui.PumpUntil(() => Ui.Titles(_form).Contains("Trip"));
            // Trip at 08:00 UTC comes before tomorrow's Weekly occurrence at 14:00 UTC.
            Assert.Equal(new[] { "Trip", "Weekly" }, Ui.Titles(_form));
        }

        [Fact]
        public void FindByIdFindsTheEventInAnotherCalendar()
        {
            Ui.GetCalendars(_form, 4);

            // b1 belongs to Beta, not to the selected Alice calendar, so the lookup has to search
            // the other calendars too.
            Ui.Find<TextBox>(_form, "tbFindEventsById").Text = "b1";
            Ui.Find<Button>(_form, "btnFindEventsById").PerformClick();

            Ui.PumpUntil(() => Ui.Titles(_form).Length == 1);
            Assert.Equal(new[] { "Board review" }, Ui.Titles(_form));
        }

        [Fact]
        public void FindByIdThatNoCalendarHasWarns()
        {
            Ui.GetCalendars(_form, 4);

            Ui.Find<TextBox>(_form, "tbFindEventsById").Text = "none";
            // The OK answer closes the warning, and the box's text is returned.
            var text = Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnFindEventsById").PerformClick());

            Assert.Equal("Can't find at least one event with this request.", text);
        }

        [Fact]
        public void FindByQuerySearchesAllCalendarsWithoutCancelled()
        {
            Ui.GetCalendars(_form, 4);

            // "review" matches Code review in Zeta, Board review in Beta and the cancelled review
            // in Alice.
            Ui.Find<TextBox>(_form, "tbFindEventsByQuery").Text = "review";
            Ui.Find<Button>(_form, "btnFindEventsByQuery").PerformClick();

            Ui.PumpUntil(() => Ui.Titles(_form).Length == 2);
            // The cancelled event is missing. Code review comes before Board review both in
            // calendar order and in time.
            Assert.Equal(new[] { "Code review", "Board review" }, Ui.Titles(_form));
        }

        [Fact]
        public void DeleteEventsRemovesTheChosenRecurringSeries()
        {
            Ui.GetCalendars(_form, 4);
            // Index 2 is Weekly, the w1_1 occurrence, by the order checked in the first test.
            Ui.Find<ListView>(_form, "listEvents").Items[2].Selected = true;

            // Yes confirms the deletion.
            var text = Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnDelEvents").PerformClick(), DialogResult.Yes);

            Assert.Equal("Are you sure you want to delete selected event(s)?", text);
            Ui.PumpUntil(() => Ui.Titles(_form).Length == 2);
            // Today's Weekly is gone.
            Assert.Equal(new[] { "Holiday", "Standup" }, Ui.Titles(_form));
            Ui.Find<MonthCalendar>(_form, "dtPicker").SetDate(DateTime.Today.AddDays(1));
            Ui.PumpUntil(() => Ui.Titles(_form).Length == 1);
            // Tomorrow's w1_2 occurrence is gone as well, so the whole recurring series was
            // deleted, not just the chosen instance.
            Assert.Equal(new[] { "Trip" }, Ui.Titles(_form));
        }

        [Fact]
        public void DeleteEventsFoundInAnotherCalendarDeletesThemThere()
        {
            Ui.GetCalendars(_form, 4);
            Ui.Find<TextBox>(_form, "tbFindEventsByQuery").Text = "review";
            Ui.Find<Button>(_form, "btnFindEventsByQuery").PerformClick();
            Ui.PumpUntil(() => Ui.Titles(_form).Length == 2);
            // Index 0 is Code review, which lives in Zeta while Alice is still the selected
            // calendar.
            Ui.Find<ListView>(_form, "listEvents").Items[0].Selected = true;

            Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnDelEvents").PerformClick(), DialogResult.Yes);

            // The count of 3 matches today's events in Alice, the selected calendar, once the list
            // reloads after the deletion.
            Ui.PumpUntil(() => Ui.Titles(_form).Length == 3);
            // The query box still holds "review", so the search runs again.
            Ui.Find<Button>(_form, "btnFindEventsByQuery").PerformClick();
            Ui.PumpUntil(() => Ui.Titles(_form).Length == 1);
            // Code review is no longer found, so it was deleted from Zeta.
            Assert.Equal(new[] { "Board review" }, Ui.Titles(_form));
        }

        [Fact]
        public void CopyLogPutsTheNetworkLogOnTheClipboard()
        {
            Ui.GetCalendars(_form, 4);
            Ui.Find<ListView>(_form, "listEvents").Items[0].Selected = true;

            var text = Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnCopyToClipboard").PerformClick());

            Assert.Equal(Copied, text);
            // The clipboard holds a file-drop list rather than text.
            var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
            Assert.Equal(new[] { "System.Net.trace.log" }, files.Select(Path.GetFileName));
            // The log holds the calendarList request that Get Calendars made.
            Assert.Contains("/calendar/v3/users/me/calendarList", File.ReadAllText(files[0]));
        }

        [Fact]
        public void CopyEventsPutsTheChosenEventAndItsSeriesOnTheClipboardUntilClosed()
        {
            Ui.GetCalendars(_form, 4);
            // Again the w1_1 Weekly occurrence.
            Ui.Find<ListView>(_form, "listEvents").Items[2].Selected = true;

            var text = Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnSaveEvent").PerformClick());

            Assert.Equal(Copied, text);
            var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
            // The log file comes first and the events file second.
            Assert.Equal("System.Net.trace.log", Path.GetFileName(files[0]));
            Assert.StartsWith("Events_", Path.GetFileName(files[1]));
            var events = File.ReadAllText(files[1]);
            // The events file starts with the Alice calendar object and holds both occurrences of
            // the series, including tomorrow's w1_2, but no other event.
            Assert.StartsWith("{\"id\":\"alice@example.com\"", events);
            Assert.Contains("{\"id\":\"w1_1\"", events);
            Assert.Contains("{\"id\":\"w1_2\"", events);
            Assert.DoesNotContain("Standup", events);

            // Closing the form deletes both temporary files. Dispose then skips Close because the
            // form is already disposed.
            _form.Close();
            Assert.False(File.Exists(files[1]));
            Assert.False(File.Exists(files[0]));
        }

        /// <summary>
        /// The same confirmation is expected from both copy buttons.
        /// </summary>
        private const string Copied = "File is copied to clipboard. Create new email and click Edit/Paste action.";

        [Fact]
        public void EmptyFieldsAndNoChoiceWarn()
        {
            // The form is new and Get Calendars has not run, so there is no log yet.
            Assert.Equal("Log file is absent. Please click \"Get Calendars\" button before copying.", Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnCopyToClipboard").PerformClick()));
            Assert.Equal("Select at least one event to copy to clipboard.", Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnSaveEvent").PerformClick()));
            // With the user box emptied, sign-in stops at the email check.
            Ui.Find<TextBox>(_form, "tbUser").Text = "";
            Assert.Equal("Enter your Google email address.", Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnAuthenticate").PerformClick()));
            // The ID and query boxes start empty, so each search button warns.
            Assert.Equal("Please enter event ID.", Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnFindEventsById").PerformClick()));
            Assert.Equal("Please enter event query.", Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnFindEventsByQuery").PerformClick()));
            Assert.Equal("Select at least one event to Delete.", Ui.AnswerBox(() => Ui.Find<Button>(_form, "btnDelEvents").PerformClick()));
        }
    }
}
