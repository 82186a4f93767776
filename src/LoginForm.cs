/*
 * Runs sign-in for the program. Ask first tries to resume a session kept on this computer;
 * otherwise it shows this dialog in a loop until a login succeeds or the user cancels. The dialog
 * calls ServerConnection.LogInWith, keeps the connection and the typed password, and closes with
 * OK. Ask then forces a password change when the server requires one, logging out and starting
 * over if the change is declined, and only after that stores or clears the kept session. A second,
 * smaller dialog asks the server to email a temporary password and copies its fields back into the
 * login form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using OBLEBEX.Remote;

namespace OBLEBEX
{
    /// <summary>
    /// Asks for a company code, user name and password and logs in to the server.
    /// </summary>
    internal sealed class LoginForm : Form
    {
        /// <summary>
        /// Typed letters become upper case, so the company code is sent the same way however it is
        /// typed.
        /// </summary>
        private readonly TextBox companyBox = new TextBox { CharacterCasing = CharacterCasing.Upper };
        private readonly TextBox userBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox { UseSystemPasswordChar = true };
        private readonly CheckBox keepBox = new CheckBox { Text = "Keep me logged in on this computer (until I log out)", AutoSize = true };
        private readonly Label message = new Label { AutoSize = false, ForeColor = Color.FromArgb(198, 40, 40) };
        private readonly Button logInButton = new Button { Text = "Log In", Size = new Size(110, 34) };

        /// <summary>
        /// Passed unchanged to every server call made from this form.
        /// </summary>
        private readonly string serverAddress;

        /// <summary>Set once the login has succeeded.</summary>
        public ServerConnection Connection { get; private set; }

        /// <summary>The password as it was typed (handed on to the password change form).</summary>
        public string TypedPassword { get; private set; }

        /// <summary>
        /// Lays out a fixed 430 by 330 dialog by hand, fills in the remembered company code and
        /// user name, and wires up Log In and Forgot password.
        /// </summary>
        public LoginForm(string serverAddress)
        {
            this.serverAddress = serverAddress;
            Text = "ObleBex - Log In";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(430, 330);
            Font = new Font("Segoe UI", 10f);
            BackColor = Color.White;

            var title = new Label { Text = "ObleBex", Font = new Font("Segoe UI Semibold", 18f), AutoSize = true, Location = new Point(28, 18) };
            var subtitle = new Label { Text = "Log in with your company code, user name and password.", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(30, 58) };
            Controls.Add(title);
            Controls.Add(subtitle);

            int y = 96;
            // Three label-and-box rows 38 pixels apart starting at y 96, so the boxes sit at 96,
            // 134 and 172 and y ends at 210 for the check box.
            foreach (var row in new[] { Tuple.Create("Company code", (Control)companyBox), Tuple.Create("User name", (Control)userBox), Tuple.Create("Password", (Control)passwordBox) })
            {
                Controls.Add(new Label { Text = row.Item1, AutoSize = true, Location = new Point(30, y + 4) });
                row.Item2.Location = new Point(150, y);
                row.Item2.Width = 245;
                Controls.Add(row.Item2);
                y += 38;
            }

            // The boxes end at x 395 (150 + 245); the narrower password box leaves room for the
            // toggle, whose right edge is set at 395 to line up with the boxes above.
            passwordBox.Width = 179;                                         // the eye is tucked in at its end
            var eye = PasswordToggle.Create(new[] { passwordBox });
            eye.Location = new Point(395 - eye.Width, passwordBox.Top - 1);
            Controls.Add(eye);

            keepBox.Location = new Point(28, y - 2);
            Controls.Add(keepBox);
            new ToolTip().SetToolTip(keepBox, "Next time the program opens without asking for the password, until you click Log Out.\r\nOnly on this computer and Windows account. Don't tick it on a shared computer.");

            y += 30;
            message.Location = new Point(30, y);
            message.Size = new Size(370, 40);
            Controls.Add(message);

            var cancelButton = new Button { Text = "Cancel", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
            // The buttons are right-aligned with a 30-pixel margin and a 10-pixel gap: Log In at x
            // 180, Cancel at 300, both at y 280.
            logInButton.Location = new Point(ClientSize.Width - 30 - cancelButton.Width - 10 - logInButton.Width, ClientSize.Height - 50);
            cancelButton.Location = new Point(ClientSize.Width - 30 - cancelButton.Width, ClientSize.Height - 50);
            Controls.Add(logInButton);
            Controls.Add(cancelButton);
            // Enter triggers Log In, and Esc closes the dialog with Cancel, which Ask treats as
            // giving up.
            AcceptButton = logInButton;
            CancelButton = cancelButton;

            var forgot = new LinkLabel { Text = "Forgot password?", AutoSize = true, Location = new Point(30, ClientSize.Height - 42) };
            forgot.LinkClicked += (s, e) => AskTemporaryPassword();
            Controls.Add(forgot);

            // remember the last company code and user name, since those don't change day to day
            var remembered = LoginMemory.Load();
            companyBox.Text = remembered.Item1;
            userBox.Text = remembered.Item2;

            // Focus goes to the first empty field of company code and user name, or else to the
            // password.
            Shown += delegate { (companyBox.Text.Length == 0 ? (Control)companyBox : userBox.Text.Length == 0 ? (Control)userBox : passwordBox).Focus(); };
            logInButton.Click += delegate { LogIn(); };
        }

        /// <summary>A short line of explanation above the fields (e.g. why the last login didn't stick).</summary>
        public void ShowNote(string text)
        {
            // Uses the message line, so the note takes that line's current colour.
            message.Text = text;
        }

        /// <summary>
        /// Asks the server to email a temporary password for a company code and user name; once asked,
        /// those are filled in on the login form.
        /// </summary>
        private void AskTemporaryPassword()
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Forgot Password";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = dialog.MaximizeBox = dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(440, 300);
                dialog.Font = Font;
                dialog.BackColor = Color.White;

                dialog.Controls.Add(new Label
                {
                    AutoSize = false,
                    Location = new Point(24, 16),
                    Size = new Size(392, 62),
                    Text = "We email a temporary password to the address saved for your login. It works once, within 30 minutes; then you choose your own. Your current password keeps working.",
                });

                // Starts from what is typed on the login form, trimmed.
                TextBox company = new TextBox { CharacterCasing = CharacterCasing.Upper, Location = new Point(150, 86), Width = 260, Text = companyBox.Text.Trim() };
                TextBox user = new TextBox { Location = new Point(150, 124), Width = 260, Text = userBox.Text.Trim() };
                dialog.Controls.Add(new Label { Text = "Company code", AutoSize = true, Location = new Point(24, 90) });
                dialog.Controls.Add(company);
                dialog.Controls.Add(new Label { Text = "User name", AutoSize = true, Location = new Point(24, 128) });
                dialog.Controls.Add(user);

                Label answer = new Label { AutoSize = false, Location = new Point(24, 162), Size = new Size(392, 76), ForeColor = Color.FromArgb(35, 91, 150) };
                dialog.Controls.Add(answer);

                Button send = new Button { Text = "Email me", Size = new Size(120, 34), Location = new Point(196, 250) };
                Button close = new Button { Text = "Cancel", Size = new Size(100, 34), Location = new Point(320, 250), DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(send);
                dialog.Controls.Add(close);
                dialog.AcceptButton = send;
                dialog.CancelButton = close;

                // Set only after the server accepts a request; it decides whether the login form
                // is updated afterwards.
                bool asked = false;
                send.Click += delegate
                {
                    // Both fields are required; nothing is sent otherwise.
                    if (company.Text.Trim().Length == 0 || user.Text.Trim().Length == 0)
                    {
                        answer.ForeColor = Color.FromArgb(198, 40, 40);
                        answer.Text = "Please fill in the company code and user name.";
                        return;
                    }

                    dialog.Cursor = Cursors.WaitCursor;
                    // Disabled during the call so a second click cannot send a second request;
                    // after success it stays disabled.
                    send.Enabled = false;
                    try
                    {
                        answer.ForeColor = Color.FromArgb(35, 91, 150);
                        // The server's own reply is shown as it comes.
                        answer.Text = ServerConnection.ForgotPassword(serverAddress, company.Text.Trim(), user.Text.Trim());
                        asked = true;
                        close.Text = "Close";
                        // After a request, Enter closes the dialog instead of going to the
                        // disabled send button.
                        dialog.AcceptButton = close;
                    }
                    catch (RemoteDataException error)
                    {
                        answer.ForeColor = Color.FromArgb(198, 40, 40);
                        answer.Text = error.Message;
                        // Only a failed request re-enables sending for another try.
                        send.Enabled = true;
                    }
                    finally { dialog.Cursor = Cursors.Default; }
                };

                dialog.ShowDialog(this);
                // Closing without a successful request leaves the login form as it was.
                if (!asked) return;

                companyBox.Text = company.Text.Trim();
                userBox.Text = user.Text.Trim();
                // The old password is cleared so the temporary one goes into an empty box.
                passwordBox.Text = "";
                message.ForeColor = Color.FromArgb(35, 91, 150);
                message.Text = "Type the temporary password from the email as your password.";
                passwordBox.Focus();
            }
        }

        private void LogIn()
        {
            // The password is not trimmed, since spaces may belong to it; the company code and
            // user name are.
            string company = companyBox.Text.Trim(), user = userBox.Text.Trim(), password = passwordBox.Text;
            if (company.Length == 0 || user.Length == 0 || password.Length == 0)
            {
                message.ForeColor = Color.FromArgb(198, 40, 40);
                message.Text = "Please fill in the company code, user name and password.";
                return;
            }

            // Locked while the call runs so Enter or a second click cannot start a second login.
            logInButton.Enabled = false;
            Cursor = Cursors.WaitCursor;
            message.Text = "";
            try
            {
                // The check box is passed on to the server call; Ask reads the connection's
                // KeptLoggedIn afterwards to decide whether to keep the session.
                Connection = ServerConnection.LogInWith(serverAddress, company, user, password, keepBox.Checked);
                TypedPassword = password;
                // The company code and user name are remembered only after a successful login, so
                // mistyped ones are not prefilled next time.
                LoginMemory.Save(company, user);
                // Setting DialogResult closes the modal dialog, after Connection and TypedPassword
                // have been set for Ask to read.
                DialogResult = DialogResult.OK;
            }
            catch (RemoteDataException error)
            {
                message.ForeColor = Color.FromArgb(198, 40, 40);
                message.Text = error.Message;
                // The password is selected so the next attempt overwrites it; the company code and
                // user name stay as typed.
                passwordBox.SelectAll();
                passwordBox.Focus();
            }
            finally
            {
                Cursor = Cursors.Default;
                logInButton.Enabled = true;
            }
        }

        /// <summary>
        /// True once <see cref="Ask"/> has had a new password chosen on the password change form.
        /// </summary>
        internal static bool JustChoseNewPassword { get; private set; }

        /// <summary>Shows the login screen and returns the server connection, or null if the user closed it.</summary>
        /// <param name="serverAddress">The address of the ObleBex server</param>
        public static ServerConnection Ask(string serverAddress)
        {
            // Text for the first login dialog, explaining why a kept session was not used.
            string note = null;

            // last time this somebody ticked the box, so there is no password to type
            KeptLogin.Entry kept = KeptLogin.Load(serverAddress);
            if (kept != null)
            {
                // If resuming throws, its message becomes the note and the stored session is left
                // in place.
                try
                {
                    // A kept session is resumed with its stored token and used directly unless the
                    // server wants the password changed.
                    ServerConnection resumed = ServerConnection.Resume(serverAddress, kept.Token, kept.CompanyCode, kept.UserName);
                    if (resumed != null && !resumed.User.MustChangePassword) return resumed;
                    // the password has to be changed first: log in again
                    if (resumed != null) resumed.LogOut();
                    // Removes the stored session so the next start asks for a password.
                    KeptLogin.Clear();
                    note = "Please log in again (your login on this computer has ended).";
                }
                catch (RemoteDataException error) { note = error.Message; }
            }

            while (true)
            {
                ServerConnection connection;
                string typed;
                // The values are copied out before the dialog is disposed.
                using (var dialog = new LoginForm(serverAddress))
                {
                    if (note != null) dialog.ShowNote(note);
                    // Closing or cancelling the dialog returns null to the caller.
                    if (dialog.ShowDialog() != DialogResult.OK) return null;

                    connection = dialog.Connection;
                    typed = dialog.TypedPassword;
                }
                // The note belongs to the first dialog only.
                note = null;

                if (connection.User.MustChangePassword)
                {
                    // the password is old, or an administrator has reset it: choose a new one now
                    using (var change = new ChangePasswordForm(connection, typed, true))
                    {
                        // Declining the change logs this connection out and shows the login dialog
                        // again.
                        if (change.ShowDialog() != DialogResult.OK) { connection.LogOut(); continue; }
                    }
                    // Set to true once a new password has been chosen; nothing in this class sets
                    // it back.
                    JustChoseNewPassword = true;
                }

                // The session is saved or cleared only here, after any required password change,
                // so a session with a pending change is not kept.
                if (connection.KeptLoggedIn)
                    KeptLogin.Save(serverAddress, connection);
                else
                    KeptLogin.Clear();
                return connection;
            }
        }
    }
}
