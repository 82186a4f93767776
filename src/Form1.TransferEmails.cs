/*
 * Builds the email-sending page of the main form and the routine that prints several transfer PDFs
 * in one go. The page lists every PDF under the transfer folder, including its Sent subfolder,
 * filtered by the Show box. Each row's status comes from the saved status records. Buttons pass
 * the selected full paths to Outlook, Gmail drafts, printing or the sent/not-sent markers. The
 * local lambdas share the grid, the To box and a checking flag: load rebuilds the rows while
 * keeping the selection, and checkSent asks Gmail and Outlook in the background which emails went
 * out, then moves those files and calls load on the UI thread. Every action that can change a
 * file's place or status reloads the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using ZXing;
using ZXing.QrCode;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>Email sending page: list the built transfer PDFs by day and send each one back.</summary>
        private Control CreateEmailSendTab()
        {
            Button emailButton = CreateActionButton("Email in Outlook");
            emailButton.BackColor = Color.FromArgb(0, 114, 198);
            emailButton.Size     = new Size(170, 34);
            Button draftButton = CreateActionButton("Make Gmail Drafts");
            draftButton.BackColor = Color.FromArgb(198, 40, 40);
            Button printButton = CreateActionButton("Print");
            printButton.BackColor = Color.FromArgb(35, 91, 150);
            Button browseButton = CreateActionButton("Browse...");
            Button sentButton = CreateActionButton("Mark Sent");
            sentButton.BackColor = Color.FromArgb(46, 125, 50);
            Button notSentButton = CreateActionButton("Mark Not Sent");
            Button refreshButton = CreateActionButton("Refresh");
            Button setUpButton = CreateActionButton("Gmail Setup...");
            Button signOutButton = CreateActionButton("Other Gmail Account");
            // The five secondary buttons share one grey colour, while the main actions keep the
            // colours set above.
            foreach (Button button in new[] { refreshButton, setUpButton, signOutButton, browseButton, notSentButton })
                button.BackColor = Color.FromArgb(84, 110, 122);
            draftButton.Size   = new Size(170, 34);
            printButton.Size   = new Size(90, 34);
            browseButton.Size  = new Size(110, 34);
            refreshButton.Size = new Size(100, 34);
            sentButton.Size    = new Size(120, 34);
            notSentButton.Size = new Size(150, 34);
            setUpButton.Size   = new Size(140, 34);
            signOutButton.Size = new Size(180, 34);

            // DropDownList stops the user typing a value of their own, so SelectedIndex is always
            // one of the three items added below.
            ComboBox showBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F),
                Width = 150,
                Margin = new Padding(0, 7, 10, 0)
            };
            // The item order carries meaning. load treats index 0 as To send and index 1 as Sent,
            // and any other index shows every file, so reordering these items changes the
            // filtering.
            showBox.Items.AddRange(new object[] { "To send", "Sent", "All" });
            showBox.SelectedIndex = 0;

            // Left empty here. showAccount fills it on each load and after the Gmail setup or
            // sign-out buttons.
            Label account = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(8, 9, 8, 0)
            };

            // WrapContents with GrowAndShrink lets the buttons flow onto extra lines in a narrow
            // window, and the toolbar's height follows.
            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 4),
                WrapContents = true,
                BackColor = WorkspaceBackColor
            };
            toolbar.Controls.Add(new Label
            {
                Text = "Show",
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(2, 11, 6, 0)
            });
            toolbar.Controls.Add(showBox);
            // The order of this array is the order of the buttons on screen, left to right.
            foreach (Button button in new[] { emailButton, draftButton, printButton, sentButton, notSentButton, browseButton, refreshButton, setUpButton, signOutButton })
            {
                button.Margin = new Padding(0, 2, 10, 4);
                toolbar.Controls.Add(button);
            }
            toolbar.Controls.Add(account);

            Label info = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                Padding = new Padding(14, 6, 14, 0),
                Font = new Font("Segoe UI", 10F),
                BackColor = WorkspaceBackColor,
                Text = "Select the transfer files (Ctrl or Shift for several). Email in Outlook (or Make Gmail Drafts): one email each, for you to check and send. Sent ones move to the Sent list."
            };

            // Starts with the address kept by LoadEmailTo, so the last recipient survives a
            // restart.
            TextBox toBox = new TextBox
            {
                Font = new Font("Segoe UI", 11F),
                Width = 520,
                Text = LoadEmailTo(),
                Margin = new Padding(0, 6, 10, 0)
            };
            Label toHint = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(0, 10, 8, 0),
                Text = "Every email goes to this address (several: separate with commas). Kept until you change it."
            };
            FlowLayoutPanel toRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 8, 10, 2),
                WrapContents = true,
                BackColor = WorkspaceBackColor
            };
            toRow.Controls.Add(new Label
            {
                Text = "To",
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Margin = new Padding(4, 8, 8, 0)
            });
            toRow.Controls.Add(toBox);
            toRow.Controls.Add(toHint);

            // Writes only when the trimmed box text differs from the value loaded now, so leaving
            // the box unchanged causes no write.
            Action saveTo = () =>
            {
                try
                {
                    string current = LoadEmailTo();
                    // Only the comparison uses the trimmed text; SaveEmailTo receives the box text
                    // exactly as typed.
                    if (toBox.Text.Trim() != current) SaveEmailTo(toBox.Text);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || DataError.Is(ex))
                {
                    // Not being able to save the address is not worth losing the selection over.
                    GmailDrafts.Log("The To address couldn't be saved: " + ex.Message);
                }
            };
            // Saves on every focus loss, even before the text has been validated; toAddresses
            // saves again once the text is accepted.
            toBox.Leave += (s, e) => saveTo();

            // The recipients typed here; asks (and returns null) when the box isn't a list of valid addresses.
            Func<List<string>> toAddresses = () =>
            {
                // A null list means the text was rejected, and problem then holds the reason shown
                // in the warning.
                List<string> to = ParseEmailAddresses(toBox.Text, out string problem);
                if (to == null)
                {
                    MessageBox.Show(
                        problem + "\r\n\r\nCorrect the To box (several addresses: separate them with commas), or leave it empty to type the address in Gmail.",
                        "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Focus goes back to the box so the user can correct it straight away, and the
                    // caller stops because of the null.
                    toBox.Focus();
                    return null;
                }

                // Saved only after the text parses, so the address used for these emails is also
                // the one kept.
                saveTo();
                return to;
            };

            ToolTip tips = new ToolTip();
            tips.SetToolTip(showBox, "To send: files not sent yet.  Sent: files already sent (kept in the Sent folder; they can be emailed again).  All: both.");
            tips.SetToolTip(emailButton, "Each selected transfer file opens as its own Outlook email with the file attached. Nothing is sent: you press Send in Outlook.\r\nOnce it's in Outlook's Sent Items, its file moves to the Sent list (checked while Outlook is open).");
            tips.SetToolTip(draftButton, "Each selected transfer file becomes its own Gmail draft with the file attached. Nothing is sent: you send them from Gmail.\r\nOnce a draft has been sent from Gmail, its file moves to the Sent list.");
            tips.SetToolTip(printButton, "Print the selected transfer files, e.g. to send them by regular mail (the printer is chosen once for all of them).");
            tips.SetToolTip(sentButton, "Mark the selected files as sent (e.g. sent by regular mail): they move to the Sent folder.");
            tips.SetToolTip(notSentButton, "Mark the selected files as not sent: they move back out of the Sent folder.");
            tips.SetToolTip(browseButton, "Choose transfer files yourself (opens in the transfer files folder) and email them in Outlook.");
            tips.SetToolTip(refreshButton, "List the files again, and check Gmail for drafts that have been sent.");
            tips.SetToolTip(setUpButton, "Enter the Google Client ID and secret (or load Google's downloaded JSON file).");
            tips.SetToolTip(signOutButton, "Sign out, so the next drafts ask you to sign in to Google (e.g. with another Gmail account).");

            // MultiSelect lets several rows be acted on at once. Every action reads each row's Tag
            // (the full path), not the File column, which holds only the name.
            DataGridView grid = CreateGrid();
            grid.MultiSelect = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("Day", "Made on");
            grid.Columns.Add("Ticket", "Ticket number");
            grid.Columns.Add("File", "Transfer file");
            grid.Columns.Add("Status", "Status");
            grid.Columns.Add("Size", "Size");
            grid.Columns["Size"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns["Status"].DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // Says which Gmail account the drafts will go to (or that there's no login yet)
            Action showAccount = () =>
            {
                string email = GmailDrafts.SignedInAs;
                // Three states: no Google client configured, a known signed-in account, or client
                // set up but no login yet.
                account.Text = !GmailDrafts.HasClient ? "Gmail isn't set up yet (Gmail Setup...)." : (email != null ? "Drafts go to " + email + "." : "You'll be asked to sign in to Gmail.");
            };

            // Rebuilds the whole grid: remembers the selected paths, clears the rows, lists the
            // PDFs newest first through the Show filter, then reselects matching rows.
            Action load = () =>
            {
                // Remember what was selected so refreshing/switching doesn't lose it
                HashSet<string> selectedPaths = new HashSet<string>(
                    grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as string).Where(p => p != null),
                    StringComparer.OrdinalIgnoreCase);

                grid.Rows.Clear();
                // The status records are loaded once per rebuild and then looked up for each file.
                List<TransferEmailRecord> all = TransferEmailStatus.Load();
                string folder = TicketTransferFile.Folder();
                int show = showBox.SelectedIndex;
                if (Directory.Exists(folder))
                {
                    // AllDirectories reaches the day folders and the Sent folder alike. Ordering
                    // uses LastWriteTime only, so sent and unsent files interleave by date under
                    // All.
                    foreach (FileInfo pdf in new DirectoryInfo(folder)
                                                .GetFiles("*.pdf", SearchOption.AllDirectories) // includes the Sent subfolder, where sent files are kept
                                                .OrderByDescending(f => f.LastWriteTime))
                    {
                        // Whether a file counts as sent depends only on the folder it lies in. The
                        // record supplies only the status text.
                        bool sent = TransferEmailStatus.IsInSentFolder(pdf.FullName);
                        if (show == 0 && sent) continue; // To send: not sent anywhere yet
                        if (show == 1 && !sent) continue; // Sent

                        TransferEmailRecord record = TransferEmailStatus.Find(all, pdf.FullName);
                        // Without a record the text is simply Sent or Not emailed, depending on
                        // the folder.
                        string status = record != null ? record.StatusText : (sent ? "Sent" : "Not emailed");
                        int rowIndex = grid.Rows.Add(
                            pdf.LastWriteTime.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture),
                            TicketNumberFromTransferFile(pdf.Name),
                            pdf.Name,
                            status,
                            (pdf.Length / 1024L).ToString("N0") + " KB");
                        grid.Rows[rowIndex].Tag = pdf.FullName; // remembered for the selection
                        // Colour is picked by an ordinal prefix match on the text: green for Sent,
                        // orange for Draft or Opened, grey otherwise. The capitalisation of
                        // StatusText must therefore match exactly.
                        grid.Rows[rowIndex].Cells["Status"].Style.ForeColor =
                            status.StartsWith("Sent", StringComparison.Ordinal) ? Color.FromArgb(46, 125, 50)
                            : (status.StartsWith("Draft", StringComparison.Ordinal) || status.StartsWith("Opened", StringComparison.Ordinal)) ? Color.FromArgb(230, 81, 0)
                            : Color.FromArgb(84, 110, 122);
                    }
                }
                // Previous selection stays where it still matches the filter; otherwise clear it.
                grid.ClearSelection();
                // Rows whose files are now filtered out no longer exist, so their selection is
                // dropped rather than kept hidden.
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.Tag is string path && selectedPaths.Contains(path))
                        row.Selected = true;
                }
                showAccount();
            };

            // True while a check is running, so opening the tab/switching pages several times doesn't stack up checks
            bool checking = false;

            // Files opened in Outlook and files whose Gmail draft has disappeared
            // are checked: the sent ones move into the Sent folder.
            Action checkSent = () =>
            {
                // Prevents a second check while one is running. When there is nothing to check,
                // the method returns before the flag is set.
                if (checking) return;
                List<TransferEmailRecord> all = TransferEmailStatus.Load();
                // Records whose file has been deleted or moved by hand are left out of both
                // checks.
                List<TransferEmailRecord> usable = all.Where(r => File.Exists(r.File)).ToList();
                // Records with a Gmail draft id are waiting for that draft to be sent.
                List<TransferEmailRecord> waiting = usable.Where(r => !string.IsNullOrWhiteSpace(r.DraftId)).ToList();
                // Outlook records need both the time opened and the subject, since Sent Items are
                // matched by subject from that time on.
                var inOutlook = usable.Where(r => r.OutlookOpened.HasValue && !string.IsNullOrWhiteSpace(r.OutlookSubject)).ToList();
                if (waiting.Count == 0 && inOutlook.Count == 0) return;
                checking = true;
                Task.Run(() =>
                {
                    // Runs off the UI thread. A file counts as sent only when the result equals
                    // false, so the file moves only once the draft is known to be gone.
                    List<string> sentFiles = waiting.Where(r => GmailDrafts.DraftStillThere(r.DraftId) == false).Select(r => r.File).ToList();
                    if (inOutlook.Count > 0)
                    {
                        // A single Outlook query covers every record by starting at the earliest
                        // opened time. That time is stored as UTC and converted to local. For
                        // example, records opened at 09:00 and 11:00 UTC query from 09:00 UTC.
                        DateTime since = DateTime.SpecifyKind(inOutlook.Min(r => r.OutlookOpened.Value), DateTimeKind.Utc).ToLocalTime();
                        List<string> outlookSubjects = OutlookMail.SentSubjectsSince(since);
                        // A null list means Outlook couldn't be read. It is skipped rather than
                        // read as nothing sent, so those files stay waiting.
                        if (outlookSubjects != null)
                            sentFiles.AddRange(TransferEmailStatus.SentFromOutlook(inOutlook, outlookSubjects, TicketNumberFromTransferFile));
                    }
                    // Distinct removes a file that both the Gmail check and the Outlook check
                    // report.
                    return sentFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }).ContinueWith(t =>
                {
                    // Runs on the UI thread through the captured synchronization context. The flag
                    // is cleared first, so a failed or empty check never blocks later ones.
                    checking = false;
                    // The page may have been disposed while the background work ran, so nothing is
                    // touched then.
                    if (t.IsFaulted || t.Result.Count == 0 || grid.IsDisposed) return; // nothing sent (or the check failed)
                    // The records are loaded again instead of reusing the earlier list, since
                    // other actions may have saved changes during the check.
                    List<TransferEmailRecord> alreadySaved = TransferEmailStatus.Load();
                    foreach (string file in t.Result)
                    {
                        // Each file is moved on its own. A locked file is logged and skipped, and
                        // the others still move.
                        try { TransferEmailStatus.MarkSent(alreadySaved, file); }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        { GmailDrafts.Log("Couldn't move " + file + " into Sent: " + ex.Message); }
                    }
                    // One save after all the moves, so the records are written once.
                    try { TransferEmailStatus.Save(alreadySaved); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { } // retried on the next refresh
                    GmailDrafts.Log(t.Result.Count + " email(s) were sent from Gmail or Outlook: their files moved into Sent.");
                    load(); // re-lists the files: the sent ones now show under Sent
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };

            // The selected files, in the list's order
            Func<string, string[]> selectedFiles = what =>
            {
                // Sorting by row index gives the list's order, not the order in which rows were
                // clicked. Rows without a path tag are dropped.
                string[] files = grid.SelectedRows.Cast<DataGridViewRow>()
                                     .OrderBy(r => r.Index)
                                     .Select(r => r.Tag as string)
                                     .Where(p => p != null)
                                     .ToArray();
                // The message is shown here, so callers only need to return on an empty array.
                if (files.Length == 0)
                    MessageBox.Show("Select the transfer files " + what + " in the list first (Ctrl or Shift for several).",
                        "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return files;
            };

            // Mark/Un-mark as sent: moves the files into or out of the Sent folder
            Action<string[], bool> mark = (files, sent) =>
            {
                // One load, a change per file, then a single save. Per-file failures are collected
                // instead of stopping the loop.
                List<TransferEmailRecord> saved = TransferEmailStatus.Load();
                List<string> stuck = new List<string>();
                foreach (string path in files)
                {
                    try
                    {
                        if (sent) TransferEmailStatus.MarkSent(saved, path);
                        else TransferEmailStatus.MarkNotSent(saved, path);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    { stuck.Add("   " + Path.GetFileName(path) + ":  " + ex.Message); }
                }
                try { TransferEmailStatus.Save(saved); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { stuck.Add("   The status couldn't be saved: " + ex.Message); }
                // Reloaded before the warning, so the list already shows whatever did move while
                // the message is open.
                load();
                if (stuck.Count > 0)
                    MessageBox.Show("Not all could be moved (is one of them open?):\r\n\r\n" + string.Join("\r\n", stuck),
                        "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };

            showBox.SelectedIndexChanged += (s, e) => load();
            // Refresh both re-lists the files and starts a sent check; the check's own reload
            // follows if anything was sent.
            refreshButton.Click += (s, _) => { load(); checkSent(); };
            // The account label is refreshed in case setup changed the Gmail client.
            setUpButton.Click += (s, _) => { SetUpGmail(); showAccount(); };
            signOutButton.Click += (s, _) =>
            {
                GmailDrafts.SignOut();
                showAccount();
                MessageBox.Show("Signed out. The next drafts ask you to sign in to Google again.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            emailButton.Click += (s, _) =>
            {
                // The selection is checked before the address, so an empty selection never
                // triggers an address warning.
                string[] files = selectedFiles("to email");
                if (files.Length == 0) return;
                List<string> to = toAddresses();
                if (to == null) return;
                EmailFilesInOutlook(files, to);
                // Reloaded so the new status of the emailed files shows at once.
                load();
            };

            draftButton.Click += (s, _) =>
            {
                string[] files = selectedFiles("to email");
                if (files.Length == 0) return;
                List<string> to = toAddresses();
                if (to == null) return;
                // The Gmail path takes one comma-separated string, while the Outlook path takes
                // the list itself.
                EmailFiles(files, string.Join(", ", to));
                load();
            };

            printButton.Click += (s, _) =>
            {
                string[] files = selectedFiles("to print");
                if (files.Length == 0) return;
                // Straight to the printer (no Adobe, no Preview app): one dialog for the whole lot
                PrintTransferFiles(files);
            };

            sentButton.Click += (s, _) =>
            {
                string[] files = selectedFiles("to mark as sent");
                if (files.Length > 0) mark(files, true);
            };

            notSentButton.Click += (s, _) =>
            {
                string[] files = selectedFiles("to mark as not sent");
                if (files.Length > 0) mark(files, false);
            };

            browseButton.Click += (s, _) =>
            {
                // Asked before browsing, so a half-typed address isn't silently thrown away
                List<string> to = toAddresses();
                if (to == null) return;
                // Disposed by the using block below, including on the early return when the dialog
                // is cancelled.
                OpenFileDialog pick = new OpenFileDialog();
                pick.Title = "Choose the transfer files to email (each one gets its own email)";
                pick.Filter = "Transfer files (*.pdf)|*.pdf|All files|*.*";
                pick.Multiselect = true;
                using (pick)
                {
                    string root = TicketTransferFile.Folder();
                    // Ensures the root exists, so GetDirectories below doesn't fail the first
                    // time.
                    Directory.CreateDirectory(root);
                    // The day-folder name uses a fixed yyyy-MM-dd format with the invariant
                    // culture, so it doesn't depend on regional settings.
                    string today = Path.Combine(root, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    // Today's folder when there is one; otherwise the newest day folder; never the Sent folder
                    string recentDay = new DirectoryInfo(root).GetDirectories()
                                                              .Where(d => !string.Equals(d.Name, "Sent", StringComparison.OrdinalIgnoreCase))
                                                              .OrderByDescending(d => d.Name)
                                                              .Select(d => d.FullName)
                                                              .FirstOrDefault();
                    // Falls back to the root when there are no day folders at all.
                    pick.InitialDirectory = Directory.Exists(today) ? today : (recentDay ?? root);
                    if (pick.ShowDialog(this) != DialogResult.OK) return;
                    // Picked files can come from anywhere, including the Sent folder. They go to
                    // Outlook the same way as selected rows.
                    EmailFilesInOutlook(pick.FileNames, to);
                    load();
                }
            };

            // Content area pattern (same as the other tabs).
            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = WorkspaceBackColor };
            // Docked controls added later take the outer edge first. So toRow sits at the very
            // top, then the toolbar, then the info line, and the grid fills the rest.
            page.Controls.Add(grid);
            page.Controls.Add(info);
            page.Controls.Add(toolbar);
            page.Controls.Add(toRow);
            // Check again every time the tab is shown (e.g. coming back from a sent/opened email)
            page.VisibleChanged += (s, e) => { if (page.Visible) { load(); checkSent(); } };
            // The first load and check run when the page is built, not only when it becomes
            // visible.
            load();
            checkSent();
            return page;
        }

        /// <summary>Print the chosen transfer files straight to the printer: no Adobe, no Preview app involved.</summary>
        private void PrintTransferFiles(string[] files)
        {
            // A single file goes through PrintPdfWithDialog, which shows its own dialog, so the
            // shared dialog below is only for two or more.
            if (files.Length == 1)
            {
                PrintPdfWithDialog(files[0], Path.GetFileNameWithoutExtension(files[0]));
                return;
            }

            // One printer choice is made here and reused unchanged for every file.
            PrinterSettings printer = new PrinterSettings();
            using (PrintDialog dialog = new PrintDialog())
            {
                dialog.UseEXDialog = true;
                dialog.AllowSomePages = false;
                // AllowSomePages is off, so the shared dialog offers no page range, since it would
                // apply to files of different lengths.
                dialog.PrinterSettings = printer;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                printer = dialog.PrinterSettings;
            }
            printer.PrintRange = PrintRange.AllPages; // the dialog might have been left on "some pages" for a single-page file

            List<string> printed = new List<string>();
            List<string> stuck = new List<string>();
            // The wait cursor is restored in the finally block, even if an unlisted exception
            // escapes the loop.
            Cursor = Cursors.WaitCursor;
            try
            {
                foreach (string file in files)
                {
                    try
                    {
                        // PdfRenderer.Print returns the page count used in the summary. Failures
                        // of the listed kinds are collected per file, and any other exception ends
                        // the whole run.
                        int pages = PdfRenderer.Print(file, printer, Path.GetFileNameWithoutExtension(file));
                        printed.Add("   " + Path.GetFileName(file) + "  (" + pages + (pages == 1 ? " page)" : " pages)"));
                    }
                    catch (Exception ex) when (ex is PdfRendererException || ex is IOException || ex is UnauthorizedAccessException
                                               || ex is InvalidPrinterException || ex is System.ComponentModel.Win32Exception)
                    {
                        stuck.Add("   " + Path.GetFileName(file) + ":  " + ex.Message);
                    }
                }
            }
            finally { Cursor = Cursors.Default; }

            // Summary of all files: each printed file with its page count, then the failures.
            // Nothing was printed appears when every file failed, and the icon turns to a warning
            // when any failed.
            MessageBox.Show(
                (printed.Count > 0 ? "Sent to " + printer.PrinterName + ":\r\n" + string.Join("\r\n", printed) : "Nothing was printed.")
                + (stuck.Count > 0 ? "\r\n\r\nNOT printed:\r\n" + string.Join("\r\n", stuck) : ""),
                "Print", MessageBoxButtons.OK, stuck.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
