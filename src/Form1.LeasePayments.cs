/*
 * Builds the lease payments page of the main form: a toolbar, a search bar, a colour legend and a
 * grid that list running leases with what each owes, plus active cars that have no current lease.
 * A load step queries the leases and free cars for the chosen as-of date and sorts them. A render
 * step then filters that cached data by the search text and the Show choice, rebuilds the grid
 * rows, and refreshes the legend counts and the owed total. Each grid row's Tag holds either a
 * lease id or a FreeCar. Double-click uses that Tag to open the Receivable payment entry or the
 * idle-reason dialog, which saves the reason, can make the car inactive, and reloads the page.
 */
using OBLEBEX.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Retire reasons are appended after the four ordinary ones, so the combo in EditIdleReason
        /// lists them last. A chosen reason can then be tested against RetireReasons to decide
        /// whether the car is also deactivated. A fresh array is built on every read.
        /// </summary>
        private static string[] IdleReasons
        {
            get { return new[] { "No driver available", "Accident", "General repairs", "Other" }.Concat(RetireReasons).ToArray(); }
        }

        /// <summary>
        /// Returns active cars, ordered by plate, that have no current lease on the given day, each
        /// with display text and its stored idle status.
        /// </summary>
        private List<FreeCar> LoadFreeCars(DateTime day)
        {
            Dictionary<int, CarLeaseStatus> status = Leases.CarLeaseStatuses(day);
            List<FreeCar> free = new List<FreeCar>();
            foreach (LeaseCar car in Leases.GetCars().Where(c => c.Active).OrderBy(c => c.PlateNo))
            {
                CarLeaseStatus s;
                // A car with no status entry gets an empty status whose HasLease is false, so it
                // is kept and shown as "no lease".
                if (!status.TryGetValue(car.CarId, out s))
                {
                    s = new CarLeaseStatus { Driver = "", IdleReason = "", IdleNote = "" };
                }

                // Only cars that both have a lease record and are currently leased are dropped; a
                // car whose last lease has ended stays in the list.
                if (s.HasLease && s.Leased)
                {
                    continue;
                }

                // Car text is the trimmed plate, or "(no plate)", then two spaces and the
                // description. The last-lease text adds the end date as MM/dd/yyyy and, when one
                // is known, the last driver in brackets.
                free.Add(new FreeCar
                {
                    CarId = car.CarId,
                    CarText = (string.IsNullOrWhiteSpace(car.PlateNo) ? "(no plate)" : car.PlateNo.Trim()) + "  " + car.Description,
                    LastLease = !s.HasLease ? "no lease" : "last lease ended " + s.LastEnd.Value.ToString("MM/dd/yyyy")
                        + (string.IsNullOrEmpty(s.Driver) ? "" : " (" + s.Driver + ")"),
                    Status = s
                });
            }
            return free;
        }

        /// <summary>
        /// Shows a modal dialog for a free car's idle reason, start date and note, and returns true
        /// only when something was saved; that result tells the double-click handler to reload.
        /// Cancel, a failed check, a database without the reason columns, or a declined retire
        /// confirmation all return false.
        /// </summary>
        private bool EditIdleReason(FreeCar car)
        {
            bool ready = false;
            // The database is asked first whether it can store idle reasons; if that check fails,
            // no dialog is shown and false is returned.
            if (!TryDbOperation("Check the database", delegate { ready = Leases.HasIdleReasons(); }))
            {
                return false;
            }
            if (!ready)
            {
                MessageBox.Show(this, "This database can't keep the reason yet (tools\\Add-CarIdleReason.sql hasn't been run on it).",
                    "Why no driver", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            using (Form f = new Form())
            {
                f.Text = "Why no driver: " + car.CarText;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(470, 236);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.Font = new Font("Segoe UI", 10F);

                Label question = new Label { Text = "Nobody has this car (" + car.LastLease + ").", Location = new Point(16, 14), Size = new Size(440, 22) };

                Label reasonLabel = new Label { Text = "Reason", Location = new Point(16, 52), AutoSize = true };
                ComboBox reason = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(110, 48), Width = 220 };
                // Index 0 is the "(not set)" entry, so every reason sits one place after its
                // position in IdleReasons.
                reason.Items.Add("(not set)");
                reason.Items.AddRange(IdleReasons);
                int index = Array.IndexOf(IdleReasons, car.Status.IdleReason);
                // A reason not found in the list, including an empty one, gives -1 and preselects
                // index 1, the first real reason, rather than "(not set)".
                reason.SelectedIndex = index >= 0 ? index + 1 : 1;

                Label sinceLabel = new Label { Text = "Since", Location = new Point(16, 92), AutoSize = true };
                DateTimePicker since = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Short,
                    ShowCheckBox = true,
                    Location = new Point(110, 88),
                    Width = 150
                };
                // Default start is the stored IdleSince, else the day after the last lease ended,
                // else today. A lease that ended today gives tomorrow, which the next line pulls
                // back to today, so the picker never opens on a future date.
                DateTime start = car.Status.IdleSince ?? (car.Status.LastEnd.HasValue ? car.Status.LastEnd.Value.AddDays(1) : DateTime.Today);
                since.Value = start > DateTime.Today ? DateTime.Today : start;
                // The picker has a checkbox; if the user unchecks it, no start date (null) is
                // saved.
                since.Checked = true;

                Label noteLabel = new Label { Text = "Note", Location = new Point(16, 132), AutoSize = true };
                // The note box caps input at 200 characters and starts from the stored note, or
                // empty when there is none.
                TextBox noteBox = new TextBox { Location = new Point(110, 128), Width = 340, MaxLength = 200, Text = car.Status.IdleNote ?? "" };

                Button save = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(274, 186), Size = new Size(84, 32) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(366, 186), Size = new Size(84, 32) };
                f.Controls.AddRange(new Control[] { question, reasonLabel, reason, sinceLabel, since, noteLabel, noteBox, save, cancel });
                // Enter saves and Escape cancels, through the buttons' DialogResult values.
                f.AcceptButton = save;
                f.CancelButton = cancel;

                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                // Index 0 ("(not set)") is saved as an empty reason, which render later counts
                // under "not said".
                string chosen = reason.SelectedIndex <= 0 ? "" : (string)reason.SelectedItem;
                DateTime? sinceValue = since.Checked ? (DateTime?)since.Value.Date : null;
                // A retire reason means the car will also be made inactive, so the user must
                // confirm; answering No saves nothing at all.
                bool gone = Array.IndexOf(RetireReasons, chosen) >= 0;
                if (gone && MessageBox.Show(this, car.CarText + " will be marked " + chosen.ToLowerInvariant() + " and made inactive.\r\n\r\n"
                        + "It leaves this list and Cars > List. Its old leases, tickets and tolls stay. Cars > Inactive Cars shows it and can make it active again.\r\n\r\n"
                        + "Continue?", "Why no driver", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return false;
                }
                // Both writes run in one delegate. The reason is stored first, then, for a retire
                // reason, the car is set inactive, so it drops out of LoadFreeCars on the next
                // load.
                return TryDbOperation("Save the reason",
                    delegate
                    {
                        Leases.SetIdleReason(car.CarId, chosen, noteBox.Text, sinceValue);
                        if (gone)
                        {
                            Leases.SetCarActive(car.CarId, false);
                        }
                    });
            }
        }

        /// <summary>
        /// Gives a free-car row the FreeCarColor background with white text, and a selection colour
        /// 10% darker so a selected row still reads as a free car.
        /// </summary>
        private static void PaintFreeCarRow(DataGridViewRow row)
        {
            DataGridViewCellStyle style = row.DefaultCellStyle;
            style.BackColor = FreeCarColor;
            style.ForeColor = Color.White;
            style.SelectionBackColor = ControlPaint.Dark(FreeCarColor, 0.10F);
            style.SelectionForeColor = Color.White;
        }

        /// <summary>
        /// Builds the lease payments page and wires its handlers. The closures share the loaded
        /// leases, the free cars and the search object, so render can redraw from memory while only
        /// load goes back to the database.
        /// </summary>
        private Control CreateLeasePaymentsTab()
        {
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            Font bold = new Font("Segoe UI", 9F, FontStyle.Bold);
            DateTimePicker asOfBox = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 10F), Width = 120, Margin = new Padding(0, 6, 12, 0) };
            ComboBox filterBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Width = 190, Margin = new Padding(0, 6, 12, 0) };
            // The Show filter is read by index in render and by showLeaseDue: 0 all, 1 due and
            // late, 2 late only, 3 free cars only.
            filterBox.Items.AddRange(new object[] { "All current leases", "Due and late only", "Late only (7+ days)", "Cars with no driver only" });
            filterBox.SelectedIndex = 0;

            Button showButton = CreateActionButton("Show");
            Button printButton = CreateActionButton("Print...");
            Button textButton = CreateActionButton("Text Driver");
            foreach (Button button in new[] { showButton, printButton })
            {
                button.Size = new Size(96, 32);
                button.Margin = new Padding(0, 3, 10, 0);
            }
            textButton.Size = new Size(120, 32);
            textButton.Margin = new Padding(0, 3, 10, 0);
            textButton.BackColor = Color.FromArgb(46, 125, 50);

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(10, 4, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            toolbar.Controls.Add(new Label { Text = "As of", AutoSize = true, Font = bold, Margin = new Padding(4, 10, 6, 0) });
            toolbar.Controls.Add(asOfBox);
            toolbar.Controls.Add(new Label { Text = "Show", AutoSize = true, Font = bold, Margin = new Padding(0, 10, 6, 0) });
            toolbar.Controls.Add(filterBox);
            toolbar.Controls.Add(showButton);
            toolbar.Controls.Add(printButton);
            toolbar.Controls.Add(textButton);

            FlowLayoutPanel legend = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(12, 2, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            // One chip per payment status is kept by key so render can rewrite its text with the
            // count.
            Dictionary<PaymentStatus, Label> legendLabels = new Dictionary<PaymentStatus, Label>();
            foreach (KeyValuePair<PaymentStatus, string> entry in PaymentLegend)
            {
                Label chip = new Label
                {
                    AutoSize = true,
                    BackColor = PaymentColors[entry.Key],
                    Font = bold,
                    Padding = new Padding(8, 4, 8, 4),
                    Margin = new Padding(0, 2, 8, 0),
                    BorderStyle = BorderStyle.FixedSingle
                };
                legendLabels[entry.Key] = chip;
                legend.Controls.Add(chip);
            }
            // The free-car chip uses the same colour that PaintFreeCarRow gives free-car rows.
            Label freeChip = new Label
            {
                AutoSize = true,
                BackColor = FreeCarColor,
                ForeColor = Color.White,
                Font = bold,
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 2, 8, 0),
                BorderStyle = BorderStyle.FixedSingle
            };
            legend.Controls.Add(freeChip);
            Label summary = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150),
                Margin = new Padding(10, 6, 0, 0)
            };
            legend.Controls.Add(summary);

            DataGridView grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Column order here must match the order of values passed to grid.Rows.Add in render.
            // There are fifteen cells, and free-car rows put their reason in the last one, Status.
            foreach (string[] column in new[]
            {
                new[] { "LeaseId", "Lease" },
                new[] { "Driver", "Driver" },
                new[] { "Car", "Car" },
                new[] { "Rate", "Weekly rate" },
                new[] { "Start", "Start date" },
                new[] { "DueDay", "Due day" },
                new[] { "Weeks", "Weeks" },
                new[] { "Tolls", "Tolls, fees, charges" },
                new[] { "Due", "Total due" },
                new[] { "Paid", "Paid" },
                new[] { "Balance", "Balance" },
                new[] { "LastPaid", "Last payment" },
                new[] { "NextDue", "Next due" },
                new[] { "Days", "Days overdue" },
                new[] { "Status", "Status" }
            })
            {
                grid.Columns.Add(column[0], column[1]);
            }
            foreach (string name in new[] { "LeaseId", "Rate", "Weeks", "Tolls", "Due", "Paid", "Balance", "Days" })
            {
                grid.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            grid.Columns["Driver"].DefaultCellStyle.Font = bold;
            grid.Columns["Balance"].DefaultCellStyle.Font = bold;
            grid.Columns["Status"].DefaultCellStyle.Font = bold;

            List<LeasePayment> loaded = new List<LeasePayment>();
            List<FreeCar> freeCars = new List<FreeCar>();
            // search is assigned after render exists because LeaseSearch is built with render as
            // its callback. render reads search through the closure, so it must not run before
            // that assignment.
            LeaseSearch search = null;
            Action render = delegate
            {
                // found is the searched set; shown narrows it by the Show filter. Filter 3 shows
                // no leases at all, only free cars.
                List<LeasePayment> found = loaded.Where(r => search.Matches(new[] { r.DriverName, r.CarText })).ToList();
                List<LeasePayment> shown = filterBox.SelectedIndex == 1
                    ? found.Where(r => r.Status == PaymentStatus.DueThisWeek || r.Status == PaymentStatus.OneWeekLate || r.Status == PaymentStatus.TwoPlusWeeksLate).ToList()
                    : filterBox.SelectedIndex == 2
                        ? found.Where(r => r.Status == PaymentStatus.OneWeekLate || r.Status == PaymentStatus.TwoPlusWeeksLate).ToList()
                        : filterBox.SelectedIndex == 3 ? new List<LeasePayment>() : found;
                grid.Rows.Clear();

                // Free cars are matched on car text only. They are drawn before the leases, and
                // only for filters 0 and 3, but their count reaches the chip under every filter.
                List<FreeCar> freeFound = freeCars.Where(f => search.Matches(new[] { f.CarText })).ToList();
                if (filterBox.SelectedIndex == 0 || filterBox.SelectedIndex == 3)
                {
                    foreach (FreeCar car in freeFound)
                    {
                        int index = grid.Rows.Add("", "(no driver: " + car.LastLease + ")", car.CarText, "", "", "", "", "", "", "", "", "", "", "", car.ReasonText);
                        // The Tag holds the FreeCar itself, which is how the double-click handler
                        // tells these rows from lease rows.
                        grid.Rows[index].Tag = car;
                        PaintFreeCarRow(grid.Rows[index]);
                    }
                }
                // Groups free cars by reason, with an empty reason counted as "not said" and
                // placed last and the rest in alphabetical order, e.g. "Accident 2, Other 1, not
                // said 3".
                List<string> reasonCounts = freeFound
                    .GroupBy(f => string.IsNullOrEmpty(f.Status.IdleReason) ? "not said" : f.Status.IdleReason)
                    .OrderBy(g => g.Key == "not said" ? 1 : 0)
                    .ThenBy(g => g.Key)
                    .Select(g => g.Key + " " + g.Count())
                    .ToList();
                freeChip.Text = "No driver:  " + freeFound.Count + (reasonCounts.Count > 0 ? "  (" + string.Join(", ", reasonCounts) + ")" : "");

                foreach (LeasePayment payment in shown)
                {
                    // The tolls column shows tolls billed plus adjustments, and stays blank when
                    // they sum to zero, e.g. 12.50 in tolls and -12.50 in adjustments.
                    decimal extras = payment.TollsBilled + payment.Adjustments;
                    int index = grid.Rows.Add(
                        payment.LeaseId,
                        payment.DriverName,
                        payment.CarText,
                        payment.WeeklyRate.ToString("N2"),
                        payment.StartDate.ToString("MM/dd/yyyy"),
                        payment.DueWeekday.ToString(),
                        payment.WeeksDue,
                        extras != 0 ? extras.ToString("N2") : "",
                        payment.TotalDue.ToString("N2"),
                        payment.Paid.ToString("N2"),
                        payment.Balance.ToString("N2"),
                        payment.LastPayment.HasValue ? payment.LastPayment.Value.ToString("MM/dd/yyyy") : "",
                        payment.NextDue.HasValue ? payment.NextDue.Value.ToString("MM/dd/yyyy") : "",
                        payment.DaysOverdue > 0 ? payment.DaysOverdue.ToString() : "",
                        payment.StatusText);
                    DataGridViewRow row = grid.Rows[index];
                    // Lease rows carry the lease id as an int, which both the double-click and
                    // Text Driver handlers test for.
                    row.Tag = payment.LeaseId;
                    Color back = PaymentColors[payment.Status];
                    row.DefaultCellStyle.BackColor = back;
                    // Selected rows darken by 8% and keep black text so the status colour still
                    // shows.
                    row.DefaultCellStyle.SelectionBackColor = ControlPaint.Dark(back, 0.08F);
                    row.DefaultCellStyle.SelectionForeColor = Color.Black;
                }
                // Nothing is selected after a redraw, so Text Driver asks the user to click a
                // lease first.
                grid.ClearSelection();

                // Legend counts and the owed total come from found, not shown, so they cover every
                // searched lease whatever the Show filter hides.
                foreach (KeyValuePair<PaymentStatus, string> pair in PaymentLegend)
                {
                    legendLabels[pair.Key].Text = pair.Value + ":  " + found.Count(r => r.Status == pair.Key);
                }
                // Only positive balances add to Owed; credit balances do not reduce it.
                decimal owed = found.Where(r => r.Balance > 0).Sum(r => r.Balance);
                // Example: 12 found leases, 3 shown under a filter and 850 owed read "12 current
                // leases    Owed $850.00    (showing 3)". The word "found" is added after "current
                // leases" when a search is active.
                summary.Text = found.Count + (found.Count == 1 ? " current lease" : " current leases") + (search.IsEmpty ? "" : " found")
                    + "    Owed " + owed.ToString("C2", us)
                    + (shown.Count != found.Count ? "    (showing " + shown.Count + ")" : "");
            };
            search = new LeaseSearch(render);

            // Reloads both lists for the as-of date, sorts the leases and redraws, all inside
            // TryDbOperation under the label "Load lease payments".
            Action load = delegate
            {
                TryDbOperation("Load lease payments", delegate
                {
                    List<LeasePayment> rows = Db.LeasePayments.RunningLeases(asOfBox.Value.Date);
                    PaymentStatus[] order =
                    {
                        PaymentStatus.TwoPlusWeeksLate,
                        PaymentStatus.OneWeekLate,
                        PaymentStatus.DueThisWeek,
                        PaymentStatus.PaidUp,
                        PaymentStatus.NoRate
                    };
                    // Sort keys are the due weekday, shifted so value 1 comes first (key 0) and
                    // value 0 last (key 6), then status from two-plus weeks late down to no rate,
                    // then most days overdue, then driver name.
                    loaded = rows
                        .OrderBy(r => ((int)r.DueWeekday + 6) % 7)
                        .ThenBy(r => Array.IndexOf(order, r.Status))
                        .ThenByDescending(r => r.DaysOverdue)
                        .ThenBy(r => r.DriverName)
                        .ToList();
                    freeCars = LoadFreeCars(asOfBox.Value.Date);
                    render();
                });
            };

            showButton.Click += delegate { load(); };
            // Changing the filter only redraws from the cached lists; a new as-of date takes
            // effect only when Show is pressed.
            filterBox.SelectedIndexChanged += delegate { render(); };
            // Lets other code open this page on a given Show filter with the search cleared. It
            // reloads only when the as-of date is not already today; otherwise the cached data is
            // reused.
            showLeaseDue = delegate(int show)
            {
                search.Box.Clear();
                filterBox.SelectedIndex = show;
                if (asOfBox.Value.Date == DateTime.Today)
                {
                    return;
                }
                asOfBox.Value = DateTime.Today;
                load();
            };

            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs ev)
            {
                // Free-car rows open the idle-reason dialog and reload only when it saved. Header
                // clicks (row -1) and rows without an int Tag are ignored.
                FreeCar car = ev.RowIndex >= 0 ? grid.Rows[ev.RowIndex].Tag as FreeCar : null;
                if (car != null)
                {
                    if (EditIdleReason(car))
                    {
                        load();
                    }
                    return;
                }
                if (ev.RowIndex < 0 || !(grid.Rows[ev.RowIndex].Tag is int))
                {
                    return;
                }
                int leaseId = (int)grid.Rows[ev.RowIndex].Tag;
                // The payment is looked up in loaded by id so the receivable form also gets the
                // driver, car and weekly rate.
                LeasePayment payment = loaded.FirstOrDefault(r => r.LeaseId == leaseId);
                if (payment != null)
                {
                    OpenReceivableForLease(payment.LeaseId, payment.DriverId, payment.CarId, payment.WeeklyRate);
                }
            };

            textButton.Click += delegate
            {
                DataGridViewRow row = grid.CurrentRow;
                // CurrentRow can remain set after ClearSelection, so the row must also be selected
                // and be a lease row, not a free car.
                if (row == null || !row.Selected || !(row.Tag is int))
                {
                    MessageBox.Show("Click a lease in the list first, then Text Driver.", "Text Driver", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                LeasePayment payment = loaded.FirstOrDefault(r => r.LeaseId == (int)row.Tag);
                if (payment != null)
                {
                    ShowTextDriver(LoadTextDetails(payment.DriverId, payment));
                }
            };

            new ToolTip().SetToolTip(grid, "Double-click a lease to record its payment on Accounts > Receivable.");

            printButton.Click += delegate
            {
                // The print heading repeats the as-of date, the filter, any search text and the
                // summary line, so the printout matches what was on screen.
                PrintGrid(grid, "Lease payments", "As of " + asOfBox.Value.ToString("MM/dd/yyyy") + "    " + filterBox.Text
                    + (search.IsEmpty ? "" : "    Search: " + search.Box.Text.Trim()) + "    " + summary.Text);
            };

            FlowLayoutPanel searchBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(10, 0, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            search.AddTo(searchBar.Controls);
            searchBar.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(8, 10, 0, 0),
                Text = "Double-click a lease to record its payment, or a red car to say why it has no driver."
            });

            // The page's Tag holds load so it can be called again from outside this method.
            Panel page = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = WorkspaceBackColor,
                Tag = load
            };
            // Docked controls lay out from the last one added. The toolbar therefore goes on top,
            // then the search bar and legend, and the grid, added first, fills what is left.
            page.Controls.Add(grid);
            page.Controls.Add(legend);
            page.Controls.Add(searchBar);
            page.Controls.Add(toolbar);
            // The first load runs as soon as the page is built, using the picker's starting date.
            load();
            return page;
        }

        /// <summary>
        /// Created from Db on first use and then reused for the life of the form.
        /// </summary>
        private IAccountRepository Accounts
        {
            get
            {
                if (accountRepository == null)
                {
                    accountRepository = Db.Accounts;
                }
                return accountRepository;
            }
        }

        /// <summary>
        /// Uses the same lazy pattern as Accounts, taking Db.Tolls once and caching it.
        /// </summary>
        private ITollRepository Tolls
        {
            get
            {
                if (tollRepository == null)
                {
                    tollRepository = Db.Tolls;
                }
                return tollRepository;
            }
        }

        /// <summary>
        /// Switches to the Accounts page unless it is already shown with its receivable callback
        /// registered. It then hands the lease details to that callback to prefill a payment.
        /// </summary>
        private void OpenReceivableForLease(int leaseId, int driverId, int carId, decimal weeklyRate)
        {
            NavItem accounts = navItems.FirstOrDefault(n => n.Title == "Accounts");
            if (accounts == null || shownItem != accounts || showReceivableForLease == null)
            {
                if (accounts != null)
                {
                    Navigate(accounts);
                }
                else
                {
                    // Without an Accounts nav item, the page is shown directly.
                    ShowAccountsPage();
                }
            }
            // If the callback is still unset after navigating, no prefill happens.
            if (showReceivableForLease != null)
            {
                showReceivableForLease(new ReceivablePrefill
                {
                    LeaseId = leaseId,
                    DriverId = driverId,
                    CarId = carId,
                    WeeklyRate = weeklyRate
                });
            }
        }
    }
}
