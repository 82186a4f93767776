/*
 * Builds the owner's Users page for adding, changing, resetting and switching off staff logins,
 * working through the Server calls ListUsers, AddUser, UpdateUser and ResetPassword.
 * CreateUsersTab keeps one login list that its load action refreshes and that every button reads
 * through the selected helper. Each button either opens one of the two modal dialogs below or asks
 * a yes/no question, then calls Server inside TryDbOperation. It reloads the grid only when that
 * call reports success. EditLogin and AskNewPassword lay out their dialogs in code and report back
 * only once the input has passed their checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Remote;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        //  USERS tab - who may log in and what they may do.

        private Control CreateUsersTab()
        {
            var root = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            var grid = CreateGrid();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Each pair is a column key and a header, and the keys name the columns.
            foreach (string[] col in new[] { new[] { "UserName", "User name" }, new[] { "FullName", "Name" },
                                             new[] { "Email", "Email" }, new[] { "Role", "Role" },
                                             new[] { "Pages", "Pages" }, new[] { "Delete", "May delete" },
                                             new[] { "Active", "Login" }, new[] { "LastLogin", "Last login" } })
                grid.Columns.Add(col[0], col[1]);
            // Page lists can be long, so the Pages column wraps instead of stretching the grid
            // sideways.
            grid.Columns["Pages"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            // The load action replaces this list and the selected helper reads it, so both always
            // see the latest server result rather than the list as it was when the tab was built.
            var users = new List<StaffLogin>();
            // The grid is cleared and rebuilt from the server each time, so rows never carry stale
            // data after an add, change, reset or switch.
            Action load = () => TryDbOperation("Load logins", () =>
            {
                users = Server.ListUsers();
                grid.Rows.Clear();
                foreach (var u in users)
                {
                    // The Login text is picked in a fixed order: a switched-off login shows only
                    // that, even if it is also locked or must change its password.
                    int row = grid.Rows.Add(u.UserName, u.DisplayName, u.Email ?? "",
                        u.IsOwner ? "Owner" : "Staff",
                        u.IsOwner ? "All pages" : PageRights.Describe(u.Pages),
                        u.CanDelete ? "Yes" : "No",
                        !u.IsActive ? "Switched off"
                            : u.IsLocked ? "Locked (too many wrong passwords; Reset Password unlocks)"
                            : u.MustChangePassword ? "On (new password at next login)" : "On",
                        u.LastLoginUtc.HasValue ? u.LastLoginUtc.Value.ToLocalTime()
                            .ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US")) : "never");
                    // The row remembers the user name, and the selected helper uses it to find the
                    // login again, so sorting the grid cannot mismatch row and login.
                    grid.Rows[row].Tag = u.UserName;
                    if (!u.IsActive)
                        grid.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
                }
                // Nothing starts selected, so a button pressed before a click gets no login and
                // shows the hint instead.
                grid.ClearSelection();
            });

            // Returns the login for the highlighted row, or null after telling the user to pick
            // one, so callers only need a null check.
            Func<StaffLogin> selected = () =>
            {
                // Falls back to the current cell's row when no full row is selected.
                var row = grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? grid.CurrentRow;
                // The match on user name is exact and case-sensitive; a row without a string tag
                // gives null.
                var u = row != null && row.Tag is string
                    ? users.FirstOrDefault(x => x.UserName == (string)row.Tag) : null;
                if (u == null)
                    MessageBox.Show(this, "Click a login in the list first.", "Users",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return u;
            };

            var bAdd = CreateActionButton("Add Login");
            bAdd.BackColor = Color.FromArgb(46, 125, 50);
            var bEdit = CreateActionButton("Change");
            var bReset = CreateActionButton("Reset Password");
            var bSwitch = CreateActionButton("Switch Off / On");
            bSwitch.BackColor = Color.FromArgb(120, 134, 142);
            bAdd.Size = new Size(130, 34);
            bEdit.Size = new Size(110, 34);
            bReset.Size = new Size(160, 34);
            bSwitch.Size = new Size(160, 34);
            var listButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(10, 6, 10, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            foreach (var button in new[] { bAdd, bEdit, bReset, bSwitch })
            {
                button.Margin = new Padding(0, 2, 10, 0);
                listButtons.Controls.Add(button);
            }
            var hint = new Label
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(14, 4, 14, 0),
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(60, 70, 76),
                Text = "Each person gets their own login. Staff see only the pages ticked for them, and can delete only if " +
                       "allowed. Logins are switched off, not deleted, so the change log keeps their name. Page changes"
                       + " show at their next login; the delete right and switching off count at once."
            };

            // New logins start switched on with every staff page except Settings ticked, and the
            // dialog lets the owner change that before saving.
            bAdd.Click += (s, e) =>
            {
                var u = new StaffLogin
                {
                    IsActive = true,
                    Pages = StaffPages().Where(p => p != "Settings").ToList()
                };
                // The grid is reloaded only when the dialog reports a saved login, so cancelling
                // leaves it as it was.
                if (EditLogin(u, true)) load();
            };
            bEdit.Click += (s, e) => { var u = selected(); if (u != null && EditLogin(u, false)) load(); };
            // Header double-clicks have row index -1 and are ignored.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) bEdit.PerformClick(); };

            bReset.Click += (s, e) =>
            {
                var u = selected();
                if (u == null) return;
                string password;
                bool mustChange, emailIt;
                // Nothing is sent to the server unless the dialog returns with a password that
                // passed its checks.
                if (!AskNewPassword(u, out password, out mustChange, out emailIt)) return;
                string emailedTo = null;
                // ResetPassword returns the address it emailed, or null when it sent nothing, and
                // that return value decides the message.
                if (TryDbOperation("Reset password", () =>
                    emailedTo = Server.ResetPassword(u.UserName, password, mustChange, emailIt)))
                {
                    load();
                    // Three cases: emailed gives the address; asked to email but got null gives
                    // Server.EmailProblem and a warning icon; not asked adds nothing.
                    string note = emailedTo != null ? "\r\n\r\nThe new password was emailed to " + emailedTo + "."
                        : emailIt ? "\r\n\r\nThe email could NOT be sent: " + Server.EmailProblem
                            + "\r\nGive them the password yourself." : "";
                    MessageBox.Show(this, "The password for " + u.UserName + " is set."
                        + (mustChange ? " They choose their own at the next login." : "") + note, "Reset Password",
                        MessageBoxButtons.OK, emailIt && emailedTo == null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
            };

            bSwitch.Click += (s, e) =>
            {
                var u = selected();
                if (u == null) return;
                // Only switching off explains what happens next; switching on just asks yes or no.
                if (MessageBox.Show(this, (u.IsActive ? "Switch off" : "Switch on") + " the login " + u.UserName + "?"
                        + (u.IsActive ? "\r\n\r\nThey can't log in any more, and are logged out at once. Their changes"
                            + " stay in the change log." : ""), "Users",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The flip is made on the object Copy returns, not on u, and UpdateUser sends it;
                // load then rereads everything from the server.
                var changed = u.Copy();
                changed.IsActive = !u.IsActive;
                if (TryDbOperation("Change login", () => Server.UpdateUser(changed))) load();
            };

            // WinForms docks the last-added control first, so the buttons take the top edge, the
            // hint sits under them and the grid fills the rest; changing this order moves the
            // layout.
            root.Controls.Add(grid);
            root.Controls.Add(hint);
            root.Controls.Add(listButtons);
            load();
            return root;
        }

        /// <summary>
        /// Shows the add or change dialog and returns true only after the server accepted the save;
        /// adding also asks for the first password.
        /// </summary>
        private bool EditLogin(StaffLogin user, bool adding)
        {
            using (var dialog = new Form
            {
                Text = (adding ? "Add Login" : "Change Login - " + user.UserName),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(560, 560),
                Font = new Font("Segoe UI", 10),
                BackColor = WorkspaceBackColor
            })
            {
                // y is the running top of the next row, and each block adds its height after
                // placing its controls.
                int y = 16;
                // The label reads y when it is called, not when this lambda is made, so each label
                // must be made before y moves on.
                Func<string, Label> label = text => new Label { Text = text, AutoSize = true, Location = new Point(16, y + 3) };

                // When changing a login the user name is read-only, since UpdateUser gets the
                // login by the copied name.
                var nameBox = new TextBox { Location = new Point(170, y), Width = 220, Text = user.UserName ?? "", ReadOnly = !adding };
                dialog.Controls.Add(label("User name"));
                dialog.Controls.Add(nameBox);
                y += 36;

                var fullBox = new TextBox { Location = new Point(170, y), Width = 360, Text = user.DisplayName ?? "" };
                dialog.Controls.Add(label("Name"));
                dialog.Controls.Add(fullBox);
                y += 36;

                var emailBox = new TextBox { Location = new Point(170, y), Width = 360, Text = user.Email ?? "" };
                dialog.Controls.Add(label("Email"));
                dialog.Controls.Add(emailBox);
                y += 36;
                new ToolTip().SetToolTip(emailBox, "Where Forgot password and new passwords are emailed. Leave empty for none.");

                TextBox passwordBox = null, confirmBox = null;
                CheckBox mustBox = null;
                // Password fields appear only when adding; an existing login's password is changed
                // with Reset Password.
                if (adding)
                {
                    passwordBox = new TextBox { Location = new Point(170, y), Width = 220, UseSystemPasswordChar = true };
                    dialog.Controls.Add(label("Password"));
                    dialog.Controls.Add(passwordBox);
                    y += 36;
                    confirmBox = new TextBox { Location = new Point(170, y), Width = 220, UseSystemPasswordChar = true };
                    dialog.Controls.Add(label("Password again"));
                    dialog.Controls.Add(confirmBox);
                    y += 34;
                    mustBox = new CheckBox
                    {
                        Text = "They choose their own password at the first login",
                        AutoSize = true,
                        Location = new Point(170, y),
                        Checked = true
                    };
                    dialog.Controls.Add(mustBox);
                    y += 34;
                }

                var ownerBox = new CheckBox { Text = "Owner (all pages, may delete, manages logins)", AutoSize = true, Location = new Point(16, y), Checked = user.IsOwner };
                dialog.Controls.Add(ownerBox);
                y += 32;
                var deleteBox = new CheckBox { Text = "May delete (leases, invoices, account entries, repairs...)", AutoSize = true, Location = new Point(16, y), Checked = user.CanDelete };
                dialog.Controls.Add(deleteBox);
                y += 34;

                dialog.Controls.Add(new Label
                {
                    Text = "Pages they may open:",
                    AutoSize = true,
                    Location = new Point(16, y),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                });
                y += 26;
                var pages = new CheckedListBox
                {
                    Location = new Point(16, y),
                    Size = new Size(528, 110),
                    CheckOnClick = true,
                    MultiColumn = true,
                    ColumnWidth = 170
                };
                var narrowDetails = new List<string>();
                foreach (var page in StaffPages())
                {
                    // Owners always get every page fully ticked; for staff, a page where only some
                    // tabs are allowed gets the grey Indeterminate state and a line in the note
                    // below.
                    var tabs = user.IsOwner ? new List<string>() : PageRights.SingleTabs(user.Pages, page);
                    if (tabs.Count > 0) narrowDetails.Add(page + ": only " + string.Join(", ", tabs) + ".");
                    pages.Items.Add(page, tabs.Count > 0 ? CheckState.Indeterminate
                        : user.IsOwner || PageRights.MayOpenPage(user.Pages, page) ? CheckState.Checked : CheckState.Unchecked);
                }
                // A click on a grey tick turns it into a full tick rather than clearing it,
                // matching the note's promise.
                pages.ItemCheck += (s, e) =>
                {
                    if (e.CurrentValue == CheckState.Indeterminate) e.NewValue = CheckState.Checked;  // click gives the whole page
                };
                dialog.Controls.Add(pages);
                y += 118;
                if (narrowDetails.Count > 0)
                {
                    var detail = new Label
                    {
                        Location = new Point(16, y),
                        AutoSize = true,
                        MaximumSize = new Size(528, 0),
                        Font = new Font("Segoe UI", 9),
                        ForeColor = Color.FromArgb(60, 70, 76),
                        Text = "A grey tick means they see only a part of that page. Click it to give the whole page.\r\n"
                            + string.Join("\r\n", narrowDetails)
                    };
                    dialog.Controls.Add(detail);
                    y += detail.PreferredHeight + 8;
                }

                // An owner has every right, so the page list and delete box are greyed out while
                // Owner is ticked; the call below sets the starting state.
                Action owner = () => pages.Enabled = deleteBox.Enabled = !ownerBox.Checked;
                ownerBox.CheckedChanged += (s, e) => owner();
                owner();

                var save = new Button { Text = "Save", Size = new Size(100, 34), Location = new Point(334, y + 8) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(100, 34), Location = new Point(444, y + 8) };
                dialog.Controls.Add(save);
                dialog.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                // The dialog height follows y, so it grows by the height of the grey-tick note
                // when that note is shown.
                dialog.ClientSize = new Size(560, y + 56);

                // The dialog is closed by code rather than by a dialog result, so this flag
                // carries success back to the caller.
                bool saved = false;
                save.Click += (s, e) =>
                {
                    // Edits are made on the object Copy returns, not on the passed user, whose
                    // Pages field is still read below to rebuild narrowed pages.
                    var changed = user.Copy();
                    changed.UserName = nameBox.Text.Trim();
                    changed.DisplayName = fullBox.Text.Trim();
                    changed.Email = emailBox.Text.Trim().Length == 0 ? null : emailBox.Text.Trim();
                    changed.IsOwner = ownerBox.Checked;
                    // An owner may always delete, whatever the greyed-out box shows.
                    changed.CanDelete = ownerBox.Checked || deleteBox.Checked;
                    // Owners store null pages; staff store a list where a full tick adds the page
                    // name and a grey tick adds one "Page > tab" entry per tab already held, e.g.
                    // a page P narrowed to tabs A and B gives "P > A" and "P > B".
                    changed.Pages = ownerBox.Checked ? null :
                        Enumerable.Range(0, pages.Items.Count).SelectMany(i =>
                        {
                            string pageName = (string)pages.Items[i];
                            switch (pages.GetItemCheckState(i))
                            {
                                case CheckState.Indeterminate:   // a narrowed page: keep each tab they have
                                    return PageRights.SingleTabs(user.Pages, pageName).Select(tab => pageName + " > " + tab);
                                case CheckState.Checked: return new[] { pageName };
                                default: return Enumerable.Empty<string>();
                            }
                        }).ToList();

                    if (adding)
                    {
                        // Only new logins are checked for a user name and password here;
                        // ChangePasswordForm.Check returns null when the two entries are
                        // acceptable.
                        string problem = changed.UserName.Length == 0 ? "Please type a user name."
                            : ChangePasswordForm.Check(passwordBox.Text, confirmBox.Text);
                        if (problem != null)
                        {
                            MessageBox.Show(dialog, problem, "Add Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    // A blank email has already become null above, so only a typed address is
                    // checked.
                    if (changed.Email != null && !LooksLikeEmail(changed.Email))
                    {
                        MessageBox.Show(dialog, "The email address doesn't look right: " + changed.Email,
                            dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Staff with no pages are allowed, but only after an explicit yes.
                    if (!changed.IsOwner && changed.Pages.Count == 0 &&
                        MessageBox.Show(dialog, "No pages are ticked: this login will only see the Home page. Save anyway?",
                            "Users", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                    bool done = adding
                        ? TryDbOperation("Add login", () => Server.AddUser(changed, passwordBox.Text, mustBox.Checked))
                        : TryDbOperation("Change login", () => Server.UpdateUser(changed));
                    // A failed server call leaves the dialog open with the typed values, so the
                    // owner can retry or cancel.
                    if (!done) return;
                    saved = true;
                    dialog.Close();
                };

                dialog.ShowDialog(this);
                return saved;
            }
        }

        //  New password for a login (the old password need not be known).
        private bool AskNewPassword(StaffLogin user, out string password, out bool mustChange, out bool emailIt)
        {
            password = null;
            mustChange = true;
            emailIt = false;
            using (var dialog = new Form
            {
                Text = "Reset Password - " + user.UserName,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(560, 210),
                Font = new Font("Segoe UI", 10)
            })
            {
                // The owner's own login is matched without regard to case, so both a forced change
                // and the email start off for it.
                bool onMyOwnLogin = string.Equals(user.UserName, Server.User.UserName, StringComparison.OrdinalIgnoreCase);
                var first = new TextBox { Location = new Point(170, 16), Width = 280, UseSystemPasswordChar = true };
                var second = new TextBox { Location = new Point(170, 52), Width = 280, UseSystemPasswordChar = true };
                var must = new CheckBox
                {
                    Text = "They choose their own password at the next login",
                    AutoSize = true,
                    Location = new Point(16, 92),
                    Checked = !onMyOwnLogin           // your own login is yours to change
                };
                // Sending needs an address; without one the box is greyed out but still explains
                // how to add it.
                bool hasEmail = !string.IsNullOrWhiteSpace(user.Email);
                var sendBox = new CheckBox
                {
                    AutoSize = true,
                    Location = new Point(16, 122),
                    Enabled = hasEmail && !onMyOwnLogin,
                    Checked = hasEmail && !onMyOwnLogin,
                    Text = hasEmail ? "Email the new password to them (" + user.Email + ")"
                        : "Email it to them (no email address: add it with Change)"
                };
                var save = new Button { Text = "Save", Location = new Point(330, 160), Size = new Size(100, 34) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(440, 160), Size = new Size(100, 34) };
                dialog.Controls.AddRange(new Control[]
                {
                    new Label { Text = "New password", AutoSize = true, Location = new Point(16, 19) }, first,
                    new Label { Text = "Password again", AutoSize = true, Location = new Point(16, 55) }, second,
                    must, sendBox, save, cancel
                });
                // Enter runs the same Save checks as clicking, and Escape cancels.
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;

                save.Click += (s, e) =>
                {
                    // On a bad password the dialog stays open; only a good one sets OK, which
                    // closes the modal dialog.
                    string error = ChangePasswordForm.Check(first.Text, second.Text);
                    if (error != null)
                    {
                        MessageBox.Show(dialog, error, "Reset Password", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                };
                // The out values are filled from the controls only after OK, so a cancel returns
                // false with the defaults.
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                password = first.Text;
                mustChange = must.Checked;
                emailIt = sendBox.Checked;
                return true;
            }
        }
    }
}
