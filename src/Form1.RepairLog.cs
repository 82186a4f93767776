/*
 * Builds two parts of the main form: the repair log tabs and the dialog for an invoice's charges
 * and credits. AddRepairTabs loads the car list once and then wires a filter bar, a grid and two
 * RepairEditor panels through closures. These closures share the repair being edited and a map of
 * the rows on screen. Every successful database write is followed by a grid reload, so the screen
 * shows stored data. ShowInvoiceAdjustments runs a modal dialog whose load closure rereads the
 * invoice's lines after each add or remove and recomputes the total. Every database call goes
 * through TryDbOperation, and a false result stops the handler before the screen changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data.SqlClient;
using OBLEBEX.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Adds List and Add tabs for repairs; double-click a row in List (or press Enter)
        /// to open the Update tab.
        /// </summary>
        private bool AddRepairTabs(TabControl tabs)
        {
            List<LeaseCar> cars = null;
            // The car list is fetched once and shared by the filter box and both editors; if the
            // fetch fails, the method returns false before any tab exists.
            if (!TryDbOperation("Open repairs", () => cars = Leases.GetCars())) return false;

            // Currency text in titles and messages is formatted with en-US, so the dollar format
            // does not depend on the machine's culture, while grid numbers follow the current
            // culture.
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            TabPage listTab = new TabPage("List");
            TabPage addTab = new TabPage("Add");
            TabPage updateTab = new TabPage("Update");
            // updateTab is never added to tabs in this method; it is reached only through
            // updatePage, which opens it from a grid row and closes it back to listTab.
            TabOnDemand updatePage = new TabOnDemand(tabs, updateTab, addTab);
            RepairEditor addEditor = new RepairEditor("Add a repair", cars);
            var addButton = CreateActionButton("Add Repair");
            addButton.BackColor = Color.FromArgb(121, 85, 72);
            var clearButton = CreateActionButton("Clear");
            clearButton.BackColor = Color.FromArgb(120, 134, 142);
            RepairEditor updateEditor = new RepairEditor("Double-click a repair on the List tab", cars);
            var saveButton = CreateActionButton("Save Changes");
            var deleteButton = CreateActionButton("Delete");
            deleteButton.BackColor = Color.FromArgb(183, 28, 28);
            // Holds the repair loaded on the Update tab, or null when none is loaded; Save and
            // Delete take the RepairId from it, so it is only set through loadForUpdate to keep
            // editor, heading and buttons in step.
            Repair editing = null;

            // The single switch between an empty Update tab and a loaded one: null clears and
            // disables the editor and both buttons, while a repair fills the heading and the
            // fields.
            Action<Repair> loadForUpdate = delegate (Repair repair)
            {
                editing = repair;
                if (repair == null)
                {
                    updateEditor.Heading.Text = "Double-click a repair on the List tab";
                    updateEditor.Clear();
                }
                else
                {
                    updateEditor.Heading.Text = "Repair " + repair.RepairId + "  -  " +
                        (repair.PlateNo + "  " + repair.Year + " " + repair.Make + " " + repair.Model).Trim();
                    updateEditor.Load(repair);
                }
                updateEditor.SetEnabled(repair != null);
                saveButton.Enabled = deleteButton.Enabled = repair != null;
                if (repair != null)
                    deleteButton.BackColor = Color.FromArgb(183, 28, 28);
            };

            // Filters
            ComboBox filterCarBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Width = 380,
                Margin = new Padding(0, 6, 14, 0),
            };
            filterCarBox.Items.Add("All cars");
            // Index 0 is a plain string, not a LeaseCar, so the "as LeaseCar" in loadList yields
            // null and no car filter is applied.
            filterCarBox.Items.AddRange(cars.Cast<object>().ToArray());
            // SelectedIndexChanged has no handler yet at this point, so choosing the first item
            // does not start a load.
            filterCarBox.SelectedIndex = 0;

            // The default range runs from the first day of the current year to today; repairs
            // dated after today stay hidden until To is moved.
            DateTimePicker fromBox = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Font = new Font("Segoe UI", 10F),
                Width = 120,
                Margin = new Padding(0, 6, 8, 0),
                Value = new DateTime(DateTime.Today.Year, 1, 1),
            };
            DateTimePicker toBox = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Font = new Font("Segoe UI", 10F),
                Width = 120,
                Margin = new Padding(0, 6, 14, 0),
                Value = DateTime.Today,
            };
            Func<string, Label> filterLabel = text => new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(4, 10, 6, 0),
            };
            var filterBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 4, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor,
            };
            filterBar.Controls.Add(filterLabel("Car"));
            filterBar.Controls.Add(filterCarBox);
            filterBar.Controls.Add(filterLabel("From"));
            filterBar.Controls.Add(fromBox);
            filterBar.Controls.Add(filterLabel("To"));
            filterBar.Controls.Add(toBox);

            Label listTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(121, 85, 72),
                Margin = new Padding(4, 8, 20, 0),
            };
            Label listHint = new Label
            {
                AutoSize = true,
                Text = "Double-click a repair to change it.",
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(0, 11, 0, 0),
            };
            var listInfo = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(10, 0, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor,
            };
            listInfo.Controls.Add(listTitle);
            listInfo.Controls.Add(listHint);

            DataGridView grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // The first entry of each pair is the column name that later lines use to reach the
            // column; the second is the header text.
            foreach (string[] col in new[]
            {
                new[] { "RepairId", "Repair ID" },
                new[] { "Plate", "Plate" },
                new[] { "Make", "Make" },
                new[] { "Model", "Model" },
                new[] { "Year", "Year" },
                new[] { "Date", "Date of repair" },
                new[] { "Mileage", "Mileage" },
                new[] { "Cost", "Cost" },
                new[] { "Comments", "Comments" },
            })
            {
                grid.Columns.Add(col[0], col[1]);
            }
            foreach (string num in new[] { "RepairId", "Mileage", "Cost" })
                grid.Columns[num].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["Cost"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grid.Columns["Comments"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["Comments"].MinimumWidth = 200;

            // Maps each RepairId on screen to its Repair object and is rebuilt by every loadList;
            // openRow and Save take repairs from here instead of the database.
            Dictionary<int, Repair> shown = new Dictionary<int, Repair>();

            // Reads every repair, then filters in memory by car and by an inclusive range of days,
            // and refills the grid and shown together. selectId reselects that repair after the
            // refresh, e.g. loadList(42) after saving repair 42 highlights its row; null leaves
            // nothing selected.
            Action<int?> loadList = delegate (int? selectId)
            {
                TryDbOperation("Load repairs", delegate
                {
                    LeaseCar car = filterCarBox.SelectedItem as LeaseCar;
                    // Both bounds use .Date, so the time of day held by the pickers does not
                    // narrow the range.
                    DateTime from = fromBox.Value.Date;
                    DateTime to = toBox.Value.Date;
                    List<Repair> rows = Repairs.GetAll().Where(r =>
                        (car == null || r.CarId == car.CarId) && r.RepairDate >= from && r.RepairDate <= to)
                        .ToList();
                    grid.Rows.Clear();
                    shown.Clear();
                    foreach (Repair repair in rows)
                    {
                        shown[repair.RepairId] = repair;
                        int rowIndex = grid.Rows.Add(
                            repair.RepairId,
                            repair.PlateNo,
                            repair.Make,
                            repair.Model,
                            repair.Year,
                            repair.RepairDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture),
                            repair.Mileage.HasValue ? repair.Mileage.Value.ToString("N0", CultureInfo.CurrentCulture) : "",
                            repair.Cost.ToString("N2", CultureInfo.CurrentCulture),
                            repair.Comments.Replace("\r\n", "  ").Replace("\n", "  "));
                        // The id in Tag is what openRow and the reselect loop read back, so a row
                        // can be matched to its repair after any refresh.
                        grid.Rows[rowIndex].Tag = repair.RepairId;
                    }
                    grid.ClearSelection();
                    if (selectId.HasValue)
                    {
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            // Every row got an int Tag in the loop above, so this cast holds for
                            // all rows.
                            if ((int)row.Tag == selectId.Value)
                            {
                                row.Selected = true;
                                // Setting CurrentCell also scrolls the grid to the reselected row.
                                grid.CurrentCell = row.Cells[0];
                            }
                        }
                    }
                    // Count and total cover only the filtered rows, e.g. two repairs of 150.00 and
                    // 75.50 for one plate read "2 repairs for <plate>,  total cost $225.50".
                    listTitle.Text = rows.Count + (rows.Count == 1 ? " repair" : " repairs") +
                        (car == null ? "" : " for " + car.PlateNo) + ",  total cost " +
                        rows.Sum(r => r.Cost).ToString("C2", us);
                });
            };

            // Any change to a filter reloads the list with nothing selected.
            filterCarBox.SelectedIndexChanged += delegate { loadList(null); };
            fromBox.ValueChanged += delegate { loadList(null); };
            toBox.ValueChanged += delegate { loadList(null); };

            // Shared by double-click and Enter. A header double-click gives RowIndex -1 and is
            // ignored, and a row whose id is missing from shown opens nothing.
            Action<int> openRow = delegate (int rowIndex)
            {
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count || !(grid.Rows[rowIndex].Tag is int)) return;
                Repair repair;
                if (!shown.TryGetValue((int)grid.Rows[rowIndex].Tag, out repair)) return;
                loadForUpdate(repair);
                updatePage.Open();
            };
            grid.CellDoubleClick += delegate (object s, DataGridViewCellEventArgs e) { openRow(e.RowIndex); };
            grid.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return || grid.CurrentRow == null) return;
                // Suppressing the key keeps the grid from also acting on Enter, which by default
                // moves to the next row.
                e.SuppressKeyPress = true;
                openRow(grid.CurrentRow.Index);
            };

            // Add
            addButton.Click += delegate
            {
                // Read returns null when the editor does not accept its input, and the handler
                // then stops before any database call.
                Repair repair = addEditor.Read();
                if (repair == null) return;
                int id = 0;
                if (!TryDbOperation("Save repair", () => id = Repairs.Add(repair))) return;
                // The range is widened to take in the new repair so that loadList(id) can find and
                // select it; each Value change fires ValueChanged, which runs one extra reload
                // first.
                if (repair.RepairDate < fromBox.Value.Date) fromBox.Value = repair.RepairDate;
                if (repair.RepairDate > toBox.Value.Date) toBox.Value = repair.RepairDate;
                loadList(id);
                // The car is taken before addEditor.Clear so that the message can still name it.
                LeaseCar ownCar = addEditor.CarBox.SelectedItem as LeaseCar;
                addEditor.Clear();
                MessageBox.Show("Repair " + id + " saved: " + repair.Cost.ToString("C2", us) +
                    " for " + ownCar + ".", "Repair", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            clearButton.Click += delegate { addEditor.Clear(); };

            // Update / Delete
            saveButton.Click += delegate
            {
                if (editing == null) return;
                Repair repair = updateEditor.Read();
                if (repair == null) return;
                // The fields come from Read and the id from editing, so Update targets the repair
                // that was opened.
                repair.RepairId = editing.RepairId;
                bool found = false;
                if (!TryDbOperation("Save changes", () => found = Repairs.Update(repair))) return;
                // A false result from Update means no stored repair had that id; the Update tab is
                // then emptied and closed back to the List tab.
                if (!found)
                {
                    MessageBox.Show("Repair " + repair.RepairId + " no longer exists.", "Repair",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    loadForUpdate(null);
                    loadList(null);
                    updatePage.Close(listTab);
                    return;
                }
                loadList(repair.RepairId);
                Repair saved;
                // The Update tab is refilled from the reloaded row, so it shows the values as
                // stored. If the new values fall outside the filter, the repair is not in shown
                // and the editor keeps what was typed.
                if (shown.TryGetValue(repair.RepairId, out saved)) loadForUpdate(saved);
                MessageBox.Show("Repair " + repair.RepairId + " saved.", "Repair", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            deleteButton.Click += delegate
            {
                if (editing == null) return;
                // A false result from MayDelete ends the click with no confirmation box.
                if (!MayDelete()) return;
                // The second button (No) is the default, so pressing Enter does not delete.
                DialogResult choice = MessageBox.Show(
                    "Delete repair " + editing.RepairId + "?" +
                    "\r\n\r\nCar:  " + (editing.PlateNo + "  " + editing.Year + " " + editing.Make + " " + editing.Model).Trim() +
                    "\r\nDate:  " + editing.RepairDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture) +
                    "\r\nCost:  " + editing.Cost.ToString("C2", us) +
                    "\r\n\r\nThis can't be undone.",
                    "Delete repair", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (choice != DialogResult.Yes) return;
                if (!TryDbOperation("Delete repair", () => Repairs.Delete(editing.RepairId))) return;
                // After the delete, the Update tab is emptied, the list reloaded and the Update
                // tab closed back to the List tab.
                loadForUpdate(null);
                loadList(null);
                updatePage.Close(listTab);
            };

            // Builds the body of the Add or the Update tab: a scrolling panel holding a row of the
            // given buttons and the editor's panel.
            Func<RepairEditor, Button[], Control> page = delegate (RepairEditor editor, Button[] buttons)
            {
                var holder = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    BackColor = WorkspaceBackColor,
                };
                var buttonRow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    Padding = new Padding(18, 6, 0, 0),
                    WrapContents = false,
                    BackColor = WorkspaceBackColor,
                };
                foreach (Button button in buttons)
                {
                    button.Margin = new Padding(0, 0, 10, 0);
                    buttonRow.Controls.Add(button);
                }
                holder.Controls.Add(buttonRow);
                holder.Controls.Add(editor.Panel);
                return holder;
            };
            addTab.Controls.Add(page(addEditor, new[] { addButton, clearButton }));
            updateTab.Controls.Add(page(updateEditor, new[] { saveButton, deleteButton }));

            var workspace = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = WorkspaceBackColor,
            };
            // Docking is laid out from the last-added control back to the first, so the Fill grid
            // goes in first and gets only the space left below filterBar and listInfo.
            workspace.Controls.Add(grid);
            workspace.Controls.Add(listInfo);
            workspace.Controls.Add(filterBar);
            listTab.Controls.Add(workspace);

            tabs.TabPages.Add(listTab);
            tabs.TabPages.Add(addTab);

            // Initial state: an empty Add form, an empty and disabled Update editor, then the
            // first list load with the default filters.
            addEditor.Clear();
            loadForUpdate(null);
            loadList(null);
            return true;
        }
        /// <summary>
        /// Dialog for invoice charges and credits. Returns true when any line
        /// was added or removed.
        /// </summary>
        private bool ShowInvoiceAdjustments(InvoiceRecord inv)
        {
            // Set to true only in the add and remove handlers, after TryDbOperation reports
            // success.
            bool changed = false;
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");

            // The using disposes the dialog and its controls after ShowDialog returns; changed was
            // written by the closures and is read after that.
            using (var dialog = new Form
            {
                Text = "Charges and credits - " + inv.Number,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(600, 470),
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                Font = new Font("Segoe UI", 10F),
            })
            {
                var info = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 12),
                    Size = new Size(572, 44),
                    Text = inv.DriverName + ", lease " + inv.LeaseId +
                           "\r\nWeek " + inv.WeekStart.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) +
                           " - " + inv.WeekEnd.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) +
                           ",  due " + inv.DueDate.ToString("ddd MM/dd/yyyy", CultureInfo.InvariantCulture),
                };
                var grid = new DataGridView
                {
                    Location = new Point(14, 62),
                    Size = new Size(572, 170),
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AllowUserToResizeRows = false,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    BackgroundColor = Color.White,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                };
                grid.Columns.Add("Note", "What for");
                grid.Columns.Add("Amount", "Amount");
                grid.Columns.Add("Added", "Added");
                grid.Columns["Note"].FillWeight = 260;
                grid.Columns["Amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

                var total = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 238),
                    Size = new Size(420, 24),
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(35, 91, 150),
                };
                var remove = new Button
                {
                    Text = "Remove",
                    Location = new Point(498, 236),
                    Size = new Size(88, 30),
                };
                var addGroup = new GroupBox
                {
                    Text = "Add",
                    Location = new Point(14, 274),
                    Size = new Size(572, 140),
                };
                var charge = new RadioButton { Text = "Charge (driver pays more)", Location = new Point(14, 26), AutoSize = true, Checked = true };
                var credit = new RadioButton { Text = "Credit (driver pays less)", Location = new Point(260, 26), AutoSize = true };
                var amountLabel = new Label { Text = "Amount $", Location = new Point(14, 62), AutoSize = true };
                // Minimum 0 lets the box show zero after each add. The add handler rejects zero,
                // and the sign comes only from the radio buttons.
                var amount = new NumericUpDown
                {
                    Location = new Point(100, 59),
                    Width = 120,
                    DecimalPlaces = 2,
                    Minimum = 0,
                    Maximum = 100000,
                    ThousandsSeparator = true,
                };
                var noteLabel = new Label { Text = "What for", Location = new Point(14, 98), AutoSize = true };
                var note = new TextBox { Location = new Point(100, 95), Width = 360, MaxLength = 200 };
                var add = new Button
                {
                    Text = "Add",
                    Location = new Point(470, 93),
                    Size = new Size(88, 30),
                    BackColor = Color.FromArgb(46, 125, 50),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                };
                addGroup.Controls.AddRange(new Control[] { charge, credit, amountLabel, amount, noteLabel, note, add });
                // Close carries DialogResult.OK, which ends ShowDialog. As CancelButton it also
                // closes the dialog on Esc.
                var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Location = new Point(498, 426), Size = new Size(88, 32) };
                dialog.Controls.AddRange(new Control[] { info, grid, total, remove, addGroup, close });
                dialog.CancelButton = close;

                List<InvoiceAdjustment> lines = new List<InvoiceAdjustment>();
                // Reloads the lines, grid, total and Remove state; it runs at start and after
                // every successful write. If GetAdjustments throws, the assignment never happens
                // and the previous lines are shown again.
                Action load = delegate
                {
                    TryDbOperation("Load charges and credits", delegate { lines = Invoices.GetAdjustments(inv.InvoiceId); });
                    grid.Rows.Clear();
                    foreach (InvoiceAdjustment line in lines)
                    {
                        int r = grid.Rows.Add(line.Note, line.Amount.ToString("C2", us), line.CreatedAt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                        // The AdjustmentId in Tag is what the remove handler passes to
                        // DeleteAdjustment.
                        grid.Rows[r].Tag = line.AdjustmentId;
                        // Credits are stored as negative amounts and are shown in green.
                        if (line.Amount < 0)
                            grid.Rows[r].DefaultCellStyle.ForeColor = Color.FromArgb(46, 125, 50);
                    }
                    grid.ClearSelection();
                    decimal sum = lines.Sum(a => a.Amount);
                    // Invoice total = rent + tolls + toll fee + no-deductible fee + sum of lines,
                    // and credits subtract because they are negative. E.g. rent 400.00, tolls
                    // 12.50, fees 0, a 25.00 charge and a 10.00 credit give $427.50 with "(charges
                    // and credits $15.00)".
                    decimal now = inv.RentAmount + inv.Tolls + inv.TollFee + inv.NoDeductibleFee + sum;
                    total.Text = "Invoice total:  " + now.ToString("C2", us) +
                        (lines.Count > 0 ? "   (charges and credits " + sum.ToString("C2", us) + ")" : "");
                    // Remove is disabled when there are no lines; otherwise it stays enabled and
                    // its handler checks that a row is selected.
                    remove.Enabled = lines.Count > 0;
                };
                load();

                add.Click += delegate
                {
                    // This check also catches the zero left in the box after the last successful
                    // add.
                    if (amount.Value <= 0)
                    {
                        MessageBox.Show(dialog, "Type the amount.", "Add", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        amount.Focus();
                        return;
                    }
                    if (note.Text.Trim().Length == 0)
                    {
                        MessageBox.Show(dialog, "Say what it is for (it prints on the invoice).", "Add", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        note.Focus();
                        return;
                    }
                    // The sign comes from the radio choice, e.g. 50.00 entered as a credit is
                    // stored as -50.00.
                    decimal value = credit.Checked ? -amount.Value : amount.Value;
                    // The note is passed exactly as typed; only the emptiness check above trims
                    // it.
                    if (TryDbOperation("Add a charge or credit", delegate { Invoices.AddAdjustment(inv.InvoiceId, value, note.Text); }))
                    {
                        // The fields are reset only after a successful write, so a failed write
                        // leaves the input in place for another try.
                        changed = true;
                        amount.Value = 0;
                        note.Text = "";
                        load();
                    }
                };
                remove.Click += delegate
                {
                    // MultiSelect is off, so at most one row is selected, and load clears the
                    // selection, so a click is needed after every reload.
                    DataGridViewRow row = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault();
                    if (row == null || !(row.Tag is int))
                    {
                        MessageBox.Show(dialog, "Click a line in the list first.", "Remove", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The question quotes the row's formatted cell text, and the default button is
                    // No.
                    if (MessageBox.Show(dialog, "Remove \"" + row.Cells["Note"].Value + "\" (" + row.Cells["Amount"].Value + ")?",
                            "Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return;
                    if (TryDbOperation("Remove a charge or credit", delegate { Invoices.DeleteAdjustment((int)row.Tag); }))
                    {
                        changed = true;
                        load();
                    }
                };
                // Passing this makes the main form the owner, which CenterParent uses to place the
                // dialog.
                dialog.ShowDialog(this);
            }
            return changed;
        }
    }
}
