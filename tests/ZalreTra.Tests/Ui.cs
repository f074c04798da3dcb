using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreTra.Tests
{
    /// <summary>Drives the program's windows: one form at a time, in a temporary XDG_CONFIG_HOME.</summary>
    internal static class Ui
    {
        public static string NewConfigHome(string googleUser)
        {
            var dir = Path.Combine(Path.GetTempPath(), "zalretra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "AldeMex"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            if (googleUser != null)
                File.WriteAllText(Path.Combine(dir, "AldeMex", "settings.cfg"),
                    "<?xml version=\"1.0\"?><Settings><GoogleUser>" + googleUser + "</GoogleUser></Settings>");
            return dir;
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        /// <summary>Pumps messages until done() holds, within a time bound.</summary>
        public static void PumpUntil(Func<bool> done, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting for the window.");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>Runs action, answers the message box that it shows and returns the box's text.</summary>
        public static string AnswerBox(Action action, DialogResult answer = DialogResult.OK)
        {
            string text = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null)
                    return;
                timer.Stop();
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.DialogResult = answer;
            };
            timer.Start();
            action();
            PumpUntil(() => text != null);
            timer.Dispose();
            return text;
        }
    }

    /// <summary>Starts the program once, as a user does, and closes its window when it has loaded.</summary>
    public class ProgramFixture
    {
        public string ShownUser;

        public ProgramFixture()
        {
            Ui.NewConfigHome("alice@example.com");
            Application.Idle += CloseWhenLoaded;
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[0]);
        }

        private void CloseWhenLoaded(object sender, EventArgs e)
        {
            var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (form == null || !form.Visible)
                return;
            Application.Idle -= CloseWhenLoaded;
            ShownUser = Ui.Find<TextBox>(form, "tbUser").Text;
            form.Close();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
