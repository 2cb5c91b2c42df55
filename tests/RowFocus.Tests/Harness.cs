using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenRuler.Tests
{
    // Runs each test on the one UI thread of the test run (Mono's WindowsFormsSynchronizationContext posts to
    // the thread that first used it), with the settings folder in a fresh temp folder (Mono takes
    // ApplicationData from XDG_CONFIG_HOME), and joins the program's parts as Program does.
    internal static class Ui
    {
        /// <summary>
        /// Every test body is queued here and run in turn on the single UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            // The consumer blocks for ever. The thread is a background one, so it doesn't keep the
            // test process alive.
            var t = new Thread(() => { foreach (Action a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // Windows Forms needs an STA thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action body)
        {
            string dir = Path.Combine(Path.GetTempPath(), "rowfocus-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Each test gets its own empty folder, so settings saved by one test never reach the
            // next.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Exception error = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                // The exception is kept and rethrown on the calling thread with its original
                // stack.
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();   // what Exit leaves to the process's end
                    done.Set();
                }
            });
            // After a timeout the body may still be running, and later tests queue behind it.
            Assert.True(done.Wait(90000), "test timed out");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static bool Until(Func<bool> cond, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents lets the UI react while waiting. On timeout the method returns false and
            // does not throw.
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// The condition is never true, so this always waits the full time.
        /// </summary>
        public static void Pump(int ms) { Until(() => false, ms); }

        // the controller, started as Program starts it
        public static AppController Start(bool tray = true, string link = null)
        {
            // Menu items and buttons are found by their translated text, so the language is fixed
            // here.
            L.Lang = "en";
            var app = new AppController(new EventWaitHandle(false, EventResetMode.AutoReset), new EventWaitHandle(false, EventResetMode.AutoReset), tray, link);
            Pump(200);
            return app;
        }

        public static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static T Get<T>(object o, string field)
        {
            // Only instance fields declared on the object's runtime type are found. A missing name
            // gives null, and GetValue then throws.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        public static RulerSet Active(AppController app) { return Get<RulerSet>(app, "_active"); }
        public static SettingsForm SettingsWindow(AppController app) { return Get<SettingsForm>(app, "_settings"); }

        public static void ClickTray(AppController app, string key)
        {
            ContextMenuStrip m = Get<NotifyIcon>(app, "_tray").ContextMenuStrip;
            m.Items.Cast<ToolStripItem>().First(i => i.Text == L.T(key)).PerformClick();
            Pump(100);
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // Depth-first search: the first match in control order wins.
                if (c is T t && (match == null || match(t))) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        // the settings window of a first start, on its General tab
        public static SettingsForm OpenGeneral(AppController app)
        {
            SettingsForm f = null;
            Assert.True(Until(() => (f = SettingsWindow(app)) != null && f.Visible));
            Find<TabControl>(f).SelectedIndex = 0;
            Pump(100);
            return f;
        }

        /// <summary>
        /// StartsWith lets a button text carry a suffix after its translation.
        /// </summary>
        public static void Click(Control root, string key) { Find<Button>(root, b => b.Text.StartsWith(L.T(key))).PerformClick(); Pump(100); }

        // answers the message boxes that come up, and keeps their texts (Mono's MessageBoxForm holds it in msgbox_text)
        public static List<string> AnswerMessageBoxes(DialogResult answer = DialogResult.OK)
        {
            var seen = new List<string>();
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    seen.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.DialogResult = answer;
                    // The timer stops after the first pass that finds a box, so boxes shown later
                    // go unanswered. The list fills in as boxes appear.
                    t.Stop();
                }
            };
            t.Start();
            return seen;
        }

        public static void Pointer(int x, int y) { Cursor.Position = new Point(x, y); Pump(150); }

        // real pointer input through XTEST
        public static void Xdo(string args)
        {
            Process p = Process.Start("xdotool", args);
            // Waits at most Until's default of 5 seconds.
            Until(() => p.HasExited);
            Pump(200);
        }

        // over no window (the tray balloons show at the bottom right)
        public static void Away() { Pointer(1000, 80); }

        // another program's window, found as the program finds it; the pointer goes over it
        // (Xvfb without a window manager gives the focus to the window under the pointer)
        public static nint Xlogo(out Process proc, int x = 200, int y = 150, int w = 400, int h = 300)
        {
            proc = Process.Start("xlogo", "-geometry " + w + "x" + h + "+" + x + "+" + y);
            nint win = 0;
            // Item3 is the lower-cased process name. This polls until xlogo has mapped its window.
            Until(() => (win = Native.ListAppWindows().Where(t => t.Item3 == "xlogo").Select(t => (nint)t.Item1).FirstOrDefault()) != 0);
            Assert.NotEqual((nint)0, win);
            Pointer(x + w / 2, y + h / 2);
            return win;
        }
    }
}
