/*
 * Provides the shared harness for driving the client's main window inside the test process. An
 * xUnit collection fixture starts two local server processes once, and each waits until its port
 * accepts connections. A base class wipes the client's per-user data, turns the system proxy off
 * and selects English before each test. Tests open windows through that class, read private fields
 * by reflection and click buttons found by their translated text. Ui.Run pumps the message loop
 * and closes modal dialogs, returning message-box texts for assertions. Parallel runs are
 * disabled, so the servers, the proxy setting and the data folder are used by one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TalteVik.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalteVik.Tests
{
    // The stand-in server, started once for all tests: two lines, a broadcast notice and ip-api.com
    // routed to itself; and a second one whose sign-ups get 0 days, for expired accounts.
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// Each port here must match the --port passed for it in the constructor; Url is what every
        /// UiTest points the client at.
        /// </summary>
        public const string Url = "http://127.0.0.1:18280", ExpiredUrl = "http://127.0.0.1:18290";
        public const string Notice = "Notice for everyone";
        /// <summary>
        /// Kept so Dispose can kill every process the constructor started.
        /// </summary>
        readonly List<Process> _servers = new List<Process>();

        public Servers()
        {
            // Start blocks until the port answers, so both servers are listening before the first
            // test runs. The notice is quoted so its spaces stay inside one argument.
            Start(18280, "--line a,Line-A,18643 --line b,Line-B,18644 --notice \"" + Notice + "\" --route ip-api.com=127.0.0.1:18280");
            Start(18290, "--trial-days 0 --line x,Line-X,18645 --route ip-api.com=127.0.0.1:18290");
        }

        void Start(int port, string args)
        {
            // The executable is looked up next to the test assembly.
            var info = new ProcessStartInfo(Path.Combine(Ui.Dir, "stub-server.exe"), "--port " + port + " " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            _servers.Add(Process.Start(info));
            // Gives up after 15000 ms without asserting, so a server that never starts shows up as
            // failures in the tests themselves.
            Ui.Pump(() => Ui.PortOpen(port), 15000);
        }

        public void Dispose()
        {
            foreach (Process p in _servers) p.Kill();
        }
    }

    /// <summary>
    /// Every class marked [Collection("ui")] shares one Servers instance, created before the first
    /// such test and disposed after the last.
    /// </summary>
    [CollectionDefinition("ui")]
    public class UiCollection : ICollectionFixture<Servers> { }

    // Each test starts from a client with nothing stored, the system proxy off and English texts,
    // and every window it opened is ended through the tray's Exit.
    [Collection("ui")]
    public abstract class UiTest : IDisposable
    {
        /// <summary>
        /// Holds each window from Open so Dispose can exit the ones still alive.
        /// </summary>
        readonly List<MainForm> _windows = new List<MainForm>();

        protected UiTest()
        {
            // Set in this process, because MainForm is created in-process and reads it from here.
            Environment.SetEnvironmentVariable("TALTEVIK_SERVER", Servers.Url);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalteVik");
            // Removing the client's folder under LocalApplicationData drops anything earlier tests
            // stored.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            SysProxy.Disable();
            I18n.SetLanguage("en");
        }

        /// <summary>
        /// The form is created and shown inside Ui.Run, so dialogs raised at startup are closed,
        /// and their texts go to dialogs when a list is passed.
        /// </summary>
        private protected MainForm Open(List<string> dialogs = null)
        {
            MainForm f = null;
            List<string> shown = Ui.Run(() => { f = new MainForm(); f.Show(); });
            if (dialogs != null) dialogs.AddRange(shown);
            _windows.Add(f);
            return f;
        }

        protected static string NewName()
        {
            // "u" plus ten hex digits of a new GUID, giving a fresh user name so registrations are
            // unlikely to hit an account made by earlier runs.
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private protected static List<string> Fill(MainForm f, string button, string user, string pass, string invite = "")
        {
            // Only the click runs inside Ui.Run, so the returned list holds the message boxes
            // raised by that click.
            Ui.Get<TextBox>(f, "_user").Text = user;
            Ui.Get<TextBox>(f, "_pass").Text = pass;
            Ui.Get<TextBox>(f, "_invite").Text = invite;
            return Ui.Run(() => Ui.Click(f, button));
        }

        private protected static string Status(MainForm f)
        {
            return Ui.Get<Label>(f, "_status").Text;
        }

        private protected static string Exit(MainForm f)
        {
            // The last tray item is taken to be Exit; the proxy is read afterwards so callers can
            // check it was turned off.
            ToolStripItemCollection items = Ui.Get<ContextMenuStrip>(f, "_trayMenu").Items;
            Ui.Run(() => items[items.Count - 1].PerformClick());
            return SysProxy.ReadCurrent();
        }

        public void Dispose()
        {
            // Windows a test already disposed are skipped; the rest go through the tray Exit
            // before Dispose.
            foreach (MainForm f in _windows.Where(w => !w.IsDisposed))
            {
                Exit(f);
                f.Dispose();
            }
        }
    }

    static class Ui
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        // Runs act, then pumps messages until `until` holds (15 s at most), closing each modal
        // dialog meanwhile. A message box is read and closed; any other dialog goes to onDialog,
        // posted to its own loop. Returns each message box as "caption: text".
        public static List<string> Run(Action act, Func<bool> until = null, Action<Form> onDialog = null)
        {
            var shown = new List<string>();
            var handled = new HashSet<Form>();
            // A WinForms timer ticks on this thread, both during Pump's DoEvents and inside a
            // modal dialog's own loop, so it can close a dialog while act is still blocked in
            // ShowDialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // handled.Add is false for a form seen before, so each dialog is handled once
                // though it stays open across ticks. ToList copies OpenForms because closing forms
                // changes it.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && handled.Add(f)).ToList())
                {
                    // A form with a private msgbox_text field is treated as a message box.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) shown.Add(f.Text + ": " + text.GetValue(f));
                    // BeginInvoke runs onDialog later from the dialog's loop rather than inside
                    // the tick, so message boxes raised by clicks in onDialog are caught by this
                    // same timer. The support test gets two that way.
                    if (text != null || onDialog == null) f.Close();
                    else f.BeginInvoke(onDialog, f);
                }
            };
            timer.Start();
            try
            {
                act();
                // With no condition, messages are pumped for a fixed 300 ms; with one, for up to
                // 15000 ms.
                Pump(until ?? (() => false), until == null ? 300 : 15000);
            }
            finally { timer.Dispose(); }
            // Text containing "desk." means a raw translation key reached the screen, so every Run
            // fails on it.
            Assert.DoesNotContain(shown, m => m.Contains("desk."));
            return shown;
        }

        public static void Pump(Func<bool> until, int ms)
        {
            // The condition is checked before each pass, so an already-true condition returns at
            // once; passes are 20 ms apart.
            for (var sw = Stopwatch.StartNew(); !until() && sw.ElapsedMilliseconds < ms; Thread.Sleep(20))
                Application.DoEvents();
        }

        public static bool PortOpen(int port)
        {
            // Only a SocketException counts as closed; a completed connect means something
            // listens.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public static T Get<T>(object o, string field)
        {
            // GetField returns null for a wrong name, so a misspelt field fails here with
            // NullReferenceException.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth-first, each control before its children.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        // Every shown button can be clicked in its middle: no shown sibling in front of it, at any
        // level, covers that point.
        public static void AllButtonsUncovered(Control root)
        {
            foreach (Control b in All(root).Where(c => c is Button && c.Visible))
            {
                // Starts relative to the button and is shifted by each Location on the way up, so
                // at every level it is in c.Parent's coordinates. For example, middle (40,12) of a
                // button at (10,100) becomes (50,112).
                var middle = new System.Drawing.Point(b.Width / 2, b.Height / 2);
                for (Control c = b; c.Parent != null; c = c.Parent)
                {
                    middle.Offset(c.Location);
                    // Siblings with a lower child index are in front in WinForms z-order, so only
                    // those are checked.
                    for (int i = 0; i < c.Parent.Controls.GetChildIndex(c); i++)
                        Assert.False(c.Parent.Controls[i].Visible && c.Parent.Controls[i].Bounds.Contains(middle), b.Text + " is covered");
                }
            }
        }

        public static void Click(Control root, string key)
        {
            // Matches the text for the current language, so the same key still finds the button
            // after a switch. First throws if no button matches.
            All(root).OfType<Button>().First(b => b.Text == I18n.T(key)).PerformClick();
        }
    }
}
