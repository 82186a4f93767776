/*
 * Builds three parts of the main window: the parties tab, the company-details settings page and a
 * modal dialog that changes a lease's start or end date. The parties tab adds a party through
 * Parties.Add, then reloads a grid that lists every party newest first. It keeps the loaded
 * parties in a map keyed by id, so Delete can check them without another query. The settings page
 * shows one company record read-only and toggles to edit mode with Edit, Save and Cancel buttons
 * in the editor's action row. It writes picture files before the database row and removes them
 * again if the row write fails. The lease and document helpers are created lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        // -- Parties (people and companies) ------------------------------------

        private Control CreatePartiesTab()
        {
            // A factory rather than one shared Font, so every label it styles gets its own new
            // Font instance.
            var bold = new Func<Font>(() => new Font("Segoe UI", 9F, FontStyle.Bold));

            var nameBox = new TextBox { MaxLength = 150, Font = new Font("Segoe UI", 10F) };
            var phoneBox = new TextBox { MaxLength = 30, Font = new Font("Segoe UI", 10F) };
            var notesBox = new TextBox { MaxLength = 250, Font = new Font("Segoe UI", 10F) };
            var add = CreateActionButton("Add Party");

            var status = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(46, 125, 50),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(4, 2, 4, 4)
            };

            // Five columns: label, input, label, input and a button column. Rows are 0 header, 1
            // help text, 2 name, phone and Add, 3 notes, 4 status.
            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 5,
                Padding = new Padding(14, 10, 14, 4),
                BackColor = WorkspaceBackColor
            };
            // The label columns and the 190px button column are fixed; the two input columns split
            // whatever width is left equally.
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));

            // Puts the label at (column, row) and the input at (column + 1, row). The span applies
            // to the input only, so Notes at column 0 with span 3 fills columns 1 to 3.
            Action<string, Control, int, int, int> field = (text, input, row, column, span) =>
            {
                form.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
                    Font = bold(), Margin = new Padding(4, 9, 8, 4) }, column, row);
                input.Dock = DockStyle.Fill;
                input.Margin = new Padding(4, 5, 14, 5);
                form.Controls.Add(input, column + 1, row);
                if (span > 1) form.SetColumnSpan(input, span);
            };

            var header = new Label { Text = "Add a party", AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(4, 8, 4, 2) };
            form.Controls.Add(header, 0, 0);
            form.SetColumnSpan(header, 5);

            var help = new Label { Text = "A person or company you receive money from or pay money to (an insurance company, a garage, a buyer...). Drivers don't need adding here.", AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122), Margin = new Padding(4, 0, 4, 6) };
            form.Controls.Add(help, 0, 1);
            form.SetColumnSpan(help, 5);

            field("Name *", nameBox, 2, 0, 1);
            field("Phone", phoneBox, 2, 2, 1);
            add.Size = new Size(180, 34);
            add.Margin = new Padding(4, 2, 4, 2);
            form.Controls.Add(add, 4, 2);
            field("Notes", notesBox, 3, 0, 3);
            // Starting at column 1 lines the status message up under the inputs rather than under
            // the labels.
            form.Controls.Add(status, 1, 4);
            form.SetColumnSpan(status, 4);

            // Existing parties.
            var listTitle = new Label { AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(4, 10, 24, 0) };

            var delete = CreateActionButton("Delete");
            delete.BackColor = Color.FromArgb(183, 28, 28);
            delete.Size = new Size(116, 34);
            delete.Margin = new Padding(0, 2, 10, 0);
            // The list title and Delete share one non-wrapping strip, so the party count always
            // sits just left of the button.
            var listButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(12, 4, 12, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            listButtons.Controls.Add(listTitle);
            listButtons.Controls.Add(delete);

            var grid = CreateGrid();
            // AllCells sizes every column to its longest value, so long notes widen the grid
            // instead of being cut off.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("Name", "Name");
            grid.Columns.Add("Phone", "Phone");
            grid.Columns.Add("Entries", "Accounts entries");
            grid.Columns.Add("Notes", "Notes");
            grid.Columns["Name"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grid.Columns["Entries"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            // Maps PartyId to the Party from the most recent reload. Delete reads Name and Entries
            // from this map, so it sees the same snapshot the grid shows.
            var shown = new Dictionary<int, Party>();

            // Rebuild the list of parties, optionally selecting one.
            Action<int?> reload = selectId =>
            {
                TryDbOperation("Load parties", () =>
                {
                    List<Party> all = Parties.GetAll().OrderByDescending(p => p.PartyId).ToList();

                    grid.Rows.Clear();
                    shown.Clear();
                    foreach (Party party in all)
                    {
                        shown[party.PartyId] = party;
                        int row = grid.Rows.Add(party.Name, party.Phone, party.Entries, party.Notes);
                        // The id in Tag is how Delete finds the row's Party in the map.
                        grid.Rows[row].Tag = party.PartyId;
                        if (party.PartyId == selectId)
                        {
                            grid.ClearSelection();
                            grid.Rows[row].Selected = true;
                            grid.CurrentCell = grid.Rows[row].Cells[0];
                        }
                    }
                    listTitle.Text = all.Count + (all.Count == 1 ? " party" : " parties");
                });
            };

            Action addParty = () =>
            {
                // Only the name is trimmed and required; phone and notes go to Parties.Add exactly
                // as typed.
                string name = nameBox.Text.Trim();
                if (name.Length == 0)
                {
                    MessageBox.Show("Type the party's name.", "Party", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    nameBox.Focus();
                    return;
                }
                int id = 0;
                try
                {
                    // When TryDbOperation returns false, the boxes keep their text so the user can
                    // try again.
                    if (!TryDbOperation("Add party", () =>
                        { id = Parties.Add(name, phoneBox.Text, notesBox.Text); }))
                        return;
                }
                catch (DuplicateNameException exception)
                {
                    MessageBox.Show(exception.Message, "Party", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    nameBox.SelectAll();
                    nameBox.Focus();
                    return;
                }

                // The boxes are cleared only after a successful add. reload(id) then selects the
                // new party, which sorts to the top because it has the highest id.
                nameBox.Clear();
                phoneBox.Clear();
                notesBox.Clear();
                reload(id);
                status.Text = "Added \"" + name + "\". It is now in the Paid by / Paid to lists on the Accounts page.";
                nameBox.Focus();
            };

            add.Click += (s, e) => addParty();
            // Enter adds the party wherever it is typed.
            foreach (TextBox box in new[] { nameBox, phoneBox, notesBox })
            {
                box.KeyDown += (s, e) =>
                {
                    // SuppressKeyPress keeps the Return key from reaching the text box once it has
                    // triggered the add.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; addParty(); }
                };
            }

            delete.Click += (s, e) =>
            {
                if (!MayDelete()) return;
                // A fully selected row wins; otherwise the grid's current row is used, which may
                // be null when the grid is empty.
                DataGridViewRow selected = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow;
                // The Tag check and the map lookup both have to pass, so a row without an id, or
                // one missing from the latest load, counts as no selection.
                if (selected == null || !(selected.Tag is int) || !shown.TryGetValue((int)selected.Tag, out Party party))
                {
                    MessageBox.Show("Select a party in the list first.", "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The entry count comes from the last reload, not from a fresh query at delete
                // time.
                if (party.Entries > 0)
                {
                    MessageBox.Show("\"" + party.Name + "\" can't be deleted: " + party.Entries + (party.Entries == 1 ? " Accounts entry uses it." : " Accounts entries use it.") + "\r\n\r\nDelete those entries first.",
                        "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Button2 (No) is the default, so pressing Enter on this warning does not delete.
                if (MessageBox.Show("Delete the party \"" + party.Name + "\"?\r\n\r\nThis can't be undone.",
                        "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                if (!TryDbOperation("Delete party", () => Parties.Delete(party.PartyId)))
                    return;
                reload(null);
                status.Text = "Deleted \"" + party.Name + "\".";
            };

            reload(null);

            // Docking runs from the last control in the collection to the first: form docks to the
            // top first, listButtons sits under it, and grid fills whatever space is left.
            return new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor, Controls = { grid, listButtons, form } };
        }

        // -- Settings: company details -----------------------------------------

        private Control CreateCompanyTab()
        {
            TableDefinition table = Tables.Company;
            PictureStore store = null;
            // The company record currently on show; it stays null until a first save succeeds.
            Record saved = null;

            // If loading fails, the method returns null instead of a page.
            if (!TryDbOperation("Open settings", () =>
            {
                store = Pictures;
                IEnumerable<Record> records = RepositoryFor(table).GetAll();
                // Only the record with the lowest Id is used even if several exist; it is then
                // fetched again with Get by that Id.
                Record oldest = records.OrderBy(r => r.Id).FirstOrDefault();
                saved = oldest == null ? null : RepositoryFor(table).Get(oldest.Id);
            }))
                return null;

            var editor = new RecordEditor(
                table,
                "No company details saved yet. Fill them in and click Save.",
                store)
            {
                LoadedHeading = "Company details"
            };
            var editButton = CreateActionButton("Edit");
            var saveButton = CreateActionButton("Save");
            var cancelButton = CreateActionButton("Cancel");
            cancelButton.BackColor = Color.FromArgb(120, 134, 142);

            // Returns to view mode: the saved record is shown read-only and only Edit is visible.
            // Cancel uses this to throw away unsaved edits.
            Action showSaved = () =>
            {
                editor.LoadRecord(saved);
                editor.SetEditable(false);
                editButton.Visible = true;
                saveButton.Visible = false;
                cancelButton.Visible = false;
            };

            // For a first-time entry, Save is enabled at once and Cancel is hidden because there
            // is nothing to go back to. For an existing record, Save starts disabled until
            // something changes.
            Action startEditing = () =>
            {
                editor.SetEditable(true);
                editButton.Visible = false;
                saveButton.Visible = true;
                saveButton.Enabled = saved == null;
                cancelButton.Visible = saved != null;
                editor.FocusFirstField();
            };

            editor.Changed += (sender, args) =>
            {
                // Only gates Save when a saved record exists; for a first entry Save stays enabled
                // whatever Changed reports.
                if (saved != null) saveButton.Enabled = editor.HasChanges();
            };

            editButton.Click += (sender, args) => startEditing();
            cancelButton.Click += (sender, args) => showSaved();

            saveButton.Click += (sender, args) =>
            {
                // Invalid input leaves the page in edit mode with the user's values untouched.
                if (!editor.TryReadValues(out Dictionary<string, object> values)) return;

                Record reloaded = null;
                if (!TryDbOperation("Save company details", () =>
                {
                    ITableRepository repository = RepositoryFor(table);
                    // Picture files are written before the row. If Add or Update throws, the files
                    // just kept are deleted and the exception is rethrown, so TryDbOperation still
                    // reports the failure.
                    List<string> keptFiles = SavePictureFiles(table, store, values);
                    int id;
                    try
                    {
                        if (saved == null) id = repository.Add(values);
                        else { id = saved.Id; repository.Update(id, values); }
                    }
                    catch
                    {
                        foreach (string fileName in keptFiles) store.TryDelete(fileName);
                        throw;
                    }
                    // Reading the row back makes the view show what was actually stored, not just
                    // what was typed.
                    reloaded = repository.Get(id);
                }))
                    return;

                // saved changes only after a successful save, so a failed save leaves Cancel
                // returning to the old record.
                saved = reloaded;
                showSaved();
                MessageBox.Show("Company details saved.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            Control page = CreateEditorPage(editor, saveButton);
            // CreateEditorPage has already placed saveButton into its action row. Edit takes
            // Save's exact spot, which works because the two are never visible together; Cancel
            // goes 12px to Save's right.
            Control actions = saveButton.Parent;
            editButton.Location = saveButton.Location;
            cancelButton.Location = new Point(saveButton.Right + 12, saveButton.Top);
            actions.Controls.Add(editButton);
            actions.Controls.Add(cancelButton);
            page.BackColor = WorkspaceBackColor;

            // An existing record opens read-only; with none, the page opens empty and ready for
            // editing.
            if (saved != null)
            {
                showSaved();
            }
            else
            {
                editor.Clear();
                startEditing();
            }

            return page;
        }

        /// <summary>
        /// Created on first use and then reused for the life of the form.
        /// </summary>
        private ILeaseRepository Leases => leaseRepository ?? (leaseRepository = Db.Leases);

        private LeaseDocuments LeaseDocs => leaseDocuments ?? (leaseDocuments = LeaseDocuments.For(Db));

        /// <summary>
        /// Drops seconds so the time picker starts on a whole minute: 14:37:52 becomes 14:37:00.
        /// </summary>
        private static TimeSpan NowToMinute()
        {
            DateTime now = DateTime.Now;
            return new TimeSpan(now.Hour, now.Minute, 0);
        }

        // Ask for a new date and time for the start or the end of a lease.
        // The save is refused when the two dates contradict each other. The message
        // gives the other date rather than just saying no.
        private bool PickLeaseDate(LeaseListRow item, bool isEnd,
            out DateTime picked, out TimeSpan? pickedTime)
        {
            picked = DateTime.MinValue;
            pickedTime = null;
            Lease lease = item.Lease;

            using (Form dialog = new Form())
            {
                dialog.Text = "Lease " + lease.LeaseId + " - change the " + (isEnd ? "end" : "start") + " date";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(440, 270);
                dialog.Font = new Font("Segoe UI", 10F);

                var which = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 12),
                    Size = new Size(412, 70),
                    Text = item.DriverText + "\r\n" + item.CarText + "\r\n"
                         + "Now:  " + LeaseRepository.DateAndTime(lease.StartDate, lease.StartTime)
                         + "  to  " + LeaseRepository.DateAndTime(lease.EndDate, lease.ReturnTime)
                };

                var dateHeading = new Label
                {
                    AutoSize = true,
                    Location = new Point(14, 92),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    Text = isEnd ? "Last day the driver had the car:" : "Day the driver picked up the car:"
                };

                // The picker starts on the date being changed, without its time of day.
                var date = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Short,
                    Location = new Point(14, 118),
                    Width = 160,
                    Value = (isEnd ? lease.EndDate : lease.StartDate).Date
                };

                TimeSpan? existing = isEnd ? lease.ReturnTime : lease.StartTime;

                var timeHeading = new Label
                {
                    AutoSize = true,
                    Location = new Point(14, 154),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    Text = isEnd ? "Time the car came back (untick if unknown):" : "Time the driver took the car (untick if unknown):"
                };

                // With no stored time, the picker starts on the current minute but unticked,
                // so saving without ticking it keeps the time unknown.
                var time = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "h:mm tt",
                    ShowUpDown = true,
                    ShowCheckBox = true,
                    Location = new Point(14, 180),
                    Width = 160,
                    Value = DateTime.Today.Add(existing ?? NowToMinute()),
                    Checked = existing.HasValue
                };

                var note = new Label
                {
                    AutoSize = false,
                    Location = new Point(184, 116),
                    Size = new Size(242, 96),
                    ForeColor = Color.DimGray,
                    Font = new Font("Segoe UI", 8.5F),
                    Text = "Only the date and time change. No new lease PDF is made.\r\n\r\n"
                         + "The time decides who gets a ticket or toll on a day the car changed hands. "
                         + "Without it, you are asked."
                };

                // Giving the buttons a DialogResult lets either one close the dialog and return
                // that result from ShowDialog.
                var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(242, 226), Size = new Size(88, 32) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(338, 226), Size = new Size(88, 32) };

                dialog.Controls.AddRange(new Control[] { which, dateHeading, date, timeHeading, time, note, save, cancel });
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;

                DateTime chosen;
                // A refused date shows the warning and then reopens the same dialog. It is not
                // disposed until the using block ends, so the user's values are still there. For
                // example, with a start of 3 March, choosing an end of 2 March is refused, but
                // choosing 3 March is accepted.
                while (true)
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    chosen = date.Value.Date;
                    bool contradicts = isEnd ? chosen < lease.StartDate.Date : chosen > lease.EndDate.Date;
                    if (!contradicts) break;
                    MessageBox.Show(isEnd
                            ? "The end date can't be before the start date (" + lease.StartDate.ToShortDateString() + ")."
                            : "The start date can't be after the end date (" + lease.EndDate.ToShortDateString() + ").",
                        "Lease dates", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                picked = chosen;
                // An unticked box gives null, meaning the time is unknown; otherwise the time
                // keeps only hours and minutes.
                pickedTime = time.Checked ? (TimeSpan?)new TimeSpan(time.Value.Hour, time.Value.Minute, 0) : null;
                return true;
            }
        }
    }
}
