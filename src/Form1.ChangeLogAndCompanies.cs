/*
 * Builds two tabs of the back-office admin screen and the two modal dialogs those tabs open. The
 * change-log tab lets the user filter by dates, login and area, then fills a grid from
 * Server.ChangeLog. It loads once when the page first becomes visible, and again on each Show
 * click. The companies tab keeps the last Server.ListCompanies result in a local list and resolves
 * the clicked row back to its entry by the company code stored in the row Tag. Each button
 * confirms, calls the server and reloads the grid. Deleting needs the company code typed into
 * ConfirmDeleteCompany, and NewCompany reports whether a company was made so the tab can refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows.Forms;
using ZXing;
using OBLEBEX.Remote;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// All state for this page lives in locals captured by the lambdas below, not in form
        /// fields, so each call builds an independent page. The returned panel holds the filter bar
        /// and grid; nothing is loaded until it is first shown.
        /// </summary>
        private Control CreateChangeLogTab()
        {
            var page = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };

            var font = new Font("Segoe UI", 10);
            // The default range is the last seven days up to today. Both pickers are read through
            // .Date later, so any time part the user sets is ignored.
            var from = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = font, Width = 120, Margin = new Padding(0, 6, 8, 0), Value = DateTime.Today.AddDays(-7) };
            var to = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = font, Width = 120, Margin = new Padding(0, 6, 14, 0), Value = DateTime.Today };
            var who = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = font, Width = 200, Margin = new Padding(0, 6, 14, 0) };
            var what = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = font, Width = 180, Margin = new Padding(0, 6, 14, 0) };
            what.Items.Add("Everything");
            // "Everything" sits at index 0 ahead of the areas. That is why SelectedIndex > 0 is
            // used below to mean that a real area was picked.
            what.Items.AddRange(ChangeLogAreas);
            what.SelectedIndex = 0;
            var show = CreateActionButton("Show");
            show.Size = new Size(90, 32);
            show.Margin = new Padding(0, 4, 14, 0);
            var count = new Label { AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(35, 91, 150), Margin = new Padding(0, 10, 0, 0) };

            // Makes the bold caption labels for the filter bar; the top margin of 10 lines their
            // text up with the pickers and combo boxes.
            Func<string, Label> field = t => new Label { Text = t, AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(4, 10, 6, 0) };
            var filterBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(10, 4, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            // WrapContents is false, so controls stay on one row in exactly this left-to-right
            // order, with the result count last.
            filterBar.Controls.AddRange(new Control[] { field("From"), from, field("to"), to, field("Who"), who, field("What"), what, show, count });

            var grid = CreateGrid();
            // Automatic column sizing is turned off so the fixed widths below hold. Details fills
            // the remaining width and wraps, and AllCells row sizing makes rows tall enough for
            // the wrapped text.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.Columns.Add("When", "When");
            grid.Columns.Add("Who", "Who");
            grid.Columns.Add("What", "What");
            grid.Columns.Add("Record", "Number");
            grid.Columns.Add("Details", "Details");
            grid.Columns["When"].Width = 160;
            grid.Columns["Who"].Width = 140;
            grid.Columns["What"].Width = 260;
            grid.Columns["Record"].Width = 80;
            grid.Columns["Details"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["Details"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

            // Maps each label shown in the Who list back to the login's user name, because the
            // list shows display labels but the log query needs the user name.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Rebuilds the Who list from the server's logins and keeps the previous choice if that
            // label still exists. For example, if "Sam Lee (slee)" was picked and is still listed
            // it stays selected; if that login is gone the choice falls back to Everyone.
            Action fillWho = () => TryDbOperation("Load the logins", () =>
            {
                var keep = who.SelectedItem as string;
                who.Items.Clear();
                names.Clear();
                who.Items.Add("Everyone");
                foreach (StaffLogin login in Server.ListUsers())
                {
                    // A blank display name, or one equal to the user name, shows just the user
                    // name. Otherwise both are shown: DisplayName "Sam Lee" with UserName "slee"
                    // gives "Sam Lee (slee)".
                    var label = string.IsNullOrWhiteSpace(login.DisplayName) || login.DisplayName == login.UserName
                        ? login.UserName : login.DisplayName + " (" + login.UserName + ")";
                    names[label] = login.UserName;
                    who.Items.Add(label);
                }
                who.SelectedItem = keep != null && who.Items.Contains(keep) ? keep : "Everyone";
            });

            Action show_ = () => TryDbOperation("Load the change log", () =>
            {
                // Index 0 is Everyone, which passes null so no login filter applies. Any other
                // label is turned back into its user name through names.
                var userName = who.SelectedIndex > 0 ? names[(string)who.SelectedItem] : null;
                var area = what.SelectedIndex > 0 ? (string)what.SelectedItem : null;
                // The 1000 passed here is the row cap. The count text below tests the same
                // literal, so both must change together.
                var lines = Server.ChangeLog(from.Value.Date, to.Value.Date, userName, area, 1000);
                var culture = CultureInfo.GetCultureInfo("en-US");
                // Layout is suspended while the grid is cleared and refilled, so the rows are not
                // re-laid out after every single add.
                grid.SuspendLayout();
                grid.Rows.Clear();
                foreach (ChangeLogLine line in lines)
                {
                    // Times are stored in UTC and shown in local time. The fixed en-US culture
                    // keeps the month/day order and AM/PM the same whatever the machine's regional
                    // settings.
                    var row = grid.Rows.Add(
                        line.ChangedAtUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm:ss tt", culture),
                        string.IsNullOrWhiteSpace(line.DisplayName) ? line.UserName : line.DisplayName,
                        line.What,
                        line.RecordId.HasValue ? line.RecordId.Value.ToString(culture) : "",
                        line.Details ?? "");
                    // The What cell is coloured by the action code: "D" red, "I" green, and any
                    // other code blue.
                    grid.Rows[row].Cells["What"].Style.ForeColor =
                        line.Action == "D" ? Color.FromArgb(183, 28, 28) :
                        line.Action == "I" ? Color.FromArgb(46, 125, 50) : Color.FromArgb(35, 91, 150);
                }
                grid.ResumeLayout();
                // Getting exactly the cap back is taken to mean older rows were cut off, so the
                // text says so. Otherwise the count is shown with the plural handled: 1 gives "1
                // change", 0 gives "0 changes".
                count.Text = lines.Count == 1000
                    ? "The newest " + 1000 + " changes (narrow the dates to see older ones)"
                    : lines.Count + (lines.Count == 1 ? " change" : " changes");
            });

            // Logins are reloaded before the log so that logins added since the page opened can be
            // picked; the log query then uses the current filters.
            show.Click += (s, e) => { fillWho(); show_(); };
            // The grid is added before the filter bar because the control added last is docked
            // first. The bar therefore takes the top edge and the grid fills the rest.
            page.Controls.Add(grid);
            page.Controls.Add(filterBar);
            page.VisibleChanged += (s, e) =>
            {
                // After the first fillWho the list holds at least "Everyone", so this automatic
                // load runs only on the first showing; later refreshes come from the Show button.
                if (page.Visible && who.Items.Count == 0)
                {
                    fillWho();
                    show_();
                }
            };
            return page;
        }
        /// <summary>
        /// The grid shows one row per company. Every action button works on the selected row, asks
        /// for confirmation, calls the server, and reloads the grid on success.
        /// </summary>
        private Control CreateCompaniesTab()
        {
            var page = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            var grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Each pair is a column name and its header text.
            foreach (string[] column in new[]
                     {
                         new[] { "Code", "Company code" },
                         new[] { "Name", "Name" },
                         new[] { "Logins", "Logins" },
                         new[] { "Status", "Status" },
                         new[] { "LastLogin", "Last login" },
                         new[] { "Deletable", "May be deleted from" },
                         new[] { "Made", "Made" },
                         new[] { "RmcEmail", "ObleBex email" },
                         new[] { "Database", "Database" },
                     })
            {
                grid.Columns.Add(column[0], column[1]);
            }

            // Replaced on every load. The selected helper looks companies up in this list, so an
            // action always works with the values from the most recent load, not live server
            // state.
            var companies = new List<CompanyEntry>();
            // Turns a nullable UTC time into a local en-US day, such as "MM/dd/yyyy"; null gives
            // an empty string.
            Func<DateTime?, string> day = d => d.HasValue
                ? d.Value.ToLocalTime().ToString("MM/dd/yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US"))
                : "";
            var load = new Action(() => TryDbOperation("Load companies", () =>
            {
                companies = Server.ListCompanies();
                grid.Rows.Clear();
                foreach (CompanyEntry c in companies)
                {
                    // A switched-off company's status is built in parts. Off with a reason and
                    // archived gives "Off since <day> - <reason> - kept as a backup file"; an
                    // active company just gets "On".
                    var status = c.IsActive ? "On"
                        : "Off since " + day(c.ActiveChangedAtUtc)
                            + (string.IsNullOrEmpty(c.OffReason) ? "" : " - " + c.OffReason)
                            + (c.IsArchived ? " - kept as a backup file" : "");
                    // BusyWith (with "...") and then LastProblem are appended for active and
                    // switched-off companies alike.
                    if (!string.IsNullOrEmpty(c.BusyWith)) status += " - " + c.BusyWith + "...";
                    if (!string.IsNullOrEmpty(c.LastProblem)) status += " - " + c.LastProblem;
                    // The deletable column shows the protected text first. An active company
                    // leaves it blank; otherwise it shows the day from DeletableFromUtc, which is
                    // blank when that value is null.
                    var row = grid.Rows.Add(c.CompanyCode, c.Name, c.Users, status,
                        c.LastLoginAtUtc.HasValue ? day(c.LastLoginAtUtc) : "never",
                        c.IsProtected ? "never (runs this server)"
                            : c.IsActive ? ""
                            : day(c.DeletableFromUtc),
                        day(c.CreatedAtUtc),
                        c.AllowObleBexEmail ? "Allowed" : "Own email only",
                        c.DatabaseName);
                    // The code in Tag lets the selected helper find the entry again, whatever the
                    // grid's row order or cell text.
                    grid.Rows[row].Tag = c.CompanyCode;
                    if (!c.IsActive) grid.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
                }
                // Nothing stays selected after a reload, so the user has to click a company before
                // any action will run.
                grid.ClearSelection();
            }));
            // Prefers a selected row and falls back to the current cell's row. When neither
            // resolves to a loaded company it tells the user and returns null, and every handler
            // returns on null.
            Func<CompanyEntry> selected = () =>
            {
                var r = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow;
                var c = r != null && r.Tag is string ? companies.FirstOrDefault(x => x.CompanyCode == (string)r.Tag) : null;
                if (c == null)
                    MessageBox.Show(this, "Click a company in the list first.", "Companies", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return c;
            };

            // The colours group the buttons: green for create, grey for the two toggles, red for
            // delete.
            var makeCompany = CreateActionButton("New Company");
            makeCompany.BackColor = Color.FromArgb(46, 125, 50);
            var toggle = CreateActionButton("Switch Off / On");
            toggle.BackColor = Color.FromArgb(120, 134, 142);
            var reset = CreateActionButton("New Owner Password");
            var email = CreateActionButton("ObleBex Email On / Off");
            email.BackColor = Color.FromArgb(120, 134, 142);
            var remove = CreateActionButton("Delete Company");
            remove.BackColor = Color.FromArgb(183, 28, 28);
            makeCompany.Size = new Size(150, 34);
            toggle.Size = new Size(160, 34);
            reset.Size = new Size(190, 34);
            remove.Size = new Size(160, 34);
            email.Size = new Size(210, 34);

            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(10, 6, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            foreach (Button button in new[] { makeCompany, toggle, reset, email, remove })
            {
                button.Margin = new Padding(0, 2, 10, 0);
                bar.Controls.Add(button);
            }
            var info = new Label
            {
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(14, 4, 14, 0),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(60, 70, 76),
                Text = "Every rental company on this server. Each has its own database and files, and its own logins: the company code is typed at login. Only the super admin sees this tab. A switched-off company can't log in; nothing in it is deleted, and its owner is emailed. A company nobody logs in to for a year is switched off automatically. Switched back on within 30 days it is free; after that a reinstatement fee goes on its monthly bill, and it may be deleted: a final backup of it is kept for a year, then removed."
            };

            // NewCompany returns true only when the server actually made the company, so a
            // cancelled or failed dialog does not reload.
            makeCompany.Click += (s, e) => { if (NewCompany()) load(); };
            toggle.Click += (s, e) =>
            {
                var c = selected();
                if (c == null) return;
                // Late means the company is off and its last switch was more than 30 days ago.
                // Here it only adds the fee sentence and a warning icon to the question.
                var late = !c.IsActive && c.ActiveChangedAtUtc.HasValue
                           && DateTime.UtcNow > c.ActiveChangedAtUtc.Value.AddDays(30);
                var turnOn = !c.IsActive;
                var ask = turnOn
                    ? "Switch on the company " + c.CompanyCode + " (" + c.Name + ")?"
                        + (late ? "\r\n\r\nIt has been off since " + day(c.ActiveChangedAtUtc) + ", more than 30 days: the reinstatement fee goes on its monthly bill." : "")
                        + (c.IsArchived ? "\r\n\r\nIt is kept as a backup file: putting its database back takes a few minutes, then it switches on by itself." : "")
                    : "Switch off the company " + c.CompanyCode + " (" + c.Name + ")?"
                        + "\r\n\r\nNobody in it can log in, and anyone logged in is logged out at once. Its data stays."
                        + "\r\n\r\nIts owner is emailed: switched back on within 30 days it is free; after that a reinstatement fee goes on its monthly bill.";
                if (MessageBox.Show(this, ask, "Companies",
                        MessageBoxButtons.YesNo, late ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // Holds the text the server returns from the switch. It is shown to the user only
                // when it is not blank.
                string said = null;
                Cursor = Cursors.WaitCursor;
                // When TryDbOperation reports failure the handler returns without reloading. The
                // finally still restores the cursor on that early return.
                try { if (!TryDbOperation("Switch company", () => { said = Server.SetCompanyActive(c.CompanyCode, !c.IsActive); })) return; }
                finally { Cursor = Cursors.Default; }
                load();
                // c was read before the switch, so c.IsActive being true means the company has
                // just been switched off. An archived company reports "is being switched on"
                // because its database is put back first.
                if (!string.IsNullOrWhiteSpace(said))
                    MessageBox.Show(this, c.CompanyCode + " (" + c.Name + ") " + (c.IsActive ? "is switched off" : c.IsArchived ? "is being switched on" : "is switched on") + ".\r\n\r\n" + said, "Companies", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            reset.Click += (s, e) =>
            {
                var c = selected();
                if (c == null) return;
                if (MessageBox.Show(this,
                        "Give the owner of " + c.CompanyCode + " (" + c.Name + ") a new password?"
                        + "\r\n\r\nTheir old password stops working and they are logged out. The new one works once: they then choose their own."
                        + "\r\n\r\nNext you can email it to them as a welcome email (also to send the welcome email again).",
                        "New Owner Password", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Filled inside the server call. The owner login window opens only when
                // TryDbOperation reports success.
                OwnerLogin owner = null;
                if (TryDbOperation("New owner password", () => { owner = Server.NewOwnerLogin(c.CompanyCode, c.Name); }))
                    ShowOwnerLogin("New Owner Password", owner);
            };
            email.Click += (s, e) =>
            {
                var c = selected();
                if (c == null) return;
                var ask = c.AllowObleBexEmail
                    ? "Stop " + c.CompanyCode + " (" + c.Name + ") from sending through ObleBex's email?"
                        + "\r\n\r\nIt then sends only from its own email (Outlook)."
                    : "Let " + c.CompanyCode + " (" + c.Name + ") send its emails through ObleBex's email?"
                        + "\r\n\r\nIts drivers then get emails from \"" + c.Name + "\" <noreply@mailer.example>, with replies going to the company's own address."
                        + " Only for companies that ask for it; by default every company uses its own email.";
                if (MessageBox.Show(this, ask, "ObleBex Email",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Sends the opposite of the current flag, and reloads only on success so the grid
                // shows the new email setting.
                if (TryDbOperation("ObleBex email", () => Server.SetCompanyEmail(c.CompanyCode, !c.AllowObleBexEmail))) load();
            };
            remove.Click += (s, e) =>
            {
                var c = selected();
                if (c == null) return;
                // The checks are tried in order: protected, still active, then off but before
                // DeletableFromUtc. Each gives its own reason. Null means deleting may go ahead,
                // which includes an off company with no DeletableFromUtc.
                var whyNot = c.IsProtected ? c.CompanyCode + " can never be deleted: it runs this server."
                    : c.IsActive ? "Switch off " + c.CompanyCode + " first. It can be deleted once it has been off for 30 days."
                    : c.DeletableFromUtc.HasValue && DateTime.UtcNow < c.DeletableFromUtc.Value
                        ? c.CompanyCode + " has been off only since " + day(c.ActiveChangedAtUtc) + ". It can be deleted after it has been off for 30 days: from " + day(c.DeletableFromUtc) + "."
                        : null;
                if (whyNot != null)
                {
                    MessageBox.Show(this, whyNot, "Delete Company", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Stops unless the user typed the exact company code in the confirmation dialog.
                if (!ConfirmDeleteCompany(c)) return;
                Tuple<string, DateTime> done = null;
                Cursor = Cursors.WaitCursor;
                // The company code is passed twice. The result's Item1 is where the final backup
                // is kept and Item2 is the day it is kept until; both are used in the message
                // below.
                try { if (!TryDbOperation("Delete company", () => { done = Server.DeleteCompany(c.CompanyCode, c.CompanyCode); })) return; }
                finally { Cursor = Cursors.Default; }
                MessageBox.Show(this,
                    c.CompanyCode + " (" + c.Name + ") is deleted: its data, files and logins are gone."
                    + "\r\n\r\nA final backup (its database and a zip of its files) is kept until " + day(done.Item2) + " in\r\n"
                    + (done.Item1 != null && done.Item1.StartsWith("blob:") ? "Azure storage: " + done.Item1.Substring(5) : done.Item1)
                    + "\r\nThen it is removed automatically.",
                    "Delete Company", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads after the message so the deleted company drops out of the grid.
                load();
            };

            // Added so that the bar, added last, takes the top edge, the info label sits under it,
            // and the grid fills what is left.
            page.Controls.Add(grid);
            page.Controls.Add(info);
            page.Controls.Add(bar);
            load();
            return page;
        }

        /// <summary>
        /// Returns true only when the dialog closed with OK and the box still holds the exact
        /// company code.
        /// </summary>
        private bool ConfirmDeleteCompany(Remote.CompanyEntry company)
        {
            using (var dialog = new Form
            {
                Text = "Delete Company",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(540, 250),
                Font = new Font("Segoe UI", 10f),
                BackColor = WorkspaceBackColor,
            })
            {
                dialog.Controls.Add(new Label
                {
                    AutoSize = false,
                    Location = new Point(16, 14),
                    Size = new Size(508, 110),
                    Text = "Delete " + company.CompanyCode + " (" + company.Name + ") for good?\r\n\r\nAll its cars, drivers, leases, invoices, tickets and files, and its logins, are removed. A final backup is kept for one year, then removed too.\r\n\r\nTo delete it, type its company code:"
                });
                // Typed letters are forced to upper case, so lowercase typing can match a code.
                // NewCompany upper-cases codes the same way.
                var box = new TextBox { Location = new Point(16, 130), Width = 300, CharacterCasing = CharacterCasing.Upper };
                dialog.Controls.Add(box);
                var delete = new Button
                {
                    Text = "Delete for good",
                    Size = new Size(150, 34),
                    Location = new Point(264, 190),
                    Enabled = false,
                    BackColor = Color.FromArgb(183, 28, 28),
                    ForeColor = Color.White,
                    DialogResult = DialogResult.OK,
                };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(100, 34), Location = new Point(424, 190) };
                // The delete button is enabled only while the trimmed text equals the code
                // exactly, using a case-sensitive comparison.
                box.TextChanged += (s, e) => delete.Enabled = box.Text.Trim() == company.CompanyCode;
                dialog.Controls.Add(delete);
                dialog.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                // Clicking the delete button closes the dialog with OK through its DialogResult.
                // No AcceptButton is set, so pressing Enter does not trigger it. The code is
                // checked again after the dialog closes.
                return dialog.ShowDialog(this) == DialogResult.OK && box.Text.Trim() == company.CompanyCode;
            }
        }

        /// <summary>
        /// Shows the form for a new company and returns true only when the server created it. It
        /// also handles the chosen way of sending the welcome email.
        /// </summary>
        private bool NewCompany()
        {
            using (var dialog = new Form
            {
                Text = "New Company",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(560, 420),
                Font = new Font("Segoe UI", 10f),
                BackColor = WorkspaceBackColor,
            })
            {
                // y is the running vertical position. Each add call puts a label and a box on one
                // row and then moves y down 36 pixels.
                var y = 16;
                Func<string, TextBox, TextBox> add = (text, box) =>
                {
                    dialog.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(16, y + 3) });
                    box.Location = new Point(200, y);
                    box.Width = 340;
                    dialog.Controls.Add(box);
                    y += 36;
                    return box;
                };
                // MaxLength 30 matches the upper limit that the Make Company check enforces.
                var code = add("Company code", new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 30 });
                var name = add("Company name", new TextBox());
                var owner = add("Owner's user name", new TextBox { Text = "owner" });
                var ownerName = add("Owner's name", new TextBox());
                var ownerEmail = add("Owner's email", new TextBox());

                dialog.Controls.Add(new Label
                {
                    Text = "Welcome email (company code, user name, one-time password):",
                    AutoSize = true,
                    Location = new Point(16, y + 4),
                });
                y += 30;
                // The three radio buttons share the dialog as their container, so they form one
                // group and only one can be checked. Sending now is the default.
                var sendNow = new RadioButton
                {
                    Text = "Send it now from welcome@mailer.example (replies come to you)",
                    AutoSize = true,
                    Location = new Point(30, y),
                    Checked = true,
                };
                y += 28;
                var sendOutlook = new RadioButton
                {
                    Text = "Open it in Outlook (you send it from your own email)",
                    AutoSize = true,
                    Location = new Point(30, y),
                };
                y += 28;
                var sendLater = new RadioButton
                {
                    Text = "Don't send (you give the details yourself)",
                    AutoSize = true,
                    Location = new Point(30, y),
                };
                y += 34;
                dialog.Controls.AddRange(new Control[] { sendNow, sendOutlook, sendLater });

                dialog.Controls.Add(new Label
                {
                    AutoSize = false,
                    Location = new Point(16, y),
                    Size = new Size(528, 44),
                    ForeColor = Color.FromArgb(60, 70, 76),
                    Text = "The company code is typed at login: 2 to 30 letters or digits, e.g. GLOBAL. The company gets its own empty database. The one-time password is also shown once; at their first login the owner chooses their own."
                });
                y += 52;

                var make = new Button
                {
                    Text = "Make Company",
                    Size = new Size(140, 34),
                    Location = new Point(294, y),
                };
                var cancel = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Size = new Size(100, 34),
                    Location = new Point(444, y),
                };
                dialog.Controls.Add(make);
                dialog.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                // The dialog's height is set from the final y, so it fits the rows placed above.
                dialog.ClientSize = new Size(560, y + 50);

                // Set only after the server call succeeds, and returned once ShowDialog ends.
                bool made = false;
                // The Make button has no DialogResult, so the dialog stays open after a validation
                // message or a failed server call and the user can correct the fields.
                make.Click += (s, e) =>
                {
                    var companyCode = code.Text.Trim();
                    var companyName = name.Text.Trim();
                    var ownerUser = owner.Text.Trim();
                    var theirEmail = ownerEmail.Text.Trim();
                    // The first rule that fails is the one reported. For example, "A1!" fails the
                    // letters-or-digits check and "G" fails the length check. An email is
                    // optional, but when one is given it must look like an address, and it is
                    // required when sending now.
                    var whyNot = companyCode.Length < 2 || companyCode.Length > 30 || !companyCode.All(char.IsLetterOrDigit)
                        ? "The company code must be 2 to 30 letters or digits."
                        : companyName.Length == 0 ? "Please type the company name."
                        : ownerUser.Length == 0 ? "Please type the owner's user name."
                        : theirEmail.Length > 0 && !LooksLikeEmail(theirEmail) ? "The owner's email address doesn't look right."
                        : sendNow.Checked && theirEmail.Length == 0 ? "Type the owner's email address to send the welcome email (or choose another way)."
                        : null;
                    if (whyNot != null)
                    {
                        MessageBox.Show(dialog, whyNot, "New Company", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Remote.OwnerLogin result = null;
                    dialog.Cursor = Cursors.WaitCursor;
                    // The button is disabled during the server call so a second click cannot start
                    // another create. The finally enables it again on success or failure.
                    make.Enabled = false;
                    try
                    {
                        if (!TryDbOperation("Make company", () =>
                            result = Server.CreateCompany(companyCode, companyName, ownerUser, ownerName.Text.Trim(),
                                theirEmail.Length == 0 ? null : theirEmail, sendNow.Checked)))
                            return;
                    }
                    finally { dialog.Cursor = Cursors.Default; make.Enabled = true; }
                    made = true;
                    // The dialog is hidden before Outlook and the owner login window open, so they
                    // do not stack over it. Close then ends ShowDialog, and made has already been
                    // set to true.
                    dialog.Hide();
                    if (sendOutlook.Checked)
                        OutlookMail.Open(theirEmail, result.WelcomeSubject, result.WelcomeText, null);
                    ShowOwnerLogin("New Company", result);
                    dialog.Close();
                };

                dialog.ShowDialog(this);
                return made;
            }
        }
    }
}
