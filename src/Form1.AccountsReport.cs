/*
 * Builds three parts of the main window: a one-line text prompt, a report tab that totals receipts
 * and payments by category for a date range and prints them, and a Wording tab for the transfer
 * emails. The email subject, body and To address share one string-keyed dictionary. It is stored
 * as JSON in the company's "EmailWording" server setting when Db.UsesServer is true, and otherwise
 * in a JSON file in the tickets folder. Every save reads the whole dictionary, merges only the
 * changed keys and writes it back, so saving the wording never overwrites the To address, and the
 * other way round. On load, a key that is absent or blank falls back to the default wording.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shows a fixed-size modal dialog owned by this form and returns the trimmed text. It
        /// returns null when the user cancels, closes the box or types only whitespace, so callers
        /// need just one null check; maxLength limits what can be typed.
        /// </summary>
        private string PromptForText(string title, string question, int maxLength)
        {
            using (var form = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new System.Drawing.Size(440, 140),
                Font = new System.Drawing.Font("Segoe UI", 10)
            })
            {
                var label = new Label
                {
                    Text = question,
                    AutoSize = true,
                    Location = new System.Drawing.Point(16, 16)
                };
                var box = new TextBox
                {
                    MaxLength = maxLength,
                    Location = new System.Drawing.Point(18, 46),
                    Width = 404
                };
                // Giving each button a DialogResult makes a click close the dialog with that
                // result, with no click handler needed.
                var ok = new Button { Text = "Add", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(236, 92), Size = new System.Drawing.Size(88, 32) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(334, 92), Size = new System.Drawing.Size(88, 32) };
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // Enter then acts as Add and Esc as Cancel.
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                // Passing this as owner is what CenterParent centers on.
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return null;
                }
                // The text is read after ShowDialog returns but before the using block disposes
                // the form and its controls.
                var value = box.Text.Trim();
                return value.Length == 0 ? null : value;
            }
        }

        /// <summary>
        /// Builds the accounts report tab: date pickers and buttons on top, a summary line under
        /// them and a grid filling the rest. The load action is kept in the panel's Tag so it can
        /// be run again from outside, and it runs once before the panel is returned, so the tab
        /// opens already filled for the current month.
        /// </summary>
        private System.Windows.Forms.Control CreateAccountsReportTab()
        {
            // en-US is used only for the currency amounts in the summary line; the grid cells use
            // the current culture.
            var us = System.Globalization.CultureInfo.GetCultureInfo("en-US");

            var fromBox = new System.Windows.Forms.DateTimePicker
            {
                Format = System.Windows.Forms.DateTimePickerFormat.Short,
                Font = new System.Drawing.Font("Segoe UI", 10),
                Width = 120,
                Margin = new System.Windows.Forms.Padding(0, 6, 8, 0)
            };
            var toBox = new System.Windows.Forms.DateTimePicker
            {
                Format = System.Windows.Forms.DateTimePickerFormat.Short,
                Font = new System.Drawing.Font("Segoe UI", 10),
                Width = 120,
                Margin = new System.Windows.Forms.Padding(0, 6, 12, 0)
            };

            // The range defaults to the whole current month. For example, on the 14th of March
            // AddMonths(1) gives the 1st of April, and AddDays(-1) turns that into the 31st of
            // March.
            var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            fromBox.Value = monthStart;
            toBox.Value = monthStart.AddMonths(1).AddDays(-1);

            var showButton = CreateActionButton("Show");
            var printButton = CreateActionButton("Print...");
            foreach (var button in new[] { showButton, printButton })
            {
                button.Size = new System.Drawing.Size(96, 32);
                button.Margin = new System.Windows.Forms.Padding(0, 3, 10, 0);
            }

            // With WrapContents off, the captions, pickers and buttons stay on one row even when
            // the tab is narrow.
            var controls = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 46,
                Padding = new System.Windows.Forms.Padding(10, 4, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            // Makes the small bold captions placed before each picker.
            Func<string, System.Windows.Forms.Label> caption = (text) =>
                new System.Windows.Forms.Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold),
                    Margin = new System.Windows.Forms.Padding(4, 10, 6, 0)
                };
            controls.Controls.Add(caption("From"));
            controls.Controls.Add(fromBox);
            controls.Controls.Add(caption("To"));
            controls.Controls.Add(toBox);
            controls.Controls.Add(showButton);
            controls.Controls.Add(printButton);

            var summary = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 40,
                Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold),
                Padding = new System.Windows.Forms.Padding(16, 8, 0, 0),
                ForeColor = System.Drawing.Color.FromArgb(35, 91, 150),
                BackColor = WorkspaceBackColor
            };

            var grid = CreateGrid();
            // Columns size to fit every cell, including the bold total rows.
            grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("Type", "Type");
            grid.Columns.Add("Category", "Category");
            grid.Columns.Add("SubCategory", "Sub category");
            grid.Columns.Add("Entries", "Entries");
            grid.Columns.Add("Total", "Total");
            foreach (var name in new[] { "Entries", "Total" })
            {
                grid.Columns[name].DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            }
            // Sorting is turned off because each subtotal row only makes sense directly under its
            // group; sorting would pull it away.
            foreach (System.Windows.Forms.DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            }

            // Fetches the totals for the picked range and rebuilds the grid, the summary text and
            // its color. It is run by Show, by the first build and by anything that invokes the
            // Tag.
            Action load = () =>
            {
                TryDbOperation("Load the accounts report", () =>
                {
                    var totals = Accounts.Totals(fromBox.Value, toBox.Value);
                    // Clearing first means pressing Show again replaces the rows rather than
                    // adding to them.
                    grid.Rows.Clear();

                    // One bold font is shared by all the highlighted rows of this load.
                    var boldFont = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
                    // Appends a row. A null color leaves it as a plain detail row; a color marks a
                    // total row and also makes it bold.
                    Action<string, string, string, string, string, System.Drawing.Color?> addRow =
                        (type, category, sub, entries, total, back) =>
                        {
                            var index = grid.Rows.Add(type, category, sub, entries, total);
                            if (back != null)
                            {
                                grid.Rows[index].DefaultCellStyle.BackColor = back.Value;
                                grid.Rows[index].DefaultCellStyle.Font = boldFont;
                            }
                        };

                    decimal totalReceivable = 0;
                    decimal totalPayable = 0;

                    // 'R' is handled first, so receipts always sit above payments. An EntryType
                    // other than 'R' or 'P' is neither shown nor counted.
                    foreach (var type in new[] { 'R', 'P' })
                    {
                        var rows = totals.Where(t => t.EntryType == type).ToList();
                        string typeName = type == 'R' ? "Receivable" : "Payment";
                        // GroupBy keeps categories in the order they first appear in the totals,
                        // and keeps rows within a group in that order too.
                        foreach (var group in rows.GroupBy(t => t.CategoryName))
                        {
                            foreach (var part in group)
                            {
                                // An empty sub category is shown as "-" so the cell is not left
                                // blank.
                                addRow(typeName, part.CategoryName, part.SubCategoryName.Length == 0 ? "-" : part.SubCategoryName,
                                    part.Entries.ToString(System.Globalization.CultureInfo.CurrentCulture),
                                    part.Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture), null);
                            }
                            // A category subtotal is added only when there are two or more rows.
                            // For example, Fuel with 3 entries for 120.00 and 2 entries for 80.00
                            // gets "Fuel total" with 5 and 200.00; a single row would only repeat
                            // itself.
                            if (group.Count() > 1)
                            {
                                addRow(string.Empty, group.Key + " total", string.Empty,
                                    group.Sum(t => t.Entries).ToString(System.Globalization.CultureInfo.CurrentCulture),
                                    group.Sum(t => t.Total).ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                                    System.Drawing.Color.FromArgb(240, 244, 248));
                            }
                        }

                        // The type total is summed over all of that type's rows, not over the
                        // group subtotals. A type with no rows still gets its TOTAL row showing 0
                        // and 0.00.
                        decimal subtotal = rows.Sum(t => t.Total);
                        if (type == 'R')
                        {
                            totalReceivable = subtotal;
                        }
                        else
                        {
                            totalPayable = subtotal;
                        }
                        addRow(string.Empty, "TOTAL " + (type == 'R' ? "RECEIVED" : "PAID"), string.Empty,
                            rows.Sum(t => t.Entries).ToString(System.Globalization.CultureInfo.CurrentCulture),
                            subtotal.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                            type == 'R' ? System.Drawing.Color.FromArgb(220, 237, 222) : System.Drawing.Color.FromArgb(222, 232, 245));
                    }

                    // For example, 1,500.00 received and 1,750.00 paid gives -250.00, which gets a
                    // red-tinted row and a red summary; zero or more gets the other colors.
                    decimal balance = totalReceivable - totalPayable;
                    addRow(string.Empty, "BALANCE (received - paid)", string.Empty, string.Empty,
                        balance.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                        balance < 0 ? System.Drawing.Color.FromArgb(250, 224, 224) : System.Drawing.Color.FromArgb(255, 243, 205));

                    // Clearing the selection keeps the first row from looking highlighted after a
                    // load.
                    grid.ClearSelection();
                    summary.Text = "Received " + totalReceivable.ToString("C2", us)
                        + "    Paid " + totalPayable.ToString("C2", us)
                        + "    Balance " + balance.ToString("C2", us);
                    summary.ForeColor = balance < 0
                        ? System.Drawing.Color.FromArgb(183, 28, 28)
                        : System.Drawing.Color.FromArgb(46, 125, 50);
                });
            };

            showButton.Click += (s, e) => load();
            // Prints the rows as they were last loaded. The heading uses the picker values at the
            // moment of printing plus the current summary text; in the fixed MM/dd/yyyy pattern,
            // "/" becomes the current culture's date separator.
            printButton.Click += (s, e) =>
            {
                PrintGrid(grid, "Accounts report",
                    fromBox.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.CurrentCulture) + " to " +
                    toBox.Value.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.CurrentCulture) + "    " + summary.Text);
            };

            // Docking takes the last-added control first, so the button row ends up at the very
            // top, the summary under it, and the grid fills what is left.
            var panel = new System.Windows.Forms.Panel();
            panel.Dock = System.Windows.Forms.DockStyle.Fill;
            panel.BackColor = WorkspaceBackColor;
            panel.Tag = load;
            panel.Controls.Add(grid);
            panel.Controls.Add(summary);
            panel.Controls.Add(controls);
            load();
            return panel;
        }

        // The standard body, signed with the name of the company whose account is in use.
        private static string DefaultEmailBody
        {
            // Without a server the standard body is returned unchanged. With one, the company
            // record's name is tried first, then the signed-in user's company name, and failing
            // both an empty string.
            get
            {
                if (!Db.UsesServer)
                {
                    return StandardEmailBody;
                }
                string name = null;
                try
                {
                    // A data error here is swallowed, so building the default body never fails
                    // just because the company record can't be read.
                    var company = Db.Company.Get();
                    if (company != null)
                    {
                        name = company.Name;
                    }
                }
                catch (Exception ex) when (OBLEBEX.Data.DataError.Is(ex))
                {
                    // no database, no directory: the company who signed in is the next best
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = Server != null ? Server.User.CompanyName : string.Empty;
                }
                // Puts the chosen name in place of the company name written in the standard text.
                // If the name is empty, the signature is left with no company name.
                return StandardEmailBody.Replace("Example Car Services", (name ?? string.Empty).Trim());
            }
        }

        // The wording lives in the account's company settings on the server. Without a
        // server it is kept in a file in the company's tickets folder, together with the
        // address Send remembers.
        private static string EmailWordingPath()
        {
            // The file sits in the tickets folder returned by TicketPdf.TicketsFolder, under a
            // fixed name.
            return System.IO.Path.Combine(OBLEBEX.Documents.TicketPdf.TicketsFolder(), "Email wording.json");
        }

        /// <summary>
        /// Always returns a dictionary that is not null. A blank server setting, a missing file, a
        /// JSON null, or a read, access, parse or data error all give an empty one. Any other kind
        /// of exception still propagates.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> LoadEmailSettings()
        {
            try
            {
                if (Db.UsesServer)
                {
                    string raw = Db.Company.GetSetting("EmailWording");
                    return string.IsNullOrWhiteSpace(raw)
                        ? new System.Collections.Generic.Dictionary<string, string>()
                        : new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(raw)
                          ?? new System.Collections.Generic.Dictionary<string, string>();
                }
                var path = EmailWordingPath();
                if (System.IO.File.Exists(path))
                {
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(System.IO.File.ReadAllText(path))
                           ?? new System.Collections.Generic.Dictionary<string, string>();
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException
                || ex is ArgumentException || ex is InvalidOperationException || OBLEBEX.Data.DataError.Is(ex))
            {
                // an unreadable or half-written file is the same as never having been written
            }
            // Reached when there is no server and no file yet, or after a caught error.
            return new System.Collections.Generic.Dictionary<string, string>();
        }

        /// <summary>
        /// Reads what is stored, overwrites only the given keys and writes the whole set back. If
        /// the stored settings can't be read, the merge starts from empty, so only the given keys
        /// get written. Errors while writing are not caught here; the caller has to handle them.
        /// </summary>
        private static void SaveEmailSettings(System.Collections.Generic.Dictionary<string, string> changes)
        {
            var settings = LoadEmailSettings();
            foreach (var change in changes)
            {
                settings[change.Key] = change.Value;
            }
            if (Db.UsesServer)
            {
                Db.Company.SaveSetting("EmailWording",
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(settings));
                return;
            }
            var path = EmailWordingPath();
            // The tickets folder may not exist yet on a first save; this does nothing when it
            // already does.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // UTF8Encoding(false) writes the file without a byte-order mark.
            System.IO.File.WriteAllText(path,
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(settings),
                new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// TryGetValue fills the out parameter directly, and that value is then checked for blanks.
        /// An absent key or one like "   " gives the default subject or body.
        /// </summary>
        internal static void LoadEmailWording(out string subject, out string body)
        {
            var settings = LoadEmailSettings();
            subject = settings.TryGetValue("subject", out subject) && !string.IsNullOrWhiteSpace(subject)
                ? subject
                : DefaultEmailSubject;
            body = settings.TryGetValue("body", out body) && !string.IsNullOrWhiteSpace(body)
                ? body
                : DefaultEmailBody;
        }

        /// <summary>
        /// Subject and body are always written together, and the stored To address is kept.
        /// </summary>
        internal static void SaveEmailWording(string subject, string body)
        {
            SaveEmailSettings(new System.Collections.Generic.Dictionary<string, string>
            {
                { "subject", subject },
                { "body", body }
            });
        }

        // the address Send puts in To for every email, so it isn't waiting to be typed
        // in again every time. Kept with the wording because it is the same for all
        // the tickets.
        internal static string LoadEmailTo()
        {
            string to;
            // A missing key and a stored null both come back as an empty string.
            return LoadEmailSettings().TryGetValue("to", out to) ? (to ?? string.Empty) : string.Empty;
        }

        internal static void SaveEmailTo(string to)
        {
            // The address is trimmed, and null becomes empty. An empty value is still stored and
            // later loads as empty.
            SaveEmailSettings(new System.Collections.Generic.Dictionary<string, string> { { "to", (to ?? string.Empty).Trim() } });
        }

        // "tom@x.com, ann@y.com" (and ";" as well), cleaned up and checked, for the
        // To box. Returns null, and says what's wrong, if any one of them isn't an
        // address at all.
        internal static System.Collections.Generic.List<string> ParseEmailAddresses(string text, out string problem)
        {
            problem = null;
            var addresses = (text ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            foreach (var address in addresses)
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(address, @"^[^@\s<>"",;]+@[^@\s<>"",;]+\.[^@\s<>"",;]{2,}$"))
                {
                    // The first bad address stops the check, and only that one is named.
                    problem = "\"" + address + "\" doesn't look like an email address.";
                    return null;
                }
            }
            return addresses;
        }

        // the {ticket} in the wording is replaced by the ticket's own number, for the
        // one email that's being sent
        private static string ForTicket(string text, string number)
        {
            // Every occurrence of TicketPlaceholder is replaced; text without it is returned
            // unchanged.
            return text.Replace(TicketPlaceholder, number);
        }

        // The ticket number is everything before the first space in the file's name.
        internal static string TicketNumberFromTransferFile(string path)
        {
            // For example, "12345 Smith.pdf" gives the stem "12345 Smith" and the number "12345".
            // A name with no space returns the whole stem. Trimming first keeps a leading space
            // from cutting the number off.
            string stem = System.IO.Path.GetFileNameWithoutExtension(path).Trim();
            int space = stem.IndexOf(' ');
            return space > 0 ? stem.Substring(0, space) : stem;
        }

        // the Wording tab: what the subject and the body of every email will say, with
        // the {ticket} shown where it will be filled in
        private System.Windows.Forms.Control CreateEmailWordingTab()
        {
            // Builds the Wording tab from the stored wording. Save, Undo and Back to the original
            // all work on the two text boxes, and a status label compares them against the last
            // saved values.
            string subject, body;
            LoadEmailWording(out subject, out body);

            var intro = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 50,
                Padding = new System.Windows.Forms.Padding(14, 12, 14, 0),
                Font = new System.Drawing.Font("Segoe UI", 10),
                Text = "The wording used for every email. Type {ticket} where the ticket"
                     + " number goes: each email gets its own ticket's number there.\r\n"
                     + "Press Save to keep it. It stays until you change it here again."
            };
            var subjectBox = new System.Windows.Forms.TextBox
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Text = subject,
                Font = new System.Drawing.Font("Segoe UI", 10.5f)
            };
            var bodyBox = new System.Windows.Forms.TextBox
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Multiline = true,
                ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                AcceptsReturn = true,
                Font = new System.Drawing.Font("Segoe UI", 10.5f),
                Text = body.Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            var preview = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 26,
                Padding = new System.Windows.Forms.Padding(14, 4, 14, 0),
                ForeColor = System.Drawing.Color.FromArgb(84, 110, 122),
                Font = new System.Drawing.Font("Segoe UI", 9.5f)
            };
            var status = new System.Windows.Forms.Label
            {
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 10),
                Margin = new System.Windows.Forms.Padding(8, 9, 8, 0)
            };

            Action showPreview = () =>
            {
                // Shows the subject as an email would get it, filled with a sample ticket number.
                preview.Text = "Example subject:  " + ForTicket(subjectBox.Text, "9306791922");
            };
            // what was last saved, so "changed" can be shown whatever is typed later on
            string savedSubject = subject;
            // The body baseline is taken from the box after line endings were normalized, so the
            // text does not count as changed just because of line endings.
            string savedBody = bodyBox.Text;
            Action showStatus = () =>
            {
                bool changed = subjectBox.Text != savedSubject || bodyBox.Text != savedBody;
                status.Text = changed ? "Changed - press Save to keep it." : "Saved.";
                status.ForeColor = changed
                    ? System.Drawing.Color.FromArgb(183, 28, 28)
                    : System.Drawing.Color.FromArgb(46, 125, 50);
            };
            // Only the subject feeds the preview; both boxes feed the status.
            subjectBox.TextChanged += (s, e) => { showPreview(); showStatus(); };
            bodyBox.TextChanged += (s, e) => showStatus();
            // Called once here so the preview and status are filled before any typing.
            showPreview();
            showStatus();

            var save = CreateActionButton("Save");
            save.BackColor = System.Drawing.Color.FromArgb(46, 125, 50);
            var undo = CreateActionButton("Undo changes");
            undo.BackColor = System.Drawing.Color.FromArgb(120, 134, 142);
            var restore = CreateActionButton("Back to the original wording");
            restore.BackColor = System.Drawing.Color.FromArgb(120, 134, 142);
            save.Size = new System.Drawing.Size(110, 34);
            undo.Size = new System.Drawing.Size(140, 34);
            restore.Size = new System.Drawing.Size(250, 34);
            foreach (var button in new[] { save, undo, restore })
            {
                button.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0);
            }

            var bottom = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Bottom,
                Height = 50,
                Padding = new System.Windows.Forms.Padding(14, 6, 14, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            bottom.Controls.Add(save);
            bottom.Controls.Add(undo);
            bottom.Controls.Add(restore);
            bottom.Controls.Add(status);

            undo.Click += (s, e) =>
            {
                // Setting the text fires TextChanged, which sets the status back to Saved.
                subjectBox.Text = savedSubject;
                bodyBox.Text = savedBody;
            };
            restore.Click += (s, e) =>
            {
                // This only fills the boxes; nothing is stored until Save, so until then the
                // status shows Changed whenever the text differs from what was saved.
                subjectBox.Text = DefaultEmailSubject;
                bodyBox.Text = DefaultEmailBody;
            };
            save.Click += (s, e) =>
            {
                // Text made only of whitespace counts as empty and is refused.
                if (subjectBox.Text.Trim().Length == 0 || bodyBox.Text.Trim().Length == 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "The subject and the body can't be empty.",
                        "Email wording", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }
                // each email carries its own ticket's number in {ticket}: a subject
                // without it would look the same for every ticket. Offered as a choice,
                // because it isn't wrong in itself.
                if (subjectBox.Text.IndexOf(TicketPlaceholder, StringComparison.Ordinal) < 0
                    && System.Windows.Forms.MessageBox.Show(
                        "The subject has no {ticket}, so it won't show the ticket number."
                        + "\r\n\r\nSave it like this anyway?",
                        "Email wording",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2)
                    != System.Windows.Forms.DialogResult.Yes)
                {
                    return;
                }
                try
                {
                    // The subject is trimmed at both ends, but the body only at the end so any
                    // leading indentation is kept. The boxes and baselines are updated only after
                    // the save succeeds; when it throws, both stay as they were and the status
                    // still says Changed.
                    SaveEmailWording(subjectBox.Text.Trim(), bodyBox.Text.TrimEnd());
                    subjectBox.Text = subjectBox.Text.Trim();
                    bodyBox.Text = bodyBox.Text.TrimEnd();
                    savedSubject = subjectBox.Text;
                    savedBody = bodyBox.Text;
                    showStatus();
                }
                catch (Exception ex) when (ex is System.IO.IOException
                    || ex is System.UnauthorizedAccessException || OBLEBEX.Data.DataError.Is(ex))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "The wording couldn't be saved:\r\n\r\n" + ex.Message,
                        "Email wording", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            };

            // Makes the bold section headings placed above the Subject and Body boxes.
            Func<string, System.Windows.Forms.Label> heading = (text) => new System.Windows.Forms.Label
            {
                Text = text,
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 26,
                Padding = new System.Windows.Forms.Padding(14, 6, 0, 0),
                Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold)
            };

            var subjectPanel = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 36,
                Padding = new System.Windows.Forms.Padding(14, 2, 14, 4)
            };
            subjectPanel.Controls.Add(subjectBox);
            var bodyPanel = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(14, 2, 14, 4)
            };
            bodyPanel.Controls.Add(bodyBox);

            var root = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColor = WorkspaceBackColor
            };
            // Fill goes in first, so that the edges are docked out of it in the reverse order
            root.Controls.Add(bodyPanel);
            // Docking the later-added controls first puts the button row at the bottom and stacks,
            // from the top down: the intro, the Subject heading, the subject box, the preview and
            // the Body heading, with the body filling the rest.
            root.Controls.Add(heading("Body"));
            root.Controls.Add(preview);
            root.Controls.Add(subjectPanel);
            root.Controls.Add(heading("Subject"));
            root.Controls.Add(intro);
            root.Controls.Add(bottom);
            return root;
        }

        /// <summary>
        /// Shows one page with three tabs, created by CreateTicketTab, CreateEmailSendTab and
        /// CreateEmailWordingTab, in that order.
        /// </summary>
        private void ShowTicketsPage()
        {
            var tabs = CreatePageTabs("Tickets");
            AddTab(tabs, "Tickets", CreateTicketTab);
            AddTab(tabs, "Send", CreateEmailSendTab);
            AddTab(tabs, "Wording", CreateEmailWordingTab);
            ShowPage(tabs);
        }
    }
}
