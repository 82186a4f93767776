/*
 * Builds the lease-rates tab and the lease-archive prompts and dialog, and holds the user-rights
 * checks. The Read button loads the leases, cars and drivers, finds each lease's signed copy and
 * reads its weekly rate. It lists every lease with its outcome and keeps each differing rate in a
 * dictionary shared with the Update button, which writes only ticked rows whose rate is still
 * there. The archive code asks at most once a month: LeaseArchiveDueThisMonth counts and records
 * the question, then AskToArchiveOldLeases confirms and moves the leases. A modal dialog browses,
 * searches, restores or archives on demand, and calls back so the caller can refresh. The
 * permission helpers decide from the logged-in server user, and a lenient e-mail check closes the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns a filled panel and keeps no fields. The grid, the readRates dictionary and the
        /// buttons are shared only through the closures below, so each call builds an independent
        /// tab with its own state.
        /// </summary>
        private Control CreateLeaseRatesTab()
        {
            Label heading = new Label
            {
                Text = "Lease rates from the signed leases",
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150),
                Margin = new Padding(4, 8, 4, 2)
            };
            Label description = new Label
            {
                Text = "Reads the \"Weekly Lease Payment\" from each lease's signed copy in the driver's folder and compares it with the rate on file.\r\nLeases whose rates differ are ticked. Check the list, untick any you don't want changed, then click Update Rates.",
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 0, 4, 6)
            };
            CheckBox currentOnly = new CheckBox
            {
                Text = "Only leases that haven't ended",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(4, 10, 16, 4)
            };
            Button readButton = CreateActionButton("Read Signed Leases");
            readButton.Size = new Size(190, 34);
            readButton.Margin = new Padding(4, 2, 10, 2);
            Button updateButton = CreateActionButton("Update Rates");
            updateButton.Size = new Size(150, 34);
            updateButton.Margin = new Padding(4, 2, 10, 2);
            updateButton.Enabled = false;
            Label status = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(46, 125, 50),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(4, 10, 4, 4)
            };
            FlowLayoutPanel header = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(14, 6, 14, 6),
                BackColor = WorkspaceBackColor
            };
            FlowLayoutPanel buttonRow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0)
            };
            buttonRow.Controls.Add(currentOnly);
            buttonRow.Controls.Add(readButton);
            buttonRow.Controls.Add(updateButton);
            buttonRow.Controls.Add(status);
            header.Controls.Add(heading);
            header.Controls.Add(description);
            header.Controls.Add(buttonRow);

            // Only the Update checkbox column is left editable by the loop below, so the grid as a
            // whole must not be read-only.
            DataGridView grid = CreateGrid();
            grid.ReadOnly = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("LeaseId", "Lease ID");
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Update", HeaderText = "Update" });
            grid.Columns.Add("Driver", "Driver");
            grid.Columns.Add("Car", "Car");
            grid.Columns.Add("RateNow", "Rate on file");
            grid.Columns.Add("RateSigned", "Rate on signed lease");
            grid.Columns.Add("Result", "Result");
            grid.Columns.Add("File", "Signed lease file");
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Every column but Update is locked, so the user can tick or untick rows but never
                // edit rates, names or file names.
                column.ReadOnly = column.Name != "Update";
            }
            grid.Columns["RateNow"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["RateSigned"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["RateSigned"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // The rates read from the leases this run, lease id -> rate.
            Dictionary<int, decimal> readRates = new Dictionary<int, decimal>();

            // Counts only cells whose value is a boxed true. New or never-set cells hold null and
            // are not counted.
            Func<int> ticked = () => grid.Rows.Cast<DataGridViewRow>()
                .Count(r => r.Cells["Update"].Value is bool && (bool)r.Cells["Update"].Value);
            Action showTicked = () => updateButton.Enabled = ticked() > 0;

            // A checkbox edit normally stays uncommitted until the cell loses focus, so
            // CellValueChanged would not fire on the click. Committing on the dirty state lets the
            // Update button enable or disable at once.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Update")
                {
                    showTicked();
                }
            };
            // The File cell shows only the file name. The full path lives in the cell's Tag, and
            // this handler opens it with the shell's associated program.
            grid.CellContentDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "File")
                {
                    return;
                }
                string path = grid.Rows[e.RowIndex].Cells["File"].Tag as string;
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        // A Win32Exception, such as one from a file type with no associated
                        // program, is swallowed so a double-click never breaks the screen.
                        Process.Start(path);
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }
                }
            };

            readButton.Click += delegate
            {
                List<LeaseListRow> leases = null;
                List<LeaseCar> cars = null;
                List<LeaseDriver> drivers = null;
                Documents.LeaseDocuments docs = null;
                // All lookups run inside TryDbOperation. If it reports failure the handler returns
                // before touching the grid, leaving the previous results in place.
                if (!TryDbOperation("Load leases", delegate
                {
                    docs = LeaseDocs;
                    leases = Leases.GetLeases();
                    cars = Leases.GetCars();
                    drivers = Leases.GetDrivers();
                }))
                {
                    return;
                }
                if (currentOnly.Checked)
                {
                    // The comparison is by date only, so a lease ending today still counts as not
                    // ended.
                    leases = leases.Where(r => r.Lease.EndDate.Date >= DateTime.Today).ToList();
                }
                List<Tuple<LeaseListRow, string>> found = new List<Tuple<LeaseListRow, string>>();
                int missing = 0;
                foreach (LeaseListRow row in leases)
                {
                    // The car or driver can be null when no id matches, and it is passed on to
                    // FindSignedCopy as it is. Leases with no signed copy are only counted in
                    // missing, for the final status.
                    LeaseCar car = cars.FirstOrDefault(c => c.CarId == row.Lease.CarId);
                    LeaseDriver driver = drivers.FirstOrDefault(d => d.DriverId == row.Lease.DriverId);
                    string file = docs.FindSignedCopy(row.Lease, car, driver);
                    if (file == null)
                    {
                        missing++;
                        continue;
                    }
                    found.Add(Tuple.Create(row, file));
                }
                // The grid and readRates are cleared before any reading, so rates from an earlier
                // run can never be written by a later Update click.
                grid.Rows.Clear();
                readRates.Clear();
                updateButton.Enabled = false;
                if (found.Count == 0)
                {
                    status.Text = "No signed leases found (" + leases.Count + " leases looked at)."
                        + " Save them on the Lease page: double-click a lease, then Scan Signed Lease.";
                    return;
                }
                // The loop runs on the UI thread. The button is disabled and the wait cursor set,
                // and the finally block restores both even if an exception escapes the loop.
                readButton.Enabled = false;
                Cursor = Cursors.WaitCursor;
                int changed = 0, same = 0, unreadable = 0;
                try
                {
                    for (int i = 0; i < found.Count; i++)
                    {
                        Lease lease = found[i].Item1.Lease;
                        string file = found[i].Item2;
                        status.Text = "Reading signed lease " + (i + 1) + " of " + found.Count + "…";
                        // The window does not pump messages during the loop, so the status label
                        // and later the grid are repainted by hand to show progress.
                        status.Refresh();
                        decimal? rateOnLease = null;
                        string readText = null;
                        string readMessage = null;
                        try
                        {
                            // The current rate is passed along with the file, and readText
                            // receives the text the reader matched, for the tooltip. Only the four
                            // listed exception types become a row message. Any other exception
                            // leaves the loop with the rows read so far.
                            rateOnLease = LeaseRateReader.Read(file, lease.LeaseRate, out readText);
                        }
                        catch (Exception exception) when (exception is TicketReaderException
                            || exception is IOException || exception is UnauthorizedAccessException
                            || exception is InvalidDataException)
                        {
                            readMessage = exception.Message;
                        }
                        // Each lease gets one of three outcomes. For example, with 250 on file and
                        // 275 read, it is Different, ticked, and readRates gets 275. A decimal
                        // 250.00 equals 250, so it is Same. A null rate is unreadable and shows
                        // the exception message when there is one.
                        bool update = false;
                        string result;
                        if (!rateOnLease.HasValue)
                        {
                            result = readMessage ?? "Couldn't find the weekly rate on it";
                            unreadable++;
                        }
                        else if (rateOnLease.Value == lease.LeaseRate)
                        {
                            result = "Same";
                            same++;
                        }
                        else
                        {
                            result = "Different";
                            update = true;
                            changed++;
                            readRates[lease.LeaseId] = rateOnLease.Value;
                        }
                        // The values must follow the column order set above: LeaseId, Update,
                        // Driver, Car, RateNow, RateSigned, Result, File. The signed rate is left
                        // blank when nothing was read.
                        int index = grid.Rows.Add(new object[]
                        {
                            lease.LeaseId, update, found[i].Item1.DriverText, found[i].Item1.CarText,
                            Money(lease.LeaseRate), rateOnLease.HasValue ? Money(rateOnLease.Value) : "",
                            result, Path.GetFileName(file)
                        });
                        DataGridViewRow row = grid.Rows[index];
                        // The row Tag holds the lease id as an int. The Update handler needs this
                        // int, together with a readRates entry, before it writes anything.
                        row.Tag = lease.LeaseId;
                        row.Cells["File"].Tag = file;
                        row.Cells["File"].ToolTipText = file + "\r\nDouble-click to open it."
                            + (readText != null ? "\r\nRead: \"" + readText + "\"" : "");
                        // Rows that are Same or unreadable have nothing to write, so their
                        // checkbox is locked and unticked.
                        if (!update)
                        {
                            row.Cells["Update"].ReadOnly = true;
                        }
                        // One highlight colour marks rows to update, another marks unreadable
                        // ones, and rows that match stay white.
                        row.DefaultCellStyle.BackColor = update ? Color.FromArgb(255, 243, 205)
                            : !rateOnLease.HasValue ? Color.FromArgb(253, 226, 226) : Color.White;
                        grid.Refresh();
                    }
                }
                finally
                {
                    Cursor = Cursors.Default;
                    readButton.Enabled = true;
                }
                // For example, 3 read with 1 different and 2 the same, plus 2 missing, gives "3
                // signed leases read: 1 different, 2 the same. 2 leases have no signed copy."
                status.Text = found.Count + " signed " + (found.Count == 1 ? "lease" : "leases") + " read: "
                    + changed + " different, " + same + " the same"
                    + (unreadable > 0 ? ", " + unreadable + " couldn't be read" : "")
                    + (missing > 0 ? ". " + missing + (missing == 1 ? " lease has" : " leases have") + " no signed copy." : ".");
                // Differing rows start ticked, so this enables Update whenever at least one rate
                // differs.
                showTicked();
            };

            updateButton.Click += delegate
            {
                // A row qualifies only if it is ticked, has an int Tag, and its rate is still in
                // readRates. Rows already written were removed from readRates, so a second click
                // skips them.
                List<DataGridViewRow> tickedRows = grid.Rows.Cast<DataGridViewRow>()
                    .Where(r => r.Cells["Update"].Value is bool && (bool)r.Cells["Update"].Value
                        && r.Tag is int && readRates.ContainsKey((int)r.Tag))
                    .ToList();
                if (tickedRows.Count == 0)
                {
                    return;
                }
                if (MessageBox.Show("Change the weekly rate on " + tickedRows.Count + (tickedRows.Count == 1 ? " lease" : " leases")
                        + " to the rate on the signed lease?\r\n\r\nInvoices already made keep their amounts; new invoices use the new rate.",
                        "Lease rates", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                int updated = 0;
                foreach (DataGridViewRow row in tickedRows)
                {
                    int leaseId = (int)row.Tag;
                    decimal rate = readRates[leaseId];
                    // Each lease is written in its own TryDbOperation. The first failure stops the
                    // loop: earlier rows stay updated, later ones keep their tick and rate, and
                    // the status counts only those written.
                    if (!TryDbOperation("Update lease " + leaseId, delegate { Leases.SetLeaseRate(leaseId, rate); }))
                    {
                        break;
                    }
                    row.Cells["RateNow"].Value = Money(rate);
                    row.Cells["Result"].Value = "Updated";
                    // Unticking and locking the row, together with removing its rate below, keeps
                    // the same lease from being written twice.
                    row.Cells["Update"].Value = false;
                    row.Cells["Update"].ReadOnly = true;
                    row.DefaultCellStyle.BackColor = Color.FromArgb(220, 237, 200);
                    readRates.Remove(leaseId);
                    updated++;
                }
                status.Text = updated + (updated == 1 ? " lease rate" : " lease rates") + " updated.";
                showTicked();
            };

            // Docking is laid out from the last-added control, so the header, added after the
            // grid, claims its top strip first and the grid takes the space that remains.
            Panel page = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = WorkspaceBackColor,
                Controls = { grid, header }
            };
            return page;
        }

        /// <summary>Whole dollars as "$1,234", amounts with cents as "$1,234.50".</summary>
        private static string Money(decimal value)
        {
            // The format is chosen by whether there is a fractional part. 1234 % 1 is 0, giving
            // "$1,234", while 1234.5 leaves 0.5, giving "$1,234.50". Only the text is rounded to
            // cents.
            return value.ToString(value % 1 == 0 ? "$#,0" : "$#,0.00");
        }

        private ILeaseArchive Archive
        {
            // Db.LeaseArchive is read once and cached in leaseArchive on first use. Every later
            // use of Archive reuses that same instance.
            get { return leaseArchive ?? (leaseArchive = Db.LeaseArchive); }
        }

        /// <summary>
        /// How many leases are old enough to archive, if any. Remembers the question for
        /// the month so it isn't repeated; a failure just means nobody is asked this time.
        /// </summary>
        private int LeaseArchiveDueThisMonth(DateTime today)
        {
            try
            {
                // This reads Db.LeaseArchive directly rather than through Archive, so calling this
                // method does not fill the cached field.
                ILeaseArchive archive = Db.LeaseArchive;
                if (!archive.Available())
                {
                    return 0;
                }
                DateTime? asked = archive.LastAsked();
                // Matching year and month both is what limits this to once a calendar month. A
                // month match alone would also hide the prompt in the same month of another year.
                if (asked != null && asked.Value.Year == today.Year && asked.Value.Month == today.Month)
                {
                    return 0;
                }
                int due = archive.CountDue(LeaseArchive.Cutoff(today));
                // The month is recorded before anyone is asked, and even when due is 0. Answering
                // No, or having nothing due, still silences the prompt until next month.
                archive.SetLastAsked(today);
                return due;
            }
            catch (Exception exception) when (DataError.Is(exception) || exception is InvalidOperationException
                || exception is System.Configuration.ConfigurationErrorsException)
            {
                return 0;
            }
        }

        private void AskToArchiveOldLeases(int due, DateTime today)
        {
            // The cutoff is computed again from the same today the count used, so the leases
            // offered are the ones counted, unless the data changed in between.
            DateTime cutoff = LeaseArchive.Cutoff(today);
            if (due == 0)
            {
                return;
            }
            string message = due + (due == 1 ? " lease" : " leases") + " ended more than " + LeaseArchive.AgeText
                + " ago (before " + cutoff.ToShortDateString() + ").\r\n\r\nMove " + (due == 1 ? "it" : "them")
                + " to the archive? The lease list gets shorter and the app has less to look through.\r\n\r\n"
                + "Nothing is deleted: Lease > List > Archived Leases shows them any time and can move one back."
                + " Tickets, tolls, accidents and invoices still find an archived lease. The PDF files stay where they are.\r\n\r\n"
                + "(The app asks once a month.)";
            if (MessageBox.Show(this, message, "Archive old leases", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
            {
                return;
            }
            int moved = 0;
            if (TryDbOperation("Archive old leases", delegate
            {
                // The number moved can differ from due if leases changed since the count. The
                // message reports moved, not due.
                moved = Archive.ArchiveDue(cutoff);
            }))
            {
                MessageBox.Show(this, moved + (moved == 1 ? " lease was" : " leases were")
                    + " moved to the archive.", "Archive old leases", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The archived leases, with "move back" - which is where the cutoff can be wrong,
        /// and the way out when it is.
        /// </summary>
        private void ShowArchivedLeases(Action changed)
        {
            bool available = false;
            // A failure while checking availability has already been handled by TryDbOperation, so
            // the dialog is simply not opened.
            if (!TryDbOperation("Open the archive", delegate
            {
                available = Archive.Available();
            }))
            {
                return;
            }
            if (!available)
            {
                MessageBox.Show(this, "This database has no lease archive yet (tools\\Create-LeasingArchive.sql hasn't been run on it).",
                    "Archived Leases", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (Form dialog = new Form
            {
                Text = "Archived Leases (ended more than " + LeaseArchive.AgeText + " ago)",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1000, 620),
                MinimumSize = new Size(760, 400),
                BackColor = WorkspaceBackColor,
                ShowInTaskbar = false,
                MinimizeBox = false
            })
            {
                DataGridView grid = CreateGrid();
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                grid.Columns.Add("LeaseId", "Lease ID");
                grid.Columns.Add("Driver", "Driver");
                grid.Columns.Add("Car", "Car");
                grid.Columns.Add("LeaseRate", "Lease rate");
                grid.Columns.Add("StartDate", "Start date");
                grid.Columns.Add("EndDate", "End date");
                grid.Columns.Add("StartMileage", "Mileage at start");
                grid.Columns.Add("ArchivedOn", "Archived on");
                grid.Columns["LeaseRate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

                // Holds the full list from the last successful load. The search filters it in
                // memory, and a failed reload keeps the previous list.
                List<ArchivedLease> all = new List<ArchivedLease>();
                Label count = new Label
                {
                    AutoSize = true,
                    Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(123, 63, 160),
                    Margin = new Padding(6, 9, 0, 0)
                };
                LeaseSearch search = null;
                // The show closure reads search, which is null until it is assigned below. show
                // must not run before then, and its first run is from reload on the dialog's Shown
                // event.
                Action show = delegate
                {
                    grid.Rows.Clear();
                    // Filtering matches on the driver and car text only. The count label shows "x
                    // of y" while a search is active.
                    List<ArchivedLease> shown = all.Where(a => search.Matches(a.DriverText, a.CarText)).ToList();
                    foreach (ArchivedLease lease in shown)
                    {
                        int index = grid.Rows.Add(new object[] { lease.LeaseId, lease.DriverText, lease.CarText,
                            lease.LeaseRate.ToString("N2"), lease.StartDate.ToShortDateString(), lease.EndDate.ToShortDateString(),
                            lease.StartMileage, lease.ArchivedOn.ToShortDateString() });
                        grid.Rows[index].Tag = lease.LeaseId;
                    }
                    count.Text = search.IsEmpty ? all.Count + " archived leases" : shown.Count + " of " + all.Count + " archived leases";
                };
                search = new LeaseSearch(show);
                // Reloading both replaces all and rebuilds the grid. Restore and the archive
                // button call it so the list matches the database after each change.
                Action reload = delegate
                {
                    TryDbOperation("Load archived leases", delegate
                    {
                        all = Archive.GetAll();
                        show();
                    });
                };
                Button restoreButton = CreateActionButton("Restore");
                restoreButton.Size = new Size(110, 32);
                restoreButton.Margin = new Padding(0, 3, 10, 0);
                restoreButton.Click += delegate
                {
                    DataGridViewRow row = grid.CurrentRow;
                    // CurrentRow can be null in an empty grid, and only rows built by show carry
                    // an int Tag.
                    if (row == null || !(row.Tag is int))
                    {
                        MessageBox.Show(dialog, "Click the lease to move back in the list first.", "Restore",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    int leaseId = (int)row.Tag;
                    // First cannot miss here, because every grid row was built from all and both
                    // are replaced together in reload.
                    ArchivedLease lease = all.First(a => a.LeaseId == leaseId);
                    if (MessageBox.Show(dialog, "Move lease " + leaseId + " (" + lease.DriverText + ", " + lease.CarText + ", "
                            + lease.StartDate.ToShortDateString() + " - " + lease.EndDate.ToShortDateString()
                            + ") back to the lease list?", "Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                        != DialogResult.Yes)
                    {
                        return;
                    }
                    bool restored = false;
                    // Restore returns false when the lease was not in the archive, and the final
                    // message reports that case as already in the lease list.
                    if (!TryDbOperation("Restore lease", delegate { restored = Archive.Restore(leaseId); }))
                    {
                        return;
                    }
                    reload();
                    // The changed callback is optional. It lets the caller refresh its own lease
                    // list after a restore or archive from this dialog.
                    if (changed != null)
                    {
                        changed();
                    }
                    MessageBox.Show(dialog, restored ? "Lease " + leaseId + " is back in the lease list."
                        : "Lease " + leaseId + " was already in the lease list.", "Restore",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                // A double-click on a data row goes through the Restore button, so it gets the
                // same checks and confirmation.
                grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex >= 0)
                    {
                        restoreButton.PerformClick();
                    }
                };
                Button archiveNow = CreateActionButton("Archive Old Leases Now");
                archiveNow.Size = new Size(190, 32);
                archiveNow.Margin = new Padding(0, 3, 14, 0);
                archiveNow.Click += delegate
                {
                    // This uses the same cutoff rule as the monthly prompt but does not read or
                    // record LastAsked, so it can run any number of times.
                    DateTime cutoff = LeaseArchive.Cutoff(DateTime.Today);
                    int due = 0;
                    if (!TryDbOperation("Check old leases", delegate { due = Archive.CountDue(cutoff); }))
                    {
                        return;
                    }
                    if (due == 0)
                    {
                        MessageBox.Show(dialog, "No leases ended before " + cutoff.ToShortDateString() + ".", "Archive old leases",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (MessageBox.Show(dialog, "Move " + due + (due == 1 ? " lease" : " leases")
                            + " that ended before " + cutoff.ToShortDateString() + " to the archive?",
                            "Archive old leases", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return;
                    }
                    int moved = 0;
                    if (!TryDbOperation("Archive old leases", delegate { moved = Archive.ArchiveDue(cutoff); }))
                    {
                        return;
                    }
                    reload();
                    if (changed != null)
                    {
                        changed();
                    }
                    MessageBox.Show(dialog, moved + (moved == 1 ? " lease was" : " leases were") + " moved to the archive.",
                        "Archive old leases", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                FlowLayoutPanel top = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 42,
                    Padding = new Padding(10, 2, 10, 0),
                    WrapContents = false,
                    BackColor = WorkspaceBackColor
                };
                top.Controls.Add(restoreButton);
                top.Controls.Add(archiveNow);
                search.AddTo(top.Controls);
                top.Controls.Add(count);
                Label note = new Label
                {
                    Dock = DockStyle.Bottom,
                    Height = 26,
                    ForeColor = Color.DimGray,
                    Padding = new Padding(12, 4, 0, 0),
                    Text = "Double-click a lease (or click it and Restore) to move it back to the lease list. "
                        + "Tickets, tolls, accidents and invoices still find archived leases."
                };
                // The grid is added first so that top and note, added later, claim their edges
                // before the grid lays out.
                dialog.Controls.Add(grid);
                dialog.Controls.Add(top);
                dialog.Controls.Add(note);
                dialog.Shown += delegate { reload(); };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// With no server login (Server null) deleting is allowed. Otherwise the user's CanDelete
        /// flag decides, and a refusal is explained to the user before false is returned.
        /// </summary>
        private bool MayDelete()
        {
            if (Server == null || Server.User.CanDelete)
            {
                return true;
            }
            MessageBox.Show(this, "Your login can't delete. Ask the owner (Settings > Users).", "Delete",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// The rules are checked in order. An admin-only user may open only the admin page. No
        /// server login or an owner may open everything. Developer pages are refused to everyone
        /// else, and any other page is decided by the user's page rights.
        /// </summary>
        private static bool MayOpenPage(string title, bool developerPage)
        {
            if (Server != null && Server.User.IsAdminOnly)
            {
                return title == AdminPageTitle;
            }
            if (Server == null || Server.User.IsOwner)
            {
                return true;
            }
            if (developerPage)
            {
                return false;
            }
            return PageRights.MayOpenPage(Server.User.Pages, title);
        }

        /// <summary>
        /// A tab needs both the page right and the tab right. An owner or no server login skips
        /// only the tab check, while an admin-only user still needs the admin page and the tab
        /// right.
        /// </summary>
        private static bool MayOpenTab(string page, string tab)
        {
            return MayOpenPage(page, false)
                && (Server == null || Server.User.IsOwner || PageRights.MayOpenTab(Server.User.Pages, page, tab));
        }

        /// <summary>
        /// A simple, lenient check of an e-mail address.
        /// </summary>
        internal static bool LooksLikeEmail(string address)
        {
            return !string.IsNullOrWhiteSpace(address)
                && address.Trim().Length <= 254
                && System.Text.RegularExpressions.Regex.IsMatch(address.Trim(), @"^[^@\s,;<>""]+@[^@\s,;<>""]+\.[^@\s,;<>""]+$");
        }

        /// <summary>Every page but the developer and admin pages.</summary>
        private List<string> StaffPages()
        {
            // The result is a new list, in the order of allPageTitles, without the developer and
            // admin page titles.
            return allPageTitles.Where(title => title != DeveloperPageTitle && title != AdminPageTitle).ToList();
        }
    }
}
