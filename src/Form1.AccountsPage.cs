/*
 * Builds the Accounts page's tabs and, inside it, the tolls tab: a grid of saved tolls filtered by
 * period and billing state, a status line of counts and totals, and a lower panel of account
 * credits that can be booked as expenses. Data comes from the database into the captured lists all
 * and allCredits, in the background on creation and Refresh or directly after an import, and every
 * filter change re-renders from those lists without reading again. Imports read a CSV on a worker
 * task, merge it, then reload. Each time the form is activated with this grid visible, recent CSVs
 * in Downloads are scanned off the UI thread, and the user is offered any file holding tolls or
 * credits not yet saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1
    {
        /// <summary>
        /// Builds the Accounts tabs in display order and wires showReceivableForLease so other code
        /// can jump to the Receivable tab with a prefill.
        /// </summary>
        private void ShowAccountsPage()
        {
            TabControl tabs = CreatePageTabs("Accounts");
            AddTab(tabs, "Lease Due", CreateLeasePaymentsTab);
            // Cleared before the Invoices tab is built, so a callback left from an earlier build
            // of this page is not kept.
            showTodaysInvoices = null;
            AddLateTab(tabs, "Invoices", CreateInvoicesTab);
            // Cleared before the Receivable tab is built and read right after AddTab returns, so
            // fill holds only what this build left there, or null.
            fillReceivableForLease = null;
            TabPage receivable = AddTab(tabs, "Receivable", () => CreateAccountEntryTab('R'));
            Action<ReceivablePrefill> fill = fillReceivableForLease;
            // The callback does nothing when no Receivable tab page came back; it selects that tab
            // first, then applies the prefill only if a fill action was captured.
            showReceivableForLease = prefill =>
            {
                if (receivable == null) return;
                tabs.SelectedTab = receivable;
                fill?.Invoke(prefill);
            };
            AddTab(tabs, "Payment", () => CreateAccountEntryTab('P'));
            // Reset here; CreateTollsTab assigns it again when the Tolls tab is built.
            showTolls = null;
            AddLateTab(tabs, "Tolls", CreateTollsTab);
            AddTab(tabs, "Summary", CreateAccountsReportTab);
            ShowPage(tabs);
        }

        /// <summary>
        /// Every handler and the render step share the local lists all and allCredits, which are
        /// replaced as whole lists on each load and never edited in place.
        /// </summary>
        private Control CreateTollsTab()
        {
            // Amounts in the status text are formatted with this fixed culture, so they read in
            // dollars whatever the machine's culture is.
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");

            Button importButton = CreateActionButton("Import I-PASS File");
            importButton.Size = new Size(180, 32);
            importButton.BackColor = Color.FromArgb(46, 125, 50);   // importing is the everyday button

            Button refreshButton = CreateActionButton("Refresh");
            refreshButton.Size = new Size(100, 32);

            Button generateButton = CreateActionButton("Toll Statements");
            generateButton.Size = new Size(160, 32);

            Button ipassButton = CreateActionButton("Open I-PASS");
            ipassButton.Size = new Size(130, 32);
            ipassButton.BackColor = Color.FromArgb(21, 101, 192);   // it goes out to a web page

            foreach (Button button in new[] { ipassButton, importButton, refreshButton, generateButton })
            {
                button.Margin = new Padding(0, 3, 10, 0);
            }

            ComboBox showBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 210, Margin = new Padding(0, 6, 10, 0) };
            showBox.Items.AddRange(new object[] { "All tolls", "Waiting for the next invoice", "Lease ended, not billed", "Can't be billed (see Billing)", "Billed to drivers" });
            showBox.SelectedIndex = 0;

            ComboBox periodBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 150, Margin = new Padding(0, 6, 10, 0) };
            periodBox.Items.AddRange(new object[] { "Last week", "Last 2 weeks", "Last month", "All dates" });
            periodBox.SelectedIndex = 2;

            Label status = new Label { Dock = DockStyle.Top, Height = 26, AutoEllipsis = true, Font = new Font("Segoe UI", 10F), Padding = new Padding(11, 2, 8, 0), BackColor = WorkspaceBackColor };

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 2, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            toolbar.Controls.Add(ipassButton);
            toolbar.Controls.Add(importButton);
            toolbar.Controls.Add(refreshButton);
            toolbar.Controls.Add(generateButton);
            toolbar.Controls.Add(showBox);
            toolbar.Controls.Add(periodBox);

            ToolTip help = new ToolTip();
            help.SetToolTip(importButton, "Read the I-PASS file you download each week (CSV): saves the new tolls and the money added to I-PASS.\r\nTolls and credits already saved are skipped, so the same file can be imported again.");
            help.SetToolTip(ipassButton, "Open the I-PASS website in your browser. Sign in there yourself and download the toll file (CSV):\r\nwhen you come back to this tab, the new file in your Downloads folder is found and you're asked to import it.");
            help.SetToolTip(showBox, "Which tolls to list.\r\n\"Lease ended\": tolls of drivers who have left. Their leases get no more invoices, so to charge one,\r\nadd it to the driver's last invoice (Invoices > Adjust).");
            help.SetToolTip(periodBox, "How far back the list goes. The totals, billing and Toll Statements always use every toll.");
            help.SetToolTip(generateButton, "Make a PDF of the tolls for each car and the driver who had it (date and time, plate, place, amount, total).\r\nAll statements are saved in the Tolls folder, named with the driver's name and the plate.");

            DataGridView grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.Columns.Add("TollId", "ID");
            grid.Columns.Add("TollDateTime", "Toll date and time");
            grid.Columns.Add("Place", "Place");
            grid.Columns.Add("PlateNumber", "Plate (file)");
            grid.Columns.Add("IpassNumber", "I-PASS tag");
            grid.Columns.Add("Car", "Car");
            grid.Columns.Add("Driver", "Driver");
            grid.Columns.Add("AmountCharged", "Amount");
            grid.Columns.Add("Billing", "Billing");
            grid.Columns.Add("TypeOfToll", "Type of toll");
            grid.Columns.Add("ChargeDateTime", "Charged on");
            grid.Columns.Add("TransactionId", "Transaction ID");
            grid.Columns["TollDateTime"].DefaultCellStyle.Format = "g";
            grid.Columns["ChargeDateTime"].DefaultCellStyle.Format = "g";
            grid.Columns["AmountCharged"].DefaultCellStyle.Format = "C2";
            grid.Columns["AmountCharged"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["Driver"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // The panel hands back its own list-display action through the out parameter, so each
            // load below can push the credits into it.
            Control credits = CreateTollCreditsPanel(out Action<List<TollCredit>> showCredits);

            List<Toll> all = new List<Toll>();
            List<TollCredit> allCredits = new List<TollCredit>();
            bool loaded = false;

            // Each predicate asks the toll itself against today's date, so a row's state can
            // change from one day to the next without new data.
            Func<Toll, bool> waits = t => t.IsWaiting(DateTime.Today);
            Func<Toll, bool> leftOver = t => t.IsLeftOver(DateTime.Today);
            Func<Toll, bool> cantBill = t => CantBill(t, waits, leftOver);
            Func<Toll, string> billing = t => BillingNote(t, waits, leftOver, us);

            DataGridViewCellStyle waitingStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(255, 248, 225) };    // soft yellow: nothing charged yet
            DataGridViewCellStyle leftOverStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(236, 239, 241) };   // grey: leases ended
            DataGridViewCellStyle cantBillStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(255, 235, 238) };   // pink: needs looking at

            // Rebuilds the grid and status line from all, using the two combo boxes; it reads
            // nothing from the database.
            Action render = () =>
            {
                // DateTime.MinValue, left for "All dates", lets every toll through; the first
                // choice counts today plus the 6 days before it, 7 days in all, and the second 14.
                DateTime from = DateTime.MinValue;
                if (periodBox.SelectedIndex == 0) from = DateTime.Today.AddDays(-6);
                if (periodBox.SelectedIndex == 1) from = DateTime.Today.AddDays(-13);
                if (periodBox.SelectedIndex == 2) from = DateTime.Today.AddMonths(-1);

                List<Toll> shown = all.Where(t => t.TollDateTime.Date >= from).ToList();
                // "Billed to drivers" is whatever is not waiting, not left over and billable, so
                // it is the rest of the first three filters.
                Func<Toll, bool> show = showBox.SelectedIndex == 1 ? waits
                                      : showBox.SelectedIndex == 2 ? leftOver
                                      : showBox.SelectedIndex == 3 ? cantBill
                                      : showBox.SelectedIndex == 4 ? (Func<Toll, bool>)(t => !waits(t) && !leftOver(t) && !cantBill(t))
                                      : (Func<Toll, bool>)(t => true);
                shown = shown.Where(show).ToList();

                // grid.Rows.Add returns the new row's index, so this map ties each row index back
                // to its toll for the colouring pass.
                Dictionary<int, Toll> rows = new Dictionary<int, Toll>();
                grid.Rows.Clear();
                foreach (Toll toll in shown)
                {
                    rows.Add(grid.Rows.Add(toll.TollId,
                                           toll.TollDateTime,
                                           toll.Place,
                                           toll.PlateNumber,
                                           toll.IpassNumber,
                                           toll.CarText,
                                           toll.DriverName,
                                           toll.AmountCharged,
                                           billing(toll),
                                           toll.TypeOfToll,
                                           toll.ChargeDateTime,
                                           toll.TransactionId), toll);
                }

                List<Toll> waiting = shown.Where(waits).ToList();
                List<Toll> ended = shown.Where(leftOver).ToList();
                List<Toll> noDriver = shown.Where(cantBill).ToList();
                // A row gets one colour only, checked in this order, so a toll that is both
                // waiting and left over shows as waiting.
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    if (!rows.TryGetValue(i, out Toll toll)) continue;
                    if (waits(toll))
                        grid.Rows[i].DefaultCellStyle = waitingStyle;
                    else if (leftOver(toll))
                        grid.Rows[i].DefaultCellStyle = leftOverStyle;
                    else if (cantBill(toll))
                        grid.Rows[i].DefaultCellStyle = cantBillStyle;
                }

                // Counts and sums come from the shown list, so they follow both filters; for
                // example 3 shown tolls of 7.50 dollars with one waiting at 2.50 give "3 tolls,
                // total $7.50  -  1 waiting for the next invoice ($2.50)".
                string text = shown.Count + (shown.Count == 1 ? " toll" : " tolls") + ", total " + shown.Sum(t => t.AmountCharged).ToString("C2", us);
                if (waiting.Count > 0) text += "  -  " + waiting.Count + " waiting for the next invoice (" + waiting.Sum(t => t.AmountCharged).ToString("C2", us) + ")";
                if (ended.Count > 0) text += "  -  " + ended.Count + " for drivers who left (" + ended.Sum(t => t.AmountCharged).ToString("C2", us) + ")";
                if (noDriver.Count > 0) text += "  -  " + noDriver.Count + " can't be billed (" + noDriver.Sum(t => t.AmountCharged).ToString("C2", us) + ")";
                status.Text = text;
            };

            showBox.SelectedIndexChanged += (s, e) => render();
            periodBox.SelectedIndexChanged += (s, e) => render();
            // Picks the given Show choice over all dates; render is called again because setting
            // an index that is already chosen raises no change event.
            showTolls = choice => { showBox.SelectedIndex = choice; periodBox.SelectedIndex = 3; render(); };

            // Counts loads begun; the Downloads check waits until this is above zero.
            int readings = 0;
            // Reads on the calling thread; used after an import, whose continuation already runs
            // on the UI thread.
            Action load = () =>
            {
                readings++;
                all = Tolls.GetAll();
                allCredits = Tolls.GetCredits();
                showCredits(allCredits);
                render();
            };

            // The outer function does the reads inside LoadInBackground; the action it returns is
            // what stores the lists, shows credits and renders.
            Func<Task> loadInBackground = () => LoadInBackground(grid, () =>
            {
                readings++;
                Tolls.Match();
                List<Toll> tolls = Tolls.GetAll();
                List<TollCredit> creditList = Tolls.GetCredits();
                return () =>
                {
                    all = tolls;
                    allCredits = creditList;
                    showCredits(creditList);
                    render();
                    return "";
                };
            });

            refreshButton.Click += (s, e) => loadInBackground();
            generateButton.Click += (s, e) =>
            {
                // Needed before ChooseTollPeriod, whose Min and Max throw on an empty list.
                if (all.Count == 0)
                {
                    MessageBox.Show("There are no tolls saved yet. Import an I-PASS file first.", "Toll Statements", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!ChooseTollPeriod(all, out DateTime fromDate, out DateTime toDate)) return;
                string folder = TollsFolder();
                CompanyInfo company = null;
                // If the company details can't be read, company stays null and is passed that way.
                TryDbOperation("Load company details", () => company = LoadCompanyInfo());
                try
                {
                    // WriteAll writes one statement per car and driver and returns their paths.
                    int made = TollStatementPdf.WriteAll(folder, fromDate, toDate, all, company).Count;
                    // The message total covers every saved toll in the chosen days, compared by
                    // date as WriteAll does, not only the filtered grid.
                    string tolled = all.Where(t => t.TollDateTime.Date >= fromDate.Date && t.TollDateTime.Date <= toDate.Date).Sum(t => t.AmountCharged).ToString("C2", us);
                    MessageBox.Show(made > 0
                                        ? "Statements saved for " + made + (made == 1 ? " car" : " cars") + " - tolls of " + tolled + " - in:" + Environment.NewLine + folder
                                          + Environment.NewLine + Environment.NewLine + "Print them or email them to the drivers."
                                        : "There are no tolls passed on that period (" + tolled + ").",
                                    "Toll Statements", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
                {
                    MessageBox.Show("The statements could not be made:" + Environment.NewLine + ex.Message, "Toll Statements", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // The import button stays disabled while reading and merging, which also stops the
            // Downloads check from offering another file meanwhile.
            Action<string> importFile = path =>
            {
                importButton.Enabled = false;
                // Reading and merging run on a pool thread; the continuation is scheduled on the
                // UI context, so the button, message boxes and load run on the UI thread.
                Task.Factory.StartNew(() =>
                {
                    IpassFile.Read(path, out List<Toll> tolls, out List<TollCredit> fileCredits);
                    int added = Tolls.AddTolls(tolls);
                    int creditsAdded = Tolls.AddCredits(fileCredits);
                    Tolls.Match();
                    return new { Added = added, AlreadyImported = tolls.Count - added, CreditsAdded = creditsAdded, CreditsAlreadyImported = fileCredits.Count - creditsAdded };
                }).ContinueWith(task =>
                {
                    importButton.Enabled = true;
                    if (task.Exception != null)
                    {
                        // task.Exception is an AggregateException; GetBaseException gives the
                        // error that failed the read or merge.
                        MessageBox.Show("The file could not be read:" + Environment.NewLine + task.Exception.GetBaseException().Message, "Import I-PASS File", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    var merged = task.Result;

                    string message = "Tolls: " + merged.Added + " new, " + merged.AlreadyImported + " already saved." + Environment.NewLine
                                   + "Money added to I-PASS: " + merged.CreditsAdded + " new, " + merged.CreditsAlreadyImported + " already saved.";
                    MessageBox.Show(message, "Import I-PASS File", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Reloads both lists so the grid and the credits panel show what the merge
                    // saved.
                    load();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };

            importButton.Click += (s, e) =>
            {
                using (OpenFileDialog picker = new OpenFileDialog())
                {
                    picker.Title = "Import I-PASS File";
                    picker.Filter = "I-PASS or toll file (CSV)|*.csv|All files (*.*)|*.*";

                    string downloads = DownloadsFolder();
                    // Downloads is used as the starting folder only when it exists; otherwise the
                    // dialog keeps its own default.
                    if (Directory.Exists(downloads)) picker.InitialDirectory = downloads;
                    if (picker.ShowDialog(this) == DialogResult.OK)
                        importFile(picker.FileName);
                }
            };

            ipassButton.Click += (s, e) =>
            {
                string website = IpassWebsite();
                try
                {
                    // Starting a web address through the shell opens it in the default browser; a
                    // missing handler surfaces as one of the two caught exceptions.
                    Process.Start(website);
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                {
                    MessageBox.Show("The I-PASS website couldn't be opened:" + Environment.NewLine + website
                                    + Environment.NewLine + Environment.NewLine + ex.Message, "Open I-PASS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Go out to I-PASS, come back, and the week's file is usually already sitting in Downloads.
            Func<bool> onScreen = () => IsHandleCreated && !IsDisposed && grid.FindForm() == this && grid.IsHandleCreated && !grid.IsDisposed && grid.Visible;

            // Stops a second scan from starting while one is awaiting the worker or showing its
            // question, since activation can fire again meanwhile.
            bool looking = false;
            Func<Task> lookInDownloads = async () =>
            {
                // Skipped while an import runs, when the tab is not on screen, or before the first
                // load has begun, because the saved lists would still be empty.
                if (looking || !importButton.Enabled || !onScreen() || readings == 0) return;
                looking = true;
                try
                {
                    // The current lists are copied to locals before going to the worker, so it
                    // keeps working on the same lists even if a load replaces all meanwhile.
                    List<Toll> saved = all;
                    List<TollCredit> savedCredits = allCredits;
                    NewTollFile found = await Task.Run(() => FindNewTollFile(saved, savedCredits));
                    // Checked again after the await, since an import may have started or the tab
                    // been left while the scan ran.
                    if (found == null || !importButton.Enabled || !onScreen()) return;
                    // Marked as seen before asking, so answering No is not followed by the same
                    // question on the next activation.
                    tollFilesSeen.Add(found.Key);

                    DialogResult ask = MessageBox.Show("A new file was just downloaded to the Downloads folder:" + Environment.NewLine
                                                       + found.File.Name + Environment.NewLine + Environment.NewLine
                                                       + "Import it?", "Import I-PASS File", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ask == DialogResult.Yes)
                        importFile(found.File.FullName);
                }
                finally
                {
                    looking = false;
                }
            };
            // The async lambda's Task is discarded; the handler stays on the form, and onScreen
            // limits it to when this tab's grid is visible.
            EventHandler cameBack = (s, e) => lookInDownloads();
            Activated += cameBack;

            Panel workspace = new Panel { Dock = DockStyle.Fill };
            // With docking, the control added last sits at the edge first, so the toolbar is on
            // top, the status line under it, and the grid fills the rest.
            workspace.Controls.Add(grid);
            workspace.Controls.Add(status);
            workspace.Controls.Add(toolbar);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = WorkspaceBackColor };
            split.Panel1.Controls.Add(workspace);
            split.Panel2.Controls.Add(credits);
            split.HandleCreated += (s, e) =>
            {
                // Leaves about 195 pixels for the credits panel; if the split is too small for
                // that, the assignment throws and the default split stays.
                try { split.SplitterDistance = split.Height - 195; } catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentOutOfRangeException) { }
            };

            Action reload = () => { loaded = true; loadInBackground(); };

            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            // Kept in the page's Tag so code that holds the page can reload it.
            page.Tag = reload;
            page.Controls.Add(split);
            // Starts the first background load as the tab is built.
            reload();

            return page;
        }

        /// <summary>
        /// Runs on a worker thread and returns the newest recent CSV that has a toll or credit not
        /// yet saved, or null; files found to hold nothing new are added to tollFilesSeen.
        /// </summary>
        private NewTollFile FindNewTollFile(List<Toll> saved, List<TollCredit> savedCredits)
        {
            string downloads = DownloadsFolder();
            if (!Directory.Exists(downloads)) return null;

            // The key joins the full path and the last-write time, so a file saved again under the
            // same name gets a new key and is checked again.
            Func<FileInfo, string> keyOf = f => f.FullName + "|" + f.LastWriteTimeUtc.Ticks;
            // Only the 10 newest CSVs not yet seen are read, newest first.
            List<FileInfo> recent = new DirectoryInfo(downloads).GetFiles("*.csv")
                                                                .Where(f => !tollFilesSeen.Contains(keyOf(f)))
                                                                .OrderByDescending(f => f.LastWriteTime).Take(10).ToList();

            // The ID sets are built lazily, only once some file has been read without error.
            HashSet<string> savedIds = null;
            HashSet<string> savedTransactions = null;
            Action collectIds = () =>
            {
                savedIds = new HashSet<string>(saved.Select(t => t.TransactionId ?? ""));
                savedTransactions = new HashSet<string>(savedCredits.Select(c => c.TransactionId).Where(id => id != ""));
            };
            bool reloaded = false;

            foreach (FileInfo file in recent)
            {
                List<Toll> tolls;
                List<TollCredit> credits;
                try
                {
                    IpassFile.Read(file.FullName, out tolls, out credits);
                }
                catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    tollFilesSeen.Add(keyOf(file));   // a half-written or unrelated file: don't keep checking it
                    continue;
                }
                if (savedIds == null) collectIds();

                // A file counts as new when any toll or credit transaction ID is missing from the
                // saved sets.
                Func<bool> hasNew = () => UnsavedTolls(tolls, savedIds).Count > 0
                                          || credits.Any(c => !savedTransactions.Contains(c.TransactionId));

                // What was passed in may be out of date: check once more with what is saved now.
                if (hasNew() && !reloaded)
                {
                    reloaded = true;
                    saved = Db.Tolls.GetAll();
                    savedCredits = Db.Tolls.GetCredits();
                    collectIds();
                }
                // The returned file carries only its unsaved tolls and a count of its unsaved
                // credits.
                if (hasNew())
                    return new NewTollFile { File = file, Key = keyOf(file), Tolls = UnsavedTolls(tolls, savedIds), Credits = credits.Count(c => !savedTransactions.Contains(c.TransactionId)) };

                // Checked against current data and holding nothing new, so it is skipped on later
                // scans until it changes.
                tollFilesSeen.Add(keyOf(file));
            }
            return null;
        }

        // The Downloads folder the current Windows user is working in, located properly:
        // one profile can have its Downloads somewhere else, and then %USERPROFILE%\Downloads is wrong.
        private static string DownloadsFolder()
        {
            // Any failure to read the registry value, or an empty value, falls back to Downloads
            // under the user profile.
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    // A missing key leaves key null, and the null-conditional call then gives
                    // null.
                    string value = key?.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;   // Downloads
                    if (!string.IsNullOrWhiteSpace(value))
                        return Environment.ExpandEnvironmentVariables(value);
                }
            }
            catch (System.Security.SecurityException) { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        private static string TollsFolder()
        {
            // The TollsFolder app setting wins when it is set; otherwise a default path under the
            // user's profile is used.
            string configured = System.Configuration.ConfigurationManager.AppSettings["TollsFolder"];
            if (string.IsNullOrWhiteSpace(configured))
                configured = @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Tolls";
            // Variables are expanded, then GetFullPath makes the path absolute.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
        }

        // From / To: the saved tolls run from the first to the last one, and the default
        // is the newest week, with two buttons for a jump.
        private bool ChooseTollPeriod(List<Toll> tolls, out DateTime from, out DateTime to)
        {
            // Min and Max throw on an empty list, so callers must pass at least one toll; only the
            // date parts are kept.
            DateTime first = tolls.Min(t => t.TollDateTime).Date;
            DateTime last = tolls.Max(t => t.TollDateTime).Date;
            Font font = new Font("Segoe UI", 10F);

            using (Form dialog = new Form { Text = "Toll Statements", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                                            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(440, 200), Font = font })
            {
                Label info = new Label { Text = "Make a statement for each car and the driver who had it, with the tolls passed on these days.\r\nTolls saved: "
                                              + first.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " to " + last.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + ".",
                                         Location = new Point(14, 12), Size = new Size(412, 44) };

                Label fromLabel = new Label { Text = "From", Location = new Point(14, 72), AutoSize = true };
                // The default From is 6 days before the last toll, 7 days in all, but never before
                // the first: with the last toll on day 20 it is day 14, and with the first toll on
                // day 17 it is day 17.
                DateTimePicker fromPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(64, 68), Width = 130, Value = last.AddDays(-6) < first ? first : last.AddDays(-6) };
                Label toLabel = new Label { Text = "To", Location = new Point(214, 72), AutoSize = true };
                DateTimePicker toPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(244, 68), Width = 130, Value = last };

                Button week = new Button { Text = "Last 7 days", Location = new Point(64, 108), Size = new Size(130, 30) };
                Button all = new Button { Text = "All tolls", Location = new Point(244, 108), Size = new Size(130, 30) };
                week.Click += (s, e) => { fromPicker.Value = last.AddDays(-6) < first ? first : last.AddDays(-6); toPicker.Value = last; };
                all.Click += (s, e) => { fromPicker.Value = first; toPicker.Value = last; };

                // This button's DialogResult closes the dialog with OK, so ShowDialog below
                // returns that result.
                Button ok = new Button { Text = "Make Statements", DialogResult = DialogResult.OK, Location = new Point(196, 156), Size = new Size(140, 32) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(344, 156), Size = new Size(82, 32) };
                dialog.Controls.AddRange(new Control[] { info, fromLabel, fromPicker, toLabel, toPicker, week, all, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;

                // Both outputs get a value before the dialog so they are assigned on the Cancel
                // path.
                to = from = DateTime.MinValue;
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                from = fromPicker.Value.Date;
                to = toPicker.Value.Date;
                // A reversed range is swapped rather than refused, so From after To still gives a
                // valid period.
                if (to < from)
                {
                    DateTime back = from;
                    from = to;
                    to = back;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the credits panel and, through show, the action that fills it; the panel reads
        /// nothing itself until show is called or the add button is used.
        /// </summary>
        private Control CreateTollCreditsPanel(out Action<List<TollCredit>> show)
        {
            Label title = new Label { Text = "Money added to I-PASS (your expenses)", AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(4, 9, 14, 0) };
            Button addButton = CreateActionButton("Add to Expenses");
            addButton.Size = new Size(160, 32);
            addButton.Margin = new Padding(0, 3, 10, 0);
            Label status = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(84, 110, 122), Margin = new Padding(4, 9, 8, 0) };

            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 2, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            bar.Controls.Add(title);
            bar.Controls.Add(addButton);
            bar.Controls.Add(status);

            DataGridView grid = CreateGrid();
            grid.MultiSelect = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("CreditId", "ID");
            grid.Columns.Add("Date", "Date and time");
            grid.Columns.Add("Amount", "Amount");
            grid.Columns.Add("Type", "Type");
            grid.Columns.Add("Transaction", "Transaction ID");
            grid.Columns.Add("Expenses", "In expenses");
            grid.Columns["Date"].DefaultCellStyle.Format = "g";
            grid.Columns["Amount"].DefaultCellStyle.Format = "C2";
            grid.Columns["Amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["Amount"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            ToolTip help = new ToolTip();
            help.SetToolTip(addButton, "Put the selected credits into the expenses (Accounts > Payment). With nothing selected: all credits not in the expenses yet.");

            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            // Maps credit IDs to the credits now listed; each row's Tag holds the same ID, so
            // selected rows map back to their credits.
            Dictionary<int, TollCredit> shown = new Dictionary<int, TollCredit>();

            Action<List<TollCredit>> showList = list =>
            {
                grid.Rows.Clear();
                shown.Clear();
                foreach (TollCredit credit in list)
                {
                    // The indexer, unlike Add, overwrites on a repeated ID instead of throwing.
                    shown[credit.CreditId] = credit;
                    int row = grid.Rows.Add(credit.CreditId,
                                            credit.CreditDateTime,
                                            credit.Amount,
                                            credit.CreditType,
                                            credit.TransactionId,
                                            credit.AccountEntryId == null ? "No" : "Yes (payment " + credit.AccountEntryId + ")");
                    grid.Rows[row].Tag = credit.CreditId;
                    if (credit.AccountEntryId == null)
                        grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 225);   // soft yellow: not in the expenses yet
                }

                List<TollCredit> notYet = list.Where(c => c.AccountEntryId == null).ToList();
                // The totals cover the whole list given, and the unbooked part is added only when
                // some credit has no account entry.
                status.Text = list.Count + (list.Count == 1 ? " credit" : " credits") + ", total "
                              + list.Sum(c => c.Amount).ToString("C2", us)
                              + (notYet.Count > 0 ? "  -  " + notYet.Count + " not in expenses yet (" + notYet.Sum(c => c.Amount).ToString("C2", us) + ")" : "");
            };
            show = showList;

            addButton.Click += (s, e) =>
            {
                // Rows without an int Tag are ignored, so only rows made by showList count.
                List<TollCredit> selected = grid.SelectedRows.Cast<DataGridViewRow>()
                                                .Where(r => r.Tag is int)
                                                .Select(r => shown[(int)r.Tag])
                                                .ToList();
                // With nothing selected every listed credit is taken; either way, credits already
                // linked to an account entry are dropped.
                List<TollCredit> pending = (selected.Count > 0 ? selected : shown.Values.ToList())
                                           .Where(c => c.AccountEntryId == null).ToList();
                if (pending.Count == 0)
                {
                    MessageBox.Show(selected.Count > 0 ? "The selected credits are already in the expenses." : "All credits are already in the expenses.",
                                    "Add to Expenses", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                AddTollCreditsToExpenses(pending, true);

                List<TollCredit> latest = null;
                // Only the credits are read again, and the list is redrawn only when
                // TryDbOperation reports success; otherwise it stays as shown before.
                if (TryDbOperation("Load I-PASS credits", () => latest = Tolls.GetCredits()))
                    showList(latest);
            };

            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            // The grid is added before the bar, so the top-docked bar keeps the top edge and the
            // grid fills the rest.
            panel.Controls.Add(grid);
            panel.Controls.Add(bar);
            return panel;
        }
    }
}
