/*
 * Builds the Accidents page as one tab control with Open Accidents, Add Accident, All Accidents
 * and Costs pages, plus an Update page that appears when an accident is chosen. Everything is made
 * of local controls and lambdas inside this one method, and they share state through captured
 * variables. Every database call goes through TryDbOperation, and the action stops when that call
 * reports failure. reloadLists fills everyAccident and openList, then calls fillOpen, fillAll and
 * fillCosts; editing and files hold the accident on the Update page and its stored papers. A file
 * is copied into the picture store before it is recorded in the database, while a delete removes
 * the database rows first and the stored files after.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Devices;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns null when the first database call fails, and a plain notice label when the
        /// accident tables are missing. Otherwise it returns the finished tab control with every
        /// list already filled.
        /// </summary>
        Control CreateAccidentsTab()
        {
            bool ready = false;
            List<LeaseCar> cars = null;
            List<LeaseDriver> drivers = null;
            PictureStore store = null;
            // Cars, drivers and the picture store are read once here, and nothing in this method
            // reads them again. The editors, filters and file actions below all use these same
            // objects.
            if (!TryDbOperation("Open accidents", () =>
            {
                ready = AccidentData.TablesExist();
                if (!ready)
                {
                    // Leaves cars, drivers and store null. The check after the call turns this
                    // case into the notice label before anything uses them.
                    return;
                }
                cars = Leases.GetCars();
                drivers = Leases.GetDrivers();
                store = Pictures;
            }))
            {
                return null;
            }
            if (!ready)
            {
                return new Label
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(20),
                    Font = new Font("Segoe UI", 11F),
                    Text = "Accidents aren't set up in this database yet: run tools\\Create-Accidents.sql on it, then open this page again."
                };
            }
            // Currency totals in summaries and messages use this culture with C2, whatever the
            // user's settings. Grid amounts use the current culture through money.
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");

            TabControl inner = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10F),
                Padding = new Point(12, 4)
            };
            TabPage openTab = new TabPage("Open Accidents")
            {
                BackColor = WorkspaceBackColor
            };
            TabPage addTab = new TabPage("Add Accident")
            {
                BackColor = WorkspaceBackColor
            };
            TabPage updateSuite = new TabPage("Update")
            {
                BackColor = WorkspaceBackColor
            };
            TabPage allTab = new TabPage("All Accidents")
            {
                BackColor = WorkspaceBackColor
            };
            TabPage costsTab = new TabPage("Costs")
            {
                BackColor = WorkspaceBackColor
            };
            // The Update page is handed to update together with the Add page instead of being
            // added to inner below. openAccident shows it with update.Open, and delete or a
            // vanished accident leave it with update.Close(openTab).
            TabOnDemand update = new TabOnDemand(inner, updateSuite, addTab);

            Func<string, Label> caption = text => new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(4, 10, 6, 0)
            };
            Func<FlowLayoutPanel> bar = () => new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 4),
                WrapContents = true,
                BackColor = WorkspaceBackColor
            };
            // Makes a coloured action button. Whenever the button becomes enabled again, its
            // BackColor is set back to the colour it was made with, which undoes any change made
            // to the colour while it was disabled.
            Func<string, Color, Button> tinted = (text, color) =>
            {
                Button b = CreateActionButton(text);
                b.BackColor = color;
                b.AutoSize = true;
                b.Margin = new Padding(0, 0, 10, 4);
                Color original = color;
                b.EnabledChanged += (s, e) =>
                {
                    if (b.Enabled)
                    {
                        b.BackColor = original;
                    }
                };
                return b;
            };
            // Dates show as MM/dd/yyyy with the invariant culture. A missing date or amount gives
            // an empty cell rather than a zero.
            Func<DateTime?, string> day = d => !d.HasValue ? "" : d.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            Func<decimal?, string> money = m => !m.HasValue ? "" : m.Value.ToString("N2", CultureInfo.CurrentCulture);
            // Newlines become two spaces, so notes with several lines stay on one grid row or one
            // line of comments. Null gives an empty string.
            Func<string, string> oneLine = text => (text ?? "").Replace("\r\n", "  ").Replace("\n", "  ");
            // The cost of the repair: the final cost when it's there, the estimate until then
            Func<Accident, decimal> totalCost = a => a.Money("RepairCost") ?? a.Money("EstimateAmount") ?? 0M;
            // What the repair cost us after the insurance and the driver paid their part
            Func<Accident, decimal> ourCost = a => Math.Max(0M, totalCost(a)
                - (a.Money("InsurancePaid") ?? 0) - (a.Money("DriverPaid") ?? 0));

            // Both are declared empty first so that handlers written above their assignment can
            // call them; the Add button calls both. openAccident is assigned in the Update section
            // and reloadLists under Loading, both before the method returns and so before any
            // click can arrive.
            Action reloadLists = null;
            Action<int> openAccident = null;

            // ---- Add ----------------------------------------------------------
            AccidentEditor addEditor = new AccidentEditor("Add an accident", cars, drivers,
                (car, onDate) => Tickets.DriverLeasing(car, onDate));

            // The Add page: the editor collects the fields, Add Accident stores them and hands the
            // new accident over to the Update page.
            Button addButton = tinted("Add Accident", AccidentColor);
            Button clearButton = tinted("Clear", Color.FromArgb(120, 134, 142));
            FlowLayoutPanel addActions = bar();
            addActions.Controls.Add(addButton);
            addActions.Controls.Add(clearButton);
            addActions.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 9, 0, 0),
                Text = "Fill in what you know now; the rest can be added later. After adding, keep the photos and papers on the Update tab."
            });
            Panel addScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = WorkspaceBackColor
            };
            addScroll.Controls.Add(addEditor.Panel);
            // The Fill panel is added before the Top bar. Docking works from the control added
            // last, so the bar takes its strip first and the scrolling editor gets the rest.
            addTab.Controls.Add(addScroll);
            addTab.Controls.Add(addActions);

            addButton.Click += (s, e) =>
            {
                // Read returns null when the entry can't be used, and then nothing is saved.
                // Otherwise AccidentData.Add gives back the new accident's id.
                Accident accident = addEditor.Read();
                if (accident == null)
                {
                    return;
                }
                int id = 0;
                if (!TryDbOperation("Save accident", () =>
                {
                    id = AccidentData.Add(accident);
                }))
                {
                    return;
                }
                // The form is cleared only after a successful save, so a failed save keeps what
                // was typed. The lists are then refreshed and the new accident opens on the Update
                // page, ready for its files.
                addEditor.Clear();
                reloadLists();
                openAccident(id);
                MessageBox.Show("Accident " + id + " saved." + Environment.NewLine + Environment.NewLine +
                    "You can now keep its photos and papers below (Add files, or Scan).",
                    "Accident", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            clearButton.Click += (s, e) => addEditor.Clear();

            // ---- Update: the accident, its photos and papers ------------------
            AccidentEditor updateEditor = new AccidentEditor("Choose an accident on Open Accidents or All Accidents", cars, drivers,
                (car, onDate) => Tickets.DriverLeasing(car, onDate));

            // Every Update action works on editing, the accident last read from the database, and
            // each handler returns at once when editing is null.
            Button saveButton = tinted("Save Changes", Color.FromArgb(35, 91, 150));
            Button printButton = tinted("Print Report", Color.FromArgb(56, 142, 60));
            Button emailButton = tinted("Email Report", Color.FromArgb(0, 120, 212));
            Button paymentButton = tinted("Driver Paid...", Color.FromArgb(121, 85, 72));
            Button repairButton = tinted("Add to Repairs", Color.FromArgb(121, 85, 72));
            Button deleteButton = tinted("Delete", Color.FromArgb(183, 28, 28));
            FlowLayoutPanel actions = bar();
            foreach (Button b in new[] { saveButton, printButton, emailButton, paymentButton, repairButton, deleteButton })
            {
                actions.Controls.Add(b);
            }
            // Shows which Accounts entry and which repair the loaded accident is linked to.
            // loadForUpdate fills it.
            Label linksLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 9, 0, 0)
            };
            actions.Controls.Add(linksLabel);

            GroupBox filesBox = new GroupBox
            {
                Text = "Photos and papers",
                Dock = DockStyle.Top,
                Height = 300,
                Padding = new Padding(10),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                BackColor = WorkspaceBackColor
            };
            ComboBox kindBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Width = 190,
                Margin = new Padding(0, 4, 10, 0)
            };
            // The file kinds come from AccidentRepository.FileKinds. Selecting index 0 needs at
            // least one kind in that list.
            kindBox.Items.AddRange(AccidentRepository.FileKinds.Cast<object>().ToArray());
            kindBox.SelectedIndex = 0;
            Button addFilesButton = tinted("Add Files / Photos", Color.FromArgb(35, 91, 150));
            Button scanButton = tinted("Scan", Color.FromArgb(35, 91, 150));
            Button openFileButton = tinted("Open", Color.FromArgb(120, 134, 142));
            Button kindButton = tinted("Change Kind", Color.FromArgb(120, 134, 142));
            Button removeFileButton = tinted("Remove", Color.FromArgb(183, 28, 28));
            FlowLayoutPanel fileBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Font = new Font("Segoe UI", 9F)
            };
            fileBar.Controls.Add(caption("Kind of file"));
            foreach (Control c in new Control[] { kindBox, addFilesButton, scanButton, openFileButton, kindButton, removeFileButton })
            {
                fileBar.Controls.Add(c);
            }
            fileBar.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 9, 0, 0),
                Font = new Font("Segoe UI", 9F),
                Text = "Phone photos (also HEIC) and PDFs; you can also drag files onto the list."
            });
            // Each row's Tag holds its AccidentFile, which the preview, Open, Change Kind and
            // Remove actions read back. Files dropped on the grid are kept the same way as with
            // Add Files.
            DataGridView filesGrid = CreateGrid();
            filesGrid.Font = new Font("Segoe UI", 9F);
            filesGrid.AllowDrop = true;
            filesGrid.Columns.Add("Kind", "Kind");
            filesGrid.Columns.Add("Name", "File");
            filesGrid.Columns.Add("Added", "Added");
            filesGrid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Shows a scaled copy of the selected file when it is a picture. PDFs and other papers
            // leave it empty.
            PictureBox preview = new PictureBox
            {
                Dock = DockStyle.Right,
                Width = 300,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            filesBox.Controls.Add(filesGrid);
            filesBox.Controls.Add(preview);
            filesBox.Controls.Add(fileBar);

            Panel updateScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = WorkspaceBackColor
            };
            updateScroll.Controls.Add(filesBox);
            updateScroll.Controls.Add(updateEditor.Panel);
            updateSuite.Controls.Add(updateScroll);
            updateSuite.Controls.Add(actions);

            // editing is the accident on the Update page and files holds its stored papers in grid
            // order. loadForUpdate and loadFiles replace them, and every file, report and payment
            // action reads them.
            Accident editing = null;
            List<AccidentFile> files = new List<AccidentFile>();
            // A stored file counts as a picture by its extension alone, compared in lower case.
            // Anything else, PDFs included, gets no preview and is listed by name on the report.
            Func<string, bool> isPicture = p =>
                new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" }.Contains((Path.GetExtension(p) ?? "").ToLowerInvariant());
            Action showPreview = () =>
            {
                // The previous bitmap is disposed first, so every change of selection releases the
                // last preview, even when the new file shows none.
                Image old = preview.Image;
                preview.Image = null;
                if (old != null)
                {
                    old.Dispose();
                }
                DataGridViewRow row = filesGrid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault();
                AccidentFile file = row == null ? null : row.Tag as AccidentFile;
                if (file == null || !isPicture(file.FilePath))
                {
                    return;
                }
                try
                {
                    // The file is read fully into memory, so the file itself is not held open. The
                    // image is then redrawn into a new Bitmap because an image made from a stream
                    // needs that stream alive, and the copy outlives both usings.
                    using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(store.FullPath(file.FilePath))))
                    using (Image image = Image.FromStream(stream))
                    {
                        // The longer side is scaled down to at most 900 pixels and never up. For
                        // example, 4000 by 3000 gives fit 0.225 and a 900 by 675 preview, while
                        // 600 by 400 keeps fit 1.0. Math.Max(1, ...) keeps a very thin image at
                        // least one pixel wide.
                        double fit = Math.Min(1.0, 900.0 / Math.Max(image.Width, image.Height));
                        preview.Image = new Bitmap(image, Math.Max(1, (int)(image.Width * fit)), Math.Max(1, (int)(image.Height * fit)));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is ArgumentException || ex is InvalidOperationException)
                {
                    // an unreadable picture just leaves no preview
                }
            };
            // Rebuilds the file list from the database for editing. The list stays empty when no
            // accident is loaded or when the load fails.
            Action loadFiles = () =>
            {
                filesGrid.Rows.Clear();
                files.Clear();
                if (editing != null)
                {
                    TryDbOperation("Load the accident's files", () =>
                    {
                        files.AddRange(AccidentData.GetFiles(editing.AccidentId));
                    });
                }
                foreach (AccidentFile file in files)
                {
                    // Shows the name the file had when it was added, or the stored file name when
                    // no such name was kept.
                    int row = filesGrid.Rows.Add(file.Kind,
                        string.IsNullOrWhiteSpace(file.OriginalName) ? Path.GetFileName(file.FilePath) : file.OriginalName,
                        file.AddedOn.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture));
                    filesGrid.Rows[row].Tag = file;
                }
                // Nothing is selected after a reload, so showPreview clears the old picture. The
                // group title then shows the file count.
                filesGrid.ClearSelection();
                showPreview();
                filesBox.Text = "Photos and papers (" + files.Count + ")";
            };
            // Every change of selection redraws the preview, including the ClearSelection in
            // loadFiles.
            filesGrid.SelectionChanged += (s, e) => showPreview();

            // Puts an accident, or null for none, on the Update page. The heading, the editor
            // fields, the linked records, the enabled state of every action and the file list all
            // follow from it.
            Action<Accident> loadForUpdate = accident =>
            {
                editing = accident;
                if (accident == null)
                {
                    updateEditor.Heading.Text = "Choose an accident on Open Accidents or All Accidents";
                    updateEditor.Clear();
                    linksLabel.Text = "";
                }
                else
                {
                    // The heading shows the id, plate, car text and accident date, with (closed)
                    // added for an accident that is no longer open.
                    updateEditor.Heading.Text = "Accident " + accident.AccidentId + "  -  " + accident.PlateNo + "  " + accident.CarText +
                        "  -  " + accident.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) +
                        (accident.IsOpen ? "" : "   (closed)");
                    updateEditor.Load(accident);
                    List<string> links = new List<string>();
                    if (accident.AccountEntryId != null)
                    {
                        links.Add("driver payment in Accounts (entry " + accident.AccountEntryId + ")");
                    }
                    if (accident.RepairId != null)
                    {
                        links.Add("repair " + accident.RepairId + " in Repairs");
                    }
                    linksLabel.Text = links.Count == 0 ? "" : "Linked: " + string.Join(", ", links);
                }
                // With no accident loaded, every Update action and the kind box are disabled. The
                // null checks in the handlers remain as a second guard.
                updateEditor.SetEnabled(accident != null);
                foreach (Control c in new Control[] { saveButton, printButton, emailButton, paymentButton, repairButton, deleteButton,
                    addFilesButton, scanButton, openFileButton, kindButton, removeFileButton, kindBox })
                {
                    c.Enabled = accident != null;
                }
                loadFiles();
            };
            // Always reads the accident again from the database instead of using a list row, so
            // the Update page shows the stored values. When the read fails, the page keeps what it
            // had.
            openAccident = id =>
            {
                Accident accident = null;
                if (!TryDbOperation("Open accident", () =>
                {
                    accident = AccidentData.Get(id);
                }))
                {
                    return;
                }
                loadForUpdate(accident);
                update.Open();
                // Scrolls back to the top, so an accident that has just been opened starts at its
                // heading.
                updateScroll.AutoScrollPosition = new Point(0, 0);
            };

            saveButton.Click += (s, e) =>
            {
                if (editing == null)
                {
                    return;
                }
                // The editor builds a new Accident from its fields, so the id of the loaded
                // accident is copied onto it before Update.
                Accident accident = updateEditor.Read();
                if (accident == null)
                {
                    return;
                }
                accident.AccidentId = editing.AccidentId;
                bool found = false;
                if (!TryDbOperation("Save changes", () =>
                {
                    found = AccidentData.Update(accident);
                }))
                {
                    return;
                }
                // Update reports false when no stored accident has that id. The page is then
                // emptied and closed instead of keeping stale data.
                if (!found)
                {
                    MessageBox.Show("Accident " + accident.AccidentId + " no longer exists.",
                        "Accident", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    loadForUpdate(null);
                    reloadLists();
                    update.Close(openTab);
                    return;
                }
                // After a save the lists refresh first and then the accident is read back. An
                // accident set to Closed therefore drops off Open Accidents, and the Update page
                // shows the stored values.
                reloadLists();
                openAccident(accident.AccidentId);
                MessageBox.Show("Accident " + accident.AccidentId + " saved." +
                    (accident.IsOpen ? "" : Environment.NewLine + Environment.NewLine + "It is closed, so it no longer shows on Open Accidents."),
                    "Accident", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            deleteButton.Click += (s, e) =>
            {
                if (editing == null)
                {
                    return;
                }
                // MayDelete is asked before the confirmation, and the confirmation question
                // defaults to No.
                if (!MayDelete())
                {
                    return;
                }
                if (MessageBox.Show("Delete accident " + editing.AccidentId + "?" + Environment.NewLine + Environment.NewLine +
                    "Car:  " + editing.PlateNo + "  " + editing.CarText + Environment.NewLine +
                    "Date:  " + editing.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "Files:  " + files.Count + " (they will be deleted too)" + Environment.NewLine + Environment.NewLine +
                    "To keep it but take it off Open Accidents, set Status to Closed instead." + Environment.NewLine + Environment.NewLine +
                    "This can't be undone.", "Delete accident", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                // The database delete runs first and returns the stored paths of the accident's
                // files. Those files are removed from the store only after it succeeds, so a
                // failed delete leaves both the rows and the files untouched.
                List<string> storedFiles = null;
                if (!TryDbOperation("Delete accident", () =>
                {
                    storedFiles = AccidentData.Delete(editing.AccidentId);
                }))
                {
                    return;
                }
                // The preview bitmap is released before the stored files are deleted.
                Image old = preview.Image;
                preview.Image = null;
                if (old != null)
                {
                    old.Dispose();
                }
                foreach (string stored in storedFiles)
                {
                    store.TryDelete(stored);
                }
                loadForUpdate(null);
                reloadLists();
                update.Close(openTab);
            };

            // Papers brought in - scanned, picked in a dialog or dropped on the list
            Action<string[], byte[]> keepFiles = (paths, scannedPdf) =>
            {
                // Takes picked or dropped paths, a scanned PDF, or both. Each one is turned into a
                // file the store can keep, copied in, and recorded on editing under the chosen
                // kind. Nothing happens when no accident is loaded.
                if (editing == null)
                {
                    return;
                }
                // The kind is read once at the start, so every file in one call gets the same
                // kind.
                string kind = (string)kindBox.SelectedItem ?? "Other";
                // Files go under Accidents, in a folder named after the plate, or "Car" plus the
                // car id when SafeName gives null. The base name joins Accident, the accident id
                // and the kind with its spaces taken out.
                string folder = Path.Combine("Accidents", LeaseDocuments.SafeName(editing.PlateNo) ?? ("Car " + editing.CarId));
                string baseName = "Accident" + editing.AccidentId + "-" +
                    (LeaseDocuments.SafeName(kind) ?? "File").Replace(" ", "");
                List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>(); // display name -> file to keep
                List<string> unreadable = new List<string>();
                if (scannedPdf != null)
                {
                    // A scan is first written to a temporary file named with the time to the
                    // second, so store.Import can copy it like any other file. Its display name is
                    // the kind plus the scan date.
                    string scan = Path.Combine(Path.GetTempPath(), "ObleBex scans",
                        "Accident-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
                    Directory.CreateDirectory(Path.GetDirectoryName(scan));
                    File.WriteAllBytes(scan, scannedPdf);
                    items.Add(new KeyValuePair<string, string>(kind + " (scanned " + DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + ").pdf", scan));
                }
                foreach (string path in paths ?? new string[0])
                {
                    // PDFs are kept as they are. Every other file goes through
                    // PhotoImport.Prepare, which gives back the file to keep, or null for
                    // something that is neither a PDF nor a picture.
                    if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        items.Add(new KeyValuePair<string, string>(Path.GetFileName(path), path));
                    }
                    else
                    {
                        string picture = null;
                        try
                        {
                            picture = PhotoImport.Prepare(path);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                            || ex is ArgumentException || ex is OutOfMemoryException || ex is InvalidOperationException)
                        {
                            unreadable.Add(Path.GetFileName(path) + ": " + ex.Message);
                            continue;
                        }
                        if (picture == null)
                        {
                            unreadable.Add(Path.GetFileName(path) + ": not a PDF or a picture");
                            continue;
                        }
                        items.Add(new KeyValuePair<string, string>(Path.GetFileName(path), picture));
                    }
                }
                // Each file is copied into the store and then recorded. When the record fails, the
                // copy is deleted again, so the store keeps no file without a row, and kept counts
                // only the files that got both.
                int kept = 0;
                foreach (KeyValuePair<string, string> source in items)
                {
                    string stored = null;
                    try
                    {
                        stored = store.Import(source.Value, folder, baseName);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        unreadable.Add(source.Key + ": " + ex.Message);
                        continue;
                    }
                    string photo = stored;
                    if (TryDbOperation("Save the file", () =>
                    {
                        AccidentData.AddFile(editing.AccidentId, kind, photo, source.Key);
                    }))
                    {
                        kept++;
                    }
                    else
                    {
                        store.TryDelete(photo);
                    }
                }
                // The file grid and the lists reload even when nothing was kept. A summary appears
                // only when something failed.
                loadFiles();
                reloadLists();
                if (unreadable.Count > 0)
                {
                    MessageBox.Show((kept > 0 ? kept + " file(s) kept. " : "") + "These couldn't be kept:" + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, unreadable), "Accident files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            addFilesButton.Click += (s, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    // The dialog title names the chosen kind in lower case, and the picker starts
                    // in the Downloads folder of the user's profile.
                    dialog.Title = "Choose " + ((string)kindBox.SelectedItem ?? "files").ToLowerInvariant() + " files (phone photos, scans or PDFs)";
                    dialog.Multiselect = true;
                    dialog.Filter = "PDF or pictures|*.pdf;*.jpg;*.jpeg;*.png;*.heic;*.heif;*.tif;*.tiff;*.bmp|All files|*.*";
                    dialog.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        keepFiles(dialog.FileNames, null);
                    }
                }
            };
            // Drops are accepted only while an accident is loaded, and only as a FileDrop list.
            // Anything else shows the no-drop cursor.
            filesGrid.DragEnter += (s, e) => e.Effect = editing != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            filesGrid.DragDrop += (s, e) =>
            {
                string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (dropped != null && dropped.Length > 0)
                {
                    // Defer: keeping a file reloads this same grid
                    BeginInvoke(new Action(() => keepFiles(dropped, null)));
                }
            };

            ContextMenuStrip scanMenu = new ContextMenuStrip();
            // Scans from the feeder when feeder is true, or page by page from the glass otherwise.
            // The pages are named after the chosen kind, made into one PDF and kept through
            // keepFiles. A cancelled or empty scan keeps nothing.
            Action<bool> scan = feeder =>
            {
                if (editing == null)
                {
                    return;
                }
                string item = (string)kindBox.SelectedItem ?? "Accident papers";
                List<byte[]> pages;
                try
                {
                    pages = ScanSignedPages(feeder, item, "the " + item.ToLowerInvariant());
                }
                catch (ScannerException ex)
                {
                    // A ScannerException ends the scan with its own message, and nothing is kept.
                    MessageBox.Show(ex.Message, "Scan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (pages == null || pages.Count == 0)
                {
                    return;
                }
                byte[] pdf;
                try
                {
                    pdf = ImagePdf.Create(pages, item);
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is ArgumentException)
                {
                    // When the pages can't be made into a PDF, the problem is reported and nothing
                    // is kept.
                    MessageBox.Show("The scan couldn't be made into a PDF:" + Environment.NewLine + Environment.NewLine + ex.Message,
                        "Scan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                keepFiles(null, pdf);
            };
            scanMenu.Items.Add("Scan from the document feeder", null, (s, e) => scan(true));
            scanMenu.Items.Add("Scan from the glass (page by page)", null, (s, e) => scan(false));
            // The Scan button opens its menu right below itself, for choosing between the feeder
            // and the glass.
            scanButton.Click += (s, e) => scanMenu.Show(scanButton, new Point(0, scanButton.Height));

            // ---- Open / change kind / remove ---------------------------------
            Func<AccidentFile> selectedFile = () =>
            {
                // Gives the AccidentFile of the first selected row. With no selection it tells the
                // user to pick a file and returns null, so callers just return on null.
                DataGridViewRow row = filesGrid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault();
                AccidentFile file = row == null ? null : row.Tag as AccidentFile;
                if (file == null)
                {
                    MessageBox.Show("Click a file in the list first.", "Accident files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return file;
            };
            Action openSelected = () =>
            {
                AccidentFile file = selectedFile();
                if (file == null)
                {
                    return;
                }
                try
                {
                    // Process.Start on the stored path opens the file with the program the system
                    // has for its type. A missing file, or no program for the type, is reported
                    // rather than thrown.
                    Process.Start(store.FullPath(file.FilePath));
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is FileNotFoundException || ex is InvalidOperationException)
                {
                    MessageBox.Show("The file couldn't be opened:" + Environment.NewLine + Environment.NewLine + ex.Message,
                        "Accident files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            openFileButton.Click += (s, e) => openSelected();
            filesGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { openSelected(); } };
            kindButton.Click += (s, e) =>
            {
                AccidentFile file = selectedFile();
                if (file == null)
                {
                    return;
                }
                // The new kind is whatever is selected in Kind of file. When it is the kind the
                // file already has, the user is asked to choose first, and nothing is written.
                string kind = (string)kindBox.SelectedItem;
                if (kind == null || kind == file.Kind)
                {
                    MessageBox.Show("Choose the new kind in \"Kind of file\" first, then click Change Kind.",
                        "Accident files", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (TryDbOperation("Change the kind of file", () =>
                {
                    AccidentData.SetFileKind(file.FileId, kind);
                }))
                {
                    loadFiles();
                }
            };
            removeFileButton.Click += (s, e) =>
            {
                // Permission is checked before a file is even chosen, and the confirmation
                // defaults to No.
                if (!MayDelete())
                {
                    return;
                }
                AccidentFile file = selectedFile();
                if (file == null)
                {
                    return;
                }
                if (MessageBox.Show("Remove this file from the accident?" + Environment.NewLine + Environment.NewLine +
                    file.Kind + ":  " + (file.OriginalName ?? file.FilePath) + Environment.NewLine + Environment.NewLine +
                    "The file is deleted. This can't be undone.", "Remove file",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                // As with deleting an accident, the row goes first and the stored file after, so a
                // failed database call leaves the file in place.
                if (!TryDbOperation("Remove the file", () =>
                {
                    AccidentData.DeleteFile(file.FileId);
                }))
                {
                    return;
                }
                Image old = preview.Image;
                preview.Image = null;
                if (old != null)
                {
                    old.Dispose();
                }
                store.TryDelete(file.FilePath);
                loadFiles();
                reloadLists();
            };

            // ---- Report / email / driver payment / repairs -------------------
            Func<AccidentReportDocument> makeReport = () =>
            {
                // Builds the printable report from editing, the company details and the files
                // already loaded into files. It returns null when no accident is loaded. A failed
                // company load gives a report with no company name or heading.
                if (editing == null)
                {
                    return null;
                }
                CompanyInfo company = null;
                TryDbOperation("Load company details", () =>
                {
                    company = LoadCompanyInfo();
                });
                // Pictures go on the report, damage photos first; other papers are listed by name
                List<KeyValuePair<string, string>> photos = new List<KeyValuePair<string, string>>();
                List<string> papers = new List<string>();
                // Damage photos come first, and each group keeps the order of FileId. A file whose
                // full path can't be formed is left out.
                foreach (AccidentFile file in files.OrderBy(f => f.Kind == "Damage photo" ? 0 : 1).ThenBy(f => f.FileId))
                {
                    string full;
                    try
                    {
                        full = store.FullPath(file.FilePath);
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    string name = string.IsNullOrWhiteSpace(file.OriginalName) ? Path.GetFileName(file.FilePath) : file.OriginalName;
                    if (isPicture(file.FilePath))
                    {
                        photos.Add(new KeyValuePair<string, string>(full, file.Kind + "  -  " + name));
                    }
                    else
                    {
                        papers.Add(file.Kind + ":  " + name);
                    }
                }
                // The company heading has up to three lines: the address, then the city with state
                // and zip, then phone with email. Blank parts and blank lines are dropped, so a
                // company with only a state and zip shows just those on the second line.
                string heading = company == null ? "" : string.Join(Environment.NewLine,
                    new[] { company.Address, string.Join(", ", new[] { company.City, (company.State + " " + company.ZipCode).Trim() }.Where(x => !string.IsNullOrWhiteSpace(x))),
                        string.Join("    ", new[] { company.Phone, company.Email }.Where(x => !string.IsNullOrWhiteSpace(x))) }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                return new AccidentReportDocument(editing, company == null ? "" : company.Name, heading, photos, papers);
            };
            printButton.Click += (s, e) =>
            {
                // The report is disposed after the preview closes. A null report from makeReport
                // is allowed by using and simply shows nothing.
                using (AccidentReportDocument report = makeReport())
                {
                    if (report != null)
                    {
                        ShowPrintPreview(report, report.PageCount, "Accident report " + editing.AccidentId);
                    }
                }
            };
            emailButton.Click += (s, e) =>
            {
                if (editing == null)
                {
                    return;
                }
                string pdf = null;
                using (AccidentReportDocument report = makeReport())
                {
                    if (report == null)
                    {
                        return;
                    }
                    if (!TryDbOperation("Make the report PDF", () =>
                    {
                        // The report pages are drawn at 150 and wrapped into one PDF. It is
                        // written into the car's accident folder as "Accident <id> report.pdf",
                        // replacing any file of that name.
                        byte[] bytes = ImagePdf.Create(report.RenderPages(150), "Accident report " + editing.AccidentId);
                        // FullPath is given a name inside the car folder, and GetDirectoryName
                        // then takes back the full path of the folder itself.
                        string folder = store.FullPath(Path.Combine("Accidents", LeaseDocuments.SafeName(editing.PlateNo) ?? ("Car " + editing.CarId), "x"));
                        pdf = Path.Combine(Path.GetDirectoryName(folder), "Accident " + editing.AccidentId + " report.pdf");
                        Directory.CreateDirectory(Path.GetDirectoryName(pdf));
                        File.WriteAllBytes(pdf, bytes);
                    }))
                    {
                        return;
                    }
                }
                // The claim number and the adjuster's name are left out of the subject and the
                // greeting when they are empty. A missing claim gives "Accident report - plate -
                // date".
                string claim = editing.Text("ClaimNo");
                string subject = "Accident report" + (claim.Length > 0 ? " - claim " + claim : "") + " - " + editing.PlateNo + " - " + editing.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                string body = "Hello" + (editing.Text("AdjusterName").Length > 0 ? " " + editing.Text("AdjusterName") : "") + "," + Environment.NewLine + Environment.NewLine +
                    "Please find attached the accident report" + (claim.Length > 0 ? " for claim " + claim : "") + ": " + (editing.PlateNo + " " + editing.CarText).Trim() + ", " +
                    editing.AccidentDate.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture) + "." + Environment.NewLine + Environment.NewLine + "Thank you,";
                // Opens a new mail to the adjuster's address with the report PDF attached.
                OutlookMail.Open(editing.Text("AdjusterEmail"), subject, body, pdf);
            };
            paymentButton.Click += (s, e) =>
            {
                if (editing == null)
                {
                    return;
                }
                // A payment needs a stored driver. A driver chosen in the editor but not yet saved
                // doesn't count, because editing holds the stored accident.
                if (editing.DriverId == null)
                {
                    MessageBox.Show("This accident has no driver. Choose the driver, save, then record the payment.",
                        "Driver paid", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                decimal amount;
                DateTime date;
                string method;
                // AskDriverPayment fills in the amount, date and method. False means nothing is
                // recorded.
                if (!AskDriverPayment(editing, out amount, out date, out method))
                {
                    return;
                }
                // The lambda works on this local reference to the accident being paid for.
                Accident accident = editing;
                int entryId = 0;
                if (!TryDbOperation("Record the driver's payment", () =>
                {
                    // The money-received category named Accident, matched trimmed and without
                    // regard to case, is reused, or it is created when none exists.
                    Category accident_category = Categories.GetAll().FirstOrDefault(c =>
                        c.CategoryType == 'R' && String.Equals(c.Name.Trim(), "Accident", StringComparison.OrdinalIgnoreCase));
                    int category = accident_category != null ? accident_category.CategoryId : Categories.AddCategory('R', "Accident");
                    // The entry is money received ('R'), tied to the accident's driver and car,
                    // with the accident id as its reference.
                    entryId = Accounts.Add(new AccountEntry
                    {
                        EntryType = 'R',
                        EntryDate = date,
                        DriverId = accident.DriverId,
                        CarId = accident.CarId,
                        CategoryId = category,
                        Amount = amount,
                        PaymentMethod = method,
                        Reference = "Accident " + accident.AccidentId,
                        Notes = "Accident on " + accident.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " (" + accident.PlateNo + ")"
                    });
                    // The payment is added to what the driver had paid before; for example, 100.00
                    // plus 50.00 gives 150.00. The accident is saved with the new total, and its
                    // link then points at this newest entry while keeping the repair link.
                    accident["DriverPaid"] = (accident.Money("DriverPaid") ?? 0) + amount;
                    AccidentData.Update(accident);
                    AccidentData.SetLinks(accident.AccidentId, entryId, accident.RepairId);
                }))
                {
                    return;
                }
                // The message reads editing after openAccident has reloaded it, so the amount
                // still owed includes the payment just saved.
                reloadLists();
                openAccident(accident.AccidentId);
                MessageBox.Show(amount.ToString("C2", us) + " from " + accident.DriverName + " is recorded in Accounts (money received, category Accident)." +
                    Environment.NewLine + Environment.NewLine + "The driver still owes " + editing.DriverStillOwes.ToString("C2", us) + " on this accident.",
                    "Driver paid", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            repairButton.Click += (s, e) =>
            {
                if (editing == null)
                {
                    return;
                }
                if (editing.RepairId != null)
                {
                    MessageBox.Show("This accident's repair is already in Repairs (repair " + editing.RepairId + ").",
                        "Add to Repairs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The repair cost is the final cost, or else the estimate. With neither, the user
                // is told to enter one and save.
                decimal? cost = editing.Money("RepairCost") ?? editing.Money("EstimateAmount");
                if (cost == null)
                {
                    MessageBox.Show("Enter the final repair cost (or the estimate) and save first.", "Add to Repairs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The repair date is the out date, or else the in date, or else today.
                DateTime date = editing.Date("RepairOut") ?? editing.Date("RepairIn") ?? DateTime.Today;
                // The comments read "Accident <id> on <date>." followed by the damage on one line
                // and the shop, each only when filled in. Trim drops the trailing space.
                string comments = ("Accident " + editing.AccidentId + " on " + editing.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + ". " +
                    (editing.Text("DamageDescription").Length > 0 ? oneLine(editing.Text("DamageDescription")) + ". " : "") +
                    (editing.Text("RepairShop").Length > 0 ? "Shop: " + editing.Text("RepairShop") + "." : "")).Trim();
                if (MessageBox.Show("Add this repair to Repairs > List?" + Environment.NewLine + Environment.NewLine +
                    "Car:  " + editing.PlateNo + "  " + editing.CarText + Environment.NewLine +
                    "Date:  " + date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "Cost:  " + cost.Value.ToString("C2", us) + (editing.Money("RepairCost") != null ? "" : "  (the estimate)") + Environment.NewLine +
                    "Comments:  " + comments,
                    "Add to Repairs", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                Accident accident = editing;
                if (!TryDbOperation("Add the repair", () =>
                {
                    // The repair is added for the accident's car, and its id is linked back while
                    // any payment link is kept. A second click is then refused by the RepairId
                    // check above.
                    int repairId = Repairs.Add(new Repair { CarId = accident.CarId, RepairDate = date, Mileage = accident.Number("Mileage"), Cost = cost.Value, Comments = comments });
                    AccidentData.SetLinks(accident.AccidentId, accident.AccountEntryId, repairId);
                }))
                {
                    return;
                }
                openAccident(accident.AccidentId);
            };

            // ---- Open Accidents ----------------------------------------------
            ComboBox openFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Width = 220,
                Margin = new Padding(0, 6, 14, 0)
            };
            // fillOpen maps these names to claim stages; "Paid - not closed yet" matches the stage
            // "Paid - not closed".
            openFilter.Items.AddRange(new object[] { "All open accidents", "Not claimed yet", "Claimed - waiting", "Paid - not closed yet", "Follow-up due", "Driver still owes" });
            openFilter.SelectedIndex = 0;
            Button openButton = tinted("Open", Color.FromArgb(35, 91, 150));
            Button openPrintButton = tinted("Print List", Color.FromArgb(56, 142, 60));
            Button openAddButton = tinted("Add Accident", AccidentColor);
            FlowLayoutPanel openBar = bar();
            openBar.Controls.Add(caption("Show"));
            openBar.Controls.Add(openFilter);
            openBar.Controls.Add(openButton);
            openBar.Controls.Add(openPrintButton);
            openBar.Controls.Add(openAddButton);
            Label openSummary = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = AccidentColor,
                Margin = new Padding(4, 4, 0, 4)
            };
            Label colorKey = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 0, 0, 6),
                Text = "Red: not claimed yet.  Orange: claimed, waiting for the insurance.  Green: paid - close the file when done.  A follow-up date in red is due.  Closed accidents are not shown here.  Double-click to open."
            };
            // The summary and the colour key stack top-down above the grid.
            FlowLayoutPanel openTop = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(10, 0, 10, 0),
                BackColor = WorkspaceBackColor
            };
            openTop.Controls.Add(openSummary);
            openTop.Controls.Add(colorKey);
            DataGridView openGrid = CreateGrid();
            openGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            foreach (string[] col in new[]
            {
                new[] { "Id", "No." }, new[] { "Date", "Date" }, new[] { "Days", "Days open" }, new[] { "Plate", "Plate" }, new[] { "Car", "Car" },
                new[] { "Driver", "Driver" }, new[] { "Type", "Type" }, new[] { "Fault", "Fault" }, new[] { "Stage", "Claim" }, new[] { "ClaimNo", "Claim no." },
                new[] { "Insurer", "Insurance" }, new[] { "ClaimStatus", "Claim status" }, new[] { "Estimate", "Estimate / cost" }, new[] { "Paid", "Insurance paid" },
                new[] { "Owes", "Driver still owes" }, new[] { "Next", "Next step" }, new[] { "FollowUp", "Follow-up" }, new[] { "Files", "Files" }
            })
            {
                openGrid.Columns.Add(col[0], col[1]);
            }
            // These columns align right on screen, and through printGrid in print as well.
            foreach (string numeric in new[] { "Id", "Days", "Estimate", "Paid", "Owes", "Files" })
            {
                openGrid.Columns[numeric].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            openGrid.Columns["Stage"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            openTab.Controls.Add(openGrid);
            openTab.Controls.Add(openTop);
            openTab.Controls.Add(openBar);

            // Holds the open accidents from the last reload. fillOpen only filters and shows this
            // list and never reads the database.
            List<Accident> openList = new List<Accident>();
            Action fillOpen = () =>
            {
                string filter = (string)openFilter.SelectedItem;
                DateTime today = DateTime.Today;
                // "Follow-up due" includes a follow-up date of today or earlier. "Driver still
                // owes" keeps accidents with more than zero owing. The first choice shows all.
                List<Accident> shown = openList.Where(a =>
                    filter == "Not claimed yet" ? a.ClaimStage == "Not claimed yet" :
                    filter == "Claimed - waiting" ? a.ClaimStage == "Claimed - waiting" :
                    filter == "Paid - not closed yet" ? a.ClaimStage == "Paid - not closed" :
                    filter == "Follow-up due" ? a.Date("FollowUpDate") != null && a.Date("FollowUpDate").Value <= today :
                    filter == "Driver still owes" ? a.DriverStillOwes > 0 :
                    true).ToList();
                openGrid.Rows.Clear();
                foreach (Accident a in shown)
                {
                    decimal? repair = a.Money("RepairCost") ?? a.Money("EstimateAmount");
                    // Days open counts whole calendar days from the accident date to today, so an
                    // accident from ten days ago shows 10.
                    int row = openGrid.Rows.Add(a.AccidentId, a.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), (today - a.AccidentDate.Date).Days,
                        a.PlateNo, a.CarText, a.DriverName, a.Text("AccidentType"), a.Text("Fault"), a.ClaimStage, a.Text("ClaimNo"), a.Text("OurInsurance"), a.Text("ClaimStatus"),
                        money(repair), money(a.Money("InsurancePaid")),
                        a.DriverStillOwes > 0 ? money(a.DriverStillOwes) : "",
                        oneLine(a.Text("NextStep")), day(a.Date("FollowUpDate")), a.FileCount);
                    DataGridViewRow r = openGrid.Rows[row];
                    r.Tag = a.AccidentId;
                    // Not claimed and Claim denied share one tint, Claimed - waiting and Paid -
                    // not closed each get their own colour, and any other stage stays white. A
                    // follow-up date that is due gets the not-claimed back colour with the
                    // accident colour for its text.
                    r.Cells["Stage"].Style.BackColor = a.ClaimStage == "Not claimed yet" || a.ClaimStage == "Claim denied" ? NotClaimedColor :
                        (a.ClaimStage == "Claimed - waiting" ? WaitingColor : (a.ClaimStage == "Paid - not closed" ? PaidColor : Color.White));
                    if (a.Date("FollowUpDate") != null && a.Date("FollowUpDate").Value <= today)
                    {
                        r.Cells["FollowUp"].Style.BackColor = NotClaimedColor;
                        r.Cells["FollowUp"].Style.ForeColor = AccidentColor;
                    }
                }
                openGrid.ClearSelection();
                // The summary counts the whole open list, not just the filtered rows, and adds
                // "(showing N)" when a filter is on. For example, 5 open accidents with 2 not
                // claimed, 2 waiting and 1 paid read "5 open accidents: 2 not claimed yet, 2
                // waiting for the insurance, 1 paid but not closed".
                int notClaimed = openList.Count(a => a.ClaimStage == "Not claimed yet");
                int waiting = openList.Count(a => a.ClaimStage == "Claimed - waiting");
                int paid = openList.Count(a => a.ClaimStage == "Paid - not closed");
                int followUp = openList.Count(a => a.Date("FollowUpDate") != null && a.Date("FollowUpDate").Value <= today);
                decimal owes = openList.Sum(a => a.DriverStillOwes);
                openSummary.Text = openList.Count + (openList.Count == 1 ? " open accident" : " open accidents") + (openList.Count == 0 ? "" :
                    ":   " + notClaimed + " not claimed yet,   " + waiting + " waiting for the insurance,   " + paid + " paid but not closed" +
                    (followUp > 0 ? ",   " + followUp + " follow-up due" : "") +
                    (owes > 0 ? ",   drivers still owe " + owes.ToString("C2", us) : ""))
                    + (filter == "All open accidents" ? "" : "      (showing " + shown.Count + ")");
            };
            openFilter.SelectedIndexChanged += (s, e) => fillOpen();
            // Opens the accident in the given row, or in the selected row when rowIndex is -1.
            // Rows carry the accident id in Tag. Without a usable row, the user is asked to pick
            // one.
            Action<DataGridView, int> openFromGrid = (grid, rowIndex) =>
            {
                DataGridViewRow row = rowIndex >= 0 ? grid.Rows[rowIndex] : grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault();
                if (row == null || !(row.Tag is int))
                {
                    MessageBox.Show("Click an accident in the list first.", "Accidents", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                openAccident((int)row.Tag);
            };
            openButton.Click += (s, e) => openFromGrid(openGrid, -1);
            openGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { openFromGrid(openGrid, e.RowIndex); } };
            openAddButton.Click += (s, e) => inner.SelectedTab = addTab;

            // Prints what the grid shows: the visible columns except Files, in on-screen order,
            // with cell values converted in the current culture and right alignment kept for
            // right-aligned columns. An empty grid prints nothing.
            Action<DataGridView, string, string> printGrid = (grid, title, subtitle) =>
            {
                List<DataGridViewColumn> printed = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && c.Name != "Files").OrderBy(c => c.DisplayIndex).ToList();
                List<string[]> rows = grid.Rows.Cast<DataGridViewRow>().Select(r => printed.Select(c => Convert.ToString(r.Cells[c.Index].Value, CultureInfo.CurrentCulture)).ToArray()).ToList();
                if (rows.Count == 0)
                {
                    MessageBox.Show("There is nothing to print.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                using (TablePrintDocument document = new TablePrintDocument(title, subtitle,
                    printed.Select(c => c.HeaderText).ToArray(),
                    printed.Select(c => c.DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight).ToArray(), rows))
                {
                    ShowPrintPreview(document, document.PageCount, title);
                }
            };
            openPrintButton.Click += (s, e) => printGrid(openGrid, "Open accidents", (string)openFilter.SelectedItem + "   -   " + DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));

            // ---- All Accidents ------------------------------------------------
            ComboBox allCarBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 300, Margin = new Padding(0, 6, 10, 0) };
            allCarBox.Items.Add("All cars");
            // The car box holds LeaseCar objects after the "All cars" text. allFiltered tells them
            // apart with as, which gives null for the text entry.
            allCarBox.Items.AddRange(cars.Cast<object>().ToArray());
            allCarBox.SelectedIndex = 0;
            ComboBox allDriverBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 220, Margin = new Padding(0, 6, 10, 0) };
            allDriverBox.Items.Add("All drivers");
            // Drivers are sorted by name and wrapped in AccidentDriverItem. The "All drivers"
            // entry is a plain string, so as gives null for it.
            allDriverBox.Items.AddRange(drivers.OrderBy(d => d.FullName).Select(d => (object)new AccidentDriverItem { Driver = d }).ToArray());
            allDriverBox.SelectedIndex = 0;
            // This year box starts empty; reloadLists fills it from the accident years plus the
            // current year.
            ComboBox allYearBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 100, Margin = new Padding(0, 6, 10, 0) };
            ComboBox allStatusBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 150, Margin = new Padding(0, 6, 10, 0) };
            allStatusBox.Items.AddRange(new object[] { "Open and closed", "Open", "Closed" });
            allStatusBox.SelectedIndex = 0;
            Button allOpenButton = tinted("Open", Color.FromArgb(35, 91, 150));
            Button allPrintButton = tinted("Print List", Color.FromArgb(56, 142, 60));
            FlowLayoutPanel allBar = bar();
            allBar.Controls.Add(caption("Car"));
            allBar.Controls.Add(allCarBox);
            allBar.Controls.Add(caption("Driver"));
            allBar.Controls.Add(allDriverBox);
            allBar.Controls.Add(caption("Year"));
            allBar.Controls.Add(allYearBox);
            allBar.Controls.Add(caption("Status"));
            allBar.Controls.Add(allStatusBox);
            allBar.Controls.Add(allOpenButton);
            allBar.Controls.Add(allPrintButton);
            Label allSummary = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = AccidentColor,
                Padding = new Padding(14, 2, 0, 6)
            };
            DataGridView allGrid = CreateGrid();
            allGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            foreach (string[] col in new[]
            {
                new[] { "Id", "No." }, new[] { "Date", "Date" }, new[] { "Plate", "Plate" }, new[] { "Car", "Car" }, new[] { "Driver", "Driver" },
                new[] { "Type", "Type" }, new[] { "Fault", "Fault" }, new[] { "Status", "Status" }, new[] { "Closed", "Closed on" }, new[] { "ClaimNo", "Claim no." },
                new[] { "ClaimStatus", "Claim status" }, new[] { "Cost", "Repair cost" }, new[] { "Insurance", "Insurance paid" }, new[] { "Deductible", "Deductible" },
                new[] { "DriverPaid", "Driver paid" }, new[] { "Owes", "Driver still owes" }, new[] { "Ours", "Our cost" }, new[] { "DaysOff", "Days off road" }
            })
            {
                allGrid.Columns.Add(col[0], col[1]);
            }
            foreach (string numeric in new[] { "Id", "Cost", "Insurance", "Deductible", "DriverPaid", "Owes", "Ours", "DaysOff" })
            {
                allGrid.Columns[numeric].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            allTab.Controls.Add(allGrid);
            allTab.Controls.Add(allSummary);
            allTab.Controls.Add(allBar);

            List<Accident> everyAccident = new List<Accident>();
            // Applies the four filters to everyAccident, and a null or "All" entry lets everything
            // through. For status, status == "Open" == a.IsOpen compares two booleans, so Open
            // keeps open accidents and Closed keeps the rest.
            Func<List<Accident>> allFiltered = () =>
            {
                LeaseCar car = allCarBox.SelectedItem as LeaseCar;
                AccidentDriverItem driverItem = allDriverBox.SelectedItem as AccidentDriverItem;
                string year = allYearBox.SelectedItem as string;
                string status = (string)allStatusBox.SelectedItem;
                return everyAccident.Where(a =>
                    (car == null || a.CarId == car.CarId) &&
                    (driverItem == null || driverItem.Driver == null || a.DriverId == driverItem.Driver.DriverId) &&
                    (year == null || year == "All years" || a.AccidentDate.Year.ToString(CultureInfo.InvariantCulture) == year) &&
                    (status == "Open and closed" || (status == "Open" == a.IsOpen))).ToList();
            };
            Action fillAll = () =>
            {
                List<Accident> shown = allFiltered();
                allGrid.Rows.Clear();
                foreach (Accident a in shown)
                {
                    // Repair cost follows the rule of the final cost or else the estimate, and Our
                    // cost is worked out from it. Days off road stays blank when it was not filled
                    // in.
                    int row = allGrid.Rows.Add(a.AccidentId, a.AccidentDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                        a.PlateNo, a.CarText, a.DriverName, a.Text("AccidentType"), a.Text("Fault"), a.Status, day(a.ClosedOn),
                        a.Text("ClaimNo"), a.Text("ClaimStatus"),
                        money(a.Money("RepairCost") ?? a.Money("EstimateAmount")), money(a.Money("InsurancePaid")), money(a.Money("Deductible")),
                        money(a.Money("DriverPaid")), a.DriverStillOwes > 0 ? money(a.DriverStillOwes) : "",
                        money(ourCost(a)), a.Number("DaysOffRoad") == null ? "" : a.Number("DaysOffRoad").Value.ToString(CultureInfo.CurrentCulture));
                    allGrid.Rows[row].Tag = a.AccidentId;
                    // Closed accidents are drawn in grey.
                    if (!a.IsOpen)
                    {
                        allGrid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(110, 110, 110);
                    }
                }
                allGrid.ClearSelection();
                // The totals cover only the filtered rows. A repair cost of 2,000.00 with 1,500.00
                // paid by insurance and 300.00 by the driver gives an own cost of 200.00. With no
                // final cost, an estimate of 1,200.00 stands in. Insurance of 2,500.00 on a
                // 2,000.00 repair gives 0.00, never less.
                allSummary.Text = shown.Count + (shown.Count == 1 ? " accident" : " accidents") + " (" + shown.Count(a => a.IsOpen) + " open)    Repairs " +
                    shown.Sum(totalCost).ToString("C2", us) + "    Insurance paid " + shown.Sum(a => a.Money("InsurancePaid") ?? 0).ToString("C2", us) +
                    "    Drivers paid " + shown.Sum(a => a.Money("DriverPaid") ?? 0).ToString("C2", us) + "    Our cost " + shown.Sum(ourCost).ToString("C2", us);
            };
            // Any filter change rebuilds the list from everyAccident without reading the database.
            foreach (ComboBox box in new[] { allCarBox, allDriverBox, allYearBox, allStatusBox })
            {
                box.SelectedIndexChanged += (s, e) => fillAll();
            }
            allOpenButton.Click += (s, e) => openFromGrid(allGrid, -1);
            allGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { openFromGrid(allGrid, e.RowIndex); } };
            // The printed subtitle joins the four filter texts and the summary line.
            allPrintButton.Click += (s, e) => printGrid(allGrid, "Accidents", string.Join("   -   ", new[] { allCarBox.Text, allDriverBox.Text, allYearBox.Text, allStatusBox.Text }) + "   -   " + allSummary.Text);

            // ---- Costs --------------------------------------------------------
            ComboBox groupBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 110, Margin = new Padding(0, 6, 10, 0) };
            groupBox.Items.AddRange(new object[] { "Year", "Car", "Driver" });
            groupBox.SelectedIndex = 0;
            ComboBox costYearBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 100, Margin = new Padding(0, 6, 10, 0) };
            Button costPrintButton = tinted("Print", Color.FromArgb(56, 142, 60));
            FlowLayoutPanel costBar = bar();
            costBar.Controls.Add(caption("Totals by"));
            costBar.Controls.Add(groupBox);
            costBar.Controls.Add(caption("Year"));
            costBar.Controls.Add(costYearBox);
            costBar.Controls.Add(costPrintButton);
            costBar.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 10, 0, 0),
                Text = "Repair cost is the final cost, or the estimate until there is one. Our cost = repair cost - insurance paid - driver paid."
            });
            // The first column's header changes with the grouping. All the other columns hold
            // numbers and align right.
            DataGridView costGrid = CreateGrid();
            string[][] costColumns = new[]
            {
                new[] { "Group", "Year" }, new[] { "Count", "Accidents" }, new[] { "Open", "Open" }, new[] { "Cost", "Repair cost" },
                new[] { "Insurance", "Paid by insurance" }, new[] { "Drivers", "Paid by drivers" }, new[] { "Owes", "Drivers still owe" },
                new[] { "Ours", "Our cost" }, new[] { "DaysOff", "Days off road" }
            };
            foreach (string[] col in costColumns)
            {
                costGrid.Columns.Add(col[0], col[1]);
            }
            foreach (string[] col in costColumns.Skip(1))
            {
                costGrid.Columns[col[0]].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            costsTab.Controls.Add(costGrid);
            costsTab.Controls.Add(costBar);
            // Takes the accidents of the chosen year, or of all years, and groups them by year, by
            // plate and car text, or by driver name, with "(no driver)" for none. It adds one row
            // per group and then a bold total row.
            Action fillCosts = () =>
            {
                string group = (string)groupBox.SelectedItem;
                string year = costYearBox.SelectedItem as string;
                costGrid.Columns["Group"].HeaderText = group;
                List<Accident> shown = everyAccident.Where(a => year == null || year == "All years" || a.AccidentDate.Year.ToString(CultureInfo.InvariantCulture) == year).ToList();
                Func<Accident, string> key = a => group == "Year" ? a.AccidentDate.Year.ToString(CultureInfo.InvariantCulture)
                    : group == "Car" ? (a.PlateNo + "  " + a.CarText).Trim()
                    : (string.IsNullOrWhiteSpace(a.DriverName) ? "(no driver)" : a.DriverName);
                costGrid.Rows.Clear();
                Action<string, List<Accident>, bool> row = (name, items, total) =>
                {
                    int added = costGrid.Rows.Add(name, items.Count, items.Count(a => a.IsOpen), items.Sum(totalCost).ToString("N2", CultureInfo.CurrentCulture),
                        items.Sum(a => a.Money("InsurancePaid") ?? 0).ToString("N2", CultureInfo.CurrentCulture),
                        items.Sum(a => a.Money("DriverPaid") ?? 0).ToString("N2", CultureInfo.CurrentCulture),
                        items.Sum(a => a.DriverStillOwes).ToString("N2", CultureInfo.CurrentCulture),
                        items.Sum(ourCost).ToString("N2", CultureInfo.CurrentCulture), items.Sum(a => a.Number("DaysOffRoad") ?? 0));
                    if (total)
                    {
                        costGrid.Rows[added].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                        costGrid.Rows[added].DefaultCellStyle.BackColor = Color.FromArgb(255, 243, 205);
                    }
                };
                // Years sort newest first, which for four-digit strings matches numeric order.
                // Cars and drivers sort by repair cost, largest first. Two cars with the same
                // plate and car text fall into one group.
                IEnumerable<IGrouping<string, Accident>> groups = shown.GroupBy(key);
                groups = group == "Year" ? groups.OrderByDescending(g => g.Key) : groups.OrderByDescending(g => g.Sum(totalCost));
                foreach (IGrouping<string, Accident> g in groups)
                {
                    row(g.Key, g.ToList(), false);
                }
                // An empty selection shows no rows at all, not even a zero total.
                if (shown.Count > 0)
                {
                    row("TOTAL", shown, true);
                }
                costGrid.ClearSelection();
            };
            groupBox.SelectedIndexChanged += (s, e) => fillCosts();
            costYearBox.SelectedIndexChanged += (s, e) => fillCosts();
            costPrintButton.Click += (s, e) => printGrid(costGrid, "Accident costs by " + ((string)groupBox.SelectedItem).ToLowerInvariant(), costYearBox.Text);

            // ---- Loading ------------------------------------------------------
            bool filling = false;
            // Reads every accident, open and closed, once, and rebuilds all three lists from that
            // single read. When the read fails, every list keeps what it had. A call made while
            // the year boxes are being refilled returns at once.
            reloadLists = () =>
            {
                if (filling)
                {
                    return;
                }
                List<Accident> all = null;
                if (!TryDbOperation("Load accidents", () =>
                {
                    all = AccidentData.GetAll(false);
                }))
                {
                    return;
                }
                everyAccident = all;
                openList = all.Where(a => a.IsOpen).ToList();
                filling = true;
                // The years offered are "All years", then every accident year and the current year
                // without repeats, newest first. Accidents in two earlier years give "All years"
                // followed by three years.
                string[] years = new[] { "All years" }.Concat(all.Select(a => a.AccidentDate.Year).Concat(new[] { DateTime.Today.Year }).Distinct()
                    .OrderByDescending(y => y).Select(y => y.ToString(CultureInfo.InvariantCulture))).ToArray();
                foreach (ComboBox box in new[] { allYearBox, costYearBox })
                {
                    // Each year box keeps its choice when that year is still offered, and
                    // otherwise falls back to "All years". Refilling can fire
                    // SelectedIndexChanged, so fillAll and fillCosts may run here, and they run
                    // again at the end with every box set.
                    string keep = box.SelectedItem as string;
                    box.Items.Clear();
                    box.Items.AddRange(years.Cast<object>().ToArray());
                    box.SelectedItem = keep != null && years.Contains(keep) ? keep : "All years";
                }
                filling = false;
                fillOpen();
                fillAll();
                fillCosts();
            };

            // ---- Tabs ---------------------------------------------------------
            inner.TabPages.Add(openTab);
            inner.TabPages.Add(addTab);
            inner.TabPages.Add(allTab);
            inner.TabPages.Add(costsTab);

            // Starts with a clear Add form, an empty and disabled Update page, and all lists
            // filled from one read.
            addEditor.Clear();
            loadForUpdate(null);
            reloadLists();
            return inner;
        }
    }
}
