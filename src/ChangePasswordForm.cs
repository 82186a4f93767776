/*
 * Lays out a modal password-change dialog whose rows depend on whether the current password was
 * supplied. It checks the two new entries locally with Check and only then sends the change
 * through ServerConnection.ChangePassword. Success sets DialogResult to OK, which closes the
 * dialog. A server refusal arrives as RemoteDataException and is shown in the red message label,
 * leaving the dialog open for another try. Required mode centres on the screen and appears in the
 * taskbar, since it can show with no parent window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OBLEBEX.Remote;

namespace OBLEBEX {
    // Change this signed-in user's own password. After a reset, required = true asks for a new
    // password; when the current password is passed in, it is not asked for again.
    internal sealed class ChangePasswordForm : Form {
        private readonly ServerConnection connection;
        private readonly TextBox currentBox = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox newBox = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox repeatBox = new TextBox { UseSystemPasswordChar = true };

        private readonly Label message = new Label { AutoSize = false, ForeColor = Color.FromArgb(198, 40, 40) };

        public ChangePasswordForm(ServerConnection connection, string currentPassword, bool required) {
            this.connection = connection;
            Text = required ? "ObleBex - New Password" : "ObleBex - Change Password";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = required ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            ShowInTaskbar = required;
            MaximizeBox = false;
            MinimizeBox = false;
            // In required mode with the password supplied, only two rows are drawn, so the window
            // is made shorter.
            ClientSize = new Size(440, required && currentPassword != null ? 270 : 312);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;

            Label intro = new Label {
                AutoSize = false,
                Location = new Point(28, 18),
                Size = new Size(390, required ? 48 : 60),
                Text = required
                    ? "Your password was reset. Please choose your own new password (at least 8 characters)."
                    : "Type your current password, then the new one twice (at least 8 characters). You stay " +
                      "logged in here; on other computers you will need the new password."
            };
            Controls.Add(intro);

            // Rows are stacked 38 pixels apart starting at y, and each label sits 4 pixels lower
            // than its box. After three rows starting at 88, y is 88 + 3 × 38 = 202, which is
            // where the message label goes.
            int y = required ? 76 : 88;
            List<Tuple<string, TextBox>> rows = new List<Tuple<string, TextBox>>();
            // When a password is supplied, currentBox still holds it without being shown, so the
            // Save handler sends it without asking again.
            if (currentPassword == null) rows.Add(Tuple.Create("Current password", currentBox));
            else currentBox.Text = currentPassword;
            rows.Add(Tuple.Create("New password", newBox));
            rows.Add(Tuple.Create("Type it again", repeatBox));
            foreach (Tuple<string, TextBox> row in rows) {
                Controls.Add(new Label {
                    Text = row.Item1,
                    AutoSize = true,
                    Location = new Point(30, y + 4)
                });
                row.Item2.Location = new Point(170, y);
                row.Item2.Width = 174;
                Controls.Add(row.Item2);
                y += 38;
            }
            CheckBox show = PasswordToggle.Create(currentBox, newBox, repeatBox);
            // The toggle lines up with the first row actually shown, which is the new-password row
            // when the current one is hidden. It sits 30 pixels in from the right edge.
            show.Location = new Point(ClientSize.Width - 30 - show.Width, rows[0].Item2.Top - 1);
            Controls.Add(show);

            message.Location = new Point(30, y);
            message.Size = new Size(380, 40);
            Controls.Add(message);

            Button save = new Button { Text = "Save", Size = new Size(110, 34) };
            Button cancel = new Button { Text = "Cancel", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
            // Both buttons are right-aligned 50 pixels above the bottom. With a width of 440,
            // Cancel starts at 440 - 30 - 100 = 310, and Save starts at 310 - 10 - 110 = 190.
            save.Location = new Point(ClientSize.Width - 30 - cancel.Width - 10 - save.Width, ClientSize.Height - 50);
            cancel.Location = new Point(ClientSize.Width - 30 - cancel.Width, ClientSize.Height - 50);
            Controls.Add(save);
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
            // Focus goes to the first box the user has to fill. It is set on Shown because a
            // control that is not yet visible cannot take focus.
            Shown += delegate { (currentPassword == null ? currentBox : newBox).Focus(); };

            save.Click += delegate {
                // The local checks run first, so a short or mismatched entry never reaches the
                // server. Only RemoteDataException is caught here, so any other failure leaves
                // this handler.
                string problem = Check(newBox.Text, repeatBox.Text);
                if (problem != null) { message.Text = problem; return; }
                Cursor = Cursors.WaitCursor;
                try {
                    connection.ChangePassword(currentBox.Text, newBox.Text);
                    DialogResult = DialogResult.OK;
                } catch (RemoteDataException ex) {
                    message.Text = ex.Message;
                } finally {
                    Cursor = Cursors.Default;
                }
            };
        }

        // Null when the two entries are acceptable; otherwise what is wrong with them.
        internal static string Check(string newPassword, string repeated) {
            // Length counts string characters, so "abc" gets the length message, and two
            // 8-character entries that differ get the mismatch message. The length test comes
            // first, so a short pair that also differs reports only the length problem.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8) return "The new password must have at least 8 characters.";
            if (newPassword != repeated) return "The two new passwords are not the same.";
            return null;
        }
    }
}
