/*
 * Builds one self-contained tab for entering, listing, editing and deleting money entries of a
 * single type, either received ('R') or paid out ('P'). Every control, list and helper is a local
 * captured by lambdas, so the entry form, the date-range grid and the edit state all share the
 * same closure and never touch the other tab's copy. Data flows from the form fields into an
 * AccountEntry saved through Accounts, then back into the grid by reloading the range. The flags
 * editing and fillingEntry coordinate the modes: editing switches Add into Save Changes, and
 * fillingEntry stops the driver and date handlers from overwriting values copied from a saved
 * entry. For receivables it also assigns fillReceivableForLease, so a lease elsewhere can open
 * this form pre-filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns a panel holding the entry form at the top, the date filter under it and the grid
        /// filling the rest. Any character other than 'R' is treated as a payment, because every
        /// choice below tests only received.
        /// </summary>
        private Control CreateAccountEntryTab(char entryType)   // 'R' or 'P'
        {
            bool received = entryType == 'R';
            string kind = received ? "Receivable" : "Payment";

            // Each call makes a new Font, so the labels and inputs that use these factories never
            // share one font instance.
            Func<Font> bold = () => new Font("Segoe UI", 9f, FontStyle.Bold);
            Func<Font> b = () => new Font("Segoe UI", 10f);

            var dateBox = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = b() };
            // A right-aligned box with an 18-character limit; the text is only parsed and checked
            // when Add or Save Changes is clicked.
            var amountBox = new TextBox { MaxLength = 18, TextAlign = HorizontalAlignment.Right, Font = b() };
            var driverBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = b() };
            var partyBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = b() };
            var partyAdd = new Button
            {
                Text = "New...",
                Width = 70,
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 91, 150),
                Cursor = Cursors.Hand
            };
            // The host panel is as tall as the combo box, so the combo and its New... button line
            // up with the other single-line inputs in the grid row.
            var partyHost = new Panel { Height = partyBox.PreferredHeight };
            partyBox.Dock = DockStyle.Fill;
            partyHost.Controls.Add(partyBox);
            // Docking lays out the last-added control first, so the right-docked button takes its
            // strip before the Fill-docked combo takes what is left.
            partyHost.Controls.Add(partyAdd);
            var carBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = b() };
            var categoryBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = b() };
            var subCategoryBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = b() };
            // Unlike the other lists, this combo is editable: a method not in PaymentMethods can
            // be typed, up to 30 characters.
            var methodBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Font = b() };
            methodBox.Items.AddRange(PaymentMethods);
            methodBox.MaxLength = 30;
            var referenceBox = new TextBox { MaxLength = 100, Font = b() };
            var notesBox = new TextBox { MaxLength = 500, Font = b() };
            // Shared status line under the Car row: it shows the missing-categories warning, the
            // car suggestion or the lease prefill source, and each of those paths overwrites it.
            var hint = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 0, 4, 2)
            };

            var addButton = CreateActionButton(received ? "Add Receivable" : "Add Payment");
            addButton.BackColor = received ? Color.FromArgb(46, 125, 50) : Color.FromArgb(35, 91, 150);
            var clearButton = CreateActionButton("Clear");
            clearButton.BackColor = Color.FromArgb(120, 134, 142);

            // Four columns alternate fixed 130-pixel label columns with two inputs that split the
            // remaining width evenly.
            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                Padding = new Padding(14, 8, 14, 2),
                BackColor = WorkspaceBackColor
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // Places a bold caption in the given column and its input in the next one. A span
            // above 1 widens only the input, so Notes with span 3 runs from column 1 to the last
            // column.
            Action<string, Control, int, int, int> add = (text, input, row, column, span) =>
            {
                var field = new Label
                {
                    Text = text,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Font = bold(),
                    Margin = new Padding(4, 8, 8, 3)
                };
                form.Controls.Add(field, column, row);
                input.Dock = DockStyle.Fill;
                input.Margin = new Padding(4, 4, 14, 4);
                form.Controls.Add(input, column + 1, row);
                if (span > 1)
                {
                    form.SetColumnSpan(input, span);
                }
            };

            var heading = new Label
            {
                Text = received ? "Add money received" : "Add a payment",
                AutoSize = true,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = received ? Color.FromArgb(46, 125, 50) : Color.FromArgb(35, 91, 150),
                Margin = new Padding(4, 2, 4, 6)
            };
            // Row 0 holds the heading across all four columns; the fields start at row 1.
            form.Controls.Add(heading, 0, 0);
            form.SetColumnSpan(heading, 4);

            add("Date *", dateBox, 1, 0, 1);
            add("Amount * ($)", amountBox, 1, 2, 1);
            add(received ? "Paid by" : "Paid to", partyHost, 2, 0, 1);
            add("Driver", driverBox, 2, 2, 1);
            add("Car", carBox, 3, 2, 1);
            // The hint sits in columns 0-1 of row 3, beside the Car field, so car suggestions
            // appear next to the car they concern.
            form.Controls.Add(hint, 0, 3);
            form.SetColumnSpan(hint, 2);
            hint.Anchor = AnchorStyles.Left;
            add("Category *", categoryBox, 4, 0, 1);
            add("Sub category", subCategoryBox, 4, 2, 1);
            add("Payment method", methodBox, 5, 0, 1);
            add("Reference", referenceBox, 5, 2, 1);
            add("Notes", notesBox, 6, 0, 3);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 6, 0, 2)
            };
            addButton.Margin = new Padding(4, 0, 10, 0);
            clearButton.Margin = new Padding(0);
            buttons.Controls.Add(addButton);
            buttons.Controls.Add(clearButton);
            form.Controls.Add(buttons, 0, 7);
            form.SetColumnSpan(buttons, 4);

            var tip = new ToolTip();
            tip.SetToolTip(partyBox, (received ? "Who paid you" : "Who you paid")
                + " (the parties from Settings > Parties). Leave it (none) if it was a driver.");
            tip.SetToolTip(partyAdd, "Add a new party to the list.");
            tip.SetToolTip(driverBox, "The driver it concerns, if any. Choosing one fills in the car they have.");
            tip.SetToolTip(referenceBox, "Check number, confirmation number, invoice number...");

            // --- saved records ---
            string addHeading = heading.Text;
            // Kept so clear can restore the add colour after edit mode has turned the button
            // orange.
            Color addColor = addButton.BackColor;
            // Non-null only while a saved entry is loaded for changes; it decides whether Add
            // creates a new entry or updates this one.
            AccountEntry editing = null;
            // True only while edit copies a saved entry into the fields, so the driver and date
            // handlers leave the saved car and party alone.
            bool fillingEntry = false;

            var fromBox = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Font = b(),
                Width = 120,
                Margin = new Padding(0, 6, 8, 0)
            };
            var toBox = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Font = b(),
                Width = 120,
                Margin = new Padding(0, 6, 12, 0)
            };
            // The list opens on the current calendar month: from is day 1, and to is one month
            // later minus a day, so a 30-day month gives day 1 to day 30.
            fromBox.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            toBox.Value = fromBox.Value.AddMonths(1).AddDays(-1);

            var listTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150),
                Margin = new Padding(14, 9, 10, 0)
            };
            var showButton = CreateActionButton("Show");
            var editButton = CreateActionButton("Edit");
            editButton.BackColor = Color.FromArgb(239, 108, 0);
            var deleteButton = CreateActionButton("Delete");
            deleteButton.BackColor = Color.FromArgb(183, 28, 28);
            foreach (Button buttonControl in new[] { showButton, editButton, deleteButton })
            {
                buttonControl.Size = new Size(96, 32);
                buttonControl.Margin = new Padding(0, 3, 10, 0);
            }

            // Filter bar with the range pickers and the list actions; listTitle comes last so the
            // count and total follow the buttons.
            var filter = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 2, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            filter.Controls.Add(new Label { Text = "From", AutoSize = true, Font = bold(), Margin = new Padding(4, 10, 6, 0) });
            filter.Controls.Add(fromBox);
            filter.Controls.Add(new Label { Text = "To", AutoSize = true, Font = bold(), Margin = new Padding(0, 10, 6, 0) });
            filter.Controls.Add(toBox);
            filter.Controls.Add(showButton);
            filter.Controls.Add(editButton);
            filter.Controls.Add(deleteButton);
            filter.Controls.Add(listTitle);

            var grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Column order here must match the order of values passed to grid.Rows.Add in
            // loadList.
            grid.Columns.Add("EntryId", "ID");
            grid.Columns.Add("Date", "Date");
            grid.Columns.Add("Amount", "Amount");
            grid.Columns.Add("Party", received ? "Paid by" : "Paid to");
            grid.Columns.Add("Driver", "Driver");
            grid.Columns.Add("Car", "Car");
            grid.Columns.Add("Category", "Category");
            grid.Columns.Add("SubCategory", "Sub category");
            grid.Columns.Add("Method", "Payment method");
            grid.Columns.Add("Reference", "Reference");
            grid.Columns.Add("Notes", "Notes");
            // The ID and amount columns are right-aligned so digits line up.
            foreach (string numericColumn in new[] { "EntryId", "Amount" })
            {
                grid.Columns[numericColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            grid.Columns["Amount"].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            // Maps EntryId to the entry behind each row of the current list. It is rebuilt on
            // every load, so Edit and Delete only ever reach entries that are on screen.
            var shown = new Dictionary<int, AccountEntry>();
            // Reloads the grid for this entry type and the chosen range. The grid and shown are
            // emptied only after GetEntries returns, so any exception from it is caught before the
            // old rows are lost.
            Action loadList = () =>
            {
                TryDbOperation("Load " + kind.ToLowerInvariant() + " entries", () =>
                {
                    var entries = Accounts.GetEntries(entryType, fromBox.Value, toBox.Value);
                    grid.Rows.Clear();
                    shown.Clear();
                    foreach (var entry in entries)
                    {
                        shown[entry.EntryId] = entry;
                        int rowIndex = grid.Rows.Add(
                            entry.EntryId,
                            entry.EntryDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture),
                            entry.Amount.ToString("N2", CultureInfo.CurrentCulture),
                            entry.PartyName, entry.DriverName, entry.CarText,
                            entry.CategoryName, entry.SubCategoryName,
                            entry.PaymentMethod, entry.Reference, entry.Notes);
                        // The row keeps its EntryId in Tag, and selectedEntry and Delete use it to
                        // find the entry in shown, whatever the ID cell shows.
                        grid.Rows[rowIndex].Tag = entry.EntryId;
                    }
                    // The total always uses US currency formatting, while the row amounts follow
                    // the current culture. Three entries of 100, 250.50 and 49.50 give "3 entries,
                    // total $400.00".
                    decimal total = entries.Sum(e => e.Amount);
                    listTitle.Text = entries.Count.ToString()
                        + (entries.Count == 1 ? " entry" : " entries")
                        + ",  total " + total.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
                });
            };

            // --- form data ---
            char mainType = received ? 'R' : 'P';
            string noCategories = "Add " + Category.MainName(mainType)
                + " categories in Settings > Category first.";
            var categories = new List<Category>();
            TryDbOperation("Load drivers, cars and categories", () =>
            {
                driverBox.Items.Add(NoneItem);
                driverBox.Items.AddRange(Leases.GetDrivers().Cast<object>().ToArray());
                carBox.Items.Add(NoneItem);
                carBox.Items.AddRange(Leases.GetCars().Cast<object>().ToArray());
                // Only categories whose CategoryType matches this tab's letter are offered, so
                // receivable categories never appear on the payment tab.
                categories = Categories.GetAll().Where(c => c.CategoryType == mainType).ToList();
                categoryBox.Items.AddRange(categories.Cast<object>().ToArray());
            });
            // With no matching categories the hint shows the setup message from the start, since
            // Add can never pass its category check.
            if (categories.Count == 0)
            {
                hint.Text = noCategories;
            }

            // Rebuilds the party list with (none) first. With no argument it keeps the party that
            // was selected before the reload. If the load fails, the old items and selection stay
            // as they were.
            Action<int?> loadParties = selectId =>
            {
                int? current = selectId ?? (partyBox.SelectedItem as Party)?.PartyId;
                List<Party> parties = null;
                if (!TryDbOperation("Load parties", () => parties = Parties.GetAll()))
                {
                    return;
                }
                partyBox.BeginUpdate();
                partyBox.Items.Clear();
                partyBox.Items.Add(NoneItem);
                partyBox.Items.AddRange(parties.Cast<object>().ToArray());
                partyBox.EndUpdate();
                // If the wanted party is not in the fresh list, for example because it was
                // removed, the selection falls back to (none) at index 0.
                var wanted = parties.FirstOrDefault(p => p.PartyId == current);
                if (wanted != null)
                {
                    partyBox.SelectedItem = wanted;
                }
                else
                {
                    partyBox.SelectedIndex = 0;
                }
            };
            loadParties(null);
            // Reloading on every drop-down picks up parties added elsewhere, such as on the other
            // tab, while keeping the current choice.
            partyBox.DropDown += (s, e) => loadParties(null);

            // Adds a party by name and then selects it. A null prompt result ends the handler with
            // nothing added.
            partyAdd.Click += (s, e) =>
            {
                string name = PromptForText("New party", "Name of the person or company "
                    + (received ? "paying you:" : "you are paying:"), 150);
                if (name == null)
                {
                    return;
                }
                int id = 0;
                try
                {
                    // A DuplicateNameException that escapes TryDbOperation means the name exists;
                    // the catch looks up that party by trimmed name, ignoring case, and selects
                    // it.
                    if (!TryDbOperation("Add party", () => id = Parties.Add(name, null, null)))
                    {
                        return;
                    }
                }
                catch (OBLEBEX.Data.DuplicateNameException)
                {
                    // It was already in the list: select the existing one.
                    TryDbOperation("Find party", () => id = Parties.GetAll().First(
                        p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)).PartyId);
                }
                loadParties(id);
            };

            // Refills sub categories from the chosen category and selects (none). Code that sets a
            // category and then a sub category depends on this running first.
            categoryBox.SelectedIndexChanged += (s, e) =>
            {
                subCategoryBox.Items.Clear();
                subCategoryBox.Items.Add(NoneItem);
                if (categoryBox.SelectedItem is Category selected)
                {
                    subCategoryBox.Items.AddRange(selected.SubCategories.Cast<object>().ToArray());
                }
                subCategoryBox.SelectedIndex = 0;
            };

            // Fills in the car the selected driver has on the entry date, as found by CarOfDriver.
            // With no driver, it resets the car to (none) and restores the default hint.
            Action suggestCar = () =>
            {
                if (!(driverBox.SelectedItem is LeaseDriver driver))
                {
                    if (carBox.Items.Count > 0)
                    {
                        carBox.SelectedIndex = 0;
                    }
                    hint.Text = categories.Count == 0 ? noCategories : "";
                    return;
                }
                int? carId = null;
                TryDbOperation("Find the driver's car", () =>
                    carId = Accounts.CarOfDriver(driver.DriverId, dateBox.Value));
                // A car id that is not among the listed cars counts as no car, so the car resets
                // to (none) with the no-lease hint.
                var car = carId.HasValue
                    ? carBox.Items.OfType<LeaseCar>().FirstOrDefault(c => c.CarId == carId.Value)
                    : null;
                if (car != null)
                {
                    carBox.SelectedItem = car;
                    hint.Text = "Car filled in from " + driver.FullName
                        + "'s lease. Change it if needed.";
                }
                else
                {
                    if (carBox.Items.Count > 0)
                    {
                        carBox.SelectedIndex = 0;
                    }
                    hint.Text = driver.FullName + " has no lease yet: choose the car if needed.";
                }
            };

            // Picks the item whose trimmed text equals exact, ignoring case. Failing that, it
            // takes the first item whose text contains part. For categories "SALE RETURNS" and
            // "SALES", exact "SALES" picks the second, even though the first also contains "SALE".
            Func<IEnumerable<object>, string, string, object> pick = (items, exact, part) =>
                items.FirstOrDefault(i => string.Equals(i.ToString().Trim(), exact, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(i => i.ToString().IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);

            // Receivables only: presets Paid by from the driver's history. The order is the party
            // LastPartyOfDriver returns for this driver, then a party named "Self" (trimmed, any
            // case), then (none).
            Action choosePaidBy = () =>
            {
                if (!received)
                {
                    return;
                }
                // Who paid for this driver's account the last time around, if anyone.
                int? partyId = null;
                if (driverBox.SelectedItem is LeaseDriver driverOfPayment)
                {
                    TryDbOperation("Find who paid for the driver last",
                        () => partyId = Accounts.LastPartyOfDriver(driverOfPayment.DriverId));
                }
                var wanted = partyBox.Items.OfType<Party>().FirstOrDefault(p => partyId.HasValue && p.PartyId == partyId.Value)
                    ?? partyBox.Items.OfType<Party>().FirstOrDefault(p => string.Equals((p.Name ?? "").Trim(), "Self",
                        StringComparison.OrdinalIgnoreCase));
                if (wanted != null)
                {
                    partyBox.SelectedItem = wanted;
                }
                else if (partyBox.Items.Count > 0)
                {
                    partyBox.SelectedIndex = 0;
                }
            };

            // Both handlers are skipped while edit is filling the form, so a loaded entry keeps
            // its own car and party instead of the suggested ones.
            driverBox.SelectedIndexChanged += (s, e) => { if (!fillingEntry) { suggestCar(); choosePaidBy(); } };
            // A new date can mean a different lease, so the car is looked up again, but only when
            // a driver is chosen.
            dateBox.ValueChanged += (s, e) => { if (!fillingEntry && driverBox.SelectedItem is LeaseDriver) suggestCar(); };

            // Presets a receivable for the common lease payment: the SALES category (or one
            // containing "SALE"), its DRIVERS LEASE sub category (or one containing "LEASE"),
            // Zelle, and the driver's usual payer.
            Action receivableDefaults = () =>
            {
                if (!received)
                {
                    return;
                }
                // The most common case: the renter is paying for a lease.
                object salesCategory = pick(categoryBox.Items.Cast<object>(), "SALES", "SALE");
                if (salesCategory != null)
                {
                    categoryBox.SelectedItem = salesCategory;
                    // Setting the category above has already refilled subCategoryBox through its
                    // SelectedIndexChanged handler, so the lease sub category can be found here.
                    object leaseItem = pick(subCategoryBox.Items.OfType<SubCategory>().Cast<object>(),
                        "DRIVERS LEASE", "LEASE");
                    if (leaseItem != null)
                    {
                        subCategoryBox.SelectedItem = leaseItem;
                    }
                }
                methodBox.Text = "Zelle";
                choosePaidBy();
            };

            // Leaves edit mode and resets every field, then applies the receivable defaults. Add,
            // Cancel, delete of the edited entry, edit and the lease prefill all start from this
            // state.
            Action clear = () =>
            {
                editing = null;
                heading.Text = addHeading;
                addButton.Text = received ? "Add Receivable" : "Add Payment";
                addButton.BackColor = addColor;
                clearButton.Text = "Clear";
                dateBox.Value = DateTime.Today;
                amountBox.Clear();
                // Index 0 is (none) in the driver, party and car lists. Setting the driver here
                // runs suggestCar and choosePaidBy, because fillingEntry is false at this point.
                driverBox.SelectedIndex = driverBox.Items.Count > 0 ? 0 : -1;
                partyBox.SelectedIndex = partyBox.Items.Count > 0 ? 0 : -1;
                carBox.SelectedIndex = carBox.Items.Count > 0 ? 0 : -1;
                categoryBox.SelectedIndex = -1;
                // Emptied after the category is deselected, because that change may already have
                // refilled the list with (none).
                subCategoryBox.Items.Clear();
                methodBox.Text = "";
                referenceBox.Clear();
                notesBox.Clear();
                hint.Text = categories.Count == 0 ? noCategories : "";
                receivableDefaults();
            };

            // Checks the required fields, then either updates the entry being edited or adds a new
            // one. Both paths reload the list so the saved entry shows.
            addButton.Click += (s, e) =>
            {
                // Accepts an optional leading '$' and the current culture's digit grouping. The
                // amount must be above zero, under the upper bound and have at most two decimals:
                // "$1,250.50" passes, while "450.755" rounds to a different value and is refused.
                bool amountOk = decimal.TryParse(amountBox.Text.Trim().TrimStart('$'),
                        NumberStyles.Number, CultureInfo.CurrentCulture, out decimal amount)
                    && amount > 0m && amount < 10000000000000000m
                    && decimal.Round(amount, 2) == amount;
                var driver = driverBox.SelectedItem as LeaseDriver;
                var party = partyBox.SelectedItem as Party;
                var category = categoryBox.SelectedItem as Category;

                // The first failing check wins: amount, then a party or driver (either one is
                // enough), then category. Only one message is shown at a time.
                string needed = !amountOk
                    ? "Enter the amount, more than 0 and with at most 2 decimals (e.g. 450 or 450.75)."
                    : (driver == null && party == null)
                        ? "Choose who " + (received ? "paid you" : "you paid") + " in \""
                          + (received ? "Paid by" : "Paid to") + "\" (use New... to add a party), or choose the driver."
                    : (category == null)
                        ? "Choose the category."
                        : null;
                if (needed != null)
                {
                    MessageBox.Show(needed, kind, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (!amountOk ? amountBox : driver == null && party == null ? (Control)partyBox : categoryBox).Focus();
                    return;
                }

                // EntryId 0 marks a new entry; in edit mode the edited id is kept so Update
                // targets the same record. The date drops any time of day.
                var entry = new AccountEntry
                {
                    EntryId = editing == null ? 0 : editing.EntryId,
                    EntryType = entryType,
                    EntryDate = dateBox.Value.Date,
                    PartyId = party?.PartyId,
                    PartyName = party == null ? null : party.Name,
                    DriverId = driver?.DriverId,
                    CarId = (carBox.SelectedItem as LeaseCar)?.CarId,
                    CategoryId = category.CategoryId,
                    SubCategoryId = (subCategoryBox.SelectedItem as SubCategory)?.SubCategoryId,
                    Amount = amount,
                    PaymentMethod = methodBox.Text,
                    Reference = referenceBox.Text,
                    Notes = notesBox.Text
                };

                int id = 0;
                if (editing != null)
                {
                    bool allRight = false;
                    // A false result from Update without an exception means no record had that id;
                    // the form resets and the list reloads so the deleted entry leaves the grid.
                    if (!TryDbOperation("Save the changes", () => allRight = Accounts.Update(entry)))
                    {
                        return;
                    }
                    if (!allRight)
                    {
                        MessageBox.Show(kind + " " + entry.EntryId + " no longer exists (it was deleted). "
                            + "Nothing was saved.", kind, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        clear();
                        loadList();
                        return;
                    }
                    // Saved before clear, which sets editing back to null, so the message can show
                    // the old amount.
                    var was = editing;
                    // Widens the range when needed so the saved entry appears in the reloaded
                    // list.
                    if (entry.EntryDate < fromBox.Value.Date)
                    {
                        fromBox.Value = entry.EntryDate;
                    }
                    if (entry.EntryDate > toBox.Value.Date)
                    {
                        toBox.Value = entry.EntryDate;
                    }
                    clear();
                    loadList();
                    var us = CultureInfo.GetCultureInfo("en-US");
                    // If the amount changed, the message adds the old one on a second line. The
                    // name shown is the party's, or the driver's when no party was chosen.
                    MessageBox.Show(kind + " " + entry.EntryId + " changed: " + entry.Amount.ToString("C2", us)
                        + (received ? " from " : " to ") + (party != null ? party.Name : driver.FullName)
                        + " on " + entry.EntryDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture)
                        + (was.Amount != entry.Amount ? "\r\n(was " + was.Amount.ToString("C2", us) + ")" : "")
                        + ".", kind, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // New entries: Accounts.Add returns the new id, which is shown in the
                // confirmation.
                if (!TryDbOperation("Save " + kind.ToLowerInvariant(), () => id = Accounts.Add(entry)))
                {
                    return;
                }
                // The range is widened before loadList, so an entry dated outside the shown month
                // still appears after saving.
                if (entry.EntryDate < fromBox.Value.Date)
                {
                    fromBox.Value = entry.EntryDate;
                }
                if (entry.EntryDate > toBox.Value.Date)
                {
                    toBox.Value = entry.EntryDate;
                }
                loadList();
                clear();
                MessageBox.Show(kind + " " + id + " saved: "
                    + amount.ToString("C2", CultureInfo.GetCultureInfo("en-US"))
                    + (received ? " from " : " to ") + (party != null ? party.Name : driver.FullName) + ".",
                    kind, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            clearButton.Click += (s, e) => clear();
            showButton.Click += (s, e) => loadList();

            // Uses the first selected row, or the current row if none is selected. It returns null
            // when no row is found or the row's Tag is not in shown.
            Func<AccountEntry> selectedEntry = () =>
            {
                DataGridViewRow row = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow;
                return row != null && row.Tag is int rowId && shown.TryGetValue(rowId, out AccountEntry entry)
                    ? entry
                    : null;
            };

            // Loads a saved entry into the form and switches to edit mode. clear runs first, so
            // leftovers and receivable defaults are then overwritten by the entry's own values.
            Action<AccountEntry> edit = entry =>
            {
                clear();
                fillingEntry = true;
                try
                {
                    dateBox.Value = entry.EntryDate.Date;
                    amountBox.Text = entry.Amount.ToString("0.00", CultureInfo.CurrentCulture);
                    if (entry.DriverId.HasValue)
                    {
                        var driverItem = driverBox.Items.OfType<LeaseDriver>().FirstOrDefault(d => d.DriverId == entry.DriverId.Value);
                        if (driverItem == null)
                        {
                            // Inactive or no longer listed: still show it, so it is not lost.
                            driverItem = new LeaseDriver { DriverId = entry.DriverId.Value, FirstName = entry.DriverName };
                            driverBox.Items.Add(driverItem);
                        }
                        driverBox.SelectedItem = driverItem;
                    }
                    else
                    {
                        driverBox.SelectedIndex = driverBox.Items.Count > 0 ? 0 : -1;
                    }
                    if (entry.CarId.HasValue)
                    {
                        var carItem = carBox.Items.OfType<LeaseCar>().FirstOrDefault(c => c.CarId == entry.CarId.Value);
                        if (carItem == null)
                        {
                            carItem = new LeaseCar { CarId = entry.CarId.Value, PlateNo = entry.CarText };
                            carBox.Items.Add(carItem);
                        }
                        carBox.SelectedItem = carItem;
                    }
                    else
                    {
                        carBox.SelectedIndex = carBox.Items.Count > 0 ? 0 : -1;
                    }
                    // Reloads parties and selects the entry's party. An entry without a party, or
                    // whose party is gone, ends on (none).
                    loadParties(entry.PartyId);
                    if (!entry.PartyId.HasValue && partyBox.Items.Count > 0)
                    {
                        partyBox.SelectedIndex = 0;
                    }
                    var category = categoryBox.Items.OfType<Category>().FirstOrDefault(c => c.CategoryId == entry.CategoryId);
                    // Setting the category refills the sub category list first, so the saved sub
                    // category can be found in it on the next lines.
                    categoryBox.SelectedItem = category;
                    var sub = entry.SubCategoryId.HasValue
                        ? subCategoryBox.Items.OfType<SubCategory>().FirstOrDefault(s => s.SubCategoryId == entry.SubCategoryId.Value)
                        : null;
                    if (sub != null)
                    {
                        subCategoryBox.SelectedItem = sub;
                    }
                    else if (subCategoryBox.Items.Count > 0)
                    {
                        subCategoryBox.SelectedIndex = 0;
                    }
                    methodBox.Text = entry.PaymentMethod ?? "";
                    referenceBox.Text = entry.Reference ?? "";
                    notesBox.Text = entry.Notes ?? "";
                    hint.Text = category == null ? "Its category is no longer in the list: choose one." : "";
                }
                finally
                {
                    // Cleared in finally so that if filling throws, the driver and date handlers
                    // are not left switched off.
                    fillingEntry = false;
                }
                editing = entry;
                heading.Text = "Editing " + kind.ToLowerInvariant() + " " + entry.EntryId
                    + " (fix what was typed wrong, then Save Changes)";
                addButton.Text = "Save Changes";
                addButton.BackColor = Color.FromArgb(239, 108, 0);
                clearButton.Text = "Cancel";
                // Deferred with BeginInvoke so focus moves after the click or double-click that
                // started the edit has finished, leaving the amount selected for retyping.
                BeginInvoke(new Action(() =>
                {
                    amountBox.Focus();
                    amountBox.SelectAll();
                }));
            };

            editButton.Click += (s, e) =>
            {
                AccountEntry entry = selectedEntry();
                if (entry == null)
                {
                    MessageBox.Show("Select an entry in the list first, then click Edit (or double-click it).",
                        kind, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                edit(entry);
            };
            // Double-clicks on the header row (index -1) are ignored.
            grid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0)
                {
                    return;
                }
                AccountEntry entry = selectedEntry();
                if (entry != null)
                {
                    edit(entry);
                }
            };

            deleteButton.Click += (s, e) =>
            {
                // MayDelete decides first whether deleting is allowed at all, before any selection
                // is looked at.
                if (!MayDelete())
                {
                    return;
                }
                DataGridViewRow row = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow;
                if (!(row != null && row.Tag is int rowId && shown.TryGetValue(rowId, out AccountEntry entry)))
                {
                    MessageBox.Show("Select an entry in the list first.", kind, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Builds the confirmation text. The sub category is added after a slash only when
                // its name is non-empty.
                string description = "ID:  " + entry.EntryId
                    + "\r\nDate:  " + entry.EntryDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture)
                    + "\r\nAmount:  " + entry.Amount.ToString("C2", CultureInfo.GetCultureInfo("en-US"))
                    + (received ? "\r\nReceived from:  " : "\r\nPaid to:  ") + entry.FromOrTo
                    + "\r\nCategory:  " + entry.CategoryName
                    + (entry.SubCategoryName.Length > 0 ? " / " + entry.SubCategoryName : "");
                // No is the default button, so pressing Enter on the warning does not delete.
                if (MessageBox.Show("Delete this " + kind.ToLowerInvariant() + "?\r\n\r\n" + description
                        + "\r\n\r\nThis can't be undone.", "Delete " + kind.ToLowerInvariant(), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                if (!TryDbOperation("Delete " + kind.ToLowerInvariant(), () => Accounts.Delete(entry.EntryId)))
                {
                    return;
                }
                // If the deleted entry was open in the form, the form resets so Save Changes
                // cannot target an id that no longer exists.
                if (editing != null && editing.EntryId == entry.EntryId)
                {
                    clear();
                }
                loadList();
            };

            // Starts in add mode with defaults, showing the current month's entries.
            clear();
            loadList();

            // A receivable for a lease opens straight in this form, filled in,
            // so it is only checked and saved.
            if (received)
            {
                // Assigned only on the receivable tab. It resets the form, selects the lease's
                // driver and car, and then fills in the amount from the lease.
                fillReceivableForLease = prefill =>
                {
                    clear();
                    // A driver id not in the list leaves SelectedItem null; otherwise selecting
                    // the driver runs suggestCar and choosePaidBy, and the explicit car below then
                    // overrides the suggested one.
                    driverBox.SelectedItem = driverBox.Items.OfType<LeaseDriver>().FirstOrDefault(d => d.DriverId == prefill.DriverId);
                    var carItem = carBox.Items.OfType<LeaseCar>().FirstOrDefault(c => c.CarId == prefill.CarId);
                    if (carItem != null)
                    {
                        carBox.SelectedItem = carItem;
                    }

                    var driver = driverBox.SelectedItem as LeaseDriver;

                    // The weekly invoice for that lease is the amount that was due: when
                    // there is one, it fills in the amount and the invoice number as the reference.
                    InvoiceRecord invoice = null;
                    // The latest weekly invoice has priority: its TotalDue fills the amount and
                    // its Number the reference. Without one, a positive WeeklyRate fills only the
                    // amount; otherwise the amount stays empty.
                    TryDbOperation("Find the lease's invoice",
                        () => invoice = Invoices.LatestWeekly(prefill.LeaseId));
                    string source;
                    if (invoice != null)
                    {
                        amountBox.Text = invoice.TotalDue.ToString("0.00", CultureInfo.CurrentCulture);
                        referenceBox.Text = invoice.Number;
                        source = "amount from " + invoice.Number + " due "
                            + invoice.DueDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture);
                    }
                    else if (prefill.WeeklyRate > 0m)
                    {
                        amountBox.Text = prefill.WeeklyRate.ToString("0.00", CultureInfo.CurrentCulture);
                        source = "no invoice yet, amount is the weekly rate";
                    }
                    else
                    {
                        source = "no invoice or weekly rate: type the amount received";
                    }

                    // For example, an invoice source gives "Lease <id> - <driver>: amount from
                    // <number> due <date>. Change it if a different amount was paid."; a missing
                    // SALES category adds a note to choose one.
                    hint.Text = "Lease " + prefill.LeaseId
                        + (driver != null ? " - " + driver.FullName : "")
                        + ": " + source + (amountBox.TextLength > 0 ? ". Change it if a different amount was paid." : ".")
                        + (categoryBox.SelectedItem == null ? " (No SALES category found: choose the category.)" : "");
                    BeginInvoke(new Action(() =>
                    {
                        amountBox.Focus();
                        amountBox.SelectAll();
                    }));
                };
            }

            // Docking lays out the last-added control first, so the form takes the top, the filter
            // goes under it and the grid fills what is left.
            return new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = WorkspaceBackColor,
                Controls = { grid, filter, form }
            };
        }
    }
}
