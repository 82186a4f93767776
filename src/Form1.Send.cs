/*
 * Part of the main form: Tickets > Send hands the transfer files to email, one email a file. Each
 * email gets the saved wording with {ticket} set to the file's ticket number, and the file's status
 * record says where it went: opened in Outlook, or a draft in Gmail. SetUpGmail asks for the Google
 * client that the Gmail drafts are made with.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1
    {
        /// <summary>The file's status record, added to the list when it has none yet.</summary>
        private static TransferEmailRecord RecordFor(List<TransferEmailRecord> saved, string file)
        {
            TransferEmailRecord record = TransferEmailStatus.Find(saved, file);
            if (record == null)
            {
                record = new TransferEmailRecord { File = file };
                saved.Add(record);
            }
            return record;
        }

        private static void SaveTransferStatus(List<TransferEmailRecord> saved)
        {
            try { TransferEmailStatus.Save(saved); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show("The email status couldn't be saved:\r\n\r\n" + ex.Message, "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Opens one Outlook email for each file, addressed to every address in to; nothing is sent.</summary>
        private void EmailFilesInOutlook(string[] files, List<string> to)
        {
            string subjectWording, bodyWording;
            LoadEmailWording(out subjectWording, out bodyWording);
            List<TransferEmailRecord> saved = TransferEmailStatus.Load();
            List<string> notOpened = new List<string>();
            foreach (string file in files)
            {
                string number = TicketNumberFromTransferFile(file);
                string subject = ForTicket(subjectWording, number);
                bool opened;
                Cursor = Cursors.WaitCursor;
                try { opened = OutlookMail.Open(string.Join("; ", to), subject, ForTicket(bodyWording, number), file); }
                finally { Cursor = Cursors.Default; }
                if (!opened)
                {
                    notOpened.Add(Path.GetFileName(file));
                    continue;
                }
                TransferEmailRecord record = RecordFor(saved, file);
                record.OutlookOpened = DateTime.UtcNow;
                record.OutlookSubject = subject;
                record.StatusText = "Opened in Outlook " + DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture);
            }
            SaveTransferStatus(saved);
            if (notOpened.Count > 0)
                MessageBox.Show("Outlook couldn't be opened from the app, so your email program opened instead, and each file is shown in its folder:\r\n\r\n   "
                    + string.Join("\r\n   ", notOpened) + "\r\n\r\nDrag the file into its email to attach it.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Makes one Gmail draft for each file, off the window's thread, with a Cancel button.
        /// toCommaList may be empty for drafts with no To.
        /// </summary>
        private void EmailFiles(string[] files, string toCommaList)
        {
            if (!GmailDrafts.HasClient) SetUpGmail();
            if (!GmailDrafts.HasClient) return;

            string subjectWording, bodyWording;
            LoadEmailWording(out subjectWording, out bodyWording);
            List<TransferEmailRecord> saved = TransferEmailStatus.Load();
            int made = 0;
            string problem = null;
            bool signedIn = false;
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (Form wait = new Form())
            {
                wait.Text = "Gmail Drafts";
                wait.FormBorderStyle = FormBorderStyle.FixedDialog;
                wait.StartPosition = FormStartPosition.CenterParent;
                wait.ClientSize = new Size(440, 112);
                wait.ControlBox = false;
                wait.ShowInTaskbar = false;
                wait.Font = new Font("Segoe UI", 10F);
                Label note = new Label { AutoSize = false, Location = new Point(14, 14), Size = new Size(412, 46), Text = "Signing in to Google (your browser may open)…" };
                Button stop = new Button { Text = "Cancel", Location = new Point(338, 70), Size = new Size(88, 32) };
                stop.Click += delegate { stop.Enabled = false; cancel.Cancel(); };
                wait.Controls.Add(note);
                wait.Controls.Add(stop);
                wait.Shown += async delegate
                {
                    try
                    {
                        await Task.Run(() => GmailDrafts.EnsureSignedIn(cancel.Token));
                        signedIn = true;
                        foreach (string file in files)
                        {
                            note.Text = "Making draft " + (made + 1) + " of " + files.Length + ":  " + Path.GetFileName(file);
                            string number = TicketNumberFromTransferFile(file);
                            string subject = ForTicket(subjectWording, number);
                            string body = ForTicket(bodyWording, number);
                            GmailDrafts.Draft draft = await Task.Run(() => GmailDrafts.Create(toCommaList, subject, body, file, cancel.Token));
                            TransferEmailRecord record = RecordFor(saved, file);
                            record.DraftId = draft.DraftId;
                            record.StatusText = "Draft in Gmail " + DateTime.Now.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture);
                            made++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // However the work ends (no browser to sign in with, a busy port…), the
                        // wait window closes and the message says why.
                        problem = ex is OperationCanceledException ? "Stopped." : ex is GmailException ? ex.Message
                            : (signedIn ? "A draft couldn't be made: " : "Signing in to Google failed (it opens a web browser): ") + ex.Message;
                    }
                    wait.Close();
                };
                wait.ShowDialog(this);
            }
            SaveTransferStatus(saved);
            string done = made == 0 ? "No Gmail drafts were made." : made + (made == 1 ? " draft" : " drafts") + " made in Gmail: open Gmail's Drafts to check and send " + (made == 1 ? "it." : "them.");
            if (problem != null)
                MessageBox.Show(done + "\r\n\r\n" + problem, "Gmail Drafts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show(done, "Gmail Drafts", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Asks for the Google client (a "Desktop app" OAuth client) that makes the drafts: its
        /// Client ID and secret typed in, or read from the JSON file Google gives for it.
        /// </summary>
        private void SetUpGmail()
        {
            using (Form f = new Form())
            {
                f.Text = "Gmail Setup";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(560, 210);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.Font = new Font("Segoe UI", 10F);

                Label help = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 10),
                    Size = new Size(532, 44),
                    Text = "Drafts are made through your Google client (Google Cloud, OAuth client of the \"Desktop app\" kind). Type its Client ID and secret, or load the JSON file Google gives for it."
                };
                Label idLabel = new Label { Text = "Client ID", AutoSize = true, Location = new Point(14, 68) };
                TextBox idBox = new TextBox { Location = new Point(130, 64), Width = 416 };
                Label secretLabel = new Label { Text = "Client secret", AutoSize = true, Location = new Point(14, 104) };
                TextBox secretBox = new TextBox { Location = new Point(130, 100), Width = 416, UseSystemPasswordChar = true };
                Button loadButton = new Button { Text = "Load JSON...", Location = new Point(14, 160), Size = new Size(120, 32) };
                Button ok = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(360, 160), Size = new Size(88, 32) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(458, 160), Size = new Size(88, 32) };
                f.Controls.AddRange(new Control[] { help, idLabel, idBox, secretLabel, secretBox, loadButton, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                loadButton.Click += delegate
                {
                    using (OpenFileDialog pick = new OpenFileDialog { Title = "Google client file", Filter = "Google client file (*.json)|*.json|All files|*.*" })
                    {
                        if (pick.ShowDialog(f) != DialogResult.OK) return;
                        try
                        {
                            var json = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(pick.FileName)) as Dictionary<string, object>;
                            object inner = null;
                            var client = json != null && (json.TryGetValue("installed", out inner) || json.TryGetValue("web", out inner)) ? inner as Dictionary<string, object> : null;
                            object id, secret;
                            if (client == null || !client.TryGetValue("client_id", out id) || !client.TryGetValue("client_secret", out secret))
                                throw new FormatException("It has no client_id and client_secret.");
                            idBox.Text = Convert.ToString(id, CultureInfo.InvariantCulture);
                            secretBox.Text = Convert.ToString(secret, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
                        {
                            MessageBox.Show(f, "That file isn't a Google client file:\r\n\r\n" + ex.Message, "Gmail Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                };

                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (idBox.Text.Trim().Length == 0 || secretBox.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Both the Client ID and the secret are needed; nothing was changed.", "Gmail Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try { GmailDrafts.SetClient(idBox.Text, secretBox.Text); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException)
                {
                    MessageBox.Show("The Google client couldn't be saved:\r\n\r\n" + ex.Message, "Gmail Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
