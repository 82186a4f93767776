/*
 * Records freezes and slow start-ups of the Windows Forms app in a text log. Program calls Step at
 * each start-up stage and then Start, which installs ClickNoter and launches the Watch thread. The
 * rest of the app reports its page through Page, its busy work through Doing and the end of
 * start-up through StartupDone. These write volatile static fields on the main thread, and the
 * watcher only reads them, so it can describe the main thread without ever waiting on it. Every
 * note goes through Write.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace OBLEBEX {
    // Watches for a freeze (the window stops answering) and notes what the app was doing when it
    // did. It is two parts.
    //
    // The frozen alarm sits on a side thread the stuck part cannot hold back: about twice a second
    // it asks the window "are you there?" (BeginInvoke). When the answer comes back after five
    // seconds or more it notes "froze N s, page X, last click Y", and when the answer stays away
    // for fifteen seconds it notes "STILL FROZEN". Because "last click" is recorded the instant it
    // happens, the note still names it even while the window is unresponsive.
    //
    // The start-up alarm notes "STILL STARTING after 15 seconds" when the program has not finished
    // starting by then, and a timing line when start-up took longer than five seconds, so a slow
    // or stuck start is recorded just like a freeze.
    internal static class FreezeWatch {
        private static Form window;
        private static string where = "DEV";

        // The last click or Enter, written as soon as it happens.
        private static volatile string lastAction = "(nothing clicked yet)";
        private static volatile string page = "Home";

        /// <summary>
        /// A question answered after at least this many milliseconds becomes a "froze" note;
        /// shorter stalls are never logged.
        /// </summary>
        private const int ReportAfterMs = 5000;
        /// <summary>
        /// One threshold serves two checks: a start-up still unfinished this long after launch, and
        /// a question still unanswered this long, each get one early note.
        /// </summary>
        private const int EarlyNoteAfterMs = 15000;

        /// <summary>
        /// Write is reached from the watcher thread and from the main thread (through StartupDone),
        /// so the size check, delete and append are serialised on this lock.
        /// </summary>
        private static readonly object LogLock = new object();

        // What is occupying the main thread right now, and the widest thing occupying it during
        // the most recent freeze, so the note says what the program was busy with while it was
        // unresponsive. Empty when nothing was noted.
        private static volatile string doing = "";
        private static volatile string doingDuringFreeze = "";

        // Set by StartupDone(), so a stuck start-up is told apart from a running program.
        private static volatile bool startupDone;

        // Start-ups slower than this are also recorded (the steps and how long they took), so a
        // start-up that drags on with no error shows as what it is, a slow start-up.
        private const int SlowStartMs = 5000;

        // The start-up steps, each with the time since launch.
        private static readonly System.Collections.Generic.List<string> steps = new System.Collections.Generic.List<string>();
        private static volatile string lastStep = "(not started)";

        public static string LogPath {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ObleBex", "freeze-log.txt");
            }
        }


        // The page now shown, named in the notes.
        public static string Page {
            set { page = value ?? ""; }
        }


        // Notes what the main thread is busy with until the returned object is disposed (nested
        // jobs are joined with " > "). From another thread it notes nothing.
        public static IDisposable Doing(string what) {
            // InvokeRequired is only tested once the window has a handle, so before that every
            // call is noted.
            Form shown = window;
            if (shown != null && shown.IsHandleCreated && shown.InvokeRequired) {
                return new Restore(null, nothing: true);   // wrong thread
            }
            string before = doing;
            // Nested calls build a path: Doing("save") inside Doing("Cars") gives "Cars > save",
            // and disposing the inner one restores "Cars".
            doing = string.IsNullOrEmpty(before) ? what : before + " > " + what;
            return new Restore(before);
        }

        private sealed class Restore : IDisposable {
            private readonly string before;
            private bool done;
            /// <summary>
            /// An instance created with nothing set does nothing on Dispose. Otherwise the first
            /// Dispose puts back the text saved when the job started, and later calls are ignored.
            /// </summary>
            public Restore(string before, bool nothing = false) { this.before = before; this.done = nothing; }
            public void Dispose() {
                if (done) return;
                done = true;
                doing = before;
            }
        }


        // Milliseconds since the process started (0 when that can't be read).
        private static long SinceProcessStart() {
            try {
                // Both sides are local clock times. When the start time cannot be read the result
                // is 0, so neither the STILL STARTING note nor the slow start-up line can fire.
                return (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            } catch (InvalidOperationException) {
                return 0;
            }
        }

        // Notes when a stage of starting up finishes, with the time it took from launch.
        public static void Step(string name) {
            // For example, a step reached 2,300 ms after launch is stored as "window made 2.3 s".
            string entry = name + " " + Seconds(SinceProcessStart());
            lock (steps) steps.Add(entry);
            lastStep = name;
        }

        // Marks start-up as finished (only the first call counts); a start-up slower than
        // SlowStartMs gets its step timings written to the log.
        public static void StartupDone() {
            if (startupDone) return;
            // "ready" is recorded before startupDone is set, so it is part of the timing line. A
            // start-up finishing at 6,200 ms logs "slow start-up 6.2 s:  program started 0.4 s,
            // window made 1.1 s,  ready 6.2 s".
            Step("ready");
            startupDone = true;
            long total = SinceProcessStart();
            if (total < SlowStartMs) return;                 // quick: nothing interesting to record
            string all;
            lock (steps) all = string.Join(",  ", steps);
            Write(DateTime.Now, "slow start-up " + Seconds(total) + ":  " + all);
        }


        // Must be called from the main thread, once, before the first window is shown.
        public static void Start(Form form, bool development) {
            // A second call is ignored, so only one filter and one watcher thread ever exist.
            if (window != null) return;
            window = form;
            where = development ? "DEV" : "LIVE";

            // A message filter sees each message the main thread's loop pumps before any control
            // handles it.
            Application.AddMessageFilter(new ClickNoter());

            // Above normal so a busy or stuck main thread cannot keep the watcher from noticing.
            Thread watcher = new Thread(Watch) { IsBackground = true, Name = "FreezeWatch", Priority = ThreadPriority.AboveNormal };
            watcher.Start();
        }


        // Runs for the whole program, on its own thread, and only notes trouble (the log stays empty while the app is fine).
        private static void Watch() {
            // asked is read and written with Interlocked because the BeginInvoke callback clears
            // it on the main thread while this loop reads it, and a 64-bit value is not read
            // atomically on every platform.
            long asked = 0;                 // clock time when the window was last asked; 0 when it has answered
            // reported applies to the current freeze and is reset with each new question;
            // reportedEarly is set once for the whole run.
            bool reported = false;
            bool reportedEarly = false;
            // whatClicked, whichPage and when keep the context captured at the last question, for
            // the STILL FROZEN note.
            string whatClicked = null;
            string whichPage = null;
            DateTime when = DateTime.MinValue;
            Stopwatch clock = Stopwatch.StartNew();   // monotonic, so a clock change cannot fake a freeze

            while (true) {
                Thread.Sleep(500);
                Form current = window;
                if (current == null || current.IsDisposed) return;

                // A start-up still unfinished after EarlyNoteAfterMs is noted once, with the last
                // step it reached.
                if (!startupDone && !reportedEarly && SinceProcessStart() >= EarlyNoteAfterMs) {
                    reportedEarly = true;
                    string early = doing;   // what was being worked on, if anything
                    Write(DateTime.Now, "STILL STARTING after " + Seconds(SinceProcessStart()) + "  last step: " + lastStep + (string.IsNullOrEmpty(early) ? "" : "  doing: " + early));
                }

                // BeginInvoke cannot be used without a handle, so until one exists only the
                // start-up check above runs.
                if (!current.IsHandleCreated) continue;   // still starting; nothing to watch

                long now = clock.ElapsedMilliseconds;
                long sent = Interlocked.Read(ref asked);

                // Zero means the previous question was answered, so a new one is sent; otherwise
                // the loop keeps waiting. At most one question is outstanding at a time.
                if (sent == 0) {
                    // Ask the window a question. The click record is copied now, while it is
                    // still the click that was being answered for.
                    long askedAt = now;
                    string action = lastAction;
                    string onPage = page;
                    DateTime started = DateTime.Now;
                    // doingDuringFreeze is reset to the current job with each question, so a
                    // longer note from an earlier freeze does not carry over.
                    doingDuringFreeze = doing;
                    Interlocked.Exchange(ref asked, askedAt);
                    whatClicked = action;
                    whichPage = onPage;
                    when = started;
                    reported = false;
                    try {
                        current.BeginInvoke((Action)(() => {
                            // This runs on the main thread when it next pumps messages. A question
                            // asked at 10,000 ms and answered at 17,300 ms gives after = 7,300,
                            // logged as "froze 7.3 s" with the time the question was sent. An
                            // answer after 300 ms logs nothing.
                            long after = clock.ElapsedMilliseconds - askedAt;   // stayed frozen at least this long
                            Interlocked.Exchange(ref asked, 0);
                            if (after >= ReportAfterMs) {
                                Write(started, "froze " + Seconds(after) + "  page: " + onPage + "  last click: " + action + DoingText(doingDuringFreeze));
                            }
                        }));
                    } catch (InvalidOperationException) {
                        return;   // window closed between the check and the call
                    }
                    continue;
                }

                // Still waiting for the answer.

                // The widest thing occupying the main thread is what this freeze was about, so
                // keep the longest note seen until the freeze ends.
                string occupied = doing;
                // The longer note wins, ties included, so "Cars > save" replaces "Cars". An empty
                // doing never erases what was already seen.
                if (!string.IsNullOrEmpty(occupied) && occupied.Length >= (doingDuringFreeze ?? "").Length)
                    doingDuringFreeze = occupied;

                // Fires once per freeze: a question sent at 10,000 ms and still waiting at 25,000
                // ms gives "STILL FROZEN after 15.0 s". The note names the current job if one is
                // set, otherwise the widest one seen. A later answer still writes its own "froze"
                // line.
                if (!reported && now - sent >= EarlyNoteAfterMs) {
                    reported = true;
                    Write(when, "STILL FROZEN after " + Seconds(now - sent) + "  page: " + whichPage + "  last click: " + whatClicked + DoingText(string.IsNullOrEmpty(occupied) ? doingDuringFreeze : occupied));
                }
            }
        }


        private static string DoingText(string busy) {
            return string.IsNullOrEmpty(busy) ? "  doing: (nothing noted)" : "  doing: " + busy;
        }


        private static string Seconds(long ms) {
            // Invariant culture keeps the decimal point a dot whatever the Windows region setting,
            // so 7,300 ms gives "7.3 s".
            return (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }


        // Notes left clicks, right clicks, double clicks and the Enter key as they arrive (never
        // what is typed), with what was clicked and the tab path above it. The Windows message
        // numbers: left up = 514, double-click = 515, right up = 517, key down = 256, with the
        // key code (Enter = 13) in the key message's wParam.
        private sealed class ClickNoter : IMessageFilter {
            private const int WM_LBUTTONUP = 514;
            private const int WM_RBUTTONUP = 517;
            private const int WM_LBUTTONDBLCLK = 515;
            private const int WM_KEYDOWN = 256;

            public bool PreFilterMessage(ref Message m) {
                try {
                    if (m.Msg == WM_LBUTTONUP || m.Msg == WM_RBUTTONUP || m.Msg == WM_LBUTTONDBLCLK) {
                        // The control is found from the window handle the message was sent to, and
                        // the cursor position picks out the menu item or tab under it.
                        string what = Describe(Control.FromChildHandle(m.HWnd), Cursor.Position);
                        lastAction = (m.Msg == WM_LBUTTONDBLCLK ? "double-click " : m.Msg == WM_RBUTTONUP ? "right-click " : "")
                                     + what + " at " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    } else if (m.Msg == WM_KEYDOWN && (int)m.WParam == 13) {
                        lastAction = "Enter in " + Describe(Control.FromChildHandle(m.HWnd), Cursor.Position)
                                     + " at " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                } catch (Exception) { }   // never disturb the message being filtered
                return false;
            }
        }


        // What the control is (e.g. menu 'Backup', tab 'Cars', button 'Save', box), with the tab
        // pages above it.
        internal static string Describe(Control control, Point screenPoint) {
            if (control == null) return "(unknown)";

            string what;
            ToolStrip strip = control as ToolStrip;
            // A ToolStrip is one control for all its items, so the item under the cursor is looked
            // up from the click point.
            ToolStripItem item = strip != null ? strip.GetItemAt(strip.PointToClient(screenPoint)) : null;
            if (item != null) {
                what = "menu '" + Clean(item.Text) + "'";
            } else if (control is Button || control is CheckBox || control is RadioButton) {
                what = "button '" + Clean(control.Text) + "'";
            } else if (control is TabControl) {
                TabControl tabs = control as TabControl;
                Point point = tabs.PointToClient(screenPoint);
                int over = -1;
                // The loop stops at the first tab whose header rectangle holds the point; a click
                // beside the headers gives "tabs".
                for (int i = 0; i < tabs.TabCount && over < 0; i++)
                    if (tabs.GetTabRect(i).Contains(point)) over = i;
                what = over >= 0 ? "tab '" + Clean(tabs.TabPages[over].Text) + "'" : "tabs";
            } else if (control is DataGridView) {
                what = "list";
            } else if (control is TextBoxBase || control is ComboBox) {
                what = "box";
            } else {
                // Empty or longer text falls back to the type name alone. Short text is shown in
                // quotes, so a Label reading "Total" gives "Label 'Total'".
                what = string.IsNullOrWhiteSpace(control.Text) || control.Text.Length > 40
                     ? control.GetType().Name
                     : control.GetType().Name + " '" + Clean(control.Text) + "'";
            }

            string path = "";
            // The loop walks outward and prepends each TabPage's text, so outer pages come first.
            // A Save button on page "Cars" inside page "Fleet" gives "Fleet > Cars: button
            // 'Save'".
            for (Control above = control.Parent; above != null; above = above.Parent)
                if (above is TabPage) path = Clean(above.Text) + (path.Length > 0 ? " > " + path : "");

            return (path.Length > 0 ? path + ": " : "") + what;
        }

        private static string Clean(string text) {
            // Ampersands are removed, since they are the mnemonic markers in captions such as
            // "&Save". Line breaks become spaces, so each note stays on one log line.
            return (text ?? "").Replace("&", "").Replace("\r", " ").Replace("\n", " ").Trim();
        }


        private static void Write(DateTime when, string text) {
            try {
                lock (LogLock) {
                    string path = LogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    FileInfo existing = new FileInfo(path);
                    // Once the log is over 1 MiB the whole file is deleted and this note starts a
                    // new one, so old notes are lost rather than trimmed.
                    if (existing.Exists && existing.Length > 1024 * 1024) File.Delete(path);  // keep it small
                    // Each line starts with the event time given by the caller, not the write
                    // time, followed by "DEV" or "LIVE" as set by Start.
                    File.AppendAllText(path,
                        when.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + "  " + where + "  " + text + Environment.NewLine);
                }
            } catch (IOException) {
                // No disk space or the file is locked: skip this note rather than crash the watcher.
            } catch (UnauthorizedAccessException) {
                // No permission to write it: skip this note rather than crash the watcher.
            }
        }
    }
}
