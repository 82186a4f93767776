/*
 * Drives the real main window in local mode on one long-lived STA thread shared by every window
 * test. OnWindowThread queues a test body onto that thread, builds a Form1 for it, waits, and
 * rethrows any failure on the test thread. WatchBoxes adds a timer that records and closes every
 * other visible window, and Pump runs the message loop for a set time. The two tests here clear
 * the local database, then use reflection on the window's private fields and Navigate method: one
 * visits every page, tab and menu, the other reads the home cards.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Tests.Data;
using Xunit;
using Xunit.Abstractions;

namespace OBLEBEX.Tests.Shell
{
    /// <summary>
    /// The main window in local mode, on the database the settings name. Message boxes are
    /// closed and kept by a timer on the window's thread, since a modal box would stop the test.
    /// </summary>
    [Collection("Main window")]
    public class MainWindowTests
    {
        /// <summary>
        /// Private instance members of Form1 and its controls are read through these flags.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly ITestOutputHelper output;

        public MainWindowTests(ITestOutputHelper output) { this.output = output; }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Every_page_and_tab_opens_without_an_error(bool withData)
        {
            // Starts from an empty database. With data, two cars are added, one leased from ten
            // days ago to sixty days ahead, so pages have rows to show.
            Db.ClearAll();
            if (withData)
            {
                int car = Db.Car("PAGE1");
                Db.Car("PAGE2");
                Db.Lease(car, Db.Driver("Page", "Tester"), DateTime.Today.AddDays(-10), DateTime.Today.AddDays(60));
            }
            List<string> boxes = null;
            OnWindowThread(form =>
            {
                boxes = WatchBoxes();
                form.Show();
                // Three seconds lets the start-up work finish and raise its questions before the
                // box list is emptied.
                Pump(3000);
                boxes.Clear();   // the startup questions depend on what the database holds

                MethodInfo navigate = typeof(Form1).GetMethod("Navigate", Hidden);
                Panel host = (Panel)typeof(Form1).GetField("pageHost", Hidden).GetValue(form);
                // navItems holds every navigation entry, including the developer page, so each one
                // is opened in turn.
                List<object> items = ((IEnumerable)typeof(Form1).GetField("navItems", Hidden).GetValue(form)).Cast<object>().ToList();
                Assert.Contains(items, i => Title(i) == "Developer Use");
                foreach (object item in items)
                {
                    navigate.Invoke(form, new[] { item });
                    Pump(800);
                    // Navigating must replace the page in the host, never leave the old one beside
                    // it.
                    Assert.True(host.Controls.Count == 1, Title(item) + " left " + host.Controls.Count + " pages in the host");
                    foreach (TabControl tabs in host.Controls.OfType<TabControl>())
                        foreach (TabPage tab in tabs.TabPages.Cast<TabPage>().ToList())
                        {
                            // Each tab is selected in turn and must build at least one control.
                            tabs.SelectedTab = tab;
                            Pump(800);
                            Assert.True(tab.Controls.Count > 0, Title(item) + " > " + tab.Text + " is empty");
                        }
                }
                MenuStrip menu = form.Controls.OfType<MenuStrip>().Single();
                foreach (ToolStripMenuItem top in menu.Items.OfType<ToolStripMenuItem>())
                {
                    top.PerformClick();
                    Pump(500);
                    // Each top-level menu item must navigate to the page of the same title, which
                    // shownItem records.
                    Assert.Equal(top.Text, Title(typeof(Form1).GetField("shownItem", Hidden).GetValue(form)));
                }
                form.Close();
            });
            foreach (string box in boxes) output.WriteLine(box);
            // Any box seen after start-up is an error shown by a page; the boxes are written to
            // the test output first so they can be read.
            Assert.Empty(boxes);
        }

        [Fact]
        public void Home_cards_show_todays_counts()
        {
            Db.ClearAll();
            Db.Car("FREE1");
            // The expected counts are read straight from the data store; with one car and nothing
            // else, one car has no driver.
            TodayWork expected = Form1.Db.Today.Get(DateTime.Today);
            Assert.Equal(1, expected.FreeCars);
            List<string> shown = null;
            string problem = null;
            OnWindowThread(form =>
            {
                WatchBoxes();
                form.Show();
                FieldInfo read = typeof(Form1).GetField("todayWork", Hidden);
                FieldInfo failed = typeof(Form1).GetField("todayWorkProblem", Hidden);
                // Waits up to 300 times 100 ms, about thirty seconds, until todayWork or
                // todayWorkProblem is set.
                for (int i = 0; i < 300 && read.GetValue(form) == null && failed.GetValue(form) == null; i++) Pump(100);
                Pump(200);
                problem = (string)failed.GetValue(form);
                Panel host = (Panel)typeof(Form1).GetField("pageHost", Hidden).GetValue(form);
                shown = All(host).Where(c => c.GetType().Name == "WorkCard")
                    .Select(c => c.Text + ": " + c.GetType().GetField("count", Hidden).GetValue(c)).ToList();
                form.Close();
            });
            Assert.Null(problem);
            Assert.Equal(new[]
            {
                "Late payments: " + expected.LateDrivers,
                "Invoices due today: " + expected.InvoicesDue,
                "Tolls to bill: " + expected.TollsWaiting,
                "Cars with no driver: " + expected.FreeCars,
            }, shown);
        }

        /// <summary>
        /// Nav items are of a private type; their public Title field is read by reflection.
        /// </summary>
        static string Title(object navItem) => (string)navItem.GetType().GetField("Title").GetValue(navItem);

        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Every window but the main one is taken as a box: its title and text are kept and it is closed.</summary>
        internal static List<string> WatchBoxes()
        {
            List<string> boxes = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Registered so OnWindowThread can dispose it when the body ends; otherwise it would
            // go on closing windows in later tests.
            boxWatchers.Add(timer);
            timer.Tick += delegate
            {
                // Copied to a list first, because closing a form changes OpenForms while it is
                // being walked.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1) && f.Visible).ToList())
                {
                    // msgbox_text is read only when the window's type has such a field; otherwise
                    // the text is null and only the title is kept.
                    object text = f.GetType().GetField("msgbox_text", Hidden)?.GetValue(f);
                    boxes.Add(f.Text + ": " + text);
                    f.Close();
                }
            };
            timer.Start();
            return boxes;
        }

        internal static void Pump(int milliseconds)
        {
            // Runs DoEvents every 10 ms so timers, handlers and continuations on this thread run
            // while the test waits.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // One thread for every window: Mono's WinForms sends the continuations of awaits to the
        // first thread that made a window.
        static readonly BlockingCollection<Action> windowWork = new BlockingCollection<Action>();
        static readonly Thread windowThread = StartWindowThread();

        static Thread StartWindowThread()
        {
            // Marked as a background thread so it does not keep the process alive; it runs queued
            // work one item at a time, in order.
            Thread thread = new Thread(() => { foreach (Action work in windowWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            // WinForms windows need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>The box watchers of the test running on the window thread; they stop when it ends.</summary>
        static readonly List<System.Windows.Forms.Timer> boxWatchers = new List<System.Windows.Forms.Timer>();

        /// <summary>Builds the window on the window thread; an exception there or in a handler fails the test.</summary>
        internal static void OnWindowThread(Action<Form1> body)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                windowWork.Add(() =>
                {
                    // Only the first failure is kept, whether it reaches ThreadException from a
                    // handler or comes from the body itself.
                    ThreadExceptionEventHandler caught = (s, e) => failure = failure ?? e.Exception;
                    Application.ThreadException += caught;
                    try { body(new Form1()); }
                    catch (Exception e) { failure = failure ?? e; }
                    finally
                    {
                        Application.ThreadException -= caught;
                        // Every box watcher made during the body is stopped here so none outlives
                        // the test.
                        boxWatchers.ForEach(t => t.Dispose());
                        boxWatchers.Clear();
                        done.Set();
                    }
                });
                // Waits up to five minutes; the assertion also fails if the window thread has
                // died.
                Assert.True(windowThread.IsAlive && done.Wait(TimeSpan.FromMinutes(5)), "the window's thread did not finish");
            }
            // Rethrows on the test thread with the original stack trace, so the test reports the
            // real failure.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
