/*
 * Builds the lease page: a searchable list of leases, an add tab, an update tab that appears once
 * a lease is opened, and a driver papers tab. All of it is local lambdas that share one set of
 * captured state: the grid, the loaded lease rows, both editors and the buttons. Every change that
 * touches a lease (create, update, date change, delete) writes to the database, matches tolls
 * again, rebuilds the lease document where it applies, and then redraws the list. The lease
 * document can be written, opened and printed, and a signed copy can be attached from a scanner or
 * from files.
 */
using OBLEBEX.Data;
using OBLEBEX.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
    public partial class Form1
    {
        /// <summary>
        /// Lease as its own page: list, add, update and delete.
        /// </summary>
        private void ShowLeasePage()
        {
            LeaseDocuments docs = null;
            List<LeaseCar> cars = null;
            List<LeaseDriver> drivers = null;
            // If any of these three reads fails, TryDbOperation returns false and the page is
            // never built. LeaseDocs is read inside the operation so that a failure there counts
            // too.
            if (!TryDbOperation("Open leases", () =>
            {
                docs = LeaseDocs;
                cars = Leases.GetCars();
                drivers = Leases.GetDrivers();
            }))
            {
                return;
            }

            var tabs = CreatePageTabs("Lease");
            var listTab = new TabPage("List");
            var addTab = new TabPage("Add");
            var updateTab = new TabPage("Update");
            // updateTab is not added to tabs here. It is handed to update, and openRow calls
            // update.Open and the delete handler calls update.Close.
            var update = new TabOnDemand(tabs, updateTab, addTab);

            // The usual no-deductible fee comes from the saved company details.
            Func<decimal?> noDeductibleFee = () =>
            {
                // The lambda runs on every call, so each editor gets the company details as they
                // stand at that moment. Any failure, and missing company details, both give null.
                try
                {
                    var company = LoadCompanyInfo();
                    return company == null ? (decimal?)null : company.NoDeductibleFee;
                }
                catch (Exception) { return null; }
            };

            var addEditor = new LeaseEditor("New lease")
            {
                UsualNoDeductibleFee = noDeductibleFee
            };
            var createButton = CreateActionButton("Create Lease");
            var updateEditor = new LeaseEditor("Double-click a lease on the List tab to edit it.")
            {
                UsualNoDeductibleFee = noDeductibleFee
            };
            var updateButton = CreateActionButton("Update Lease");
            var openPdfButton = CreateActionButton("Open PDF");
            var printPdfButton = CreateActionButton("Print");
            var signedButton = CreateActionButton("Scan Signed Lease");
            signedButton.AutoSize = true;
            var attachSignedButton = CreateActionButton("Scan Signed Lease");
            attachSignedButton.AutoSize = true;

            // Leases the add page put in the database this time.
            var createdHere = new HashSet<int>();

            addEditor.SetChoices(cars, drivers);
            updateEditor.SetChoices(cars, drivers);
            // The update editor stays read-only, and its buttons stay disabled, until openRow
            // loads a lease into it.
            updateEditor.SetEditable(false);
            updateButton.Enabled = false;
            openPdfButton.Enabled = false;
            printPdfButton.Enabled = false;
            signedButton.Enabled = false;

            var grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("LeaseId", "Lease ID");
            grid.Columns.Add("Driver", "Driver");
            grid.Columns.Add("Car", "Car");
            grid.Columns.Add("LeaseRate", "Lease rate");
            grid.Columns.Add("StartDate", "Start date");
            grid.Columns.Add("EndDate", "End date");
            grid.Columns.Add("StartMileage", "Mileage at start");
            grid.Columns["LeaseRate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            // Replaced, not changed in place, by reloadList. showList only filters this list and
            // never goes to the database.
            var allLeases = new List<LeaseListRow>();
            var listCount = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(123, 63, 160),
                Margin = new Padding(6, 9, 0, 0)
            };

            LeaseSearch listSearch = null;
            Action showList = () =>
            {
                grid.Rows.Clear();
                var shown = allLeases
                    .Where(row => listSearch.Matches(row.DriverText, row.CarText))
                    .ToList();
                foreach (var row in shown)
                {
                    var lease = row.Lease;
                    int index = grid.Rows.Add(
                        lease.LeaseId,
                        row.DriverText,
                        row.CarText,
                        lease.LeaseRate.ToString("N2"),
                        LeaseRepository.DateAndTime(lease.StartDate, lease.StartTime),
                        LeaseRepository.DateAndTime(lease.EndDate, lease.ReturnTime),
                        lease.StartMileage);
                    // The lease id kept in Tag is what openRow, changeDate, the delete handler and
                    // the reselect loop use to tell which lease a row holds.
                    grid.Rows[index].Tag = lease.LeaseId;
                }
                listCount.Text = listSearch.IsEmpty
                    ? allLeases.Count.ToString() + " leases"
                    : shown.Count.ToString() + " of " + allLeases.Count.ToString() + " leases";
            };
            // showList is handed to the search so that it can redraw the grid each time the search
            // text changes.
            listSearch = new LeaseSearch(showList);

            // Pulls the lease list from the database again, then redraws the grid
            // under the text being typed.
            Action reloadList = () =>
            {
                TryDbOperation("Load leases", () =>
                {
                    // The new list is assigned before showList runs, so the grid and the count
                    // always come from the same list.
                    allLeases = Leases.GetLeases();
                    showList();
                });
            };

            // Driver and car lists again, for the add page and the update page.
            Action reloadChoices = () =>
            {
                TryDbOperation("Load cars and drivers", () =>
                {
                    var newCars = Leases.GetCars();
                    var newDrivers = Leases.GetDrivers();
                    addEditor.SetChoices(newCars, newDrivers);
                    updateEditor.SetChoices(newCars, newDrivers);
                });
            };

            // Writes the lease document and remembers where it is on the row.
            Func<Lease, LeaseCar, LeaseDriver, string> makeDocument = (lease, car, driver) =>
            {
                // The document is written first, then its stored path is saved on the lease row,
                // then copied onto the in-memory lease. That copy is what the create message and
                // updateEditor.LoadLease see. Failures come back as message text instead of
                // exceptions, so the callers carry on either way.
                try
                {
                    var company = LoadCompanyInfo();
                    string path = docs.Write(lease, car, driver, company);
                    string stored = docs.ToStoredPath(path);
                    Leases.SetDocumentPath(lease.LeaseId, stored);
                    lease.DocumentPath = stored;
                    return "Lease document saved to:\r\n" + path
                        + (company == null ? "\r\n\r\nNote: no company details are saved yet, so the Lessor fields are blank. Fill them in under Settings." : "")
                        + (docs.NoDeductibleWarning == null ? "" : "\r\n\r\nNote: " + docs.NoDeductibleWarning);
                }
                catch (FileNotFoundException ex)
                {
                    return "The lease document couldn't be made.\r\n" + ex.Message;
                }
                catch (IOException ex)
                {
                    return "The lease document couldn't be saved (is it open in a PDF viewer?).\r\n" + ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    return "The lease document couldn't be saved.\r\n" + ex.Message;
                }
                catch (InvalidOperationException ex)
                {
                    return "The lease document couldn't be made.\r\n" + ex.Message;
                }
                catch (Exception ex) when (DataError.Is(ex))
                {
                    return "The lease document couldn't be made or recorded (database error).\r\n" + ex.Message;
                }
            };

            createButton.Click += (sender, args) =>
            {
                Lease lease;
                // If TryRead fails, nothing is saved, so the add editor keeps what the user typed.
                if (!addEditor.TryRead(out lease))
                {
                    return;
                }
                LeaseCar car = addEditor.SelectedCar;
                LeaseDriver driver = addEditor.SelectedDriver;
                if (!TryDbOperation("Create lease", () =>
                    lease.LeaseId = Leases.Add(lease)))
                {
                    return;
                }

                createdHere.Add(lease.LeaseId);
                // The result is not checked: the lease is already saved, so a failed toll match
                // doesn't stop the document or the message.
                TryDbOperation("Match tolls again", () => Tolls.Match());
                // Only the in-memory car is changed, trimmed, so the document shows the start
                // mileage. For example, " 45210 " becomes "45210". reloadChoices then replaces the
                // car lists with fresh ones from the database.
                if (!string.IsNullOrWhiteSpace(lease.StartMileage)) car.Mileage = lease.StartMileage.Trim();
                string message = makeDocument(lease, car, driver);
                addEditor.Clear();
                reloadChoices();
                reloadList();
                // The hint about the signed scan is added only when makeDocument succeeded,
                // because DocumentPath is set only on that path.
                MessageBox.Show(
                    "Lease " + lease.LeaseId.ToString() + " created for " + driver.FullName + "."
                    + "\r\n\r\n" + message
                    + (string.IsNullOrEmpty(lease.DocumentPath) ? "" : "\r\n\r\nWhen the driver has signed it, click Scan Signed Lease."),
                    "Leases", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // The button is enabled only while the editor differs from the lease it loaded, so
            // undoing an edit disables it again.
            updateEditor.Changed += (sender, args) => updateButton.Enabled = updateEditor.HasChanges();

            updateButton.Click += (sender, args) =>
            {
                Lease lease;
                Lease loaded = updateEditor.LoadedLease;
                // Without a loaded lease there is nothing to update. A failed TryRead leaves the
                // edits in the box.
                if (loaded == null || !updateEditor.TryRead(out lease))
                {
                    return;
                }
                // The edit box has its own copy of these; taken from what is loaded.
                lease.LeaseId = loaded.LeaseId;
                lease.DocumentPath = loaded.DocumentPath;
                lease.SignedDocumentPath = loaded.SignedDocumentPath;
                lease.DueAnchor = loaded.DueAnchor;
                // Leases.Update gets the copied id. If it fails, tolls and the document are left
                // as they were.
                if (!TryDbOperation("Update lease", () => Leases.Update(lease)))
                {
                    return;
                }

                TryDbOperation("Match tolls again", () => Tolls.Match());
                // The document is written again so that it shows the edited values, and the new
                // stored path is put on lease.
                string message = makeDocument(lease, updateEditor.SelectedCar, updateEditor.SelectedDriver);
                // The box keeps the document location and rates as saved.
                updateEditor.LoadLease(lease);
                updateButton.Enabled = false;
                reloadList();
                MessageBox.Show(
                    "Lease " + lease.LeaseId.ToString() + " updated."
                    + "\r\n\r\n" + message,
                    "Leases", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // The lease document, made now if it isn't there yet.
            Func<string> leasePdf = () =>
            {
                // Returns the document path, or null when no lease is open, its car or driver
                // can't be found, or the document couldn't be made. Every caller stops on null.
                Lease loaded = updateEditor.LoadedLease;
                if (loaded == null) return null;

                LeaseCar car = updateEditor.FindCar(loaded.CarId);
                LeaseDriver driver = updateEditor.FindDriver(loaded.DriverId);
                if (car == null || driver == null)
                {
                    MessageBox.Show(
                        "This lease's car or driver no longer exists, so its document can't be made.",
                        "Leases", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                // A document that is already there is reused and not written again.
                string existing = docs.ExistingPathFor(loaded, driver);
                if (existing != null) return existing;

                string message = makeDocument(loaded, car, driver);
                // makeDocument reports failure only through its message, so the path is looked up
                // again. A null here means it failed, and the message is shown as a warning.
                existing = docs.ExistingPathFor(loaded, driver);
                if (existing == null)
                {
                    MessageBox.Show(message, "Leases",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return existing;
            };

            // Print the PDF with the Windows print dialog (choice of printer).
            printPdfButton.Click += (sender, args) =>
            {
                string path = leasePdf();
                if (path == null) return;
                // leasePdf returned a path, so LoadedLease is not null here.
                PrintPdfWithDialog(path, "Lease " + updateEditor.LoadedLease.LeaseId.ToString());
            };

            openPdfButton.Click += (sender, args) =>
            {
                string path = leasePdf();
                if (path == null) return;
                // Process.Start on a file path opens it with the program Windows links to that
                // file type. Win32Exception is thrown when it can't.
                try { Process.Start(path); }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    MessageBox.Show("Couldn't open the PDF. Is a PDF viewer installed?\r\n\r\n" + path + "\r\n\r\n" + ex.Message,
                        "Leases", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Saves the signed lease from a PDF or from scanned pages.
            Action<Lease, Func<List<byte[]>>, Func<byte[]>> keepSigned = (lease, getPages, getPdf) =>
            {
                // Reached from the menu with whatever lease the update editor holds, so null means
                // nothing is open.
                if (lease == null) return;
                // The car and driver are looked up in the update editor's lists. The attach button
                // reloads those lists first when they don't have them.
                LeaseCar car = updateEditor.FindCar(lease.CarId);
                LeaseDriver driver = updateEditor.FindDriver(lease.DriverId);
                if (car == null || driver == null)
                {
                    MessageBox.Show(
                        "This lease's car or driver no longer exists, so the signed copy can't be named.",
                        "Signed lease", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string saved;
                try
                {
                    // A PDF is used when one is given, and pages are asked for only when there is
                    // no PDF. An empty or null page list means the user stopped, so it returns
                    // without a message. Both callbacks run inside this try, so file and scanner
                    // errors are caught below.
                    byte[] pdf = getPdf != null ? getPdf() : null;
                    var pages = pdf == null ? getPages() : null;
                    if (pdf == null && (pages == null || pages.Count == 0)) return;

                    // When the save gives null, the method ends without a reload or a message.
                    saved = SaveSignedLease(docs, lease, car, driver, pages, pdf);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                           || ex is InvalidDataException || ex is ArgumentException
                                           || ex is Devices.ScannerException || DataError.Is(ex))
                {
                    MessageBox.Show("The signed lease couldn't be saved:\r\n\r\n" + ex.Message,
                        "Signed lease", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The list is reloaded only after a successful save.
                if (saved == null) return;
                reloadList();
                if (MessageBox.Show(
                        "Signed lease saved:\r\n" + saved + "\r\n\r\nOpen it now?",
                        "Signed lease", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    try { Process.Start(saved); }
                    catch (System.ComponentModel.Win32Exception) { /* the file is saved either way */ }
                }
            };

            Action<Lease, SignedFrom> addSigned = (lease, from) =>
            {
                // Feeder and Glass both scan. Only Feeder passes true to ScanSignedPages. For a
                // scan there is no PDF callback, so keepSigned always asks for pages.
                if (from != SignedFrom.File)
                {
                    keepSigned(lease, () => ScanSignedPages(from == SignedFrom.Feeder, "Signed lease", "the lease"),
                        null);
                    return;
                }
                using (var picker = new OpenFileDialog())
                {
                    picker.Title = "Choose the signed lease";
                    picker.Multiselect = true;
                    picker.Filter = "PDF or pictures|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp|All files|*.*";
                    if (picker.ShowDialog(this) != DialogResult.OK) return;

                    string[] files = picker.FileNames;
                    // The files are kept as they are only when exactly one file is chosen and it
                    // is a .pdf. Two pictures, or a PDF together with a picture, all go through
                    // PagesFromFile and are joined in the order the picker gives them.
                    if (files.Length == 1 && string.Equals(Path.GetExtension(files[0]), ".pdf",
                                                           StringComparison.OrdinalIgnoreCase))
                    {
                        // A single PDF is kept as it is.
                        keepSigned(lease, null, () => File.ReadAllBytes(files[0]));
                    }
                    else
                    {
                        keepSigned(lease, () => files.SelectMany(PagesFromFile).ToList(), null);
                    }
                }
            };

            var signedMenu = new ContextMenuStrip();
            // The lease is read when the menu item is clicked, not when the menu is built, so it
            // follows whatever lease is open at that moment.
            signedMenu.Items.Add("Scan from the document feeder", null, (s, e) => addSigned(updateEditor.LoadedLease, SignedFrom.Feeder));
            signedMenu.Items.Add("Scan from the glass (page by page)", null, (s, e) => addSigned(updateEditor.LoadedLease, SignedFrom.Glass));
            signedMenu.Items.Add("Choose a file (PDF or pictures)...", null, (s, e) => addSigned(updateEditor.LoadedLease, SignedFrom.File));

            // Opens the menu just below the button.
            signedButton.Click += (sender, args) => signedMenu.Show(signedButton, new Point(0, signedButton.Height));

            // From the add page: asks which lease the signature goes with.
            attachSignedButton.Click += (sender, args) =>
            {
                List<LeaseListRow> leases = null;
                // The list comes fresh from the database and does not use allLeases, so leases
                // created on the add tab are included.
                if (!TryDbOperation("Load leases", () => leases = Leases.GetLeases()))
                {
                    return;
                }

                // true when the add editor has a car or a driver selected. Both being null gives
                // false.
                bool upToDate = addEditor.SelectedCar != null || addEditor.SelectedDriver != null;
                Lease lease;
                SignedFrom from;
                if (!ChooseSignedLease(leases, createdHere, upToDate, out lease, out from))
                {
                    return;
                }
                // A lease's car or driver may be newer than the loaded lists.
                if (updateEditor.FindCar(lease.CarId) == null || updateEditor.FindDriver(lease.DriverId) == null)
                {
                    reloadChoices();
                }
                addSigned(lease, from);
            };

            // Get a lease to use from the database by its row on the grid.
            Action<int> openRow = rowIndex =>
            {
                // Header rows (index -1), rows out of range and rows without a lease id are
                // ignored.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count || !(grid.Rows[rowIndex].Tag is int))
                {
                    return;
                }
                int id = (int)grid.Rows[rowIndex].Tag;
                Lease lease = null;
                // The lease is read again from the database instead of from allLeases, so the
                // editor starts from what is saved now.
                if (!TryDbOperation("Open lease", () => lease = Leases.Get(id)))
                {
                    return;
                }
                // A null here means the lease was deleted after the list was loaded. The list is
                // reloaded so that the row goes away.
                if (lease == null)
                {
                    MessageBox.Show(
                        "This lease no longer exists in the database.",
                        "Leases", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    reloadList();
                    return;
                }

                updateEditor.LoadLease(lease);
                updateEditor.SetEditable(true);
                // The PDF and signed buttons are enabled when a lease is opened. Update stays
                // disabled until the Changed event sees an edit.
                updateButton.Enabled = false;
                openPdfButton.Enabled = true;
                printPdfButton.Enabled = true;
                signedButton.Enabled = true;
                update.Open();
            };

            // Changes a lease's start or end date from the list, then matches tolls
            // again. Invoices already made for weeks outside the new dates are kept,
            // and the user is told how many there are.
            Func<int, bool, bool> changeDate = (rowIndex, isEnd) =>
            {
                // Returns false only when the row can't be used, so the double-click handler opens
                // the row instead. Cancel, no change and database failure all return true, so
                // nothing else happens.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count || !(grid.Rows[rowIndex].Tag is int))
                {
                    return false;
                }
                int id = (int)grid.Rows[rowIndex].Tag;
                LeaseListRow row = allLeases.FirstOrDefault(r => r.Lease.LeaseId == id);
                if (row == null)
                {
                    return false;
                }
                Lease lease = row.Lease;

                // Day and time of day both, as the lease was written.
                DateTime day;
                TimeSpan? dragTime;
                if (!PickLeaseDate(row, isEnd, out day, out dragTime))
                {
                    return true;
                }

                // Only the end that was clicked changes. Everything else is kept. For example,
                // changing the end of a lease that runs 1 Mar to 29 Mar to 5 Apr keeps the start 1
                // Mar and its start time, and puts the picked time on the return.
                DateTime start = isEnd ? lease.StartDate.Date : day;
                DateTime end = isEnd ? day : lease.EndDate.Date;
                TimeSpan? startTime = isEnd ? lease.StartTime : dragTime;
                TimeSpan? returnTime = isEnd ? dragTime : lease.ReturnTime;

                // Dates are compared as days only, and times separately. When both match there is
                // no database write and no toll match.
                bool sameDay = start == lease.StartDate.Date && end == lease.EndDate.Date;
                bool sameTime = startTime == lease.StartTime && returnTime == lease.ReturnTime;
                if (sameDay && sameTime)
                {
                    return true;
                }

                int weeksOutside = 0;
                if (!TryDbOperation("Change the lease date",
                        () => weeksOutside = Leases.SetDates(id, start, end, startTime, returnTime)))
                {
                    return true;
                }

                TryDbOperation("Match tolls again", () => Tolls.Match());

                // When the changed lease is open in the update tab, it is reloaded so that the
                // editor's baseline has the new dates and an edit there doesn't write back the old
                // ones.
                if (updateEditor.LoadedLease != null && updateEditor.LoadedLease.LeaseId == id)
                {
                    Lease fresh = null;
                    if (TryDbOperation("Reload the lease", () => fresh = Leases.Get(id)) && fresh != null)
                    {
                        updateEditor.LoadLease(fresh);
                        updateButton.Enabled = false;
                    }
                }

                reloadList();
                // reloadList rebuilds every row, so the current cell is set again on the changed
                // lease. When the search hides that row, nothing is selected.
                foreach (DataGridViewRow visibleRow in grid.Rows)
                {
                    if (visibleRow.Tag is int && (int)visibleRow.Tag == id)
                    {
                        grid.CurrentCell = visibleRow.Cells[isEnd ? "EndDate" : "StartDate"];
                        break;
                    }
                }

                // If an invoice was left outside the new dates, say so.
                if (weeksOutside > 0)
                {
                    MessageBox.Show("Lease " + id.ToString() + " now runs " + start.ToShortDateString() + " - " + end.ToShortDateString() + "."
                        + "\r\n\r\n"
                        + weeksOutside.ToString() + (weeksOutside == 1 ? " weekly invoice was" : " weekly invoices were")
                        + " already made for weeks outside these dates. "
                        + (weeksOutside == 1 ? "It was" : "They were")
                        + " kept: check them on Accounts > Invoices.",
                        "Lease dates",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return true;
            };

            grid.CellDoubleClick += (sender, args) =>
            {
                // A double-click on a date cell changes that date. Everything else, including the
                // row header, falls through to openRow, which ignores index -1.
                if (args.RowIndex >= 0 && args.ColumnIndex >= 0)
                {
                    string column = grid.Columns[args.ColumnIndex].Name;
                    if ((column == "EndDate" || column == "StartDate") && changeDate(args.RowIndex, column == "EndDate"))
                    {
                        return;
                    }
                }
                openRow(args.RowIndex);
            };
            grid.KeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Return && grid.CurrentRow != null)
                {
                    // SuppressKeyPress keeps Enter from also moving the grid to the next row.
                    args.SuppressKeyPress = true;
                    openRow(grid.CurrentRow.Index);
                }
            };

            var deleteButton = CreateActionButton("Delete Lease");
            deleteButton.BackColor = Color.FromArgb(183, 28, 28);
            deleteButton.Size = new Size(140, 32);
            deleteButton.Margin = new Padding(0, 3, 14, 0);
            deleteButton.Click += (sender, args) =>
            {
                // When MayDelete returns false, nothing else happens.
                if (!MayDelete()) return;

                DataGridViewRow selected = grid.CurrentRow;
                if (selected == null || !(selected.Tag is int))
                {
                    MessageBox.Show("Click the lease to delete in the list first.",
                        "Delete Lease", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                int id = (int)selected.Tag;
                // Driver, car and dates for the question come from the loaded list. When the lease
                // isn't in it, nothing happens.
                LeaseListRow row = allLeases.FirstOrDefault(r => r.Lease.LeaseId == id);
                if (row == null) return;

                // Say what else goes with it: a lease's weekly invoices are deleted
                // too, and its tolls are matched again. Payments the driver made are kept.
                int invoices = 0;
                int tolls = 0;
                // The counts are read before asking, so the question can say what goes with the
                // lease. When this fails, nothing is deleted.
                if (!TryDbOperation("Check the lease",
                        () => Leases.CountLinked(id, out invoices, out tolls))) return;

                Lease lease = row.Lease;
                string question = "Delete lease " + id.ToString() + "?"
                    + "\r\n\r\nDriver:  " + row.DriverText
                    + "\r\nCar:  " + row.CarText
                    + "\r\nDates:  " + lease.StartDate.ToShortDateString() + " - " + lease.EndDate.ToShortDateString()
                    + "\r\nWeekly rate:  " + lease.LeaseRate.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
                if (invoices > 0)
                {
                    question += "\r\n\r\nIts " + invoices.ToString()
                        + (invoices == 1 ? " weekly invoice is" : " weekly invoices are") + " deleted too.";
                }
                if (tolls > 0)
                {
                    question += "\r\n\r\n" + tolls.ToString()
                        + (tolls == 1 ? " toll is" : " tolls are")
                        + " taken off this lease and matched again (to another lease on this car on that day, if there is one).";
                }
                question += "\r\n\r\nPayments the driver made are not deleted. The lease PDF files stay in the driver's folder."
                    + "\r\n\r\nThis can't be undone.";

                // No is the default button, so pressing Enter does not delete.
                if (MessageBox.Show(question, "Delete Lease (step 1 of 2)",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                // The id is formatted in the invariant culture, so the number to type has no group
                // separators. For example, lease 1234 is typed "1234".
                if (!ConfirmByTyping(id.ToString(CultureInfo.InvariantCulture),
                        "To delete lease " + id.ToString() + " (" + row.DriverText + ", " + row.CarText + "), type its lease number below."))
                {
                    return;
                }

                bool deleted = false;
                // Delete gives false when the lease is already gone. That changes the final
                // message and skips the toll match.
                if (!TryDbOperation("Delete lease", () => deleted = Leases.Delete(id))) return;

                // Tolls are matched again only when something was deleted and tolls were linked to
                // it.
                if (deleted && tolls > 0)
                {
                    TryDbOperation("Match tolls again", () => Tolls.Match());
                }

                // When the deleted lease is open for editing, the update tab is emptied, locked
                // and closed, and the list tab is shown.
                if (updateEditor.LoadedLease != null && updateEditor.LoadedLease.LeaseId == id)
                {
                    updateEditor.Clear();
                    updateEditor.SetEditable(false);
                    updateButton.Enabled = openPdfButton.Enabled = printPdfButton.Enabled = signedButton.Enabled = false;
                    update.Close(listTab);
                }

                reloadList();
                MessageBox.Show(deleted ? "Lease " + id.ToString() + " deleted." : "This lease was already deleted.",
                    "Delete Lease", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            addTab.Controls.Add(CreateEditorPageWithBar(addEditor, createButton, attachSignedButton));
            updateTab.Controls.Add(CreateEditorPageWithBar(updateEditor, updateButton, openPdfButton, printPdfButton, signedButton));

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(10, 2, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            toolbar.Controls.Add(deleteButton);
            var archivedButton = CreateActionButton("Archived Leases");
            archivedButton.BackColor = Color.FromArgb(96, 96, 96);
            archivedButton.Size = new Size(150, 32);
            archivedButton.Margin = new Padding(0, 3, 14, 0);
            // reloadList is handed to ShowArchivedLeases.
            archivedButton.Click += (sender, args) => ShowArchivedLeases(reloadList);
            toolbar.Controls.Add(archivedButton);
            listSearch.AddTo(toolbar.Controls);
            toolbar.Controls.Add(listCount);
            toolbar.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(18, 11, 0, 0),
                Text = "Double-click a lease to open it, a date to change it."
            });

            var listPage = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            listPage.Controls.Add(grid);
            listPage.Controls.Add(toolbar);
            listTab.Controls.Add(listPage);

            tabs.TabPages.Add(listTab);
            tabs.TabPages.Add(addTab);
            // Tabs are added in this order: list, add, then driver papers. The update tab is shown
            // through update.
            AddTab(tabs, "Driver Papers", CreateDriverPapersTab);
            ShowPage(tabs);
            // The grid is filled only after the page is shown.
            reloadList();
        }
    }
}
