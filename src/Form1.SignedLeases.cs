/*
 * Part of the main form that serves two jobs: finding which driver categories and sub-categories
 * are for tolls and which read tolls and credits aren't saved yet, and reviewing signed leases
 * read off a scan. For leases, RenderSignedLeases fills the grid and puts each SignedLeaseFound in
 * its row's Tag, WireSignedLeaseGrid hooks the grid and Save button, and SaveSignedLeases files
 * the rows in three groups: rows with a lease, rows with only a driver folder, and unmatched rows.
 * Each item's own Tag holds the path it was saved to, or null. That path lets a double-click
 * reopen the saved file, and it keeps unmatched rows from being saved twice or from enabling the
 * button again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        // -----------------------------------------------------------------
        // Tolls & credits: which driver categories are for tolls, and which
        // read transactions are not saved yet
        // -----------------------------------------------------------------
        /// <summary>True when the person-category (driver) categories include one whose own name or a sub-category's name says it's a toll kind.</summary>
        private bool DriverToolCategoriesExist(Func<string, bool> isToll)
        {
            // Filters to type 'P' once and makes a list, so both checks below walk the same
            // categories without calling GetAll twice.
            List<Category> categories = Categories.GetAll().Where(c => c.CategoryType == 'P').ToList();
            // Sub-category names are checked first, then category names; either match is enough,
            // and no categories gives false.
            return categories.Any(c => c.SubCategories.Any(x => isToll(x.Name)))
                || categories.Any(c => isToll(c.Name));
        }

        /// <summary>Refills the sub-category box when a category is chosen and picks its first toll-like sub-category.</summary>
        private static void HookTollSubCategoryBox(ComboBox categoryBox, ComboBox subBox, Func<string, bool> isToll)
        {
            // Each selection rebuilds the sub-category box from scratch.
            categoryBox.SelectedIndexChanged += (s, e) =>
            {
                subBox.Items.Clear();
                // NoneItem always sits at index 0, so the fallback at the end selects it.
                subBox.Items.Add(NoneItem);
                Category category = categoryBox.SelectedItem as Category;
                // SelectedItem is null or not a Category when nothing usable is chosen; then only
                // NoneItem is listed.
                if (category != null)
                    subBox.Items.AddRange(category.SubCategories.Cast<object>().ToArray());
                // OfType skips NoneItem, and the first toll-like sub-category in list order wins.
                SubCategory toll = subBox.Items.OfType<SubCategory>().FirstOrDefault(x => isToll(x.Name));
                if (toll != null) {
                    subBox.SelectedItem = toll;
                    return;
                }
                subBox.SelectedIndex = 0;
            };
        }

        private static List<Toll> UnsavedTolls(IEnumerable<Toll> tolls, HashSet<string> tollIds)
        {
            // A null id is looked up as "", so a read toll with no id counts as saved whenever a
            // saved toll also has a null or empty id.
            return tolls.Where(t => !tollIds.Contains(t.TransactionId ?? "")).ToList();
        }

        private static List<TollCredit> UnsavedCredits(IEnumerable<TollCredit> credits, HashSet<string> creditIds)
        {
            return credits.Where(c => !creditIds.Contains(c.TransactionId ?? "")).ToList();
        }

        /// <summary>True when any of the read tolls or credits isn't among the saved ones (matched by transaction id).</summary>
        private static bool AnyNotSaved(List<Toll> tolls, List<TollCredit> credits, List<Toll> saved, List<TollCredit> savedCredits)
        {
            // Null ids become "" to match the lookups in UnsavedTolls and UnsavedCredits;
            // duplicate ids collapse into one entry.
            HashSet<string> tollIds = new HashSet<string>(saved.Select(t => t.TransactionId ?? ""));
            HashSet<string> creditIds = new HashSet<string>(savedCredits.Select(c => c.TransactionId ?? ""));
            // Short-circuits, so credits are only checked when every toll is saved.
            return UnsavedTolls(tolls, tollIds).Count > 0 || UnsavedCredits(credits, creditIds).Count > 0;
        }

        private static string PagePdfPath(string folder, string stem, int n)
        {
            // For example, folder "Docs", stem "scan" and n 3 give "Docs\scan - page 3.pdf".
            return Path.Combine(folder, stem + " - page " + n.ToString() + ".pdf");
        }

        // -----------------------------------------------------------------
        // Signed leases read off a scan: review, open and save them
        // -----------------------------------------------------------------
        private static int CountTicked(DataGridView grid)
        {
            // Only a cell holding a bool true counts; a null or unset value counts as not ticked.
            return grid.Rows.Cast<DataGridViewRow>().Count(r => r.Cells["Save"].Value is bool && (bool)r.Cells["Save"].Value);
        }

        private Action WireSignedLeaseGrid(DataGridView grid, Button saveButton, Label status, List<SignedLeaseFound> found, Func<string> sourcePath)
        {
            Func<int> ticked = () => CountTicked(grid);
            // The button also stays enabled while an unmatched row has no saved path, because such
            // rows are saved without a tick.
            Action showTicked = () =>
                saveButton.Enabled = ticked() > 0 || found.Any(f => f.Lease == null && f.FolderDriver == null && f.Tag == null);

            // A checkbox edit is normally committed only when the cell loses focus; committing
            // while it is dirty makes CellValueChanged fire on the click itself.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (s, e) =>
            {
                // RowIndex -1 is the header row.
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "Save")
                    showTicked();
            };
            grid.CellDoubleClick += (s, e) => OpenSignedLeaseRow(grid, e);
            // sourcePath is read at click time, so the save uses whatever source is current then.
            saveButton.Click += (s, e) => SaveSignedLeases(grid, status, sourcePath(), showTicked);
            return showTicked;
        }

        private static void OpenSignedLeaseRow(DataGridView grid, DataGridViewCellEventArgs e)
        {
            // Rows without a SignedLeaseFound in Tag are ignored.
            if (e.RowIndex < 0 || !(grid.Rows[e.RowIndex].Tag is SignedLeaseFound))
                return;
            SignedLeaseFound item = (SignedLeaseFound)grid.Rows[e.RowIndex].Tag;
            string path = item.Tag as string;
            // With no saved file, a temporary PDF is built from the page JPEGs; the six hex
            // characters from a new Guid keep it from clashing with an earlier copy that may still
            // be open.
            if (path == null || !File.Exists(path)) {
                path = Path.Combine(Path.GetTempPath(), "ObleBex signed lease " + item.PagesText + " " + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pdf");
                File.WriteAllBytes(path, ImagePdf.Create(item.Pages.Select(p => p.Jpeg).ToList(), item.PagesText));
            }
            try {
                // A Win32Exception, such as when no program opens PDFs, is swallowed and nothing
                // opens.
                Process.Start(path);
            } catch (Win32Exception) {
            }
        }

        private static void RenderSignedLeases(DataGridView grid, List<SignedLeaseFound> found)
        {
            grid.Rows.Clear();
            foreach (SignedLeaseFound item in found) {
                bool hasSigned = item.Lease != null && !string.IsNullOrWhiteSpace(item.Lease.SignedDocumentPath);
                // && binds tighter than ||. A row is ticked by default when it has a lease with no
                // signed copy yet or a rate to set, or when it has no lease but has a driver
                // folder; a lease that is already signed and sets no rate starts unticked.
                bool save = item.Lease != null && (!hasSigned || item.SetsRate) || item.Lease == null && item.FolderDriver != null;
                string result = item.Result + (hasSigned ? "; already has a signed copy" + (item.SetsRate ? "" : " (tick Save to save this one too)") : "");
                string driver = item.Driver != null ? item.Driver.FullName : item.FolderDriver != null ? item.FolderDriver.FullName : "";
                // Values must follow the grid's column order; later code reads the cells by the
                // names Save, RateRead, RateNow, Result and File.
                int index = grid.Rows.Add(save, item.PagesText, item.NameRead ?? "", item.PlateRead ?? "",
                    item.StartRead.HasValue ? item.StartRead.Value.ToString("MM/dd/yyyy") : "",
                    item.RateRead.HasValue ? Money(item.RateRead.Value) : "",
                    item.Lease != null ? Money(item.Lease.LeaseRate) : "",
                    driver, item.Car != null ? item.Car.PlateNo : "", result, "");
                DataGridViewRow row = grid.Rows[index];
                row.Tag = item;
                if (item.SetsRate)
                    row.Cells["RateRead"].Style.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                // Unmatched rows are red with a locked tick box, yet SaveSignedLeases still files
                // them.
                if (item.Lease == null && item.FolderDriver == null) {
                    row.Cells["Save"].ReadOnly = true;
                    row.Cells["File"].Value = "(goes to \"Unmatched signed leases\")";
                    row.DefaultCellStyle.BackColor = Color.FromArgb(253, 226, 226);
                } else if (item.Lease == null) {
                    row.Cells["File"].Value = "(folder " + item.FolderDriver.FullName + ", no lease to record it on)";
                    row.DefaultCellStyle.BackColor = Color.FromArgb(227, 242, 253);
                } else {
                    // Yellow marks a lease that already has a signed copy and would only be saved
                    // again if ticked.
                    row.DefaultCellStyle.BackColor = hasSigned && !item.SetsRate ? Color.FromArgb(255, 243, 205) : Color.White;
                }
            }
        }

        private void ReportReadProgress(ProgressBar progress, Label status, int done, int all)
        {
            // The reading work reports from another thread; BeginInvoke runs the update on the UI
            // thread without waiting for it.
            BeginInvoke(new Action(() =>
            {
                // Maximum is at least 1 so an empty read still works, and Value is clamped because
                // ProgressBar throws when Value is above Maximum.
                progress.Maximum = Math.Max(1, all);
                progress.Value = Math.Min(done, progress.Maximum);
                status.Text = "Reading page " + done + " of " + all + "…";
            }));
        }

        private void SaveSignedLeases(DataGridView grid, Label status, string sourcePath, Action showTicked)
        {
            LeaseDocuments docs = null;
            // When the lease folder can't be found, TryDbOperation returns false and nothing is
            // saved.
            if (!TryDbOperation("Find the lease folder", () => { docs = LeaseDocs; }))
                return;

            Func<DataGridViewRow, SignedLeaseFound> itemOf = r => r.Tag as SignedLeaseFound;
            Func<DataGridViewRow, bool> isTicked = r => r.Cells["Save"].Value is bool && (bool)r.Cells["Save"].Value;
            List<DataGridViewRow> rows = grid.Rows.Cast<DataGridViewRow>().Where(r => itemOf(r) != null).ToList();
            List<DataGridViewRow> withLease = rows.Where(r => isTicked(r) && itemOf(r).Lease != null).ToList();
            List<DataGridViewRow> folderOnly = rows.Where(r => isTicked(r) && itemOf(r).Lease == null && itemOf(r).FolderDriver != null).ToList();
            // Unmatched rows are taken without a tick, since their tick box is locked; a non-null
            // Tag means the row was already saved and leaves it out.
            List<DataGridViewRow> unmatched = rows.Where(r => itemOf(r).Lease == null && itemOf(r).FolderDriver == null && itemOf(r).Tag == null).ToList();
            int settingRate = withLease.Count(r => itemOf(r).SetsRate);
            if (withLease.Count == 0 && folderOnly.Count == 0 && unmatched.Count == 0)
                return;

            int toSave = withLease.Count + folderOnly.Count;
            // For example, 2 lease rows and 1 folder-only row ask "Save 3 signed leases in the
            // drivers' folders (1 without a lease in the app; …)?".
            string question = "Save " + toSave + " signed " + (toSave == 1 ? "lease" : "leases") + " in the drivers' folders"
                + (folderOnly.Count > 0 ? " (" + folderOnly.Count + " without a lease in the app; their folders are made if needed)" : "")
                + (unmatched.Count > 0 ? ",\r\nand " + unmatched.Count + " without a readable name in \"Unmatched signed leases\"" : "")
                + "?"
                + (settingRate > 0 ? "\r\n\r\n" + settingRate + (settingRate == 1 ? " lease has" : " leases have") + " no weekly rate yet and will get the rate on the signed lease." : "");
            if (MessageBox.Show(question, "Lease Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int savedLeases = 0;
            int savedFolders = 0;
            int savedUnmatched = 0;
            int ratesSet = 0;
            // Records the path in the item's Tag, then unticks and locks the row. The File cell
            // shows the path relative to docs.Root when the path is under it, so root "Leases" and
            // path "Leases\Smith\a.pdf" show "Smith\a.pdf".
            Action<DataGridViewRow, string, string> markSaved = (row, path, note) =>
            {
                SignedLeaseFound item = itemOf(row);
                item.Tag = path;
                row.Cells["Save"].Value = false;
                row.Cells["Save"].ReadOnly = true;
                // path is null when the row only set a rate.
                if (path != null) {
                    row.Cells["File"].Value = path.StartsWith(docs.Root, StringComparison.OrdinalIgnoreCase)
                        ? path.Substring(docs.Root.Length).TrimStart('\\')
                        : Path.GetFileName(path);
                    row.Cells["File"].ToolTipText = path;
                }
                row.Cells["Result"].Value = item.Result + note;
                row.DefaultCellStyle.BackColor = Color.FromArgb(220, 237, 200);
            };

            // The finally block puts the cursor back even when an unfiltered exception escapes.
            Cursor = Cursors.WaitCursor;
            try {
                foreach (DataGridViewRow row in withLease) {
                    SignedLeaseFound item = itemOf(row);
                    bool hasSigned = !string.IsNullOrWhiteSpace(item.Lease.SignedDocumentPath);
                    string path = null;
                    // The file is written unless the lease already has a signed copy and this row
                    // sets a rate; then only the rate is set and the existing file stays.
                    if (!hasSigned || !item.SetsRate) {
                        try {
                            path = SaveSignedLease(docs, item.Lease, item.Car, item.Driver, item.Pages.Select(p => p.Jpeg).ToList(), null);
                        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || DataError.Is(ex)) {
                            row.Cells["Result"].Value = "Not saved: " + ex.Message;
                            row.DefaultCellStyle.BackColor = Color.FromArgb(253, 226, 226);
                            continue;
                        }
                        // A null result ends the lease loop, and the lease rows after it stay
                        // ticked; the folder-only and unmatched loops still run.
                        if (path == null)
                            break;
                        savedLeases++;
                    }
                    string note = path != null ? "; saved" : "";
                    if (item.SetsRate) {
                        decimal rate = item.RateRead.Value;
                        // A failed rate update ends the lease loop and leaves this row unmarked,
                        // even when its file was written above.
                        if (!TryDbOperation("Set the rate of lease " + item.Lease.LeaseId, () => Leases.SetLeaseRate(item.Lease.LeaseId, rate)))
                            break;
                        // The in-memory lease is updated so the grid and later checks see the new
                        // rate.
                        item.Lease.LeaseRate = rate;
                        row.Cells["RateNow"].Value = Money(rate);
                        note += "; weekly rate set to " + Money(rate);
                        ratesSet++;
                    }
                    markSaved(row, path, note);
                }

                foreach (DataGridViewRow row in folderOnly) {
                    SignedLeaseFound item = itemOf(row);
                    // A car is built from the plate read only, so SignedPathFor can name the file.
                    LeaseCar car = new LeaseCar { PlateNo = item.PlateRead };
                    string path = docs.SignedPathFor(car, item.FolderDriver);
                    try {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, ImagePdf.Create(item.Pages.Select(p => p.Jpeg).ToList(), Path.GetFileNameWithoutExtension(path)));
                        docs.Keep(path);
                    } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || DataError.Is(ex)) {
                        row.Cells["Result"].Value = item.Result + "; not saved: " + ex.Message;
                        continue;
                    }
                    markSaved(row, path, "; saved (add the lease in the app to record it)");
                    savedFolders++;
                }

                // The stem comes from the source file name; "scan" is used when there is no source
                // or SafeName returns null.
                string stem = LeaseDocuments.SafeName(Path.GetFileNameWithoutExtension(sourcePath ?? "scan")) ?? "scan";
                foreach (DataGridViewRow row in unmatched) {
                    SignedLeaseFound item = itemOf(row);
                    string folder = Path.Combine(docs.Root, UnmatchedFolderName);
                    string basePath = Path.Combine(folder, stem + " - " + item.PagesText.ToLowerInvariant());
                    string path = basePath + ".pdf";
                    int n = 2;
                    // Appends " (2)", " (3)" and so on until the name is free, so earlier
                    // unmatched scans are not overwritten.
                    while (docs.Exists(path)) {
                        path = basePath + " (" + n + ").pdf";
                        n++;
                    }
                    try {
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(path, ImagePdf.Create(item.Pages.Select(p => p.Jpeg).ToList(), Path.GetFileNameWithoutExtension(path)));
                        docs.Keep(path);
                    } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || DataError.Is(ex)) {
                        row.Cells["Result"].Value = item.Result + "; not saved: " + ex.Message;
                        continue;
                    }
                    // The Tag is set here without markSaved, so the row stays red and locked, a
                    // later save skips it, and it no longer enables the Save button.
                    item.Tag = path;
                    row.Cells["File"].Value = "Unmatched signed leases\\" + Path.GetFileName(path);
                    row.Cells["File"].ToolTipText = path;
                    savedUnmatched++;
                }
            } finally {
                Cursor = Cursors.Default;
            }

            // Rate-only rows count in ratesSet, not in savedAll, because they write no file.
            int savedAll = savedLeases + savedFolders;
            status.ForeColor = Color.FromArgb(46, 125, 50);
            status.Text = savedAll + (savedAll == 1 ? " signed lease" : " signed leases") + " saved in the drivers' folders"
                + (savedFolders > 0 ? " (" + savedFolders + " without a lease in the app)" : "")
                + (ratesSet > 0 ? ", " + ratesSet + (ratesSet == 1 ? " weekly rate" : " weekly rates") + " set" : "")
                + (savedUnmatched > 0 ? ", " + savedUnmatched + " without a name saved in \"Unmatched signed leases\"" : "")
                + ".";
            // Rows are now unticked and have paths, so the button state is worked out again.
            showTicked();
        }
    }
}
