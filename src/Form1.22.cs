/*
 * Warns about cars whose state inspection has lapsed, and lets a user take a car out of service
 * with a reason or bring an inactive car back. It also files signed leases read from one scanned
 * PDF into driver folders and builds the Settings page with its category tree. Each screen is
 * built in code from controls and anonymous delegates that share local variables, so state such as
 * the cars or leases last read lives in those closures rather than in fields. Data goes through
 * the Db repositories, Leases and CategoryForm; the expired-inspection check swallows data and
 * configuration errors so it never blocks a screen. The signed-lease tab enables Save only after a
 * file has been read, and Save always writes from that same file path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        //Where the reports for the driver are saved. Worded ExpandEnvironmentVariables so the same setting
        //resolves to each user's own %USERPROFILE% on that person's computer.
        static string ReportsFolder()
        {
            // A missing or blank ReportsFolder setting falls back to a folder under the user's
            // profile. GetFullPath then turns the expanded text into an absolute path, so a
            // relative setting resolves against the current directory.
            string folder = ConfigurationManager.AppSettings["ReportsFolder"];
            if (string.IsNullOrWhiteSpace(folder))
                folder = @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Reports";
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
        }

        //The warning text for cars whose IDOT inspection has run out.
        internal static string ExpiredInspectionsText(IList<ExpiredInspection> cars, DateTime today)
        {
            // Builds one block of message-box text: a count heading, at most 20 bullet lines, an
            // overflow line, then a closing hint. For example, 23 cars give the plural heading, 20
            // bullets and "...and 3 more."
            StringBuilder text = new StringBuilder();
            // The heading counts the whole list, not just the 20 lines shown. Exactly one car
            // takes the singular wording.
            text.Append(cars.Count == 1
                ? "1 car has an IDOT inspection that has expired:"
                : cars.Count + " cars have an IDOT inspection that has expired:");
            text.Append("\r\n\r\n");

            foreach (ExpiredInspection item in cars.Take(20))
            {
                // Only the date parts are subtracted, so the time of day drops out. An expiry
                // three calendar days back reads "3 days ago", one day back reads "1 day", and an
                // expiry of today reads "0 days ago".
                int days = (today.Date - item.Expired.Date).Days;
                // A missing plate shows as "(no plate)" so every line starts the same way. The "/"
                // in the date format is replaced by the current culture's date separator.
                text.Append("•  ")
                    .Append(string.IsNullOrEmpty(item.Plate) ? "(no plate)" : item.Plate).Append("  ")
                    .Append(item.Car).Append("  -  expired ")
                    .Append(item.Expired.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.CurrentCulture))
                    .Append(" (").Append(days == 1 ? "1 day" : days + " days").Append(" ago)");
                // The driver part is added only when a driver name is present, so a car with no
                // driver ends right after its days count.
                if (!string.IsNullOrEmpty(item.Driver))
                    text.Append("  -  driver: ").Append(item.Driver);
                text.Append("\r\n");
            }

            // Only lists longer than the 20 shown get the overflow line, and it gives how many
            // were left out.
            if (cars.Count > 20)
                text.Append("...and ").Append(cars.Count - 20).Append(" more.\r\n");

            text.Append("\r\nAfter the inspection, enter the new expiry date on the Cars page (IDOT inspection expires).");
            return text.ToString();
        }

        /// <summary>
        /// Asks the inspection store for cars expired as of today. Data errors, invalid-operation
        /// errors and configuration errors give an empty list instead, which ShowExpiredInspections
        /// treats as nothing to warn about. Any other exception still propagates to the caller.
        /// </summary>
        static List<ExpiredInspection> ExpiredInspectionsToday(DateTime today)
        {
            try { return Db.Inspections.Expired(today); }
            catch (Exception error) when (DataError.Is(error) || error is InvalidOperationException || error is ConfigurationErrorsException)
            {
                return new List<ExpiredInspection>();   //the check should never stop the screen opening
            }
        }

        void ShowExpiredInspections(List<ExpiredInspection> cars, DateTime today)
        {
            // Null or empty means no warning at all, so the result of ExpiredInspectionsToday can
            // be passed straight through.
            if (cars == null || cars.Count == 0)
                return;
            MessageBox.Show(this, ExpiredInspectionsText(cars, today), "IDOT inspection expired",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        //Why the car is going out of use. Reason is required, the date defaults to today, the note is optional.
        RetireReason AskRetireReason(string carText)
        {
            // The dialog is built in code. Its values are read inside the using block, before the
            // form and its child controls are disposed.
            using (Form dialog = new Form())
            {
                dialog.Text = "Make car inactive: " + carText;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(480, 250);
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.Font = new Font("Segoe UI", 10F);

                Label question = new Label();
                question.Text = "Why is this car no longer in use? (Cars > Inactive Cars keeps it and can bring it back.)";
                question.Location = new Point(16, 12);
                question.Size = new Size(450, 42);

                Label reasonLabel = new Label();
                reasonLabel.Text = "Reason";
                reasonLabel.Location = new Point(16, 66);
                reasonLabel.AutoSize = true;

                ComboBox reasonBox = new ComboBox();
                reasonBox.DropDownStyle = ComboBoxStyle.DropDownList;
                reasonBox.Location = new Point(110, 62);
                reasonBox.Width = 260;
                // The choices come from RetireReasons, and the DropDownList style allows only
                // those. The reason returned is therefore always one of them.
                reasonBox.Items.AddRange(RetireReasons);

                Label whenLabel = new Label();
                whenLabel.Text = "Date";
                whenLabel.Location = new Point(16, 106);
                whenLabel.AutoSize = true;

                DateTimePicker when = new DateTimePicker();
                when.Format = DateTimePickerFormat.Short;
                when.Location = new Point(110, 102);
                when.Width = 150;
                // Defaults to today. Only the date part is returned, so any time component is
                // dropped.
                when.Value = DateTime.Today;

                Label noteLabel = new Label();
                noteLabel.Text = "Note";
                noteLabel.Location = new Point(16, 146);
                noteLabel.AutoSize = true;

                TextBox noteBox = new TextBox();
                noteBox.Location = new Point(110, 142);
                noteBox.Width = 350;
                // The note is capped at 200 characters. An empty note is allowed and comes back as
                // an empty string.
                noteBox.MaxLength = 200;

                Button save = new Button();
                save.Text = "Make Inactive";
                save.Location = new Point(240, 200);
                save.Size = new Size(124, 32);
                // Save starts disabled and is enabled by the SelectedIndexChanged handler once a
                // reason is picked. This is what makes the reason required.
                save.Enabled = false;

                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(376, 200);
                cancel.Size = new Size(84, 32);

                reasonBox.SelectedIndexChanged += delegate { save.Enabled = reasonBox.SelectedIndex >= 0; };
                // Setting the form's DialogResult closes the modal dialog and makes ShowDialog
                // return OK. The button has no DialogResult of its own.
                save.Click += delegate
                {
                    dialog.DialogResult = DialogResult.OK;
                };

                dialog.Controls.AddRange(new Control[] { question, reasonLabel, reasonBox, whenLabel, when, noteLabel, noteBox, save, cancel });
                // CancelButton maps Esc to Cancel. Closing the window also returns a non-OK
                // result, and both cases give null.
                dialog.CancelButton = cancel;

                // Null means the user backed out. The SelectedIndex check is a second guard, so a
                // result is never built without a reason.
                if (dialog.ShowDialog(this) != DialogResult.OK || reasonBox.SelectedIndex < 0)
                    return null;
                return new RetireReason { Reason = (string)reasonBox.SelectedItem, Note = noteBox.Text, Since = when.Value.Date };
            }
        }

        /// <summary>
        /// Shows a modal list of inactive cars with a search box and a Make Active action. all
        /// holds the last load, show filters it into the grid, and reload fetches again from Leases
        /// and then calls show. changed, when given, is called after a car is reactivated so the
        /// caller can refresh its own lists.
        /// </summary>
        void ShowInactiveCars(Action changed)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Inactive Cars (no longer in use)";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(1000, 600);
                dialog.MinimumSize = new Size(720, 380);
                dialog.BackColor = WorkspaceBackColor;
                dialog.ShowInTaskbar = false;
                dialog.MinimizeBox = false;

                DataGridView grid = CreateGrid();
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                grid.Columns.Add("CarId", "Car ID");
                grid.Columns.Add("Plate", "Plate");
                grid.Columns.Add("Car", "Car");
                grid.Columns.Add("Reason", "Reason");
                grid.Columns.Add("LastLease", "Last lease");

                List<InactiveCar> all = new List<InactiveCar>();
                Label count = new Label();
                count.AutoSize = true;
                count.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
                count.ForeColor = Color.FromArgb(123, 63, 160);
                count.Margin = new Padding(6, 9, 0, 0);
                // Declared before show because show captures it. It is assigned once the
                // LeaseSearch that takes show as its callback has been built.
                LeaseSearch search = null;

                Action show = delegate
                {
                    grid.Rows.Clear();
                    // Filtering runs over the cached list, not the database, so typing in the
                    // search does not refetch. Plate, description, reason and last driver are the
                    // fields passed to the match.
                    List<InactiveCar> shown = all.Where(c => search.Matches(c.PlateNo, c.Description, c.Reason, c.LastDriver)).ToList();
                    foreach (InactiveCar car in shown)
                    {
                        // A reason of "Sold" with a since date and the note "to dealer" gives
                        // "Sold", the date, then ": to dealer". With no reason the cell stays
                        // empty even if a date or note exists.
                        string why = string.IsNullOrEmpty(car.Reason) ? ""
                            : car.Reason + (car.Since.HasValue ? " " + car.Since.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.CurrentCulture) : "")
                              + (string.IsNullOrEmpty(car.Note) ? "" : ": " + car.Note);
                        // Shows the last lease's end date and, when known, the driver in brackets.
                        // A car that never had a lease shows "no lease".
                        string when = car.LastLeaseEnd.HasValue
                            ? "ended " + car.LastLeaseEnd.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.CurrentCulture)
                              + (string.IsNullOrEmpty(car.LastDriver) ? "" : " (" + car.LastDriver + ")")
                            : "no lease";
                        int row = grid.Rows.Add(car.CarId, car.PlateNo, car.Description, why, when);
                        // The row's Tag keeps the car id, which the Make Active handler reads back
                        // instead of parsing the Car ID cell.
                        grid.Rows[row].Tag = car.CarId;
                    }
                    // With an empty search this reads "12 inactive cars". With a search that
                    // matches 3 of them it reads "3 of 12 inactive cars".
                    count.Text = search.IsEmpty ? all.Count + " inactive cars" : shown.Count + " of " + all.Count + " inactive cars";
                };
                search = new LeaseSearch(show);
                search.Caption.Text = "Find plate or car";

                Action reload = delegate
                {
                    // all is replaced and the grid redrawn only when the fetch returns. If
                    // GetInactiveCars throws, the previous list stays on screen.
                    TryDbOperation("Load inactive cars", delegate
                    {
                        all = Leases.GetInactiveCars();
                        show();
                    });
                };

                Button activeButton = CreateActionButton("Make Active");
                activeButton.Size = new Size(130, 32);
                activeButton.Margin = new Padding(0, 3, 14, 0);
                activeButton.Click += delegate
                {
                    DataGridViewRow row = grid.CurrentRow;
                    // Only rows added by show carry an int Tag. With no current row the user is
                    // asked to pick one and nothing changes.
                    if (row == null || !(row.Tag is int))
                    {
                        MessageBox.Show(dialog, "Click the car to bring back in the list first.",
                            "Make Active", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    int carId = (int)row.Tag;
                    // The row came from all, and all is only replaced together with a redraw, so
                    // the id is present in the list.
                    InactiveCar car = all.First(c => c.CarId == carId);
                    string carText = car.PlateNo + "  " + car.Description;
                    if (MessageBox.Show(dialog, "Make " + carText + " active again?\r\n\r\nIt goes back in Cars > List and the car lists"
                        + (string.IsNullOrEmpty(car.Reason) ? "." : ", and its \"" + car.Reason + "\" reason is cleared."),
                        "Make Active", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;

                    bool done = false;
                    // done keeps SetCarActive's answer; the final message treats false as the car
                    // no longer existing. When TryDbOperation reports failure, the handler ends
                    // without reloading or notifying.
                    if (!TryDbOperation("Make the car active", delegate { done = Leases.SetCarActive(carId, true); }))
                        return;
                    // The list is reloaded and the caller notified before the confirmation
                    // appears, so the car has already left this grid when the message shows.
                    reload();
                    if (changed != null)
                        changed();
                    MessageBox.Show(dialog, done ? carText + " is active again." : "This car no longer exists.",
                        "Make Active", MessageBoxButtons.OK, MessageBoxIcon.Information);
                };
                // Double-clicking a row reuses the button's handler. Header clicks have RowIndex
                // -1 and are ignored.
                grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex >= 0)
                        activeButton.PerformClick();
                };

                FlowLayoutPanel toolbar = new FlowLayoutPanel();
                toolbar.Dock = DockStyle.Top;
                toolbar.Height = 42;
                toolbar.Padding = new Padding(10, 2, 10, 0);
                toolbar.WrapContents = false;
                toolbar.BackColor = WorkspaceBackColor;
                toolbar.Controls.Add(activeButton);
                search.AddTo(toolbar.Controls);
                toolbar.Controls.Add(count);

                Label info = new Label();
                info.Dock = DockStyle.Bottom;
                info.Height = 26;
                info.ForeColor = Color.DimGray;
                info.Padding = new Padding(12, 4, 0, 0);
                info.Text = "Double-click a car (or click it and Make Active) to bring it back. Its old leases, tickets and tolls were never removed.";

                // The grid is added first so it fills whatever the top toolbar and the bottom info
                // line leave. WinForms docks the controls added later first.
                dialog.Controls.Add(grid);
                dialog.Controls.Add(toolbar);
                dialog.Controls.Add(info);
                // The first load waits for Shown, so the dialog is already visible while the list
                // is fetched.
                dialog.Shown += delegate { reload(); };
                dialog.ShowDialog(this);
            }
        }

        Control CreateLeaseUpdateTab()
        {
            //The scanned signed leases. One file can hold the signed copies of many leases. Each lease is
            //matched to its driver by the plate and name printed on it and saved in that driver's folder.
            Panel tab = new Panel();
            tab.Dock = DockStyle.Fill;
            tab.BackColor = WorkspaceBackColor;

            Label title = new Label();
            title.Text = "Signed leases from one scanned file";
            title.AutoSize = true;
            title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(35, 91, 150);
            title.Margin = new Padding(4, 8, 4, 2);

            Label hint = new Label();
            hint.Text = "Choose a file (PDF) with many signed leases scanned together, one lease per page. Each page titled \"Motor Vehicle Lease Agreement\" is a lease;\r\n" +
                "any other page is left out (you are told which). Each lease is matched to its driver by the plate and name printed on it,\r\n" +
                "and saved in the driver's folder as \"DRIVER NAME PLATE signed.pdf\" (the folder is made if it isn't there). A lease with no weekly rate\r\n" +
                "gets the rate on the signed lease. Leases not in the app (blue) are still saved in a folder with the name on the lease.\r\n" +
                "Check the list (double-click a row to see its pages), untick any you don't want saved, then click Save to Driver Folders.";
            hint.AutoSize = true;
            hint.ForeColor = Color.FromArgb(84, 110, 122);
            hint.Margin = new Padding(4, 0, 4, 6);

            Button readButton = CreateActionButton("Choose File and Read");
            readButton.Size = new Size(200, 34);
            readButton.Margin = new Padding(4, 2, 10, 2);
            Button saveButton = CreateActionButton("Save to Driver Folders");
            saveButton.Size = new Size(210, 34);
            saveButton.Margin = new Padding(4, 2, 10, 2);
            saveButton.BackColor = Color.FromArgb(46, 125, 50);
            // Save starts off. After any read or save, showTicked sets it from sourcePath and the
            // current ticks.
            saveButton.Enabled = false;
            ProgressBar progress = new ProgressBar();
            progress.Width = 180;
            progress.Height = 18;
            progress.Margin = new Padding(4, 10, 10, 4);
            progress.Visible = false;
            Label status = new Label();
            status.AutoSize = true;
            status.ForeColor = Color.FromArgb(46, 125, 50);
            status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            status.Margin = new Padding(4, 10, 4, 4);

            FlowLayoutPanel topPanel = new FlowLayoutPanel();
            topPanel.Dock = DockStyle.Top;
            topPanel.AutoSize = true;
            topPanel.FlowDirection = FlowDirection.TopDown;
            topPanel.WrapContents = false;
            topPanel.Padding = new Padding(14, 6, 14, 6);
            topPanel.BackColor = WorkspaceBackColor;
            FlowLayoutPanel buttonRow = new FlowLayoutPanel();
            buttonRow.AutoSize = true;
            buttonRow.WrapContents = false;
            buttonRow.Margin = new Padding(0);
            buttonRow.Controls.Add(readButton);
            buttonRow.Controls.Add(saveButton);
            buttonRow.Controls.Add(progress);
            buttonRow.Controls.Add(status);
            topPanel.Controls.Add(title);
            topPanel.Controls.Add(hint);
            topPanel.Controls.Add(buttonRow);

            DataGridView grid = CreateGrid();
            grid.ReadOnly = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Only this tick column is editable (see the loop below). The grid is made
            // non-read-only just for these boxes.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Save", HeaderText = "Save" });
            grid.Columns.Add("Pages", "Pages");
            grid.Columns.Add("NameRead", "Name on the lease");
            grid.Columns.Add("PlateRead", "Plate on the lease");
            grid.Columns.Add("StartRead", "Start on the lease");
            grid.Columns.Add("RateRead", "Rate on the lease");
            grid.Columns.Add("RateNow", "Rate on file");
            grid.Columns.Add("Driver", "Driver");
            grid.Columns.Add("Car", "Car");
            grid.Columns.Add("Result", "Result");
            grid.Columns.Add("File", "Saved as");
            foreach (DataGridViewColumn column in grid.Columns)
                column.ReadOnly = (column.Name != "Save");
            grid.Columns["Driver"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grid.Columns["RateRead"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["RateNow"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            //The leases found on the last reading, and the file they were read from.
            List<SignedLeaseFound> found = new List<SignedLeaseFound>();
            // Stays null until a read finishes without error and is cleared when a new read
            // starts. Save therefore never writes pages from a file other than the one the rows
            // came from.
            string sourcePath = null;

            Func<int> ticked = delegate
            {
                // Convert.ToBoolean turns a null cell value into false, so an untouched cell
                // counts as unticked.
                int count = 0;
                foreach (DataGridViewRow row in grid.Rows)
                    if (Convert.ToBoolean(row.Cells["Save"].Value))
                        count++;
                return count;
            };

            //The grid belongs to the last file read, so Save is only on while a file is read and a lease is ticked.
            Action showTicked = delegate
            {
                saveButton.Enabled = (sourcePath != null && ticked() > 0);
            };

            //Tick changes are committed while editing, so CellValueChanged counts each tick as it is made.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += delegate(object gridSender, DataGridViewCellEventArgs gridEventArgs)
            {
                // Reacts only to changes in the Save column. Header cells and other columns are
                // skipped.
                if (gridEventArgs.RowIndex >= 0 && gridEventArgs.ColumnIndex >= 0
                    && String.Equals(grid.Columns[gridEventArgs.ColumnIndex].Name, "Save", StringComparison.OrdinalIgnoreCase))
                    showTicked();
            };

            grid.CellDoubleClick += delegate(object gridSender, DataGridViewCellEventArgs cell)
            {
                if (cell.RowIndex < 0)
                    return;
                // Tag is the SignedLeaseFound that render stored. Its Pages are joined for
                // display, for example "3, 4".
                SignedLeaseFound row = grid.Rows[cell.RowIndex].Tag as SignedLeaseFound;
                if (row == null)
                    return;
                MessageBox.Show(this, row.NameRead + " is on page(s) " + string.Join(", ", row.Pages) + " of the scan.",
                    "Pages of this lease", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            Action render = delegate
            {
                grid.Rows.Clear();
                // Matched leases sort by driver name, then by plate. Unmatched ones sort by "zzz"
                // plus the name read, which in normal name order places them after the matched
                // rows, grouped by the name on the lease.
                List<SignedLeaseFound> ordered = found.OrderBy(delegate(SignedLeaseFound row)
                {
                    return row.Driver == null ? "zzz" + row.NameRead : row.Driver.Name + (row.Car == null ? "" : row.Car.PlateNo);
                }).ToList();
                foreach (SignedLeaseFound row in ordered)
                {
                    // Result names the case: no driver found, driver found but no car, or both
                    // found. The same three cases pick the row colour below.
                    string result = row.Driver == null ? "not in the app" : (row.Car == null ? "car not found" : "matched");
                    // The tick starts from row.Saves. Rates show two decimals and are blank when
                    // missing; "Saved as" stays empty until Save fills it.
                    int added = grid.Rows.Add(row.Saves, string.Join(", ", row.Pages), row.NameRead, row.PlateRead, row.StartRead,
                        row.RateRead.HasValue ? row.RateRead.Value.ToString("0.00") : "", row.RateNow.HasValue ? row.RateNow.Value.ToString("0.00") : "",
                        row.Driver == null ? "" : row.Driver.Name, row.Car == null ? "" : row.Car.PlateNo, result, "");
                    grid.Rows[added].Tag = row;

                    // Red means no driver and not set to save. Blue means no driver but still set
                    // to save. Orange means a driver was found but the car was not. Fully matched
                    // rows keep the grid's default colour.
                    if (row.Driver == null && !row.Saves) grid.Rows[added].DefaultCellStyle.ForeColor = Color.FromArgb(181, 24, 24);
                    else if (row.Driver == null) grid.Rows[added].DefaultCellStyle.ForeColor = Color.FromArgb(24, 90, 188);
                    else if (row.Car == null) grid.Rows[added].DefaultCellStyle.ForeColor = Color.FromArgb(181, 91, 0);
                }
                // Counts rows with no driver or not preset to save. For example, 10 leases with 2
                // such rows give "10 signed leases read from the scan. 2 not matched to anything
                // in the app and not ticked."
                int notFiled = found.Count(row => row.Driver == null || !row.Saves);
                status.Text = found.Count == 0
                    ? "Choose the scanned file to list the signed leases on it."
                    : found.Count + " signed leases read from the scan. " + (notFiled == 0 ? "Tick the ones to save." : notFiled + " not matched to anything in the app and not ticked.");
                // The rows were rebuilt, so Save's enabled state is worked out again from the new
                // ticks.
                showTicked();
            };

            readButton.Click += delegate
            {
                string file;
                using (OpenFileDialog choose = new OpenFileDialog())
                {
                    choose.Title = "Lease Updating";
                    choose.Filter = "signed leases (PDF)|*.pdf";
                    if (choose.ShowDialog(this) != DialogResult.OK)
                        return;
                    file = choose.FileName;
                }

                // Both buttons go off and earlier results are dropped before reading. A failed
                // read therefore leaves no rows from an earlier file, and Save stays off.
                readButton.Enabled = false;
                saveButton.Enabled = false;
                progress.Visible = true;
                progress.Value = 0;
                status.Text = "Reading " + Path.GetFileName(file) + " (one page at a time).";
                sourcePath = null;
                found.Clear();
                grid.Rows.Clear();
                // The read runs on the UI thread, so DoEvents lets the cleared grid and the status
                // text paint first. The progress callback pumps events the same way after each
                // page.
                Application.DoEvents();
                try
                {
                    CategoryForm.MatchSignedLeases(file, delegate(int index, int total)
                    {
                        // A total below 1 is raised to 1 so Maximum stays valid. The index is
                        // clamped to Maximum so Value never goes past it.
                        progress.Maximum = Math.Max(total, 1);
                        progress.Value = Math.Min(index, progress.Maximum);
                        Application.DoEvents();
                    }, found);

                    // The path is recorded only after the whole file has been read without error,
                    // and only then are the rows drawn.
                    sourcePath = file;
                    render();
                }
                catch (Exception problem)
                {
                    // Partial results from the failed read are discarded. showTicked then finds
                    // sourcePath still null and keeps Save off.
                    found.Clear();
                    status.Text = "Could not read that scan.";
                    showTicked();
                    MessageBox.Show(this, problem.Message, "Lease Updating", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on success and on failure, so the Read button always comes back on and
                    // the progress bar is hidden.
                    progress.Visible = false;
                    readButton.Enabled = true;
                }
            };

            saveButton.Click += delegate
            {
                // Guards against a click arriving after the grid was cleared or everything was
                // unticked.
                if (sourcePath == null || ticked() == 0)
                    return;
                if (MessageBox.Show(this, "Save the " + ticked() + " ticked signed leases into the driver folders?",
                    "Save these leases?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                readButton.Enabled = false;
                saveButton.Enabled = false;
                int made = 0;
                try
                {
                    // Leases are saved one by one from the same source file. Each saved row gets
                    // the returned file name in "Saved as" and is unticked, so running Save again
                    // after an error retries only the rows not yet done.
                    foreach (DataGridViewRow gridRow in grid.Rows)
                    {
                        SignedLeaseFound row = gridRow.Tag as SignedLeaseFound;
                        if (row == null || !Convert.ToBoolean(gridRow.Cells["Save"].Value))
                            continue;
                        gridRow.Cells["File"].Value = CategoryForm.SaveSignedLease(sourcePath, row);
                        gridRow.Cells["Save"].Value = false;
                        made++;
                    }
                    status.Text = made + " signed leases saved into the driver folders.";
                }
                catch (Exception problem)
                {
                    // The exception stops the loop at the first failing lease. made tells how many
                    // were written before it.
                    status.Text = "Could not save the signed leases (" + made + " were saved).";
                    MessageBox.Show(this, problem.Message, "Lease Updating", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    readButton.Enabled = true;
                    // Save's state is worked out again; with every saved row unticked, it normally
                    // ends disabled.
                    showTicked();
                }
            };

            // The grid is added before the top panel so it fills the space the panel leaves.
            tab.Controls.Add(grid);
            tab.Controls.Add(topPanel);
            return tab;
        }

        /// <summary>
        /// The Company tab is built before the TabControl so that a failed load shows no page at
        /// all. Tabs are added in display order: Category, Parties and Company always, Templates
        /// when Server is set, then the two owner-only tabs.
        /// </summary>
        void ShowSettingsPage()
        {
            Control company = CreateCompanyTab();
            if (company == null)
                return;                 //the company list could not be read; the error was already shown

            TabControl pageTabs = CreatePageTabs("Settings");

            TabPage settingsTab = new TabPage("Category");
            settingsTab.Controls.Add(CreateCategoryTab());
            pageTabs.TabPages.Add(settingsTab);

            TabPage partiesTab = new TabPage("Parties");
            partiesTab.Controls.Add(CreatePartiesTab());
            pageTabs.TabPages.Add(partiesTab);

            TabPage companyTab = new TabPage("Company");
            companyTab.Controls.Add(company);
            pageTabs.TabPages.Add(companyTab);

            if (Server != null)
            {
                TabPage templatesTab = new TabPage("Templates");
                templatesTab.Controls.Add(CreateTemplatesTab());
                pageTabs.TabPages.Add(templatesTab);
            }

            //Users and the change log are only for the owner.
            if (Server != null && Server.User.IsOwner)
            {
                TabPage usersTab = new TabPage("Users");
                usersTab.Controls.Add(CreateUsersTab());
                pageTabs.TabPages.Add(usersTab);

                TabPage logTab = new TabPage("Change Log");
                logTab.Controls.Add(CreateChangeLogTab());
                pageTabs.TabPages.Add(logTab);
            }

            ShowPage(pageTabs);
        }

        /// <summary>
        /// Takes the repository from Db on first use and keeps it in categoryRepository for every
        /// later call.
        /// </summary>
        ICategoryRepository Categories
        {
            get { return categoryRepository ?? (categoryRepository = Db.Categories); }
        }

        /// <summary>
        /// Builds the category settings tab: an entry form at the top, a header with Move and
        /// Delete, and a tree below. reload rebuilds both the tree and the parent list from the
        /// repository and can reselect a category or sub category by id. Every add, delete and move
        /// ends by calling it.
        /// </summary>
        Control CreateCategoryTab()
        {
            // Index of each main category in mainBox. It is also the index into the array returned
            // by FetchSettingsCategories, and reload relies on that.
            const int mainReceivable = 0;
            const int mainPayable = 1;
            // Returns a new Font on every call, so each label gets its own instance.
            Func<Font> bold = delegate { return new Font("Segoe UI", 9F, FontStyle.Bold); };

            ComboBox mainBox = new ComboBox();
            mainBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mainBox.Font = new Font("Segoe UI", 10F);
            mainBox.Items.Add(Category.MainName('R'));
            mainBox.Items.Add(Category.MainName('P'));
            mainBox.SelectedIndex = mainReceivable;

            // Only the Payable index gives 'P'; every other index, including none, gives 'R'.
            Func<char> mainType = delegate { return (mainBox.SelectedIndex == mainPayable) ? 'P' : 'R'; };

            TextBox categoryBox = new TextBox();
            categoryBox.MaxLength = 150;
            categoryBox.Font = new Font("Segoe UI", 10F);

            Button addCategoryButton = CreateActionButton("Add Category");

            ComboBox parentBox = new ComboBox();
            parentBox.DropDownStyle = ComboBoxStyle.DropDownList;
            parentBox.Font = new Font("Segoe UI", 10F);
            parentBox.FormattingEnabled = true;
            // Format shows each Category as "Main  >  Name" in the parent list, while the item
            // itself stays the Category object.
            parentBox.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                Category category = e.ListItem as Category;
                if (category != null)
                    e.Value = category.MainCategoryName + "  >  " + category.Name;
            };

            TextBox subCategoryBox = new TextBox();
            subCategoryBox.MaxLength = 150;
            subCategoryBox.Font = new Font("Segoe UI", 10F);

            Button addSubCategoryButton = CreateActionButton("Add Sub Category");

            Label status = new Label();
            status.AutoSize = true;
            status.ForeColor = Color.FromArgb(46, 125, 50);
            status.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            status.Margin = new Padding(4, 2, 4, 4);

            TableLayoutPanel form = new TableLayoutPanel();
            form.Dock = DockStyle.Top;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The five columns are label, field, label, field and button. The two field columns
            // split the spare width evenly.
            form.ColumnCount = 5;
            form.Padding = new Padding(14, 10, 14, 4);
            form.BackColor = WorkspaceBackColor;
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));

            Action<string, int> addSection = delegate(string text, int row)
            {
                Label heading = new Label();
                heading.Text = text;
                heading.AutoSize = true;
                heading.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                heading.ForeColor = Color.FromArgb(35, 91, 150);
                // Only the first heading, in row 0, gets no gap above it.
                heading.Margin = new Padding(4, (row == 0) ? 0 : 10, 4, 4);
                form.Controls.Add(heading, 0, row);
                form.SetColumnSpan(heading, 2);
            };
            // Puts the label in column and the control in column + 1 of the same row. For example,
            // addField(text, categoryBox, 1, 2, 1) places the label in column 2 and the box in
            // column 3.
            Action<string, Control, int, int, int> addField = delegate(string text, Control control, int row, int column, int columnSpan)
            {
                Label label = new Label();
                label.Text = text;
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Font = bold();
                label.Margin = new Padding(4, 2, 4, 2);
                form.Controls.Add(label, column, row);

                control.Margin = new Padding(4, 2, 4, 2);
                form.Controls.Add(control, column + 1, row);
                form.SetColumnSpan(control, columnSpan);
            };

            addSection("Add a category", 0);
            addField("Main category", mainBox, 1, 0, 1);
            addField("Category name", categoryBox, 1, 2, 1);
            addCategoryButton.Size = new Size(180, 34);
            addCategoryButton.Margin = new Padding(4, 2, 4, 2);
            form.Controls.Add(addCategoryButton, 4, 1);

            addSection("Add a sub category", 2);
            addField("Category", parentBox, 3, 0, 1);
            addField("Sub category name", subCategoryBox, 3, 2, 1);
            addSubCategoryButton.Size = new Size(180, 34);
            addSubCategoryButton.Margin = new Padding(4, 2, 4, 2);
            form.Controls.Add(addSubCategoryButton, 4, 3);

            // The status line sits under the fields, from column 1 to the last column.
            form.Controls.Add(status, 1, 4);
            form.SetColumnSpan(status, 4);

            Label listTitle = new Label();
            listTitle.AutoSize = true;
            listTitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            listTitle.ForeColor = Color.FromArgb(35, 91, 150);
            listTitle.Margin = new Padding(4, 10, 24, 0);

            Button deleteButton = CreateActionButton("Delete");
            deleteButton.BackColor = Color.FromArgb(183, 28, 28);
            deleteButton.Size = new Size(116, 34);
            deleteButton.Margin = new Padding(0, 2, 10, 0);
            new ToolTip().SetToolTip(deleteButton, "Delete the category or sub category selected below.");

            Button moveButton = CreateActionButton("Move");
            moveButton.Size = new Size(116, 34);
            moveButton.Margin = new Padding(0, 2, 10, 0);
            new ToolTip().SetToolTip(moveButton, "Move the category selected below to the other main category (Receivable / Payable).");

            FlowLayoutPanel listHeader = new FlowLayoutPanel();
            listHeader.Dock = DockStyle.Top;
            listHeader.Height = 46;
            listHeader.Padding = new Padding(12, 4, 12, 0);
            listHeader.WrapContents = false;
            listHeader.BackColor = WorkspaceBackColor;
            listHeader.Controls.Add(listTitle);
            listHeader.Controls.Add(moveButton);
            listHeader.Controls.Add(deleteButton);

            TreeView tree = new TreeView();
            tree.Dock = DockStyle.Fill;
            tree.Font = new Font("Segoe UI", 10.5F);
            tree.HideSelection = false;
            tree.ItemHeight = 26;
            tree.BorderStyle = BorderStyle.Fixed3D;
            tree.FullRowSelect = true;
            tree.ShowLines = true;

            Font categoryFont = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            Font mainFont = new Font("Segoe UI", 11.5F, FontStyle.Bold);

            //The tree holds the two main categories, their categories and each category's sub categories.
            Action<int?, int?> reload = delegate(int? selectedCategory, int? selectedSub)
            {
                // Index 0 holds the Receivable categories and index 1 the Payable ones, matching
                // mainReceivable and mainPayable.
                List<Category>[] loaded = Categories.FetchSettingsCategories();

                // BeginUpdate holds off repainting until the whole tree is rebuilt.
                tree.BeginUpdate();
                tree.Nodes.Clear();
                // The parent list is refilled with the same categories the tree gets, which also
                // clears its selection.
                parentBox.Items.Clear();
                TreeNode selected = null;
                for (int main = 0; main < 2; main++)
                {
                    char type = (main == mainPayable) ? 'P' : 'R';
                    TreeNode mainNode = new TreeNode(Category.MainName(type));
                    // Main nodes carry the type char as Tag, while category and sub category nodes
                    // carry a Category. AfterSelect and the buttons tell them apart by that Tag
                    // and by Level.
                    mainNode.Tag = type;
                    mainNode.NodeFont = mainFont;
                    mainNode.ForeColor = Color.FromArgb(35, 91, 150);

                    foreach (Category category in loaded[main])
                    {
                        TreeNode categoryNode = new TreeNode(category.Name);
                        categoryNode.Tag = category;
                        categoryNode.NodeFont = categoryFont;
                        mainNode.Nodes.Add(categoryNode);
                        parentBox.Items.Add(category);
                        // The first category whose id equals selectedCategory is chosen. A null
                        // selectedCategory never matches.
                        if (selected == null && selectedCategory == category.Id)
                        {
                            selected = categoryNode;
                            parentBox.SelectedItem = category;
                        }

                        // Sub categories are fetched with one repository call per category.
                        foreach (Category sub in Categories.FetchSubCategories(category.Id))
                        {
                            TreeNode subNode = new TreeNode(sub.Name);
                            subNode.Tag = sub;
                            categoryNode.Nodes.Add(subNode);
                            // A matching sub category replaces the category as the selected node.
                            // So reload(parent, sub) ends on the new sub category while parentBox
                            // still shows the parent.
                            if (selectedSub.HasValue && selectedSub == sub.Id)
                                selected = subNode;
                        }
                    }
                    tree.Nodes.Add(mainNode);
                }
                tree.ExpandAll();
                tree.EndUpdate();

                listTitle.Text = "Categories";
                // Setting SelectedNode raises AfterSelect, which writes the node name into
                // listTitle. With no match the title stays "Categories".
                if (selected != null)
                    tree.SelectedNode = selected;
            };

            tree.AfterSelect += delegate
            {
                status.ForeColor = Color.FromArgb(46, 125, 50);     //a new selection is a new question
                TreeNode node = tree.SelectedNode;
                if (node == null)
                {
                    listTitle.Text = "Categories";
                    return;
                }
                listTitle.Text = "Selected:  " + node.Text;
                // Selecting a main node switches the Add-a-category main box. Selecting a category
                // sets the sub category's parent. Selecting a sub category changes neither.
                if (node.Tag is char)
                    mainBox.SelectedIndex = ((char)node.Tag == 'P') ? mainPayable : mainReceivable;
                else if (node.Level == 1)
                    parentBox.SelectedItem = node.Tag;
            };

            Action addCategory = delegate
            {
                // Blank or whitespace names are refused before any repository call.
                if (String.IsNullOrWhiteSpace(categoryBox.Text))
                {
                    status.Text = "Enter a name for the category.";
                    categoryBox.Focus();
                    return;
                }
                // Duplicates are checked by the repository within the chosen main type, so the
                // same name may exist under the other main category.
                if (Categories.ExistsCategory(mainType().ToString(), categoryBox.Text))
                {
                    status.Text = "This category is already added.";
                    categoryBox.Focus();
                    return;
                }
                categoryBox.Text = categoryBox.Text.Trim();
                Category newCategory = new Category(mainType(), categoryBox.Text);
                Categories.AddCategory(newCategory);
                categoryBox.Clear();
                // reload selects the new node using the Id newCategory carries after AddCategory.
                reload(newCategory.Id, null);
                status.Text = "Category added.";
                categoryBox.Focus();
            };

            Action addSubCategory = delegate
            {
                if (String.IsNullOrWhiteSpace(subCategoryBox.Text))
                {
                    status.Text = "Enter a name for the sub category.";
                    subCategoryBox.Focus();
                    return;
                }
                // No parent chosen means nothing is added and the focus moves to the parent list.
                if (parentBox.SelectedIndex < 0)
                {
                    status.Text = "Choose the category to add the sub category under.";
                    parentBox.Focus();
                    return;
                }
                Category parentCategory = (Category)parentBox.SelectedItem;
                //Fetching again is cheap and keeps this from trusting a stale combobox backing store.
                Category parent = Categories.FetchCategory(parentCategory.MainCategoryType.ToString(), parentCategory.Name);
                if (parent == null)
                {
                    status.Text = "The selected category was not found.";
                    return;
                }
                // Duplicate sub category names are checked only under this parent.
                if (Categories.ExistsSubCategory(parent.Id, subCategoryBox.Text))
                {
                    status.Text = "This sub category is already added under " + parent.Name + ".";
                    subCategoryBox.Focus();
                    return;
                }
                subCategoryBox.Text = subCategoryBox.Text.Trim();
                Category newSubCategory = new Category(subCategoryBox.Text, parent.Id);
                Categories.AddSubCategory(newSubCategory);
                subCategoryBox.Clear();
                // Selects the parent in the list and the new sub category in the tree.
                reload(parent.Id, newSubCategory.Id);
                status.Text = "Sub category added under " + parent.Name + ".";
                subCategoryBox.Focus();
            };

            addCategoryButton.Click += delegate { addCategory(); };
            addSubCategoryButton.Click += delegate { addSubCategory(); };
            // SuppressKeyPress keeps Enter from reaching the text box, so Enter acts like the Add
            // button.
            categoryBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; addCategory(); } };
            subCategoryBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; addSubCategory(); } };

            deleteButton.Click += delegate
            {
                TreeNode node = tree.SelectedNode;
                if (node == null || node.Level == 0)
                    return;                 //a main category cannot be deleted
                Category category = (Category)node.Tag;
                // A category with children in the tree is refused here, so only empty categories
                // reach DeleteCategory.
                if (node.Level == 1 && node.Nodes.Count > 0)
                {
                    MessageBox.Show(this, category.Name + " cannot be deleted while it has sub categories. Delete those first.",
                        "Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string what = (node.Level == 1) ? "category" : "sub category";
                if (MessageBox.Show(this, "Delete the " + what + " " + category.Name + "?", "Delete",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                // Level 1 nodes are categories and level 2 nodes are sub categories, and each has
                // its own delete call.
                if (node.Level == 1)
                    Categories.DeleteCategory(category.Id);
                else
                    Categories.DeleteSubCategory(category.Id);
                // Nothing is reselected after a delete, because the deleted node is gone.
                reload(null, null);
                status.Text = "Deleted " + what + " " + category.Name + ".";
            };

            //Moving a category to the other main category. Its parties go with it, because the category id does not change.
            moveButton.Click += delegate
            {
                TreeNode node = tree.SelectedNode;
                // Only categories, at level 1, can move; main nodes and sub categories are
                // ignored.
                if (node == null || node.Level != 1)
                    return;
                Category category = (Category)node.Tag;
                // The target is always the other main type: P becomes R and R becomes P.
                char to = (category.MainCategoryType == 'P') ? 'R' : 'P';
                if (MessageBox.Show(this, "Move " + category.Name + " from " + Category.MainName(category.MainCategoryType) + " to " + Category.MainName(to) + "?",
                    "Move Category", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;

                Categories.MoveCategory(category.Id, to);
                reload(category.Id, null);
                status.Text = "Moved " + category.Name + " to " + Category.MainName(to) + ".";
                // mainBox follows the move, so the next category added goes to the same main
                // category.
                mainBox.SelectedIndex = (to == 'P') ? mainPayable : mainReceivable;
            };

            // The tree is filled once while the tab is being built, before it is shown.
            reload(null, null);

            Panel treeHolder = new Panel();
            treeHolder.Dock = DockStyle.Fill;
            treeHolder.Padding = new Padding(14, 0, 14, 14);
            treeHolder.BackColor = WorkspaceBackColor;
            treeHolder.Controls.Add(tree);

            // The form is added last, so it docks at the very top, with the list header under it
            // and the tree filling the rest.
            Panel categoryHolder = new Panel();
            categoryHolder.Dock = DockStyle.Fill;
            categoryHolder.BackColor = WorkspaceBackColor;
            categoryHolder.Controls.Add(treeHolder);
            categoryHolder.Controls.Add(listHeader);
            categoryHolder.Controls.Add(form);
            return categoryHolder;
        }

        /// <summary>
        /// Takes the party repository from Db on first use and keeps it in partyRepository for
        /// every later call.
        /// </summary>
        IPartyRepository Parties
        {
            get { return partyRepository ?? (partyRepository = Db.Parties); }
        }
    }
}
