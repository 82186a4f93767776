/*
 * Builds the papers tab for one lease: a lease picker and action buttons on top, a row of
 * certificate buttons, and a grid that lists the lease PDF, the insurance certificates and the
 * registration and hard card pictures, each with a Print tick. Every handler is a closure over
 * shared local state: RefreshLeases sets docs, rows and insuranceReady, LoadRows rebuilds rows
 * from the database and the disk, and ShowRows copies rows into the grid and sets which buttons
 * are enabled. Adding a file, dropping one or scanning goes through KeepCertificates, which copies
 * each file into the driver's Insurance folder and then records it. An earlier certificate is only
 * recorded again against this lease. Print, save and email all build one PapersPrintDocument from
 * the ticked rows that have a file. The panel stays empty until the function stored in its Tag,
 * RefreshLeases, is called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using OBLEBEX.Data;
using OBLEBEX.Devices;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>The PAPERS tab: one lease's lease PDF and insurance certificate, and one print job for both.</summary>
        private Control CreateDriverPapersTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };

            var labelLease = new Label { Text = "Lease", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 9, 8, 0) };
            var leaseCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500, DropDownWidth = 820, Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 5, 18, 0) };
            var printButton = CreateActionButton("Print Papers");
            printButton.Margin = new Padding(0, 0, 10, 0);
            var saveButton = CreateActionButton("Save as One PDF");
            saveButton.Size = new Size(160, 36);
            saveButton.Margin = new Padding(0, 0, 10, 0);
            var textDriverButton = CreateActionButton("Text Driver");
            textDriverButton.BackColor = Color.FromArgb(46, 125, 50);
            textDriverButton.Size = new Size(130, 36);
            textDriverButton.Margin = new Padding(0, 0, 10, 0);
            var emailButton = CreateActionButton("Email Papers");
            emailButton.BackColor = Color.FromArgb(0, 114, 198);
            emailButton.Size = new Size(140, 36);
            var topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 7, 10, 0), WrapContents = false, BackColor = WorkspaceBackColor };
            topPanel.Controls.AddRange(new Control[] { labelLease, leaseCombo, printButton, saveButton, textDriverButton, emailButton });

            // Small builds the white, 32-pixel-high buttons of the certificate row, so only the
            // text and the width differ between them.
            Func<string, int, Button> Small = delegate(string text, int width)
            {
                return new Button { Text = text, Size = new Size(width, 32), Font = new Font("Segoe UI", 9.5F), Margin = new Padding(0, 0, 8, 0), BackColor = Color.White, UseVisualStyleBackColor = false };
            };
            var labelCertificate = new Label { Text = "Insurance certificate:", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 7, 10, 0) };
            var addButton = Small("Add File (PDF or Photo)", 190);
            var scanButton = Small("Scan", 80);
            var earlierButton = Small("Use Earlier Certificate", 180);
            var removeButton = Small("Remove Certificate", 150);
            var openButton = Small("Open Selected", 120);
            var certificatePanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 4, 10, 0), WrapContents = false, BackColor = WorkspaceBackColor };
            certificatePanel.Controls.AddRange(new Control[] { labelCertificate, addButton, scanButton, earlierButton, removeButton, openButton });

            var grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Font = new Font("Segoe UI", 10F);
            grid.RowTemplate.Height = 30;
            grid.AllowDrop = true;
            // The Print column is a checkbox column, but ticking is handled by Toggle below, so
            // that the PapersRow model and the cell stay in step.
            var printColumn = new DataGridViewCheckBoxColumn { Name = "Print", HeaderText = "Print", FillWeight = 8F };
            grid.Columns.Add(printColumn);
            grid.Columns.Add("Document", "Document");
            grid.Columns.Add("File", "File");
            grid.Columns["Document"].FillWeight = 30F;
            grid.Columns["File"].FillWeight = 62F;
            // Sorting is turned off, so the rows keep the order LoadRows gives them: lease first,
            // then the certificates, then the cards.
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;

            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                ForeColor = Color.DimGray,
                Padding = new Padding(12, 4, 12, 0),
                Font = new Font("Segoe UI", 9.5F),
                Text = "Tick what to print. The registration and hard card print together on one page. Save the insurance email's attachment, then click Add File or drag it onto the list. The registration and hard card come from the Plates folder, by the car's plate number."
            };

            // Docked controls are laid out in reverse order of adding, so the grid is added first
            // to fill what is left after the top bars and the hint.
            panel.Controls.Add(grid);
            panel.Controls.Add(hint);
            panel.Controls.Add(certificatePanel);
            panel.Controls.Add(topPanel);

            // State shared by every closure below: docs and insuranceReady are set by
            // RefreshLeases, and rows is the model that ShowRows draws and that print, save and
            // email read.
            LeaseDocuments docs = null;
            var rows = new List<PapersRow>();
            var insuranceReady = false;
            // Current is the PapersLease picked in the combo, or null when the list is empty or
            // nothing is selected.
            Func<PapersLease> Current = delegate { return leaseCombo.SelectedItem as PapersLease; };

            // ShowRows redraws the grid from rows and sets the buttons: add and scan need a lease
            // and the insurance store, remove needs at least one certificate row, and print and
            // save need at least one row with a file.
            Action ShowRows = delegate
            {
                grid.Rows.Clear();
                foreach (var item in rows)
                {
                    // The values go in column order (Print, Document, File), and the Tag keeps the
                    // PapersRow, so the handlers can get back from a grid row to the model.
                    var rowIndex = grid.Rows.Add(item.Print, item.Title, item.Detail);
                    var row = grid.Rows[rowIndex];
                    row.Tag = item;
                    // Rows with no file are placeholders or missing files, shown in MissingColor.
                    // Toggle won't tick them, and print ignores them.
                    if (item.Path == null) row.Cells["File"].Style.ForeColor = MissingColor;
                    if (item.Path == null) row.Cells["Document"].Style.ForeColor = MissingColor;
                }
                var current = Current();
                addButton.Enabled = scanButton.Enabled = current != null && insuranceReady;
                removeButton.Enabled = rows.Any(r => r.Certificate != null);
                printButton.Enabled = saveButton.Enabled = rows.Any(r => r.Path != null);
            };

            Action LoadRows = delegate
            {
                rows.Clear();
                var item = Current();
                // With no lease, or before RefreshLeases has set docs, the grid is emptied and Use
                // Earlier Certificate is turned off.
                if (item == null || docs == null) { ShowRows(); earlierButton.Enabled = false; return; }

                // The signed copy, when saved, is what gets printed; the unsigned copy is listed
                // too, ticked only when there is no signed copy yet.
                var signed = docs.ExistingSignedPathFor(item.Lease);
                // The unsigned copy is looked up by lease and driver, so it is skipped when the
                // lease's driver no longer exists.
                var unsigned = item.Driver == null ? null : docs.ExistingPathFor(item.Lease, item.Driver);
                if (signed != null) rows.Add(new PapersRow { Title = "Lease (signed copy)", Path = signed, Detail = System.IO.Path.GetFileName(signed), Print = true });
                // Worked case: with both copies present there are two rows, the signed one ticked
                // and the unsigned one not. With only the unsigned copy there is one ticked row
                // titled "Lease (to sign)".
                if (unsigned != null) rows.Add(new PapersRow { Title = signed == null ? "Lease (to sign)" : "Lease (unsigned, to sign)", Path = unsigned, Detail = System.IO.Path.GetFileName(unsigned), Print = signed == null });
                if (signed == null && unsigned == null) rows.Add(new PapersRow { Title = "Lease", Detail = "No lease PDF yet: open this lease from the List tab and click Open PDF to make it." });

                // The insurance: every certificate kept on file for this lease
                var certificates = new List<InsuranceCertificate>();
                // Both lists start empty. When insuranceReady is false the query is skipped, and
                // the placeholder row below explains why.
                var earlier = new List<InsuranceCertificate>();
                if (insuranceReady) TryDbOperation("Load insurance certificates", delegate
                {
                    certificates = Insurance.ForLease(item.Lease.LeaseId);
                    // Earlier certificates are those of the same driver and car on other leases
                    // whose files still exist. This count decides whether Use Earlier Certificate
                    // is offered.
                    earlier = Insurance.ForDriverAndCar(item.Lease.DriverId, item.Lease.CarId)
                        .Where(c => c.LeaseId != item.Lease.LeaseId && docs.Exists(docs.ToFullPath(c.FilePath))).ToList();
                });
                var number = 0;
                foreach (var certificate in certificates)
                {
                    number++;
                    // FilePath is stored in the database in docs' own form. ToFullPath turns it
                    // into a disk path before the existence check.
                    var path = docs.ToFullPath(certificate.FilePath);
                    var exists = docs.Exists(path);
                    rows.Add(new PapersRow
                    {
                        Title = "Insurance certificate" + (certificates.Count <= 1 ? "" : " " + number + " of " + certificates.Count),
                        Path = exists ? path : null,
                        Detail = exists
                            ? (certificate.OriginalName ?? System.IO.Path.GetFileName(path)) + "   (added " + certificate.AddedOn.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) + ")"
                            : "The file is no longer there: " + path,
                        Print = exists,
                        Certificate = certificate
                    });
                }
                // With no certificate a placeholder row with no Path is added. Its text picks, in
                // order, the missing store, then an earlier certificate to reuse, then how to add
                // one.
                if (certificates.Count == 0) rows.Add(new PapersRow
                {
                    Title = "Insurance certificate",
                    Detail = !insuranceReady
                        ? "This database has no place for certificates yet (tools\\Create-LeaseInsurance.sql)."
                        : earlier.Count > 0
                            ? "None for this lease. This driver had one for this car before: click Use Earlier Certificate."
                            : "None yet: add the file from the insurance email (Add File), scan it, or drag it here."
                });
                earlierButton.Enabled = insuranceReady && earlier.Count > 0;

                // The registration and the hard card: BMV scans kept under the car's plate number
                // in the Plates folder (front/back). Only what's there is printed.
                Record carRecord = null;
                PictureStore store = null;
                // Both the picture store and the car record are read inside one database call. If
                // it fails, both stay null and only the Plates folder is searched.
                TryDbOperation("Load the car", delegate { store = Pictures; carRecord = RepositoryFor(Tables.Cars).Get(item.Lease.CarId); });
                var plate = item.Car == null ? null : item.Car.PlateNo;
                var root = PlateFiles.Root;
                // Four card slots. The registration back has no Column, so it can come only from
                // the Plates folder, and it is skipped when it isn't there.
                var cardRows = new[]
                {
                    new { Column = "RegistrationPicturePath", Title = "Registration", Area = "Registration", Back = false, Optional = false },
                    new { Column = (string)null, Title = "Registration (back)", Area = "Registration", Back = true, Optional = true },
                    new { Column = "HardCardFrontPicturePath", Title = "Hard card (front)", Area = "Hard Card", Back = false, Optional = false },
                    new { Column = "HardCardBackPicturePath", Title = "Hard card (back)", Area = "Hard Card", Back = true, Optional = false }
                };
                foreach (var card in cardRows)
                {
                    // The Plates folder first: the BMV scan named for the plate number.
                    var platePath = PlateFiles.Find(card.Area, plate, card.Back);
                    // A file in the Plates folder wins over the car's own picture and ends this
                    // slot's search with continue.
                    if (platePath != null)
                    {
                        var picture = platePath;
                        var extension = (System.IO.Path.GetExtension(platePath) ?? "").ToLowerInvariant();
                        // HEIC and HEIF pictures go through PhotoImport.Prepare before they can be
                        // printed. If that throws one of the listed errors, the row is kept
                        // unticked with no Path, and the detail names the file.
                        if (extension == ".heic" || extension == ".heif")
                        {
                            try { picture = PhotoImport.Prepare(platePath); }
                            catch (Exception ex) when (ex is System.IO.IOException || ex is ArgumentException
                                || ex is OutOfMemoryException || ex is InvalidOperationException || ex is UnauthorizedAccessException) { picture = null; }
                        }
                        rows.Add(new PapersRow { Title = card.Title, Path = picture, IsCard = true, Print = picture != null,
                            Detail = picture != null ? "Plates folder: " + platePath.Substring(root.Length + 1) : "Can't open this phone photo: " + platePath });
                        continue;
                    }
                    // Nothing in Plates: a picture the car has in the Cars grid still counts.
                    if (card.Column == null) continue;
                    string current = null;
                    // A column missing from the record, or a value that isn't a string, leaves
                    // current null. The slot then counts as having no picture.
                    if (carRecord != null) { try { current = carRecord[card.Column] as string; } catch (System.Collections.Generic.KeyNotFoundException) { } catch (ArgumentException) { } }
                    // A non-blank stored name is turned into a full path through the picture
                    // store, trimmed first. A blank name or no store gives no path.
                    var path = string.IsNullOrWhiteSpace(current) || store == null ? null : store.FullPath(current.Trim());
                    var exists = path != null && System.IO.File.Exists(path);
                    rows.Add(new PapersRow
                    {
                        Title = card.Title,
                        Path = exists ? path : null,
                        IsCard = true,
                        Print = exists,
                        Detail = exists ? System.IO.Path.GetFileName(path)
                            : path != null ? "The picture is no longer there: " + path
                            : string.IsNullOrWhiteSpace(plate)
                                ? "No picture yet: the car has no plate number to find it by in the Plates folder."
                                : "Not found: put it in " + System.IO.Path.Combine(root, card.Area) + " named " + plate.Trim() + (card.Back ? " back" : "") + " (or add it on the Cars page)."
                    });
                }
                ShowRows();
            };

            // One refresh: the leases, the cars and drivers (with a name),
            // and any lease PDF already saved
            Action RefreshLeases = delegate
            {
                List<LeaseListRow> leases = null;
                List<LeaseCar> cars = null;
                List<LeaseDriver> drivers = null;
                // When the database can't be reached, the tab simply shows no leases.
                if (!TryDbOperation("Load leases", delegate
                {
                    docs = LeaseDocs;
                    leases = Leases.GetLeases();
                    cars = Leases.GetCars();
                    drivers = Leases.GetDrivers();
                    insuranceReady = Insurance.Available();
                })) return;
                // The LeaseId of the current choice is remembered (0 when there is none), so a
                // refresh goes back to the same lease when it still exists, and to the first lease
                // otherwise.
                var keep = Current() == null ? 0 : Current().Lease.LeaseId;
                var items = leases.Select(l =>
                {
                    // A lease's car or driver may be missing from these lists. Car and Driver are
                    // then null, and every later use checks for that.
                    var car = cars.FirstOrDefault(c => c.CarId == l.Lease.CarId);
                    var driver = drivers.FirstOrDefault(d => d.DriverId == l.Lease.DriverId);
                    return new PapersLease { Lease = l.Lease, Car = car, Driver = driver, Text = l.DriverText + "  -  " + l.CarText
                        + "  -  " + l.Lease.StartDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) + " to " + l.Lease.EndDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) };
                }).ToList();
                leaseCombo.BeginUpdate();
                leaseCombo.Items.Clear();
                leaseCombo.Items.AddRange(items.Cast<object>().ToArray());
                leaseCombo.EndUpdate();
                var selected = items.FirstOrDefault(i => i.Lease.LeaseId == keep);
                if (selected != null) leaseCombo.SelectedItem = selected;
                else if (items.Count > 0) leaseCombo.SelectedIndex = 0;
                // LoadRows is called directly, so the rows match the freshly loaded data even when
                // no selection change is raised, as with an empty lease list.
                LoadRows();
            };
            leaseCombo.SelectedIndexChanged += delegate { LoadRows(); };
            // The refresh is kept in the panel's Tag for whoever holds the panel to run. Nothing
            // in this method calls it.
            panel.Tag = RefreshLeases;

            // Ticking: click the checkbox, or Space
            Action<int> Toggle = delegate(int rowIndex)
            {
                // RowIndex is -1 for a header click, so out-of-range indexes are ignored.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return;
                var item = grid.Rows[rowIndex].Tag as PapersRow;
                // Only rows with a file can be ticked, so a placeholder can never get into a print
                // job.
                if (item == null || item.Path == null) return;
                item.Print = !item.Print;
                // The model's Print flag is what MakeDocument reads. The cell is written from it,
                // so the tick shown is always the model's.
                grid.Rows[rowIndex].Cells["Print"].Value = item.Print;
            };
            grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.ColumnIndex == printColumn.Index) Toggle(e.RowIndex); };
            grid.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Space || grid.CurrentRow == null) return;
                Toggle(grid.CurrentRow.Index);
                // Handled stops the grid's own Space handling, so the tick isn't flipped twice.
                e.Handled = true;
            };

            // The next file for this lease's insurance certificate: Insurance\{driver name}
            // {plate} insurance {date}{extension}, with a counter behind the date when that's
            // taken too (several times in one day)
            Func<PapersLease, string, string> NewCertificatePath = delegate(PapersLease item, string extension)
            {
                // The file name starts with the last part of the driver's folder path, then the
                // plate made safe by SafeName (left out when it is null), then today's date.
                var folder = docs.DriverFolder(item.Driver);
                var first = System.IO.Path.GetFileName(folder);
                var plate = LeaseDocuments.SafeName(item.Car == null ? null : item.Car.PlateNo);
                var stem = System.IO.Path.Combine(folder, "Insurance", first + (plate == null ? "" : " " + plate) + " insurance " + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                var path = stem + extension;
                var n = 2;
                // When the name is taken, a counter goes after the date: stem.pdf, then stem
                // 2.pdf, then stem 3.pdf, until docs.Exists reports a free name.
                while (docs.Exists(path)) { path = stem + " " + n + extension; n++; }
                return path;
            };

            // Copies a set of picked files and a scan into the driver's Insurance folder,
            // each filed as a new certificate for this lease
            Func<IList<string>, byte[], int> KeepCertificates = delegate(IList<string> files, byte[] scannedPdf)
            {
                var item = Current();
                if (item == null) return 0;
                if (item.Driver == null || item.Car == null)
                {
                    MessageBox.Show("This lease's car or driver no longer exists, so the certificate can't be filed.", "Insurance certificate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }
                var kept = 0;
                var skipped = new List<string>();
                // What gets filed: the scan (written to the temp folder first) and
                // each picked file, as (its name, the file to save as the certificate)
                var sources = new List<KeyValuePair<string, string>>();
                if (scannedPdf != null)
                {
                    // The scan bytes are written to a temp file named to the second, so the scan
                    // can then be copied like any picked file.
                    var scanned = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObleBex scans",
                        "Insurance-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(scanned));
                    System.IO.File.WriteAllBytes(scanned, scannedPdf);
                    sources.Add(new KeyValuePair<string, string>("Scanned " + DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture), scanned));
                }
                // files is null for a scan, and is treated as empty.
                foreach (var picked in files ?? new string[0])
                {
                    // PDFs are taken as they are. Anything else goes through PhotoImport.Prepare,
                    // and a null result means the file is neither a PDF nor a picture it can read.
                    if (string.Equals(System.IO.Path.GetExtension(picked), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        sources.Add(new KeyValuePair<string, string>(System.IO.Path.GetFileName(picked), picked));
                        continue;
                    }
                    string pdf = null;
                    try { pdf = PhotoImport.Prepare(picked); }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                        || ex is ArgumentException || ex is OutOfMemoryException || ex is InvalidOperationException) { skipped.Add(System.IO.Path.GetFileName(picked) + ": " + ex.Message); continue; }
                    if (pdf == null) skipped.Add(System.IO.Path.GetFileName(picked) + ": not a PDF or a picture");
                    else sources.Add(new KeyValuePair<string, string>(System.IO.Path.GetFileName(picked), pdf));
                }
                foreach (var source in sources)
                {
                    string target = null;
                    try
                    {
                        // The extension comes from the source, so a converted photo is filed with
                        // the extension of what Prepare made, not of the original picture.
                        target = NewCertificatePath(item, System.IO.Path.GetExtension(source.Value).ToLowerInvariant());
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        // Overwrite is false. NewCertificatePath has already picked a name that
                        // doesn't exist, so an existing certificate is never replaced.
                        System.IO.File.Copy(source.Value, target, false);
                        docs.Keep(target);
                    }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || DataError.Is(ex)) { skipped.Add(source.Key + ": " + ex.Message); continue; }
                    // The database row is written only after the copy. If that write fails, the
                    // copied file is removed again, so there is no file on disk without a row for
                    // it.
                    if (TryDbOperation("Save the insurance certificate", delegate { Insurance.Add(new InsuranceCertificate { LeaseId = item.Lease.LeaseId, CarId = item.Lease.CarId, DriverId = item.Lease.DriverId, FilePath = docs.ToStoredPath(target), OriginalName = source.Key }); })) kept++;
                    else docs.TryRemove(target);
                }
                // The rows are reloaded even when nothing was kept. With 2 kept and 1 skipped, the
                // warning starts "2 file(s) kept." and lists the skipped file with its reason.
                LoadRows();
                if (skipped.Count > 0) MessageBox.Show((kept > 0 ? kept + " file(s) kept. " : "") + "These couldn't be kept:\r\n\r\n" + string.Join("\r\n", skipped), "Insurance certificate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return kept;
            };

            addButton.Click += delegate
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "Choose the insurance certificate (the email attachment, a scan, or a photo)";
                    dialog.Multiselect = true;
                    dialog.Filter = "PDF or pictures|*.pdf;*.jpg;*.jpeg;*.png;*.heic;*.heif;*.tif;*.tiff;*.bmp|All files|*.*";
                    dialog.InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    // Several files can be picked at once, and each becomes its own certificate.
                    if (dialog.ShowDialog(this) == DialogResult.OK) KeepCertificates(dialog.FileNames, null);
                }
            };
            // A drop is accepted only as a file copy, and only when a lease is chosen and the
            // insurance store exists, the same rule that enables Add File.
            grid.DragEnter += delegate(object sender, DragEventArgs e) { e.Effect = Current() != null && insuranceReady && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
            grid.DragDrop += delegate(object sender, DragEventArgs e)
            {
                var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (dropped == null || dropped.Length == 0) return;
                // The drop is handled after the drag has ended
                BeginInvoke(new Action(delegate { KeepCertificates(dropped, null); }));
            };

            // Scan: from the document feeder, or page by page from the glass
            var scanMenu = new ContextMenuStrip();
            // feeder is true for the document feeder and false for page-by-page scanning from the
            // glass.
            Action<bool> Scan = delegate(bool feeder)
            {
                if (Current() == null) return;
                List<byte[]> pages;
                try { pages = ScanSignedPages(feeder, "Insurance certificate", "the certificate"); }
                catch (ScannerException ex) { MessageBox.Show(ex.Message, "Insurance certificate", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // No pages means the scan produced nothing, so nothing is filed and no message is
                // shown.
                if (pages == null || pages.Count == 0) return;
                byte[] pdf;
                // All scanned pages become one PDF, which is passed to KeepCertificates as the
                // scan bytes with no picked files.
                try { pdf = ImagePdf.Create(pages, "Insurance certificate"); }
                catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is ArgumentException)
                {
                    MessageBox.Show("The scan couldn't be made into a PDF:\r\n\r\n" + ex.Message, "Insurance certificate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                KeepCertificates(null, pdf);
            };
            scanMenu.Items.Add("Scan from the document feeder", null, delegate { Scan(true); });
            scanMenu.Items.Add("Scan from the glass (page by page)", null, delegate { Scan(false); });
            // The menu drops down just below the Scan button.
            scanButton.Click += delegate { scanMenu.Show(scanButton, new Point(0, scanButton.Height)); };

            // One of an earlier lease's certificates: the file is shared, now listed against this lease too
            earlierButton.Click += delegate
            {
                var item = Current();
                if (item == null) return;
                List<InsuranceCertificate> earlier = null;
                // The earlier certificates are queried again here, not taken from LoadRows, so the
                // choice reflects the database as it is now.
                if (!TryDbOperation("Load insurance certificates", delegate
                {
                    earlier = Insurance.ForDriverAndCar(item.Lease.DriverId, item.Lease.CarId)
                        .Where(c => c.LeaseId != item.Lease.LeaseId && docs.Exists(docs.ToFullPath(c.FilePath))).ToList();
                })) return;
                if (earlier.Count == 0) return;
                // The same file from two earlier leases is one choice
                earlier = earlier.GroupBy(c => docs.ToFullPath(c.FilePath), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                using (var dialog = new Form
                {
                    Text = "Use an earlier insurance certificate",
                    StartPosition = FormStartPosition.CenterParent,
                    Size = new Size(720, 380),
                    MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                    Font = new Font("Segoe UI", 10F)
                })
                {
                    var note = new Label { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 0), Text = "Certificates kept for " + (item.Driver == null ? "this driver" : item.Driver.FullName) + " with this car on earlier leases. Tick the ones to use for this lease (the files are shared, not copied)." };
                    var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, FormattingEnabled = true };
                    // Certificates from the same lease as the first one listed are pre-ticked, so
                    // the most likely set is already chosen.
                    var sameLease = earlier[0].LeaseId;
                    foreach (var certificate in earlier)
                        list.Items.Add(new KeyValuePair<InsuranceCertificate, string>(certificate, certificate.AddedOn.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) + "   " + (certificate.OriginalName ?? System.IO.Path.GetFileName(certificate.FilePath)) + "   (lease " + certificate.LeaseId + ")"), certificate.LeaseId == sameLease);
                    // Items are pairs of certificate and label. Format shows only the label, not
                    // the pair's own text.
                    list.Format += delegate(object fs, ListControlConvertEventArgs fe) { fe.Value = ((KeyValuePair<InsuranceCertificate, string>)fe.ListItem).Value; };
                    var use = new Button { Text = "Use These", DialogResult = DialogResult.OK, Size = new Size(120, 34) };
                    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(100, 34) };
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                    // With right-to-left flow, Cancel, added first, sits at the far right and Use
                    // These to its left.
                    buttons.Controls.Add(cancel);
                    buttons.Controls.Add(use);
                    dialog.Controls.Add(list);
                    dialog.Controls.Add(note);
                    dialog.Controls.Add(buttons);
                    dialog.AcceptButton = use;
                    dialog.CancelButton = cancel;
                    // The buttons' DialogResult values close the dialog. Anything but Use These
                    // leaves the lease unchanged.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    foreach (KeyValuePair<InsuranceCertificate, string> picked in list.CheckedItems)
                    {
                        var certificate = picked.Key;
                        // Each ticked certificate is recorded against this lease with the same
                        // stored FilePath, so the file is shared and not copied. The first failed
                        // save stops the loop, and LoadRows still runs.
                        if (!TryDbOperation("Save the insurance certificate", delegate { Insurance.Add(new InsuranceCertificate { LeaseId = item.Lease.LeaseId, CarId = item.Lease.CarId, DriverId = item.Lease.DriverId, FilePath = certificate.FilePath, OriginalName = certificate.OriginalName }); })) break;
                    }
                    LoadRows();
                }
            };

            Func<PapersRow> SelectedRow = delegate { return grid.CurrentRow == null ? null : grid.CurrentRow.Tag as PapersRow; };

            // Off the lease only: the certificate row only (the file stays in the Insurance folder)
            removeButton.Click += delegate
            {
                // Nothing happens when MayDelete returns false.
                if (!MayDelete()) return;
                var item = SelectedRow();
                if (item == null || item.Certificate == null) { MessageBox.Show("Click an insurance certificate in the list first.", "Remove certificate", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show("Take \"" + (item.Certificate.OriginalName ?? item.Title) + "\" off this lease?\r\n\r\nThe file itself stays in the driver's Insurance folder.", "Remove certificate", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Only the certificate's database row is removed. The file is never touched, so
                // other leases that share it keep working.
                if (TryDbOperation("Remove the insurance certificate", delegate { Insurance.Remove(item.Certificate.InsuranceId); })) LoadRows();
            };

            // Open a document or a certificate in its own app
            Action OpenSelected = delegate
            {
                var selected = SelectedRow();
                if (selected == null || selected.Path == null) return;
                // Process.Start opens the file with whatever app the shell links to its type. A
                // Win32Exception, such as when no app is linked, is shown with the path.
                try { System.Diagnostics.Process.Start(selected.Path); }
                catch (System.ComponentModel.Win32Exception ex) { MessageBox.Show("Couldn't open the file.\r\n\r\n" + selected.Path + "\r\n\r\n" + ex.Message, "Driver papers", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            openButton.Click += delegate { OpenSelected(); };
            // Double-clicks on the header and on the Print column are ignored, so quick ticking
            // never opens files.
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && e.ColumnIndex != printColumn.Index) OpenSelected(); };

            Func<PapersRow, PaperFile> MakeFile = delegate(PapersRow item) { return new PaperFile { Title = item.Title, Path = item.Path, IsCard = item.IsCard }; };
            // MakeDocument builds the print job from the ticked rows that have a file, or shows a
            // message and returns null. The caller owns the result and disposes it.
            Func<PapersPrintDocument> MakeDocument = delegate
            {
                var item = Current();
                var ticked = rows.Where(r => r.Print && r.Path != null).ToList();
                if (item == null || ticked.Count == 0) { MessageBox.Show("Tick at least one document that has a file.", "Driver papers", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
                // With no driver and plate ABC123, the title is "Driver papers - ABC123". With
                // neither a driver nor a car, the trailing space is trimmed to give "Driver papers
                // -".
                var title = "Driver papers - " + (item.Driver == null ? "" : item.Driver.FullName + " ") + (item.Car == null ? "" : item.Car.PlateNo);
                Cursor = Cursors.WaitCursor;
                // The constructor reads every ticked file. A read error from any one of them
                // cancels the whole job with one message.
                try { return new PapersPrintDocument(ticked.Select(MakeFile), title.Trim()); }
                catch (Exception ex) when (ex is PdfRendererException || ex is System.IO.IOException || ex is ArgumentException || ex is OutOfMemoryException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show("A document couldn't be read:\r\n\r\n" + ex.Message, "Driver papers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
                finally { Cursor = Cursors.Default; }
            };

            // Text the driver of the chosen lease
            textDriverButton.Click += delegate
            {
                var item = Current();
                if (item == null) { MessageBox.Show("Choose a lease first, then Text Driver.", "Text Driver", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The text window is filled from LoadTextDetails for this lease's driver. The
                // second argument is passed as null.
                ShowTextDriver(LoadTextDetails(item.Lease.DriverId, null));
            };

            printButton.Click += delegate
            {
                using (var document = MakeDocument())
                {
                    if (document == null) return;
                    // The document is disposed when the preview returns.
                    ShowPrintPreview(document, document.PageCount, document.DocumentName);
                }
            };

            // Save the printed job as one PDF: inside the driver's folder by default, unless
            // the documents are kept remotely.
            saveButton.Click += delegate
            {
                var item = Current();
                // MakeDocument returns null when no lease is chosen, so past that check item is
                // never null.
                using (var document = MakeDocument())
                {
                    if (document == null) return;
                    using (var dialog = new SaveFileDialog
                    {
                        Title = "Save the driver's papers as one PDF",
                        Filter = "PDF|*.pdf",
                        FileName = LeaseDocuments.SafeName(document.DocumentName + " " + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + ".pdf",
                        InitialDirectory = item.Driver == null || docs.Remote ? null : docs.DriverFolder(item.Driver)
                    })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        Cursor = Cursors.WaitCursor;
                        // SaveAsPdf renders the whole job, and its bytes are written to the chosen
                        // file in one step.
                        try { System.IO.File.WriteAllBytes(dialog.FileName, document.SaveAsPdf()); }
                        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is PdfRendererException || ex is System.IO.InvalidDataException)
                        {
                            MessageBox.Show("The PDF couldn't be saved:\r\n\r\n" + ex.Message, "Driver papers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        finally { Cursor = Cursors.Default; }
                        if (MessageBox.Show("Saved:\r\n" + dialog.FileName + "\r\n\r\nOpen it now?", "Driver papers", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            // The file is already saved, so a failure to open it is ignored.
                            try { System.Diagnostics.Process.Start(dialog.FileName); }
                            catch (System.ComponentModel.Win32Exception) { }
                        }
                    }
                }
            };

            // Email Papers: the same job as one PDF, kept in the driver's folder, then a new
            // message in Outlook with the driver's email, a note, and the PDF attached
            emailButton.Click += delegate
            {
                var item = Current();
                // attachmentPath holds the titles of the ticked rows with a file, the same filter
                // MakeDocument uses, so the list in the note names exactly what the PDF holds.
                var attachmentPath = new List<string>(rows.Where(r => r.Print && r.Path != null).Select(r => r.Title));
                using (var document = MakeDocument())
                {
                    if (document == null) return;
                    Cursor = Cursors.WaitCursor;
                    string pdf;
                    try
                    {
                        // With a driver the PDF is kept in the driver's folder. Without one it
                        // goes to a temp folder.
                        var folder = item.Driver == null ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObleBex Papers") : docs.DriverFolder(item.Driver);
                        System.IO.Directory.CreateDirectory(folder);
                        var name = LeaseDocuments.SafeName(document.DocumentName + " " + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        pdf = System.IO.Path.Combine(folder, name + ".pdf");
                        var n = 2;
                        // Existence is checked on disk for the temp folder and through docs for
                        // the driver's folder. Names run name.pdf, name 2.pdf, name 3.pdf until
                        // one is free.
                        while (item.Driver == null ? System.IO.File.Exists(pdf) : docs.Exists(pdf)) { pdf = System.IO.Path.Combine(folder, name + " " + n + ".pdf"); n++; }
                        System.IO.File.WriteAllBytes(pdf, document.SaveAsPdf());
                        // Only a PDF in the driver's folder is passed to docs.Keep. The temp copy
                        // is not.
                        if (item.Driver != null) docs.Keep(pdf);
                    }
                    catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is PdfRendererException || ex is System.IO.InvalidDataException || DataError.Is(ex))
                    {
                        MessageBox.Show("The PDF couldn't be made:\r\n\r\n" + ex.Message, "Email Papers", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    finally { Cursor = Cursors.Default; }

                    // The driver's email and first name from the database, the car's year make
                    // model and plate into the note, the company's name for the sign-off
                    var address = "";
                    var first = "";
                    var company = "";
                    // If this load fails, the address, first name and company stay empty: the note
                    // then opens "Hi," and ends with a bare "Thank you,", and the empty-address
                    // warning below is shown.
                    TryDbOperation("Load the driver", delegate
                    {
                        var driver = RepositoryFor(Tables.Drivers).Get(item.Lease.DriverId);
                        if (driver != null) { address = ((driver["EmailAddress"] as string) ?? "").Trim(); first = ToTitle(driver["FirstName"] as string); }
                        var settings = LoadCompanyInfo();
                        company = settings == null ? "" : (settings.Name ?? "").Trim();
                    });
                    // The car line is the year, make and model joined, trimmed and title-cased,
                    // and it is left out of the note when there is no car.
                    var topic = item.Car == null ? "" : ToTitle((item.Car.Year + " " + item.Car.Make + " " + item.Car.Model).Trim());
                    var plate = item.Car == null ? "" : (item.Car.PlateNo ?? "").Trim();
                    var subject = "Your car papers" + (plate.Length > 0 ? " - " + plate : "");
                    var body = "Hi" + (first.Length > 0 ? " " + first : "") + ",\r\n\r\nAttached are the papers for your car"
                        + (topic.Length > 0 ? ", the " + topic : "") + (plate.Length > 0 ? " (" + plate + ")" : "") + ":\r\n"
                        + string.Concat(attachmentPath.Select(t => "  - " + t + "\r\n"))
                        + "\r\nPlease keep a copy in the car.\r\n\r\nThank you,\r\n" + company;
                    Cursor = Cursors.WaitCursor;
                    // Open reports whether the message was created. The wait cursor is reset even
                    // if it throws.
                    bool opened; try { opened = OutlookMail.Open(address, subject, body, pdf); } finally { Cursor = Cursors.Default; }
                    // When it wasn't created, the PDF is still saved at pdf, and the message tells
                    // the user where to find it.
                    if (!opened)
                    {
                        MessageBox.Show("Outlook couldn't be opened from the app, so your email program opened with the note, and the PDF is shown in its folder:\r\n\r\n" + pdf + "\r\n\r\nDrag the PDF into the email to attach it.", "Email Papers", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The message is still created without an address, so the user is asked to
                    // type one into it.
                    if (address.Length == 0)
                        MessageBox.Show("This driver has no email address on the Drivers page: type it into the email's To line (and save it on the Drivers page for next time).", "Email Papers", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            return panel;
        }
    }
}
