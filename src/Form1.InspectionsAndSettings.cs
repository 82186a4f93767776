/*
 * Warns about cars whose state inspection has lapsed, and lets a user take a car out of service
 * with a reason or bring an inactive car back. It also files signed leases read from one scanned
 * PDF into driver folders and builds the Settings page with its category tree. Each screen is
 * built in code from controls and anonymous delegates that share local variables, so state such as
 * the cars or leases last read lives in those closures rather than in fields. Data goes through
 * the Db repositories and Leases; the expired-inspection check swallows data and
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
using System.Threading.Tasks;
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
            Action showTicked = WireSignedLeaseGrid(grid, saveButton, status, found, () => sourcePath);

            // Runs from the UI thread, so everything after the await resumes on that thread and
            // may touch controls. The read button stays disabled while the pages are read, so a
            // second read can't start over the shared found list.
            readButton.Click += async delegate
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

                List<LeaseListRow> leases = null;
                List<LeaseCar> cars = null;
                List<LeaseDriver> drivers = null;
                // The three lists are loaded before anything on screen is cleared, so a failed
                // load leaves the previous results in the grid.
                if (!TryDbOperation("Load leases", () =>
                {
                    _ = LeaseDocs;
                    leases = Leases.GetLeases();
                    cars = Leases.GetCars();
                    drivers = Leases.GetDrivers();
                }))
                    return;

                // Both buttons go off and earlier results are dropped before reading. A failed
                // read therefore leaves no rows from an earlier file, and Save stays off.
                readButton.Enabled = false;
                saveButton.Enabled = false;
                progress.Visible = true;
                progress.Value = 0;
                status.ForeColor = Color.FromArgb(46, 125, 50);
                status.Text = "Reading " + Path.GetFileName(file) + "…";
                sourcePath = null;
                found.Clear();
                grid.Rows.Clear();

                List<ScannedPage> pages = null;
                string failure = null;
                try
                {
                    // The pages are read off the UI thread, so the form keeps painting while a
                    // long PDF is read.
                    pages = await Task.Run(() => TicketReader.ReadPages(file,
                        (done, all) => ReportReadProgress(progress, status, done, all)));
                }
                catch (Exception ex) when (ex is TicketReaderException || ex is PdfRendererException || ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is ArgumentException)
                {
                    failure = ex.Message;
                }
                finally
                {
                    // Runs on success and on failure, so the Read button always comes back on and
                    // the progress bar is hidden.
                    progress.Visible = false;
                    readButton.Enabled = true;
                }

                // A failed read and a file with no pages end the same way: a red status, with the
                // grid left empty.
                if (failure != null || pages == null || pages.Count == 0)
                {
                    status.ForeColor = Color.FromArgb(183, 28, 28);
                    status.Text = "Couldn't read the file: " + (failure ?? "it has no pages.");
                    showTicked();
                    return;
                }

                // The path is kept only after a successful read, so it always names the file the
                // current rows came from. Split gives back the pages it did not place in any
                // lease; Match fills in the lease, driver and car on the found leases.
                sourcePath = file;
                List<ScannedPage> notLeases;
                found.AddRange(SignedLeaseSplitter.Split(pages, out notLeases));
                SignedLeaseSplitter.Match(found, leases.Select(r => r.Lease).ToList(), drivers, cars);
                RenderSignedLeases(grid, found);

                int leaseCount = found.Count(f => f.Lease != null);
                // With pages 3 and 7 left out this gives "2 pages left out (not a lease): pages 3,
                // 7". With none it stays empty, and the status adds nothing.
                string leftOut = notLeases.Count == 0
                    ? ""
                    : notLeases.Count + (notLeases.Count == 1 ? " page" : " pages") + " left out (not a lease): page"
                          + (notLeases.Count == 1 ? " " : "s ")
                          + string.Join(", ", notLeases.Select(p => p.Number));
                int unmatchedSaved = found.Count(f => f.Lease == null && f.FolderDriver != null);
                int noName = found.Count(f => f.Lease == null && f.FolderDriver == null);
                int ratesSet = found.Count(f => f.SetsRate);
                status.Text = pages.Count + (pages.Count == 1 ? " page: " : " pages: ") + found.Count + (found.Count == 1 ? " lease" : " leases")
                    + " found, " + leaseCount + " matched to a lease"
                    + (unmatchedSaved > 0 ? ", " + unmatchedSaved + " with no lease in the app (blue: saved by name)" : "")
                    + (noName > 0 ? ", " + noName + " without a readable name (red)" : "")
                    + (ratesSet > 0 ? "; " + ratesSet + " leases get their weekly rate" : "")
                    + "."
                    + (leftOut.Length > 0 ? "  " + leftOut + "." : "");
                showTicked();
                // Someone who scanned an agreement that lost its title page should hear about it.
                if (notLeases.Count > 0)
                {
                    MessageBox.Show(this,
                        "The file has " + pages.Count + " pages and " + found.Count + (found.Count == 1 ? " lease" : " leases") + ".\r\n\r\n"
                        + leftOut + ".\r\n\r\n"
                        + "These pages don't have the title \"Motor Vehicle Lease Agreement\", so they aren't saved anywhere.",
                        "Lease Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
        /// Delete, and a tree below, all worked by a CategoryEditor. Its Reload rebuilds both the
        /// tree and the parent list from the repository and can reselect a category or sub
        /// category by id. Every add, delete and move ends by calling it.
        /// </summary>
        Control CreateCategoryTab()
        {
            // Index of each main category in mainBox; CategoryEditor.MainType reads it back.
            const int mainReceivable = 0;
            // Returns a new Font on every call, so each label gets its own instance.
            Func<Font> bold = delegate { return new Font("Segoe UI", 9F, FontStyle.Bold); };

            ComboBox mainBox = new ComboBox();
            mainBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mainBox.Font = new Font("Segoe UI", 10F);
            mainBox.Items.Add(Category.MainName('R'));
            mainBox.Items.Add(Category.MainName('P'));
            mainBox.SelectedIndex = mainReceivable;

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

            CategoryEditor editor = new CategoryEditor();
            editor.owner = this;
            editor.form = form;
            editor.bold = bold;

            editor.AddHeading("Add a category", 0);
            editor.AddField("Main category", mainBox, 1, 0, 1);
            editor.AddField("Category name", categoryBox, 1, 2, 1);
            addCategoryButton.Size = new Size(180, 34);
            addCategoryButton.Margin = new Padding(4, 2, 4, 2);
            form.Controls.Add(addCategoryButton, 4, 1);

            editor.AddHeading("Add a sub category", 2);
            editor.AddField("Category", parentBox, 3, 0, 1);
            editor.AddField("Sub category name", subCategoryBox, 3, 2, 1);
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

            editor.mainBox = mainBox;
            editor.parentBox = parentBox;
            editor.tree = tree;
            editor.mainFont = mainFont;
            editor.categoryFont = categoryFont;
            editor.listTitle = listTitle;
            editor.categoryBox = categoryBox;
            editor.status = status;
            editor.subCategoryBox = subCategoryBox;
            tree.AfterSelect += editor.Tree_AfterSelect;
            addCategoryButton.Click += editor.AddCategoryButton_Click;
            addSubCategoryButton.Click += editor.AddSubCategoryButton_Click;
            categoryBox.KeyDown += editor.CategoryBox_KeyDown;
            subCategoryBox.KeyDown += editor.SubCategoryBox_KeyDown;
            deleteButton.Click += editor.DeleteButton_Click;
            moveButton.Click += editor.MoveButton_Click;

            // The tree is filled once while the tab is being built, before it is shown.
            editor.Reload(null, null);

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
