/*
 * Builds the Cars and Drivers pages of the main window. Each page has a List tab filled from the
 * table's repository, an Add tab, and an Update tab that opens when a listed row is double-clicked
 * or Enter is pressed on it. Adding and updating both read the editor's values, copy any new
 * pictures into the picture store, and then write the row. Every database step goes through
 * TryDbOperation, so a failure becomes a message box instead of an exception. Repositories are
 * made once per table and kept, the data store is shared statically and is replaced by UseServer,
 * and FillFromLicense merges a read licence into the driver form and returns a note of what it
 * did.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Puts the details that a driver's licence gave us onto the driver form.
        /// The person has to read the form and press save to check the details.
        /// </summary>
        private string FillFromLicense(RecordEditor editor,
                LicenseData licence, string saveText)
        {
            // A column missing from these readings is skipped below, so fields the licence did not
            // give keep whatever the form already had.
            Dictionary<string, object> licenseValues = LicenseValues(licence);
            // Labels name the fields in the note. Every name in LicenseColumns must be a driver
            // column, or the label lookups below throw KeyNotFoundException.
            Dictionary<string, string> driverLabels = Tables.Drivers.Fields.ToDictionary(
                f => f.Column, f => f.Label, StringComparer.OrdinalIgnoreCase);
            // filled collects fields that were empty before; changed collects fields that held a
            // different value, with the old and new text.
            List<string> filled = new List<string>();
            List<string> changed = new List<string>();

            foreach (string column in LicenseColumns)
            {
                object reading;
                if (!licenseValues.TryGetValue(column, out reading))
                {
                    continue;
                }

                // Both sides are turned into text by Show before comparing, so what is compared is
                // what the form would display, not the objects' types.
                string before = Show(editor.GetValue(column));
                string after = Show(reading);

                // Equal ignoring case means nothing is set and nothing is reported, e.g. "BLUE" on
                // the licence against "Blue" in Eyes leaves "Blue".
                if (String.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                editor.SetValue(column, reading);

                // An empty before value, null or blank after trimming, counts as filled in;
                // anything else is reported as a change.
                if (before.Length == 0)
                {
                    filled.Add(driverLabels[column]);
                }
                else
                {
                    // Gives a line such as the label followed by ":  Blue  ->  Brown".
                    changed.Add(driverLabels[column] + ":  " + before + "  ->  " + after);
                }
            }

            // Only the non-empty name parts are joined, so a licence with no first name gives
            // "Read the licence of Smith." with no stray space.
            string read = "Read the licence of " + String.Join(" ",
                new[] { licence.FirstName, licence.LastName }.Where(x => !String.IsNullOrEmpty(x))) + ".";
            string note;

            // Both lists are empty when every reading matched the form or the licence gave none of
            // the columns.
            if (filled.Count == 0 && changed.Count == 0)
            {
                note = read + "\r\n\r\nThe form already had the same details.";
            }
            else
            {
                note = read;

                if (filled.Count > 0)
                {
                    note += "\r\n\r\nFilled in:  " + String.Join(", ", filled) + ".";
                }

                if (changed.Count > 0)
                {
                    note += "\r\n\r\nChanged from before:\r\n   " + String.Join("\r\n   ", changed);
                }
            }

            // Compared by date only, so a licence that expires today is not flagged; the note only
            // warns and does not stop saving.
            if (licence.Expires.HasValue && licence.Expires.Value.Date < DateTime.Today)
            {
                note += "\r\n\r\nNOTE: this licence expired on " +
                    licence.Expires.Value.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) + ".";
            }

            // A licence number is one person only, so if this one is already on
            // file we say who has it.
            if (!String.IsNullOrEmpty(licence.LicenseNo))
            {
                // Matching by key means "D123-456" on the licence and "d123 456" in the database
                // are the same number.
                string key = LicenseKey(licence.LicenseNo);
                // The driver already open in the editor is left out, so re-reading their own
                // licence does not name them as a duplicate; on the Add tab nothing is loaded and
                // every driver is checked.
                int? openId = editor.LoadedRecord == null ? (int?)null : editor.LoadedRecord.Id;
                List<Record> drivers = null;

                // If the lookup fails, TryDbOperation shows the error, drivers stays null, and the
                // check below finds nobody.
                TryDbOperation("Look for the licence among the drivers",
                    delegate { drivers = RepositoryFor(Tables.Drivers).GetAll(); });

                Record other = (drivers ?? new List<Record>()).FirstOrDefault(delegate (Record r)
                {
                    return r.Id != openId &&
                        LicenseKey(Convert.ToString(r["DriversLicenseNo"])) == key;
                });

                if (other != null)
                {
                    note += "\r\n\r\nNOTE: driver " + other.Id + " (" +
                        Convert.ToString(other["FirstName"]).Trim() + " " +
                        Convert.ToString(other["LastName"]).Trim() +
                        ") already has this licence number. To change that driver, double-click " +
                        "them on the List tab instead.";
                }
            }

            // saveText is the caller's button wording, so the note ends by naming the button that
            // saves.
            note += "\r\n\r\nCheck the details, then click " + saveText + ".";

            return note;
        }

        // A licence number can be typed one way on the licence and another way
        // in the database, so we judge them by the letters and numbers in them.
        internal static string LicenseKey(string number)
        {
            // Drops spaces, dashes and other punctuation and upper-cases the rest, e.g. "d12-345
            // 67" gives "D1234567"; a null number gives an empty key.
            return new string((number ?? "").Where(Char.IsLetterOrDigit)
                .Select(c => Char.ToUpperInvariant(c)).ToArray());
        }

        /// <summary>
        /// How a reading of a licence is shown in the driver form.
        /// </summary>
        static string Show(object value)
        {
            if (value == null)
            {
                return "";
            }

            // The "/" in the pattern is replaced by the current culture's date separator, so a
            // culture that uses "." shows "03.15.1990".
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("MM/dd/yyyy", CultureInfo.CurrentCulture);
            }

            // Other values are converted with the current culture and trimmed, so padding in
            // stored text does not count as a difference.
            return Convert.ToString(value, CultureInfo.CurrentCulture).Trim();
        }

        internal static DataStore Db
        {
            // Built from the application config on first use unless UseServer has already set it;
            // after that the same store is returned.
            get { return db ?? (db = DataStore.FromAppConfig()); }
        }

        /// <summary>
        /// Set when this copy is connected to a server. Null when the data is
        /// read straight from the database.
        /// </summary>
        internal static OBLEBEX.Remote.ServerConnection Server { get; private set; }

        /// <summary>
        /// Connects this copy of the program to the server. Everything that
        /// looks at the database makes its request through this from then on.
        /// </summary>
        internal static void UseServer(OBLEBEX.Remote.ServerConnection connection)
        {
            // Server and db are set together, so Db returns a store that works through the
            // connection; repositories that RepositoryFor has already made stay as they are.
            Server = connection;
            db = new DataStore(connection);
        }

        PictureStore Pictures
        {
            // ShowRecordsPage reads this inside TryDbOperation, so any failure in making the store
            // is shown as a message and the page is not built.
            get { return Db.Pictures; }
        }

        void ShowCarsPage()
        {
            ShowRecordsPage(Tables.Cars);
        }

        void ShowDriversPage()
        {
            ShowRecordsPage(Tables.Drivers);
        }

        ITableRepository RepositoryFor(TableDefinition table)
        {
            ITableRepository repository;

            // The first call for a table asks Db for its repository; later calls return the same
            // object.
            if (!repositories.TryGetValue(table, out repository))
            {
                repository = Db.Table(table);
                repositories[table] = repository;
            }

            return repository;
        }

        /// <summary>
        /// Builds the List, Add and Update tabs for one table and wires their handlers; everything
        /// the handlers share (editors, grid, reloadList) lives in local variables captured by the
        /// delegates.
        /// </summary>
        void ShowRecordsPage(TableDefinition table)
        {
            string noun = table.Singular.ToLowerInvariant();

            PictureStore store = null;

            // Both editors need the picture store, so the page is not shown if opening it fails.
            if (!TryDbOperation("Open " + noun + "s", delegate { store = Pictures; }))
            {
                return;
            }

            TabControl pages = CreatePageTabs(table.Singular + "s");
            TabPage tabList = new TabPage("List");
            TabPage tabAdd = new TabPage("Add");
            TabPage tabUpdate = new TabPage("Update");
            // The Update tab is handed to TabOnDemand with the Add tab and is not added to pages
            // here; openRow calls update.Open() to show it.
            var update = new TabOnDemand(pages, tabUpdate, tabAdd);

            var addEditor = new RecordEditor(table, "New " + noun, store);
            Button addButton = CreateActionButton("Add " + table.Singular);

            var updateEditor = new RecordEditor(table,
                "Double-click a " + noun + " on the List tab to edit it.", store);
            Button updateButton = CreateActionButton("Update " + table.Singular);
            // The update editor starts read-only with its button off until a row is opened; after
            // that the button is on only while HasChanges is true.
            updateEditor.SetEditable(false);
            updateButton.Enabled = false;

            // Only fields marked ShowInList become columns, after the Id column; LoadRecordsGrid
            // fills its cells in this same order.
            Field[] listFields = table.Fields.Where(f => f.ShowInList).ToArray();

            DataGridView grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("Id", table.IdLabel);

            foreach (Field field in listFields)
            {
                int index = grid.Columns.Add(field.Column, field.Label);

                // Numbers are right-aligned and yes/no values centred.
                if (field.Kind == FieldKind.Decimal || field.Kind == FieldKind.Integer)
                {
                    grid.Columns[index].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }

                if (field.Kind == FieldKind.Bool)
                {
                    grid.Columns[index].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
            }

            // reloadList is a variable rather than a method because the Drivers page wraps it
            // later; the handlers call it through the variable and so get the wrapped version that
            // re-applies the search.
            Action reloadList = delegate
            {
                TryDbOperation("Load " + noun + "s",
                    delegate { LoadRecordsGrid(grid, table, listFields); });
            };

            addButton.Click += delegate
            {
                Dictionary<string, object> values;

                // When TryReadValues returns false, nothing is written and the form stays as it
                // is.
                if (!addEditor.TryReadValues(out values))
                {
                    return;
                }

                int newId = 0;

                if (TryDbOperation("Add " + noun, delegate
                {
                    // Pictures are copied in first because the row must hold their stored paths;
                    // SavePictureFiles rewrites the picture entries in values.
                    List<string> saved = SavePictureFiles(table, store, values);

                    try
                    {
                        newId = RepositoryFor(table).Add(values);
                    }
                    catch
                    {
                        // The database did not take the row, so the pictures
                        // must not stay behind as orphaned files.

                        foreach (string path in saved)
                        {
                            store.TryDelete(path);
                        }

                        // Rethrowing keeps the original exception, so TryDbOperation still shows
                        // its message.
                        throw;
                    }
                }))
                {
                    // The form is cleared and the list reloaded only on success; on failure the
                    // typed values stay for another try.
                    addEditor.Clear();
                    reloadList();

                    MessageBox.Show(table.Singular + " " + newId + " added.", table.Singular + "s",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // Worked out again on every edit, so undoing a change turns the button off again.
            updateEditor.Changed += delegate { updateButton.Enabled = updateEditor.HasChanges(); };

            updateButton.Click += delegate
            {
                Dictionary<string, object> values;
                // The record opened from the list; null while no row has been opened.
                Record record = updateEditor.LoadedRecord;

                if (record == null || !updateEditor.TryReadValues(out values))
                {
                    return;
                }

                // When a car is put away (Active off), we ask why before
                // anyone saves it.
                RetireReason retire = null;

                // Asks only when the car was active before (true, or not a bool at all such as
                // NULL) and the new value is false, so saving a car that was already inactive asks
                // nothing.
                if (ReferenceEquals(table, Tables.Cars) &&
                    (!(record["Active"] is bool) || (bool)record["Active"]) &&
                    values.ContainsKey("Active") && values["Active"] is bool && !(bool)values["Active"])
                {
                    retire = AskRetireReason(Convert.ToString(record["PlateNo"]) + "  " +
                        Convert.ToString(record["Year"]) + " " + Convert.ToString(record["Make"]) +
                        " " + Convert.ToString(record["Model"]));

                    // A null answer means the question was cancelled, and the update stops before
                    // anything is written.
                    if (retire == null)
                    {
                        return;
                    }
                }

                Record saved = null;

                if (TryDbOperation("Update " + noun, delegate
                {
                    // Same order as adding: pictures first, then the row, with the newly imported
                    // files removed if the update throws.
                    List<string> uploaded = SavePictureFiles(table, store, values);

                    try
                    {
                        RepositoryFor(table).Update(record.Id, values);
                    }
                    catch
                    {
                        foreach (string path in uploaded)
                        {
                            store.TryDelete(path);
                        }

                        throw;
                    }

                    // Why a car was put away. This is inside the operation on
                    // purpose, so that a failure here is reported as well.
                    // Guarded so a database without the idle reasons is not
                    // broken by it.
                    if (retire != null && Leases.HasIdleReasons())
                    {
                        Leases.SetIdleReason(record.Id, retire.Reason, retire.Note, retire.Since);
                    }

                    // The row is read back so the editor shows what the database now holds; a null
                    // result leaves the editor as it was.
                    saved = RepositoryFor(table).Get(record.Id);
                }))
                {
                    if (saved != null)
                    {
                        updateEditor.LoadRecord(saved);
                    }

                    // Turned off after success because the editor now holds the saved values.
                    updateButton.Enabled = false;
                    reloadList();

                    MessageBox.Show(table.Singular + " " + record.Id + " updated.", table.Singular + "s",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Action<int> openRow = delegate (int rowIndex)
            {
                // Row -1 is the header row in a double-click; a row without an int Tag has no
                // record to open.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count || !(grid.Rows[rowIndex].Tag is int))
                {
                    return;
                }

                int id = (int)grid.Rows[rowIndex].Tag;
                Record record = null;

                if (!TryDbOperation("Open " + noun, delegate { record = RepositoryFor(table).Get(id); }))
                {
                    return;
                }

                // A null result means the row was removed after the list was loaded, so the list
                // is refreshed.
                if (record == null)
                {
                    MessageBox.Show("This " + noun + " no longer exists in the database.",
                        table.Singular + "s", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    reloadList();
                    return;
                }

                // The record is loaded and made editable, with the button off until something is
                // changed, before the Update tab is shown.
                updateEditor.LoadRecord(record);
                updateEditor.SetEditable(true);
                updateButton.Enabled = false;
                update.Open();
                updateEditor.FocusFirstField();
            };

            grid.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs args)
            {
                openRow(args.RowIndex);
            };
            grid.KeyDown += delegate (object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Enter && grid.CurrentRow != null)
                {
                    // SuppressKeyPress stops Enter from also moving the grid down a row, so the
                    // row that was current is the one opened.
                    args.SuppressKeyPress = true;
                    openRow(grid.CurrentRow.Index);
                }
            };

            tabAdd.Controls.Add(CreateEditorPage(addEditor, addButton));
            tabUpdate.Controls.Add(CreateEditorPage(updateEditor, updateButton));

            // Only drivers can be filled from a licence, and both driver editors get the button.
            if (ReferenceEquals(table, Tables.Drivers))
            {
                AddScanLicenseButton(addEditor, addButton);
                AddScanLicenseButton(updateEditor, updateButton);
            }

            tabList.Controls.Add(grid);

            // The inactive cars window is given reloadList, so this list can be refreshed from
            // there.
            if (ReferenceEquals(table, Tables.Cars))
            {
                Button inactiveButton = CreateActionButton("Inactive Cars");
                inactiveButton.BackColor = Color.FromArgb(96, 96, 96);
                inactiveButton.Size = new Size(140, 32);
                inactiveButton.Margin = new Padding(0, 3, 14, 0);
                inactiveButton.Click += delegate
                {
                    ShowInactiveCars(reloadList);
                };

                FlowLayoutPanel banner = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 42,
                    Padding = new Padding(10, 2, 10, 0),
                    WrapContents = false,
                    BackColor = WorkspaceBackColor
                };
                banner.Controls.Add(inactiveButton);
                banner.Controls.Add(new Label
                {
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    Margin = new Padding(4, 11, 0, 0),
                    Text = "Double-click a car to change it. Only cars in use are listed: " +
                        "untick Active on a car to take it out of the list."
                });
                tabList.Controls.Add(banner);
            }

            if (ReferenceEquals(table, Tables.Drivers))
            {
                Button textButton = CreateActionButton("Text Driver");
                textButton.BackColor = Color.FromArgb(46, 125, 50);
                textButton.Size = new Size(130, 32);
                textButton.Margin = new Padding(0, 3, 14, 0);
                textButton.Click += delegate
                {
                    // Only the row that is lit up counts. Without it a click in
                    // empty space would quietly text the first driver.
                    if (grid.CurrentRow == null || !grid.CurrentRow.Selected ||
                            !(grid.CurrentRow.Tag is int))
                    {
                        MessageBox.Show("Click a driver in the list first, then Text Driver.",
                            "Text Driver", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The driver's id comes from the row's Tag, which LoadRecordsGrid set.
                    ShowTextDriver(LoadTextDetails((int)grid.CurrentRow.Tag, null));
                };

                LeaseSearch search = null;

                // The search words for a row, worked out once and then kept.
                // The list is reloaded when something changes, and that clears
                // the old ones - so a row is never read with the wrong values.
                Dictionary<DataGridViewRow, string> rowKeys = new Dictionary<DataGridViewRow, string>();

                Func<DataGridViewRow, string> keyOf = delegate (DataGridViewRow row)
                {
                    string key;

                    if (rowKeys.TryGetValue(row, out key))
                    {
                        return key;
                    }

                    // Every cell's text is used, including the Id column, so an id can be searched
                    // for as well.
                    List<string> texts = row.Cells.Cast<DataGridViewCell>()
                        .Select(c => Convert.ToString(c.Value)).ToList();

                    // The same words both ways round, because a name is often
                    // wrote First then Last and a list often wants Last then
                    // First.

                    int firstColumn = grid.Columns.Contains("FirstName") ? grid.Columns["FirstName"].Index : -1;
                    int lastColumn = grid.Columns.Contains("LastName") ? grid.Columns["LastName"].Index : -1;

                    if (firstColumn >= 0 && lastColumn >= 0)
                    {
                        // A first name F and last name L add both "F L" and "L F", so typing the
                        // name in either order finds the row.
                        texts.Add(Convert.ToString(row.Cells[firstColumn].Value) +
                            " " + Convert.ToString(row.Cells[lastColumn].Value));
                        texts.Add(Convert.ToString(row.Cells[lastColumn].Value) +
                            " " + Convert.ToString(row.Cells[firstColumn].Value));
                    }

                    // Each piece goes through the same LeaseSearch.KeyOf as the typed text, so
                    // both sides are compared in one form; newlines keep the pieces apart.
                    key = String.Join("\n", texts.Select(LeaseSearch.KeyOf));
                    rowKeys[row] = key;
                    return key;
                };

                Action applySearch = delegate
                {
                    using (FreezeWatch.Doing("finding a driver"))
                    {
                        // An empty key shows every row; otherwise a row stays visible when its key
                        // contains the typed key anywhere.
                        string wanted = LeaseSearch.KeyOf(search.Box.Text);
                        DataGridViewAutoSizeColumnsMode saved = grid.AutoSizeColumnsMode;

                        // SuspendLayout stops Hide() from refitting the columns
                        // (and the rows) once for every row put out of sight,
                        // which is the slow part when the list is long. It is
                        // put back in the same try, and Resume lays the grid
                        // out once.
                        grid.SuspendLayout();
                        // Auto-sizing is turned off for the loop and put back in finally, so the
                        // columns are sized once at the end.
                        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                        try
                        {
                            // The current cell is cleared first because DataGridView does not
                            // allow the row holding the current cell to be hidden.
                            grid.CurrentCell = null;
                            DataGridViewRow first = null;

                            foreach (DataGridViewRow row in grid.Rows)
                            {
                                bool found = wanted.Length == 0 || keyOf(row).Contains(wanted);

                                // Only rows whose visibility actually changes are touched, so
                                // running the same search again does little work.
                                if (row.Visible != found)
                                {
                                    row.Visible = found;
                                }

                                if (found && first == null)
                                {
                                    first = row;
                                }
                            }

                            // The first match becomes current, so Enter opens it straight away;
                            // with an empty search no row is made current.
                            if (first != null && wanted.Length > 0)
                            {
                                grid.CurrentCell = first.Cells[0];
                            }
                        }
                        finally
                        {
                            grid.AutoSizeColumnsMode = saved;
                            grid.ResumeLayout();
                        }
                    }
                };

                // Quarter of a second after the last key, so the list only
                // narrows once someone has stopped typing.
                var typingPause = new System.Windows.Forms.Timer();
                // Each keystroke restarts the timer through the LeaseSearch callback, so typing
                // three letters quickly runs one search 250 ms after the last one.
                typingPause.Interval = 250;
                typingPause.Tick += delegate
                {
                    typingPause.Stop();
                    applySearch();
                };

                // search is assigned here, before applySearch first runs from reloadList at the
                // end of this method, because applySearch reads search.Box.
                search = new LeaseSearch(delegate
                {
                    typingPause.Stop();
                    typingPause.Start();
                });

                search.Caption.Text = "Find driver";
                search.Caption.Margin = new Padding(8, 11, 6, 0);
                search.Box.Margin = new Padding(0, 7, 6, 0);
                search.ClearButton.Margin = new Padding(0, 7, 14, 0);

                new ToolTip().SetToolTip(search.Box,
                    "Type part of a driver's name, phone number, email or licence number.");

                // A new list is loaded for all sorts of reasons (after a save,
                // after a delete), so filtering is done after each load rather
                // than being a one-off filter that would go when the list goes.

                Action baseReload = reloadList;

                // The order matters: load the rows, drop the cached keys, then filter, so keyOf
                // builds its keys from the new rows.
                reloadList = delegate
                {
                    baseReload();
                    rowKeys.Clear();
                    applySearch();
                };

                FlowLayoutPanel banner = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 42,
                    Padding = new Padding(10, 2, 10, 0),
                    WrapContents = false,
                    BackColor = WorkspaceBackColor
                };
                banner.Controls.Add(textButton);
                search.AddTo(banner.Controls);
                banner.Controls.Add(new Label
                {
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    Margin = new Padding(4, 11, 0, 0),
                    Text = "Double-click a driver to change it. Or click one, then Text Driver, to send a text from your phone."
                });
                tabList.Controls.Add(banner);
            }

            pages.TabPages.Add(tabList);
            pages.TabPages.Add(tabAdd);
            ShowPage(pages);
            // The first load goes through reloadList, so on the Drivers page the search is applied
            // from the start.
            reloadList();
        }

        void LoadRecordsGrid(DataGridView grid, TableDefinition table, Field[] listFields)
        {
            // Every row is loaded and the car filter below is done in memory.
            List<Record> records = RepositoryFor(table).GetAll();

            // Inactive cars stay on the file, but they must not be lettable,
            // so they are left out of the list.
            if (ReferenceEquals(table, Tables.Cars))
            {
                // A car whose Active is not a bool, such as NULL, counts as active and is listed.
                records = records
                    .Where(r => !(r["Active"] is bool) || (bool)r["Active"])
                    .ToList();
            }

            // The old rows are cleared first, so the grid holds exactly this load.
            grid.Rows.Clear();

            foreach (Record record in records)
            {
                var cells = new List<object> { record.Id };
                cells.AddRange(listFields.Select(f => (object)FormatForList(f, record[f.Column])));

                int rowIndex = grid.Rows.Add(cells.ToArray());
                // The Tag carries the id for openRow and Text Driver, separately from the text in
                // the first cell.
                grid.Rows[rowIndex].Tag = record.Id;
            }
        }

        /// <summary>
        /// The casts expect the value to already have the type its Kind implies and throw
        /// InvalidCastException otherwise; e.g. a Decimal with Scale 2 shows 1234.5 as "1,234.50"
        /// in an en-US culture.
        /// </summary>
        static string FormatForList(Field field, object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            switch (field.Kind)
            {
                case FieldKind.Date:
                case FieldKind.DateTime:
                    return ((DateTime)value).ToShortDateString();

                case FieldKind.Stamp:
                    return value is DateTime ? ((DateTime)value).ToString("g") : value.ToString();

                case FieldKind.Decimal:
                    return ((decimal)value).ToString("N" + field.Scale);

                case FieldKind.Bool:
                    return (bool)value ? "Yes" : "No";

                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Puts the picture files in the picture store, and makes the row point
        /// at them. Returns the files this method copied in, so the caller can
        /// take them back out if the row is not saved.
        /// </summary>
        static List<string> SavePictureFiles(TableDefinition table, PictureStore store,
                Dictionary<string, object> values)
        {
            // Holds the paths imported by this call, so they can be removed here if a later
            // picture fails, or by the caller if the row write fails.
            var copiedIn = new List<string>();

            try
            {
                // Each driver's or car's pictures are kept together in a
                // folder of their own.

                string folderName = null;

                if (ReferenceEquals(table, Tables.Drivers))
                {
                    object first, last;
                    values.TryGetValue("FirstName", out first);
                    values.TryGetValue("LastName", out last);

                    // e.g. first "ann" and last "lee" give "ANN LEE" passed through SafeName as
                    // the folder name.
                    folderName = LeaseDocuments.SafeName(
                        (Convert.ToString(first) + " " + Convert.ToString(last)).Trim().ToUpperInvariant());
                }
                else if (ReferenceEquals(table, Tables.Cars))
                {
                    object plate, year, make, model;
                    values.TryGetValue("PlateNo", out plate);
                    values.TryGetValue("Year", out year);
                    values.TryGetValue("Make", out make);
                    values.TryGetValue("Model", out model);

                    string carName = Convert.ToString(plate).Trim();

                    // The plate comes first. A car without one is named by year, make and model;
                    // with none of these, folderName stays null and the pictures go straight into
                    // the field's folder.
                    if (carName.Length == 0)
                    {
                        carName = (Convert.ToString(year) + " " + Convert.ToString(make) + " " +
                            Convert.ToString(model)).Trim();
                    }

                    if (carName.Length > 0)
                    {
                        folderName = LeaseDocuments.SafeName(carName.ToUpperInvariant());
                    }
                }

                foreach (Field field in table.Fields.Where(f => f.Kind == FieldKind.Picture))
                {
                    object value;
                    values.TryGetValue(field.Column, out value);

                    PictureValue picture = value as PictureValue;

                    if (picture == null)
                    {
                        // No value from the screen: the row wants NULL here.
                        values[field.Column] = null;
                        continue;
                    }

                    // A new file is imported and the row takes the path Import returns; an
                    // unchanged picture keeps its stored path.
                    if (picture.NewFile != null)
                    {
                        string folder = folderName == null ? field.PictureFolder
                            : Path.Combine(field.PictureFolder, folderName);

                        string path = store.Import(picture.NewFile, folder, field.PictureTag);
                        copiedIn.Add(path);
                        values[field.Column] = path;
                    }
                    else
                    {
                        values[field.Column] = picture.StoredPath;
                    }
                }
            }
            catch
            {
                // This call's own imports are removed before rethrowing, so the caller only has to
                // clean up after a successful return.
                foreach (string path in copiedIn)
                {
                    store.TryDelete(path);
                }

                throw;
            }

            return copiedIn;
        }

        /// <summary>
        /// Runs a database action, and turns its failures (database, settings
        /// and picture file errors) into a message box. Returns false if the
        /// action did not run.
        /// </summary>
        static bool TryDbOperation(string description, Action operation)
        {
            // The filtered catch takes whatever DataError.Is recognises first; any exception type
            // not listed here is not caught and reaches the caller.
            try
            {
                // FreezeWatch.Doing is given the description and is disposed whether or not the
                // action throws.
                using (FreezeWatch.Doing(description))
                {
                    operation();
                }

                return true;
            }
            catch (Exception error) when (DataError.Is(error))
            {
                ShowDbError(description, error.Message, "Database error");
            }
            catch (InvalidOperationException error)
            {
                ShowDbError(description, error.Message, "Error");
            }
            catch (ConfigurationErrorsException error)
            {
                ShowDbError(description, error.Message, "Settings error");
            }
            catch (IOException error)
            {
                ShowDbError(description, error.Message, "Picture file error");
            }
            catch (UnauthorizedAccessException error)
            {
                ShowDbError(description, error.Message, "Picture file error");
            }

            // Reached only after one of the catches has shown its message.
            return false;
        }

        /// <summary>
        /// The message names the failed action, e.g. "Add driver failed." followed by a blank line
        /// and the error text.
        /// </summary>
        static void ShowDbError(string description, string message, string title)
        {
            MessageBox.Show(description + " failed.\r\n\r\n" + message,
                title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
