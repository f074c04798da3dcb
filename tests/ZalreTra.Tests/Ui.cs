using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CalendarServer;
using Newtonsoft.Json.Linq;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace ZalreTra.Tests
{
    /// <summary>Drives the program's windows: one form at a time, in a temporary XDG_CONFIG_HOME.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Each call makes a new folder, and settings.cfg lives in its AldeMex subfolder.
        /// </summary>
        public static void NewConfigHome(string googleUser)
        {
            var dir = Path.Combine(Path.GetTempPath(), "zalretra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "AldeMex"));
            // This variable is process-wide, which is one reason the tests run one at a time.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // With null no settings file is written, so the program starts from defaults.
            if (googleUser != null)
                File.WriteAllText(Path.Combine(dir, "AldeMex", "settings.cfg"),
                    "<?xml version=\"1.0\"?><Settings><GoogleUser>" + googleUser + "</GoogleUser></Settings>");
        }

        /// <summary>Starts the Calendar API stand-in on a free port; it saves the sign-in and settings.cfg.</summary>
        public static CalendarApiServer StartServer(string json, int pageSize)
        {
            // Port 0 lets the system pick a free port, and the probe releases it for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new CalendarApiServer(JObject.Parse(json), port, pageSize);
            server.Start();
            return server;
        }

        public static MainForm Open()
        {
            // Awaited work in the form resumes on this thread only with this context, and
            // PumpUntil pumps its messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            StartBoxCloser();
            // Drops a message box text left by an earlier test.
            _boxText = null;
            var form = new MainForm();
            form.Show();
            PumpUntil(() => form.Visible);
            return form;
        }

        /// <summary>Clicks Get Calendars and waits for the selected calendar's events.</summary>
        public static void GetCalendars(MainForm form, int calendars)
        {
            Find<Button>(form, "btnAuthenticate").PerformClick();
            // Waits for events as well, not just calendars. If the wait runs out, the last box's
            // text, such as a sign-in error, is reported.
            PumpUntil(() => Find<ListBox>(form, "lstCalendars").Items.Count == calendars && Find<ListView>(form, "listEvents").Items.Count > 0);
            Assert.True(calendars == Find<ListBox>(form, "lstCalendars").Items.Count, "Get Calendars: " + _boxText);
        }

        public static string[] Titles(MainForm form)
        {
            // Column 1 holds the title; the item's own text is the date.
            return Find<ListView>(form, "listEvents").Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray();
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Only direct children of the form are found; a missing name gives null.
            return (T)form.Controls[name];
        }

        /// <summary>Pumps messages until done() holds or the time bound runs out.</summary>
        public static void PumpUntil(Func<bool> done, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            // Returns silently when time runs out; callers assert afterwards.
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        private static Timer _boxCloser;
        private static Thread _boxCloserThread;
        private static DialogResult _answer = DialogResult.OK;
        private static string _boxText;

        /// <summary>
        /// Closes each message box of this thread with the answer that the test wants and keeps its text,
        /// so that an unexpected box ends in a failed wait, not a blocked run.
        /// </summary>
        private static void StartBoxCloser()
        {
            // A Windows Forms timer ticks only on the thread that made it, so one is started for
            // each thread.
            if (_boxCloserThread == Thread.CurrentThread)
                return;
            _boxCloserThread = Thread.CurrentThread;
            _boxCloser = new Timer { Interval = 50 };
            _boxCloser.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                // A box that already has a result is skipped, so each box is read and answered
                // once.
                if (box == null || box.DialogResult != DialogResult.None)
                    return;
                // Reads a non-public field by name.
                _boxText = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.DialogResult = _answer;
            };
            _boxCloser.Start();
        }

        /// <summary>Runs action, answers the message box that it shows and returns the box's text.</summary>
        public static string AnswerBox(Action action, DialogResult answer = DialogResult.OK)
        {
            StartBoxCloser();
            // The answer covers the next box only and is reset to OK below.
            _answer = answer;
            _boxText = null;
            action();
            // If no box appears, this returns null after the wait runs out.
            PumpUntil(() => _boxText != null);
            _answer = DialogResult.OK;
            return _boxText;
        }
    }

    /// <summary>
    /// Starts the program once, as a user does, and closes its window when it has loaded. Every test class is
    /// in its collection, so that tests run one at a time after the registrations that Program.Main makes.
    /// </summary>
    public class ProgramFixture
    {
        public string ShownUser;

        public ProgramFixture()
        {
            Ui.NewConfigHome("alice@example.com");
            // The window is closed from Idle once it is shown, so that the entry point can return.
            Application.Idle += CloseWhenLoaded;
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[0]);
        }

        private void CloseWhenLoaded(object sender, EventArgs e)
        {
            var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (form == null || !form.Visible)
                return;
            // Unsubscribe first, so forms opened by later tests are left alone.
            Application.Idle -= CloseWhenLoaded;
            ShownUser = Ui.Find<TextBox>(form, "tbUser").Text;
            form.Close();
        }
    }

    /// <summary>
    /// xUnit creates this fixture once for the collection and runs its tests one at a time.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
