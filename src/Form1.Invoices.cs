/*
 * Builds the invoices tab as one panel with three docked rows (a due-date filter, a row to make
 * one lease's invoice for a chosen week, and the action buttons) above a grid. The `shown`
 * dictionary is keyed by invoice id and is rebuilt by loadList on every reload. The `selected`
 * helper maps the grid's row back to a record through the row's Tag and that dictionary. Every
 * action that changes data ends by calling loadList, usually passing the invoice id so its row is
 * selected again. The panel's Tag holds loadAndMake, which makes any invoices due by today and
 * then reloads; it runs once before the panel is returned.
 */
using OBLEBEX.Data;
using OBLEBEX.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using ZXing;
using ZXing.QrCode;
namespace OBLEBEX
{
    public partial class Form1 : Form
    {
Control CreateInvoicesTab()
        {
            Font bold = new Font("Segoe UI", 9F, FontStyle.Bold);
            Font plain = new Font("Segoe UI", 10F);
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            // The "/" in this custom pattern becomes the current culture's date separator, unlike
            // the InvariantCulture formats used for the Emailed column and the status text.
            Func<DateTime, string> date = d => d.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture);
            Func<string, Label> caption = t => new Label { Text = t, AutoSize = true, Font = bold, Margin = new Padding(4, 10, 6, 0) };

            // ----- filter: due between these two dates (defaults to this week) -----
            DateTimePicker fromBox = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = plain, Width = 120, Margin = new Padding(0, 6, 8, 0) };
            DateTimePicker toBox = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = plain, Width = 120, Margin = new Padding(0, 6, 12, 0) };
            // The end of the filter comes from the repository, and the start is six days earlier,
            // so the default range spans seven calendar days inclusive.
            toBox.Value = InvoiceRepository.MakeThrough(DateTime.Today);
            fromBox.Value = toBox.Value.AddDays(-6);
            Button show = CreateActionButton("Show");
            Button printList = CreateActionButton("Print list...");
            foreach (Button x in new[] { show, printList })
            {
                x.Size = new Size(110, 32);
                x.Margin = new Padding(0, 3, 10, 0);
            }
            Label status = new Label
            {
                AutoSize = true,
                Font = bold,
                ForeColor = Color.FromArgb(46, 125, 50),
                Margin = new Padding(8, 10, 0, 0)
            };
            FlowLayoutPanel filterRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 4, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            filterRow.Controls.Add(caption("Due from"));
            filterRow.Controls.Add(fromBox);
            filterRow.Controls.Add(caption("to"));
            filterRow.Controls.Add(toBox);
            filterRow.Controls.Add(show);
            filterRow.Controls.Add(printList);
            Button emailToday = CreateActionButton("Email Today's Invoices");
            emailToday.Size = new Size(190, 32);
            emailToday.Margin = new Padding(0, 3, 10, 0);
            emailToday.BackColor = Color.FromArgb(46, 125, 50);
            filterRow.Controls.Add(emailToday);
            filterRow.Controls.Add(status);

            // ----- make a week's invoice for a lease, for any week -----
            ComboBox leaseBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = plain,
                Width = 470,
                Margin = new Padding(0, 6, 12, 0),
                FormattingEnabled = true
            };
            // Items are LeaseListRow objects, and this handler only changes the text that is
            // drawn. SelectedItem in the Make handler still returns the row itself. Any other item
            // type keeps its default text.
            leaseBox.Format += (s, e) =>
            {
                if (!(e.ListItem is LeaseListRow row)) return;
                Lease l = row.Lease;
                // The rate is shown in whole US dollars, and the weekday name gets an "s"
                // appended. A lease with a rate of zero or less shows "no weekly rate" instead.
                e.Value = "Lease " + l.LeaseId + "  -  " + row.DriverText + "  -  " + row.CarText +
                    "  (" + (l.LeaseRate > 0 ? l.LeaseRate.ToString("C0", us) + " a week, due " + l.DueWeekday + "s" : "no weekly rate") + ")";
            };
            DateTimePicker weekBox = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = plain, Width = 120, Margin = new Padding(0, 6, 12, 0) };
            Button make = CreateActionButton("Make Invoice");
            make.Size = new Size(130, 32);
            make.Margin = new Padding(0, 3, 10, 0);
            make.BackColor = Color.FromArgb(46, 125, 50);
            FlowLayoutPanel makeRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 0, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            makeRow.Controls.Add(caption("Lease"));
            makeRow.Controls.Add(leaseBox);
            makeRow.Controls.Add(caption("Week of"));
            makeRow.Controls.Add(weekBox);
            makeRow.Controls.Add(make);
            ToolTip makeTip = new ToolTip();
            makeTip.SetToolTip(make, "Make (or find) the invoice for this lease's week that contains the chosen date, and show its PDF.");

            // ----- the list and its actions -----
            Label listTitle = new Label { AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(4, 10, 20, 0) };
            Button viewPdf = CreateActionButton("View PDF");
            Button save = CreateActionButton("Save PDF");
            Button delete = CreateActionButton("Delete");
            delete.BackColor = Color.FromArgb(183, 28, 28);
            FlowLayoutPanel listActions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 4, 10, 0), WrapContents = false, BackColor = WorkspaceBackColor };
            listActions.Controls.Add(listTitle);
            Button returned = CreateActionButton("Car Came Back...");
            Button email = CreateActionButton("Email Invoice");
            Button adjust = CreateActionButton("Adjust...");
            Button changeDue = CreateActionButton("Change Due Day...");
            foreach (Button x in new[] { viewPdf, save, adjust, returned, changeDue, email, delete })
            {
                x.Size = new Size(110, 34);
                x.Margin = new Padding(0, 2, 10, 0);
                listActions.Controls.Add(x);
            }
            foreach (Button x in new[] { viewPdf, save, adjust, delete }) x.Width = 90;
            returned.Width = 140;
            changeDue.Width = 150;
            Button text = CreateActionButton("Text Driver");
            text.BackColor = Color.FromArgb(46, 125, 50);
            text.Size = new Size(130, 34);
            text.Margin = new Padding(0, 2, 10, 0);
            listActions.Controls.Add(text);
            makeTip.SetToolTip(save, "Save the selected invoice's PDF in the Invoices folder.");
            makeTip.SetToolTip(returned, "The car came back early: bill only the days the driver had it (rate / 7 x days), and end the lease.");
            makeTip.SetToolTip(email, "Open an email to the driver in Outlook with the invoice attached, to check and send.");
            makeTip.SetToolTip(adjust, "Add a charge (e.g. damage) or a credit (e.g. a discount) to the selected invoice, with a note. It prints on the invoice.");
            makeTip.SetToolTip(changeDue, "Make the selected invoice's lease due on another weekday. The days until the new day go on one invoice (rate / 7 x days).");

            // AllCells sizes every column to fit its header and all of its cell contents, so
            // widths change each time the list reloads.
            DataGridView grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            foreach (string[] col in new[]
            {
                new[] { "Number", "Invoice" },
                new[] { "Driver", "Driver" },
                new[] { "Car", "Car" },
                new[] { "Lease", "Lease" },
                new[] { "DueDay", "Due day" },
                new[] { "DueDate", "Due date" },
                new[] { "Week", "Lease week" },
                new[] { "Total", "Amount" },
                new[] { "Pdf", "PDF saved" },
                new[] { "Emailed", "Emailed" }
            })
            {
                grid.Columns.Add(col[0], col[1]);
            }
            foreach (string right in new[] { "Lease", "Total" })
            {
                grid.Columns[right].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            grid.Columns["Driver"].DefaultCellStyle.Font = bold;
            grid.Columns["Total"].DefaultCellStyle.Font = bold;

            // ----- loading -----
            Dictionary<int, InvoiceRecord> shown = new Dictionary<int, InvoiceRecord>();
            // loadList rebuilds the grid and `shown` together, so the dictionary only holds
            // invoices that are on screen. When selectId matches a loaded invoice, that row
            // becomes selected and current.
            Action<int?> loadList = selectId =>
            {
                TryDbOperation("Load invoices", () =>
                {
                    // Both picker values are cut to their date part, so the time of day on the
                    // pickers never narrows the query.
                    List<InvoiceRecord> list = Invoices.GetInvoices(fromBox.Value.Date, toBox.Value.Date)
                        .OrderBy(x => x.IsHistory) // current invoices first, then paid history at the end
                        .ThenBy(x => ((int)x.DueDate.DayOfWeek + 6) % 7)
                        .ThenBy(x => x.DueDate)
                        .ThenBy(x => x.DriverName)
                        .ToList();
                    grid.Rows.Clear();
                    shown.Clear();
                    foreach (InvoiceRecord inv in list)
                    {
                        // This uses indexer assignment, so a repeated invoice id replaces the
                        // earlier record instead of throwing. The grid would still get both rows.
                        shown[inv.InvoiceId] = inv;
                        int row = grid.Rows.Add(
                            inv.Number,
                            inv.DriverName,
                            (inv.PlateNo + "  " + inv.CarDescription).Trim(),
                            inv.LeaseId,
                            inv.IsHistory ? "PAID (history)" : inv.DueDay,
                            inv.IsHistory ? "" : date(inv.DueDate),
                            date(inv.WeekStart) + " - " + date(inv.WeekEnd),
                            inv.TotalDue.ToString("N2", CultureInfo.CurrentCulture),
                            string.IsNullOrEmpty(inv.PdfPath) ? "" : "Yes",
                            inv.EmailedAt == null ? "" : inv.EmailedAt.Value.ToString("MM/dd h:mm tt", CultureInfo.InvariantCulture));
                        // The Tag keeps the invoice id on the row. `selected` reads it back and
                        // needs it to be an int that is present in `shown`.
                        grid.Rows[row].Tag = inv.InvoiceId;
                        if (inv.InvoiceId == selectId)
                        {
                            grid.ClearSelection();
                            grid.Rows[row].Selected = true;
                            grid.CurrentCell = grid.Rows[row].Cells[0];
                        }
                    }
                    // Selection is cleared only when no target was asked for. `selected` can still
                    // fall back to the grid's CurrentRow.
                    if (selectId == null) grid.ClearSelection();
                    // The count and the US-currency total include history invoices, and the title
                    // switches between "invoice" and "invoices" by count.
                    listTitle.Text = list.Count + (list.Count == 1 ? " invoice" : " invoices") + ",  total " + list.Sum(x => x.TotalDue).ToString("C2", us);
                });
            };

            // Make every invoice whose due day has come up (all leases), then show the list.
            Action loadAndMake = () =>
            {
                // `made` is filled inside the callback. The status text is set only when
                // TryDbOperation reports success, but the list reloads either way.
                int made = 0;
                if (TryDbOperation("Make this week's invoices", () => { made = Invoices.CreateDueInvoices(DateTime.Today); }))
                {
                    status.Text = made == 0 ? "All invoices due by today are made." : "Made " + made + (made == 1 ? " new invoice." : " new invoices.");
                }
                loadList(null);
            };

            // ----- actions on the selected row -----
            Func<InvoiceRecord> selected = () =>
            {
                // The first selected row is preferred, with the current row as a fallback. Every
                // failing case shows the same prompt and returns null, so callers only check for
                // null.
                DataGridViewRow row = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow;
                if (row != null && row.Tag is int id && shown.TryGetValue(id, out InvoiceRecord inv)) return inv;
                MessageBox.Show("Select an invoice in the list first.", "Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            };
            Func<InvoiceRecord, byte[]> makePdf = inv =>
            {
                // If loading the company details fails, `company` stays null and is still passed
                // to the PDF builder.
                CompanyInfo company = null;
                TryDbOperation("Load company details", () => { company = LoadCompanyInfo(); });
                // Failure here is reported in a message box and turned into null, which every
                // caller checks before writing a file.
                try { return InvoicePdf.Create(inv.ToDocument(), company); }
                catch (Exception e) { MessageBox.Show("The invoice PDF couldn't be made.\r\n\r\n" + e.Message, "Invoice", MessageBoxButtons.OK, MessageBoxIcon.Error); return null; }
            };
            // The name is the invoice number, driver name and week start in yyyy-MM-dd. Characters
            // that are invalid in file names are dropped, then runs of spaces collapse to one and
            // the ends are trimmed. For example, a driver "A/B  Lee" becomes "AB Lee". The same
            // invoice always gets the same name, so a new PDF overwrites the earlier file.
            Func<InvoiceRecord, string> fileName = inv =>
            {
                string name = (inv.Number + " " + inv.DriverName + " " + inv.WeekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                char[] invalid = Path.GetInvalidFileNameChars();
                return string.Join(" ", new string(name.Where(c => !invalid.Contains(c)).ToArray()).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) + ".pdf";
            };

            text.Click += (s, e) => { InvoiceRecord inv1 = selected(); if (inv1 != null) ShowTextDriver(LoadTextDetails(inv1.DriverId, null)); };
            // Viewing writes to a fixed subfolder of the temp directory and opens the file with
            // Process.Start. It never records a PDF path, so the "PDF saved" column is unchanged.
            // Writing fails while the same file is open elsewhere, which is why the message
            // suggests closing it.
            Action<InvoiceRecord> view = inv =>
            {
                byte[] pdf = makePdf(inv);
                if (pdf == null) return;
                try
                {
                    string folder = Path.Combine(Path.GetTempPath(), "ObleBex Invoices");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, fileName(inv));
                    File.WriteAllBytes(path, pdf);
                    Process.Start(path);
                }
                catch (Exception e) { MessageBox.Show("The invoice couldn't be shown.\r\n\r\n" + e.Message + "\r\n\r\nIf it is already open, close it and try again.", "Invoice", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            show.Click += (s, e) => loadList(null);
            // This sets both pickers to today, so only invoices due today are listed, and then
            // reloads.
            showTodaysInvoices = () => { fromBox.Value = toBox.Value = DateTime.Today; loadList(null); };
            // The printed header repeats listTitle's count and total, so it describes whatever the
            // last load produced.
            printList.Click += (s, e) => PrintGrid(grid, "Lease invoices",
                "Weeks starting " + date(fromBox.Value) + " to " + date(toBox.Value) + "    " + listTitle.Text);
            viewPdf.Click += (s, e) => { InvoiceRecord inv = selected(); if (inv != null) view(inv); };
            // The order is: make the PDF, write it to the invoices folder, then record its file
            // name. The database only learns of a file that was actually written. A write failure
            // returns before the reload.
            save.Click += (s, e) =>
            {
                InvoiceRecord inv = selected();
                byte[] pdf = inv == null ? null : makePdf(inv);
                if (pdf == null) return;
                string path = null;
                try
                {
                    string folder = InvoicesFolder();
                    Directory.CreateDirectory(folder);
                    string name = fileName(inv);
                    path = Path.Combine(folder, name);
                    File.WriteAllBytes(path, pdf);
                    // Only the file name is stored, not the full path. A non-empty value is what
                    // makes the grid show "Yes" under "PDF saved".
                    TryDbOperation("Remember the saved PDF", () => { Invoices.SetPdfPath(inv.InvoiceId, name); });
                }
                catch (Exception ex) { MessageBox.Show("The invoice couldn't be saved" + (path == null ? "" : " as\r\n" + path) + "\r\n\r\n" + ex.Message + "\r\n\r\nIf it is open in another program, close it and try again.", "Save PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The reload selects this invoice again, so the refreshed "PDF saved" cell is on
                // the highlighted row.
                loadList(inv.InvoiceId);
                if (MessageBox.Show("Saved:\r\n" + path + "\r\n\r\nOpen it now?", "Save PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    try { Process.Start(path); } catch (Exception ex) { MessageBox.Show(ex.Message, "Save PDF"); }
                }
            };
            delete.Click += (s, e) =>
            {
                // The permission check runs before anything is selected or confirmed.
                if (!MayDelete()) return;
                InvoiceRecord inv = selected();
                if (inv == null) return;
                // The default button is No, so pressing Enter keeps the invoice.
                if (MessageBox.Show("Delete invoice " + inv.Number + "?\r\n\r\nDriver:  " + inv.DriverName + "\r\nLease week:  " + date(inv.WeekStart) + " - " + date(inv.WeekEnd) + "\r\nAmount:  " + inv.TotalDue.ToString("C2", us) +
                    "\r\n\r\nThis can't be undone. (A saved PDF is kept.) If it is the latest week, it will be made again, with the lease's current rate, the next time this tab opens.", "Delete invoice", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                if (!TryDbOperation("Delete invoice", () => { Invoices.Delete(inv.InvoiceId); })) return;
                // The deleted row is gone, so the reload passes no id to select.
                loadList(null);
            };
            emailToday.Click += (s, e) =>
            {
                List<InvoiceRecord> due = null;
                if (!TryDbOperation("Find today's invoices", () =>
                {
                    // Making due invoices first ensures any invoice due today exists before asking
                    // which ones are not yet emailed. Both calls share one TryDbOperation, and
                    // `due` stays null when it fails, which the early return covers.
                    Invoices.CreateDueInvoices(DateTime.Today);
                    due = Invoices.DueNotEmailed(DateTime.Today);
                })) return;
                if (due.Count == 0)
                {
                    MessageBox.Show("Every invoice due today has been emailed already (or none is due today).", "Email today's invoices", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // This count only informs the confirmation message; invoices without an address
                // are not filtered out here.
                int withEmail = due.Count(i => !string.IsNullOrWhiteSpace(i.DriverEmail));
                if (MessageBox.Show(due.Count + " invoice(s) due today haven't been emailed. " + withEmail +
                    " of the drivers have an email address.\r\n\r\nEmail them now through Outlook?" +
                    (IsDevelopment ? "\r\n\r\n(Development copy: nothing is really sent, only written in the log.)" : ""),
                    "Email today's invoices", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                string summary = null;
                // The form's wait cursor is restored in the finally block, even if the mailer
                // throws past TryDbOperation.
                Cursor = Cursors.WaitCursor;
                // The last argument is false in a development copy.
                try { TryDbOperation("Email today's invoices", () => { summary = InvoiceMailer.Run(Db, InvoicesFolder(), DateTime.Today, !IsDevelopment); }); }
                finally { Cursor = Cursors.Default; }
                // The reload runs whether or not mailing succeeded, so the Emailed column reflects
                // whatever was recorded.
                loadList(null);
                // `summary` stays null when the mail operation failed, and then only the reload
                // happens.
                if (summary != null)
                {
                    MessageBox.Show(summary + "\r\n\r\nDetails: " + InvoiceMailer.LogPath, "Email today's invoices", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            // Add a charge (e.g. damage) and/or a credit to one invoice.
            adjust.Click += (s, e) =>
            {
                InvoiceRecord inv = selected();
                if (inv == null) return;
                // History invoices are refused here and in the change-due and car-came-back
                // handlers.
                if (inv.IsHistory)
                {
                    MessageBox.Show("This is a paid history invoice: it can't be changed.", "Adjust", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Nothing reloads unless the dialog reports a change.
                if (!ShowInvoiceAdjustments(inv)) return;
                loadList(inv.InvoiceId);
                // Any saved or attached PDF keeps the old total until it is made again, which the
                // status text points out.
                status.Text = inv.Number + " changed: view or save its PDF again to see the new total.";
            };
            // Due on another weekday: the days until the new day on one invoice, later ones at the new rate.
            changeDue.Click += (s, e) =>
            {
                InvoiceRecord inv = selected();
                if (inv == null) return;
                if (inv.IsHistory) { MessageBox.Show("Select one of the lease's weekly invoices (not a paid history invoice).", "Change due day", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                DueDayChange change = AskChangeDueDay(inv);
                // A null result means the dialog was cancelled.
                if (change == null) return;
                if (change.InvoiceId != null)
                {
                    // Keep the new first week on the list for the current filter.
                    DateTime nd = change.FirstNewDue;
                    // The filter is only ever widened, never narrowed. For example, when the new
                    // due date falls two days after the "to" date, only "to" moves to it.
                    if (nd < fromBox.Value.Date) fromBox.Value = nd;
                    if (nd > toBox.Value.Date) toBox.Value = nd;
                }
                // When no invoice id came back, this passes null and nothing is selected.
                loadList(change.InvoiceId);
                status.Text = "Lease " + change.LeaseId + " is now due on " + change.NewWeekday + "s. "
                    + "INV-" + change.InvoiceId + ", due " + change.FirstNewDue.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
                    + ": " + change.FirstAmount.ToString("C2", us)
                    + " (the weekly rate minus " + change.PaidDays + " day(s) already paid).";
            };
            // The driver returned the car early: trim this week and drop later invoices.
            returned.Click += (s, e) =>
            {
                InvoiceRecord inv = selected();
                if (inv == null) return;
                if (inv.IsHistory) { MessageBox.Show("This is a paid history invoice: it can't be changed.", "Car came back", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // AskCarCameBack returns false when cancelled; otherwise it supplies the return
                // day and whether the lease ends.
                if (!AskCarCameBack(inv, out DateTime returnDay, out bool endLease)) return;
                int deleted = 0;
                // `deleted` is the number of invoices the repository removed.
                if (!TryDbOperation("Change the invoice", () => { deleted = Invoices.CarCameBack(inv.InvoiceId, returnDay, endLease); })) return;
                // Toll matching runs only when the lease ends, and its failure does not stop the
                // reload.
                if (endLease) TryDbOperation("Match tolls", () => { Tolls.Match(); });
                loadList(inv.InvoiceId);
                // When the car came back before this invoice's week, the selected invoice is
                // itself among the deleted, so the later ones are deleted - 1. For example,
                // deleted = 3 reports 2 later invoices. Otherwise every deleted invoice is a later
                // one.
                status.Text = returnDay < inv.WeekStart
                    ? inv.Number + " deleted: the car came back before its week." + (deleted > 1 ? " " + (deleted - 1) + " later invoice(s) deleted too." : "")
                    : inv.Number + " changed for the car coming back " + date(returnDay) + "."
                        + (deleted > 0 ? " " + deleted + " later invoice(s) deleted." : "");
            };
            // An Outlook email to the driver with the invoice attached (made or updated first).
            email.Click += (s, e) =>
            {
                InvoiceRecord inv = selected();
                if (inv == null) return;
                // A missing address only asks for confirmation; the email can still open with the
                // address left blank.
                if (string.IsNullOrWhiteSpace(inv.DriverEmail) &&
                    MessageBox.Show(inv.DriverName + " has no email address on the Drivers page.\r\n\r\n" +
                        "Open the email anyway (you type the address)?", "Email invoice",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // The PDF is always made fresh and overwrites the saved file, so an adjusted total
                // is attached.
                byte[] pdf = makePdf(inv);
                if (pdf == null) return;
                string path;
                try
                {
                    string folder = InvoicesFolder();
                    Directory.CreateDirectory(folder);
                    string name = fileName(inv);
                    path = Path.Combine(folder, name);
                    File.WriteAllBytes(path, pdf);
                    TryDbOperation("Remember the saved PDF", () => { Invoices.SetPdfPath(inv.InvoiceId, name); });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show("The invoice PDF couldn't be saved.\r\n\r\n" + ex.Message, "Email invoice", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                CompanyInfo company = null;
                // Company details are loaded again here for the email body, separately from the
                // load inside makePdf.
                TryDbOperation("Load company details", () => { company = LoadCompanyInfo(); });
                OutlookMail.Open(inv.DriverEmail, InvoiceMailer.Subject(inv), InvoiceMailer.Body(inv, company), path);
                // The reload refreshes the "PDF saved" column for this invoice.
                loadList(inv.InvoiceId);
            };
            // Make an invoice for the chosen lease + week (or show it, if that week's invoice exists).
            make.Click += (s, e) =>
            {
                // SelectedItem is the LeaseListRow itself, because the Format handler only changes
                // the drawn text.
                if (!(leaseBox.SelectedItem is LeaseListRow row))
                {
                    MessageBox.Show("Choose the lease first.", "Make invoice", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    leaseBox.Focus();
                    return;
                }
                // Zero or negative rates get a warning whose default button is No.
                if (row.Lease.LeaseRate <= 0 && MessageBox.Show("Lease " + row.Lease.LeaseId + " has no weekly rate, so this week would be $0.00.\r\n\r\n" +
                    "Set the rate on the lease first (Lease page, double-click it), or make the invoice anyway?", "Make invoice", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                int id = 0;
                // CreateFor returns the id of the invoice for the week containing the chosen date,
                // whether it was just made or already existed.
                if (!TryDbOperation("Make invoice", () => { id = Invoices.CreateFor(row.Lease.LeaseId, weekBox.Value); })) return;
                InvoiceRecord inv = null;
                // The full DateTime range with the id loads just that one invoice, whatever its
                // date.
                TryDbOperation("Load invoice", () => { inv = Invoices.GetInvoices(DateTime.MinValue, DateTime.MaxValue, id).FirstOrDefault(); });
                if (inv == null) return;
                // Make sure the new week is in the current filter's range before showing it.
                if (inv.DueDate < fromBox.Value.Date) fromBox.Value = inv.DueDate;
                if (inv.DueDate > toBox.Value.Date) toBox.Value = inv.DueDate;
                loadList(inv.InvoiceId);
                status.Text = inv.Number + " for lease " + inv.LeaseId + ", week " + date(inv.WeekStart) + " - " + date(inv.WeekEnd) + ".";
                // The PDF opens after the reload, so the grid already shows and selects the
                // invoice.
                view(inv);
            };

            TryDbOperation("Load leases", () =>
            {
                // Sorting booleans descending puts true first, so leases running today (start and
                // end both inclusive) come first, then all by newest start date. If loading fails,
                // the box stays empty and Make asks for a lease.
                List<LeaseListRow> leases = Leases.GetLeases()
                    .OrderByDescending(r => r.Lease.StartDate <= DateTime.Today && r.Lease.EndDate >= DateTime.Today)
                    .ThenByDescending(r => r.Lease.StartDate).ToList(); // current leases first, then newest
                leaseBox.Items.AddRange(leases.Cast<object>().ToArray());
            });

            // WinForms docks the most recently added control first. filterRow is added last, so it
            // ends up on top, then makeRow, then listActions, and the Fill-docked grid takes the
            // space left.
            Panel tab = new Panel();
            tab.Dock = DockStyle.Fill;
            tab.BackColor = WorkspaceBackColor;
            // The Tag carries loadAndMake so whatever holds the panel can run it again.
            tab.Tag = loadAndMake;
            tab.Controls.Add(grid);
            tab.Controls.Add(listActions);
            tab.Controls.Add(makeRow);
            tab.Controls.Add(filterRow);
            // The first run happens here, so due invoices are made and the grid is filled before
            // the tab is returned.
            loadAndMake();
            return tab;
        }
    }
}
