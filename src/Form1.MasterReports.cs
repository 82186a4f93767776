/*
 * Builds the Master Reports tab as two full-size pages in one workspace panel, and only one of
 * them is visible at a time. On the pick page, choosing a source rebuilds a tree of its fields in
 * groups. Ticking a field in the tree adds it to an ordered column list, and that list is what
 * Show Report sends to Db.MasterReport. The method keeps the last report in local variables
 * captured by the handlers: result, columns, headings, shownSource and details. The grid, search,
 * totals, print and save handlers all work from that shared state, so they can only act after Show
 * Report has succeeded at least once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        private Control CreateMasterReportsTab()
        {
            // These two fonts are shared by many controls below, including the group nodes of the
            // tree.
            Font uiFont = new Font("Segoe UI", 10F);
            Font uiBold = new Font("Segoe UI", 9.5F, FontStyle.Bold);

            // ---------- 1. Pick what to report on, the date range, and the fields. ----------
            List<Data.ReportSource> sources = Data.MasterReport.Sources();

            Panel workspace = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            Panel pickPage = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };

            // The items are the ReportSource objects themselves, so the handlers can cast
            // SelectedItem straight back to a source.
            ComboBox sourceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = uiFont, Width = 260, Margin = new Padding(0, 6, 16, 0) };
            sourceBox.Items.AddRange(sources.Cast<object>().ToArray());

            // Each date picker has a check box and starts unchecked, so an end whose box is left
            // unticked is not sent to the query at all.
            DateTimePicker fromBox = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Font = uiFont, Width = 130, Margin = new Padding(0, 6, 10, 0) };
            DateTimePicker toBox = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Font = uiFont, Width = 130, Margin = new Padding(0, 6, 16, 0) };
            Label dateLabel = new Label { AutoSize = true, Font = uiBold, Margin = new Padding(0, 10, 6, 0) };
            Label toLabel = new Label { Text = "to", AutoSize = true, Font = uiBold, Margin = new Padding(0, 10, 6, 0) };
            CheckBox optionBox = new CheckBox { AutoSize = true, Font = uiFont, Margin = new Padding(0, 8, 16, 0) };
            Button pickShow = CreateActionButton("Show Report"); pickShow.Size = new Size(140, 34); pickShow.Margin = new Padding(0, 2, 0, 0);

            FlowLayoutPanel head = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 4, 10, 0), WrapContents = false, BackColor = WorkspaceBackColor };
            head.Controls.Add(new Label { Text = "Report on", AutoSize = true, Font = uiBold, Margin = new Padding(0, 10, 6, 0) });
            head.Controls.Add(sourceBox);
            head.Controls.Add(dateLabel);
            head.Controls.Add(fromBox);
            head.Controls.Add(toLabel);
            head.Controls.Add(toBox);
            head.Controls.Add(optionBox);
            head.Controls.Add(pickShow);

            TreeView fieldTree = new TreeView { Dock = DockStyle.Fill, CheckBoxes = true, Font = uiFont, HideSelection = false, FullRowSelect = true, ItemHeight = 22 };

            // The items are PickedField objects, and their order here is the order of the report's
            // columns.
            ListBox pickedList = new ListBox { Dock = DockStyle.Fill, Font = uiFont, IntegralHeight = false };
            Func<string, Button> makeMoveButton = delegate(string text)
            {
                return new Button { Text = text, Width = 110, Height = 30, Margin = new Padding(0, 0, 0, 6), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Segoe UI", 9F) };
            };
            Button upButton = makeMoveButton("Move up");
            Button downButton = makeMoveButton("Move down");
            Button removeButton = makeMoveButton("Remove");
            Button clearButton = makeMoveButton("Clear all");
            FlowLayoutPanel moveButtons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 122, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8, 0, 0, 0), BackColor = WorkspaceBackColor };
            moveButtons.Controls.AddRange(new Control[] { upButton, downButton, removeButton, clearButton });

            GroupBox treeBox = new GroupBox { Text = "Fields (tick the ones you want)", Dock = DockStyle.Fill, Font = uiBold, Padding = new Padding(8) };
            treeBox.Controls.Add(fieldTree);
            // In WinForms the control added last is docked first, so moveButtons takes the right
            // edge and pickedList fills what is left.
            Panel pickAreaInner = new Panel { Dock = DockStyle.Fill };
            pickAreaInner.Controls.Add(pickedList);
            pickAreaInner.Controls.Add(moveButtons);
            GroupBox pickedBox = new GroupBox { Text = "Columns in the report (in this order)", Dock = DockStyle.Fill, Font = uiBold, Padding = new Padding(8) };
            pickedBox.Controls.Add(pickAreaInner);

            TableLayoutPanel twoAreas = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10, 4, 10, 6), BackColor = WorkspaceBackColor };
            twoAreas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            twoAreas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            twoAreas.Controls.Add(treeBox, 0, 0);
            twoAreas.Controls.Add(pickedBox, 1, 0);

            Label pickHint = new Label { Dock = DockStyle.Bottom, Height = 26, ForeColor = Color.DimGray, Padding = new Padding(12, 4, 0, 0), Text = "Tick a group name to take all its fields. Fields of linked tables (driver, car, lease) are in their own groups. Nothing here changes any data." };
            // twoAreas is added first so it is docked last, which lets it fill the space left
            // after head takes the top and pickHint takes the bottom.
            pickPage.Controls.Add(twoAreas);
            pickPage.Controls.Add(pickHint);
            pickPage.Controls.Add(head);

            // Setting Checked from code raises AfterCheck again, so every handler that ticks nodes
            // from code sets this flag first so the tree handler ignores those events.
            bool filling = false; // so ticking in code doesn't act as a user pick

            Action refreshPicked = delegate {
                // The move and remove buttons only act on a selected item, so they are enabled
                // only while one is selected.
                removeButton.Enabled = upButton.Enabled = downButton.Enabled = pickedList.SelectedIndex >= 0;
            };

            // Pick a field by ticking it; untick it to take it back out.
            Action<Data.ReportField, bool> setPicked = delegate(Data.ReportField field, bool on)
            {
                // Fields are compared by reference, so the same field is never added twice however
                // often its tick changes.
                PickedField existing = pickedList.Items.Cast<PickedField>().FirstOrDefault(p => p.Field == field);
                if (on && existing == null)
                    pickedList.Items.Add(new PickedField { Field = field });
                if (!on && existing != null)
                    pickedList.Items.Remove(existing);
            };

            // A group tick takes all its fields.
            fieldTree.AfterCheck += delegate(object sender, TreeViewEventArgs e)
            {
                // This stops the loop where a handler's own Checked assignments call back into it,
                // for example when a group tick sets each child.
                if (filling) return;
                filling = true;
                try
                {
                    // Only field nodes carry a ReportField in Tag; group nodes have no Tag, so a
                    // null here means a group was ticked.
                    Data.ReportField field = e.Node.Tag as Data.ReportField;
                    if (field != null)
                    {
                        setPicked(field, e.Node.Checked);
                        // Field nodes are only ever created under a group node, so Parent is never
                        // null here. The group shows as ticked only while all of its fields are
                        // ticked, and because filling is set, changing it does not tick or untick
                        // the other children.
                        e.Node.Parent.Checked = e.Node.Parent.Nodes.Cast<TreeNode>().All(n => n.Checked);
                    }
                    else
                    {
                        foreach (TreeNode child in e.Node.Nodes)
                        {
                            child.Checked = e.Node.Checked;
                            // Every child of a group was made with its ReportField as Tag, so this
                            // cast holds.
                            setPicked((Data.ReportField)child.Tag, e.Node.Checked);
                        }
                    }
                }
                finally { filling = false; }
                // This runs after the flag is cleared, so the buttons reflect the list as it is
                // once the whole change is done.
                refreshPicked();
            };

            // Clears the tree tick for a field that was removed from the list. It also recomputes
            // each group tick, because a group can no longer be fully ticked once one of its
            // fields is removed.
            Action<Data.ReportField> untick = delegate(Data.ReportField field)
            {
                filling = true;
                try
                {
                    foreach (TreeNode group in fieldTree.Nodes)
                    {
                        foreach (TreeNode node in group.Nodes)
                        {
                            // Tags are compared by reference, the same way setPicked matches
                            // fields.
                            if (node.Tag == field) node.Checked = false;
                        }
                        group.Checked = group.Nodes.Cast<TreeNode>().All(n => n.Checked);
                    }
                }
                finally { filling = false; }
            };

            pickedList.SelectedIndexChanged += delegate { refreshPicked(); };

            Action<int> move = delegate(int step)
            {
                int from = pickedList.SelectedIndex;
                int to = from + step;
                // Stops the move when there is no selection or the target falls outside the list.
                // For example, with 3 items and index 2 selected, moving down gives to = 3, which
                // equals Count, so nothing changes.
                if (from < 0 || to < 0 || to >= pickedList.Items.Count) return;
                object text = pickedList.Items[from];
                pickedList.Items.RemoveAt(from);
                pickedList.Items.Insert(to, text);
                // Reselecting the moved item lets the user press the same button again to keep
                // moving it.
                pickedList.SelectedIndex = to;
            };
            upButton.Click += delegate { move(-1); };
            downButton.Click += delegate { move(1); };
            removeButton.Click += delegate
            {
                PickedField item = pickedList.SelectedItem as PickedField;
                if (item == null) return;
                // Keeps the position so the selection can stay near the same spot after the
                // removal.
                int spot = pickedList.SelectedIndex;
                pickedList.Items.Remove(item);
                untick(item.Field);
                // For example, removing the last of 3 items at index 2 leaves 2 items, so Min(2,
                // 1) selects the new last item at index 1.
                if (pickedList.Items.Count > 0) pickedList.SelectedIndex = Math.Min(spot, pickedList.Items.Count - 1);
                refreshPicked();
            };
            clearButton.Click += delegate
            {
                // The list is cleared directly and the ticks are reset under the filling flag, so
                // the tree handler does not try to remove each field one at a time.
                pickedList.Items.Clear();
                filling = true;
                try
                {
                    foreach (TreeNode group in fieldTree.Nodes)
                    {
                        group.Checked = false;
                        foreach (TreeNode node in group.Nodes) node.Checked = false;
                    }
                }
                finally { filling = false; }
                refreshPicked();
            };

            sourceBox.SelectedIndexChanged += delegate
            {
                Data.ReportSource source = (Data.ReportSource)sourceBox.SelectedItem;
                // Fields from the previous source do not belong to the new one, so the column list
                // is always emptied when the source changes.
                pickedList.Items.Clear();

                // BeginUpdate and EndUpdate stop the tree from redrawing while all the nodes are
                // replaced.
                fieldTree.BeginUpdate();
                fieldTree.Nodes.Clear();
                // GroupBy keeps the order in which each group first appears in source.Fields, so
                // the groups show in the source's own order.
                foreach (var groupFields in source.Fields.GroupBy(delegate(Data.ReportField f) { return f.Group; }))
                {
                    TreeNode group = fieldTree.Nodes.Add(groupFields.Key);
                    group.NodeFont = uiBold;
                    group.Text = groupFields.Key;
                    foreach (Data.ReportField field in groupFields)
                        group.Nodes.Add(new TreeNode(field.Label) { Tag = field });
                }
                if (fieldTree.Nodes.Count > 0) fieldTree.Nodes[0].Expand();
                fieldTree.EndUpdate();

                // A source without DateSql has no date range, so the date controls are hidden and
                // pickShow ignores them.
                bool hasDates = source.DateSql != null;
                fromBox.Visible = toBox.Visible = toLabel.Visible = dateLabel.Visible = hasDates;
                dateLabel.Text = hasDates ? source.DateLabel + " from" : "";
                optionBox.Visible = source.OptionSql != null;
                optionBox.Text = source.OptionLabel ?? "";
                // The option is reset on every source change, so a tick left from another source
                // never carries over.
                optionBox.Checked = false;
                refreshPicked();
            };

            // The view page starts hidden and is shown only after Show Report succeeds.
            Panel viewPage = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor, Visible = false };

            Button backButton = CreateActionButton("Back to Columns"); backButton.Size = new Size(170, 34); backButton.Margin = new Padding(0, 2, 14, 0);
            Button printButton = CreateActionButton("Print"); printButton.Size = new Size(100, 34); printButton.Margin = new Padding(0, 2, 10, 0);
            Button saveButton = CreateActionButton("Save Report"); saveButton.Size = new Size(140, 34); saveButton.Margin = new Padding(0, 2, 14, 0);
            Label reportTitle = new Label { AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(6, 9, 0, 0) };

            // The callback passed here does nothing; the grid is refiltered by the Box.TextChanged
            // handler further down.
            LeaseSearch search = new LeaseSearch(delegate { });
            search.Caption.Text = "Find in report";

            FlowLayoutPanel viewBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 4, 10, 0), WrapContents = false, BackColor = WorkspaceBackColor };
            viewBar.Controls.Add(backButton);
            viewBar.Controls.Add(printButton);
            viewBar.Controls.Add(saveButton);
            search.AddTo(viewBar.Controls);
            viewBar.Controls.Add(reportTitle);

            DataGridView reportGrid = CreateGrid();
            reportGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            reportGrid.ScrollBars = ScrollBars.Both;

            Label totalsLabel = new Label { Dock = DockStyle.Bottom, Height = 28, Font = uiBold, ForeColor = Color.FromArgb(46, 125, 50), Padding = new Padding(12, 6, 0, 0), AutoEllipsis = true };

            // The grid is added first so it is docked last and fills the space between viewBar and
            // totalsLabel.
            viewPage.Controls.Add(reportGrid);
            viewPage.Controls.Add(totalsLabel);
            viewPage.Controls.Add(viewBar);

            workspace.Controls.Add(viewPage);
            workspace.Controls.Add(pickPage);

            // These hold the last report that was made. They stay null until Show Report succeeds,
            // and the print, save and search handlers check result before using them.
            DataTable result = null;
            List<Data.ReportField> columns = null;
            string[] headings = null; // the columns have to be uniquely named for the grid and the sheet
            Data.ReportSource shownSource = null;
            string details = "";

            // What to print in a column: money with 2 decimal places, numbers plain.
            Func<object, Data.ReportKind, string> format = delegate(object value, Data.ReportKind kind)
            {
                if (value == null || value is DBNull) return "";
                switch (kind)
                {
                    // A value that is not a DateTime is shown as plain text instead of causing an
                    // error.
                    case Data.ReportKind.Date: return value is DateTime ? ((DateTime)value).ToString("MM/dd/yyyy") : Convert.ToString(value);
                    case Data.ReportKind.DateTime: return value is DateTime ? ((DateTime)value).ToString("MM/dd/yyyy hh:mm tt") : Convert.ToString(value);
                    // N2 adds group separators and two decimal places, so 1234.5 becomes 1,234.50
                    // in a culture that uses a comma as the group separator.
                    case Data.ReportKind.Money: return Convert.ToDecimal(value).ToString("N2");
                    // Decimals lose trailing zeros, so 3.500 becomes 3.5 and 4.00 becomes 4.
                    case Data.ReportKind.Number: return value is decimal ? ((decimal)value).ToString("0.##") : Convert.ToString(value);
                    default: return Convert.ToString(value);
                }
            };

            // The rows left after searching: every cell, made into text the way it would print.
            Func<List<DataRow>> shownRows = delegate
            {
                return result == null ? new List<DataRow>() :
                    result.Rows.Cast<DataRow>().Where(delegate(DataRow row)
                    {
                        // row[i] is read for the i-th picked field, so the table's columns are
                        // taken in the same order as columns. The search runs against the text as
                        // it is shown, so a money value is found by typing it with its separators
                        // and two decimals.
                        return search.Matches(columns.Select(delegate(Data.ReportField c, int i) { return format(row[i], c.Kind); }).ToArray());
                    }).ToList();
            };

            // The column totals for what is on the sheet, or null if none of the columns take money.
            Func<List<DataRow>, object[]> totalsOf = delegate(List<DataRow> rows)
            {
                // When no column is a money column there is nothing to total, so callers get null
                // and show no totals line or row.
                if (!columns.Any(delegate(Data.ReportField c) { return c.Kind == Data.ReportKind.Money; })) return null;
                object[] values = new object[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    // Entries that are not money stay null. DBNull cells are skipped, and an empty
                    // set of rows sums to a decimal 0, so every money entry is always a decimal.
                    if (columns[i].Kind == Data.ReportKind.Money)
                        values[i] = rows.Where(delegate(DataRow row) { return !(row[i] is DBNull); })
                                        .Sum(delegate(DataRow row) { return Convert.ToDecimal(row[i]); });
                }
                // FirstOrDefault returns 0 when every column is money, which is why the next line
                // checks the kind again before writing the label.
                int first = Enumerable.Range(0, columns.Count).FirstOrDefault(delegate(int i) { return columns[i].Kind != Data.ReportKind.Money; });
                // For example, with columns Name, Amount and Deposit the result is "Total", then
                // the two sums. With only money columns, no label is written.
                if (columns[first].Kind != Data.ReportKind.Money) values[first] = "Total";
                return values;
            };

            Action fillGrid = delegate
            {
                List<DataRow> rows = shownRows();
                // Every grid row is rebuilt from the filtered rows as text, so the grid always
                // matches what print and save will output.
                reportGrid.SuspendLayout();
                reportGrid.Rows.Clear();
                foreach (DataRow row in rows)
                    reportGrid.Rows.Add(columns.Select(delegate(Data.ReportField c, int i) { return (object)format(row[i], c.Kind); }).ToArray());
                reportGrid.ResumeLayout();

                // While a search is active the title shows both counts, such as "12 of 40 rows";
                // without one it shows only the row count.
                reportTitle.Text = shownSource.Name + ":  " + (search.IsEmpty
                    ? rows.Count + " rows"
                    : rows.Count + " of " + result.Rows.Count + " rows");

                object[] totals = totalsOf(rows);
                // Only money columns appear, each as its heading and its sum. The cast holds
                // because totalsOf puts only decimals in money positions.
                totalsLabel.Text = totals == null ? "" : "Totals:   " + string.Join("     ",
                    Enumerable.Range(0, columns.Count).Where(delegate(int i) { return columns[i].Kind == Data.ReportKind.Money; })
                        .Select(delegate(int i) { return headings[i] + "  " + ((decimal)totals[i]).ToString("N2"); }));
            };

            // Before any report exists, typing in the search box does nothing.
            search.Box.TextChanged += delegate { if (result != null) fillGrid(); };

            // Show Report
            pickShow.Click += delegate
            {
                Data.ReportSource source = sourceBox.SelectedItem as Data.ReportSource;
                if (source == null)
                {
                    MessageBox.Show(this, "Pick what the report is on first.", "Master Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                List<Data.ReportField> fields = pickedList.Items.Cast<PickedField>().Select(delegate(PickedField p) { return p.Field; }).ToList();
                if (fields.Count == 0)
                {
                    MessageBox.Show(this, "Tick at least one field.", "Master Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                DateTime? from = source.DateSql != null && fromBox.Checked ? (DateTime?)fromBox.Value.Date : null;
                DateTime? to = source.DateSql != null && toBox.Checked ? (DateTime?)toBox.Value.Date : null;
                // The range is checked only when both ends are ticked; a single end is allowed and
                // leaves the other end open.
                if (from != null && to != null && from > to)
                {
                    MessageBox.Show(this, "The From date is after the To date.", "Master Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                DataTable table = null;
                // The finally block puts the cursor back even when TryDbOperation fails and the
                // handler returns.
                Cursor = Cursors.WaitCursor;
                // The shared report state is only assigned after this call succeeds, so when it
                // fails the report already on view and its print and save data stay as they were.
                // The option is sent as ticked only when the source actually shows it.
                try { if (!TryDbOperation("Make the report", delegate { table = Db.MasterReport(source, fields, from, to, optionBox.Visible && optionBox.Checked); })) return; }
                finally { Cursor = Cursors.Default; }

                result = table;
                columns = fields;
                shownSource = source;
                headings = fields.Select(delegate(Data.ReportField f)
                {
                    // A label used by more than one picked field gets its group name in front. For
                    // example, two fields named Name in the Driver and Car groups become "Driver
                    // Name" and "Car Name".
                    return fields.Count(delegate(Data.ReportField g) { return g.Label == f.Label; }) > 1 ? f.Group + " " + f.Label : f.Label;
                }).ToArray();

                // An unticked end of the date range is shown as "any", and the date part is left
                // out when neither end is ticked.
                details = "Made " + DateTime.Now.ToString("MM/dd/yyyy hh:mm tt") +
                          (from != null || to != null ? "    " + source.DateLabel + ": " + (from != null ? ((DateTime)from).ToString("MM/dd/yyyy") : "any") + " to " + (to != null ? ((DateTime)to).ToString("MM/dd/yyyy") : "any") : "") +
                          (optionBox.Visible && optionBox.Checked ? "    " + source.OptionLabel : "");

                reportGrid.Columns.Clear();
                for (int i = 0; i < fields.Count; i++)
                {
                    // The internal column names are "c" plus the index, so they stay unique even
                    // if two headings match.
                    int column = reportGrid.Columns.Add("c" + i, headings[i]);
                    if (fields[i].Kind == Data.ReportKind.Money || fields[i].Kind == Data.ReportKind.Number)
                        reportGrid.Columns[column].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                // result and columns are already set at this point, so if clearing the box raises
                // TextChanged, that refill already uses the new report.
                search.Box.Clear();
                fillGrid();
                pickPage.Visible = false;
                viewPage.Visible = true;
                // Moving focus to the grid lets the user scroll the new report with the keyboard
                // straight away.
                reportGrid.Focus();
            };

            backButton.Click += delegate
            {
                // The pick page keeps its source, ticks and column order, so the user can change
                // the report and show it again.
                viewPage.Visible = false;
                pickPage.Visible = true;
            };

            // Everything from the first "(" on is dropped from the name. For example, "Cars (all)"
            // becomes "Cars report". This name is used for the print title, the saved file name
            // and the sheet.
            Func<string> reportName = delegate { return shownSource == null ? "Report" : shownSource.Name.Split(new char[] { '(' })[0].Trim() + " report"; };

            // Uses the same search-filtered rows and formatting as the grid, then adds one totals
            // row where "Total" is kept as text, sums are formatted as money and other cells are
            // blank.
            Func<List<string[]>> printableRows = delegate
            {
                List<DataRow> rows = shownRows();
                List<string[]> rowsOut = rows.Select(delegate(DataRow row)
                {
                    return columns.Select(delegate(Data.ReportField c, int i) { return format(row[i], c.Kind); }).ToArray();
                }).ToList();
                object[] totals = totalsOf(rows);
                if (totals != null)
                    rowsOut.Add(totals.Select(delegate(object value, int i) { return value == null ? "" : value is string ? (string)value : format(value, columns[i].Kind); }).ToArray());
                return rowsOut;
            };

            Func<bool[]> rightAligned = delegate
            {
                return columns.Select(delegate(Data.ReportField c) { return c.Kind == Data.ReportKind.Money || c.Kind == Data.ReportKind.Number; }).ToArray();
            };

            printButton.Click += delegate
            {
                // Checking the grid's row count also covers a search that has filtered out every
                // row.
                if (result == null || reportGrid.Rows.Count == 0)
                {
                    MessageBox.Show(this, "There is nothing to print.", "Master Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Reports wider than 20 columns are turned away before any print document is
                // built, and the message points the user to saving as Excel instead.
                if (columns.Count > 20)
                {
                    MessageBox.Show(this, "A printed page has room for at most " + 20 + " columns, and this report has " + columns.Count + ".\r\n\r\nGo back and pick fewer columns, or use Save Report > Excel (any number of columns).", "Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try
                {
                    // The using block disposes the print document once the preview call returns.
                    using (Documents.TablePrintDocument document = new Documents.TablePrintDocument(reportName(), details, headings, rightAligned(), printableRows()))
                        ShowPrintPreview(document, document.PageCount, reportName());
                }
                catch (System.Drawing.Printing.InvalidPrinterException ex)
                {
                    MessageBox.Show(this, "No printer is available.\r\n\r\n" + ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            ContextMenuStrip saveMenu = new ContextMenuStrip { Font = uiFont };
            Action<bool> saveReport = delegate(bool excel)
            {
                // Saving uses the same rows as printing, so a search that matches nothing leaves
                // nothing to save.
                if (result == null || reportGrid.Rows.Count == 0)
                {
                    MessageBox.Show(this, "There is nothing to save.", "Save Report", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string path;
                try
                {
                    string folder = ReportsFolder();
                    Directory.CreateDirectory(folder);
                    // The time stamp uses the invariant culture and is only as precise as the
                    // minute, so a second save of the same report within one minute gets a number
                    // added by the loop below.
                    string baseName = reportName() + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture);
                    path = Path.Combine(folder, baseName + (excel ? ".xlsx" : ".pdf"));
                    // Tries "name (2)", "name (3)" and so on until the name is free, so an
                    // existing file is never overwritten.
                    for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, baseName + " (" + n + ")" + (excel ? ".xlsx" : ".pdf"));

                    Cursor = Cursors.WaitCursor;
                    if (excel)
                    {
                        // The sheet gets the raw cell values, the column kinds and the totals
                        // rather than formatted text, while the PDF gets the same text as the
                        // printed page.
                        List<DataRow> rows = shownRows();
                        Documents.XlsxWriter.Save(path, reportName(), details, headings,
                            columns.Select(delegate(Data.ReportField c) { return c.Kind; }).ToArray(),
                            rows.Select(delegate(DataRow row) { return row.ItemArray; }).ToList(),
                            totalsOf(rows));
                    }
                    else
                    {
                        // The last argument is true only when some column is a money column, which
                        // matches when printableRows adds a totals row.
                        File.WriteAllBytes(path, Documents.TablePdf.Create(reportName(), details, headings, rightAligned(), printableRows(), columns.Any(delegate(Data.ReportField c) { return c.Kind == Data.ReportKind.Money; })));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Drawing.Printing.InvalidPrinterException || ex is ArgumentException)
                {
                    MessageBox.Show(this, "The report couldn't be saved.\r\n\r\n" + ex.Message, "Save Report", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                finally { Cursor = Cursors.Default; }

                // path is always assigned at this point, because the catch block returns before
                // this line.
                if (MessageBox.Show(this, "Saved:\r\n" + path + "\r\n\r\nOpen it now?", "Save Report", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Starting the file by its path opens it in whatever program is linked to that
                    // file type.
                    try { System.Diagnostics.Process.Start(path); }
                    catch (System.ComponentModel.Win32Exception ex) { MessageBox.Show(this, "It couldn't be opened.\r\n\r\n" + ex.Message, "Save Report", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            saveMenu.Items.Add("Excel file (.xlsx)", null, delegate { saveReport(true); });
            saveMenu.Items.Add("PDF, ready to print (.pdf)", null, delegate { saveReport(false); });
            saveMenu.Items.Add(new ToolStripSeparator());
            saveMenu.Items.Add("Open the Reports folder", null, delegate
            {
                // The folder is created first, so opening it works even before any report has been
                // saved.
                try { string folder = ReportsFolder(); Directory.CreateDirectory(folder); System.Diagnostics.Process.Start(folder); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception) { MessageBox.Show(this, ex.Message, "Reports folder", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            });
            // The menu opens directly below the button.
            saveButton.Click += delegate { saveMenu.Show(saveButton, new Point(0, saveButton.Height)); };

            // Selecting the first source runs the handler above, so the field tree and date
            // controls are filled before the tab is first shown.
            sourceBox.SelectedIndex = 0;
            return workspace;
        }
    }
}
