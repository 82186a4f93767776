/*
 * Helpers for the lease desk: printing a PDF through a preview, picking which lease a signed paper
 * belongs to and where it comes from, scanning pages from the feeder or glass, saving those pages
 * as a PDF in the driver's folder and recording it on the lease, and confirming a deletion by
 * typed code. SaveSignedLease takes either page images, as ScanSignedPages returns, or ready PDF
 * bytes. ChooseSignedLease hands back the lease and the source that the scanning and saving steps
 * need. Across calls, lastScannerId is remembered between scans and accidentRepository is created
 * once and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Printing;
using OBLEBEX.Data;
using OBLEBEX.Documents;
using OBLEBEX.Devices;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The PDF is loaded under a wait cursor, and the finally block restores the normal cursor
        /// on both the success and the early-return path, before the preview opens. Only renderer
        /// and IO failures are turned into a message; any other exception reaches the caller.
        /// </summary>
        private void PrintPdfWithDialog(string path, string documentName)
        {
            Cursor = Cursors.WaitCursor;
            PdfPrintDocument printDoc;
            try { printDoc = new PdfPrintDocument(path, documentName); }
            catch (Exception ex) when (ex is PdfRendererException || ex is System.IO.IOException)
            {
                MessageBox.Show(ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally { Cursor = Cursors.Default; }
            // The page count comes from the loaded document, and printDoc is disposed only after
            // ShowPrintPreview returns.
            using (printDoc) ShowPrintPreview(printDoc, printDoc.PageCount, documentName);
        }

        private CompanyInfo LoadCompanyInfo() => Db.Company.Get();

        /// <summary>Writes scanned bytes of the signed lease into the driver folder and records the path.
        /// Returns the saved file's full path, or null when the database couldn't be updated.</summary>
        private string SaveSignedLease(LeaseDocuments docs, Lease lease, LeaseCar car,
                                       LeaseDriver driver, IList<byte[]> pages, byte[] pdf)
        {
            string path = docs.SignedPathFor(car, driver);
            // Bytes passed in pdf are written unchanged; only when pdf is null are the page images
            // combined into a PDF titled with the target file name without its extension.
            if (pdf == null) pdf = ImagePdf.Create(pages, System.IO.Path.GetFileNameWithoutExtension(path));
            // WriteAllBytes does not create folders, so the driver folder is made first;
            // CreateDirectory does nothing if it already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // An existing file at the same path is overwritten.
            System.IO.File.WriteAllBytes(path, pdf);
            docs.Keep(path);
            // The database gets the stored form of the path, while the caller gets the full path.
            string stored = docs.ToStoredPath(path);
            // If recording fails the method returns null, but the file already written stays on
            // disk and the lease object is left unchanged.
            if (!TryDbOperation("Record the signed lease", () => Leases.SetSignedDocumentPath(lease.LeaseId, stored)))
            {
                return null;
            }
            // The in-memory lease is updated only after the database accepted the path, so the two
            // agree.
            lease.SignedDocumentPath = stored;
            return path;
        }

        /// <summary>Asks which lease and where the signed paper comes from. False when the user backed out.</summary>
        private bool ChooseSignedLease(List<LeaseListRow> leases, System.Collections.Generic.ICollection<int> createdHere,
                                       bool unfinishedForm, out Lease lease, out SignedFrom from)
        {
            // Out parameters must be set before any return; these defaults are what the caller
            // sees when the method returns false.
            lease = null;
            from = SignedFrom.Feeder;
            // With an empty list the user is told to create a lease first, and no dialog is built.
            if (leases.Count == 0)
            {
                MessageBox.Show("There are no leases yet. Create the lease first, then scan the paper the driver signed.",
                    "Scan Signed Lease", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // A lease counts as signed when its stored path is not blank.
            Func<LeaseListRow, bool> hasSigned = row => !string.IsNullOrWhiteSpace(row.Lease.SignedDocumentPath);

            var dlg = new Form
            {
                Text = "Scan Signed Lease",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                Font = new System.Drawing.Font("Segoe UI", 10f)
            };
            // Disposing the dialog also disposes every control added to it.
            using (dlg)
            {
                // y is the top of the lease block, and every later control is placed relative to
                // it. With the warning, y becomes 46 and the client height 196; without it, y
                // stays 14 and the height is 164.
                int y = 14;
                if (unfinishedForm)
                {
                    dlg.Controls.Add(new Label
                    {
                        Location = new System.Drawing.Point(16, y), Width = 690, Height = 24,
                        ForeColor = System.Drawing.Color.FromArgb(183, 28, 28),
                        Text = "The new lease on this page isn't created yet. To scan its paper, click Cancel, then Create Lease first."
                    });
                    y += 32;
                }

                dlg.Controls.Add(new Label
                {
                    Text = "Which lease did the driver sign?", AutoSize = true,
                    Location = new System.Drawing.Point(16, y), Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold)
                });
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    FormattingEnabled = true, MaxDropDownItems = 14,
                    Location = new System.Drawing.Point(16, y + 26), Width = 690
                };
                // Each item's text is built here rather than by the row's own ToString, and signed
                // leases get a "(signed)" suffix.
                combo.Format += (s, e) =>
                {
                    if (e.ListItem is LeaseListRow row)
                        e.Value = "Lease " + row.Lease.LeaseId + "  -  " + row.DriverText + "  -  " + row.CarText +
                                  "  -  from " + row.Lease.StartDate.ToShortDateString() + (hasSigned(row) ? "  (signed)" : "");
                };
                combo.Items.AddRange(leases.Cast<object>().ToArray());
                // The list takes the wheel only while it is clicked open; otherwise the page scrolls over it.
                combo.MouseWheel += (s, e) => { if (e is HandledMouseEventArgs handled && !combo.DroppedDown) handled.Handled = true; };

                var info = new Label { Location = new System.Drawing.Point(16, y + 60), Width = 690, Height = 24, ForeColor = SoftText };
                var feederButton = CreateActionButton("Scan from Feeder");
                var glassButton = CreateActionButton("Scan from Glass");
                var fileButton = CreateActionButton("Choose a File");
                // Cancel ends at x 706, the same right edge as the combo (16 + 690).
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(100, 36), Location = new System.Drawing.Point(606, y + 98) };
                // The three source buttons sit at x 16, 188 and 360: each is 160 wide with a
                // 12-pixel gap.
                int x = 16;
                foreach (var button in new[] { feederButton, glassButton, fileButton })
                {
                    button.Size = new System.Drawing.Size(160, 36);
                    button.Location = new System.Drawing.Point(x, y + 98);
                    // All three close the dialog with OK, and their Click handlers record which
                    // source was picked.
                    button.DialogResult = DialogResult.OK;
                    x += 172;
                }

                var chosenFrom = SignedFrom.Feeder;
                feederButton.Click += (s, e) => chosenFrom = SignedFrom.Feeder;
                glassButton.Click += (s, e) => chosenFrom = SignedFrom.Glass;
                fileButton.Click += (s, e) => chosenFrom = SignedFrom.File;
                var hints = new ToolTip();
                hints.SetToolTip(feederButton, "All pages at once, from the document feeder on top of the scanner.");
                hints.SetToolTip(glassButton, "Page by page: after each page you are asked if there is another one.");
                hints.SetToolTip(fileButton, "A PDF, or pictures of the pages (phone photos too), in the order you choose them.");

                // The source buttons are enabled only while a lease is selected. The typing hint
                // is added only when more than 8 leases are listed, and a signed lease gets a note
                // that the new copy replaces the old one for use.
                Action showInfo = () =>
                {
                    var row = combo.SelectedItem as LeaseListRow;
                    feederButton.Enabled = glassButton.Enabled = fileButton.Enabled = row != null;
                    info.Text = row == null
                        ? "Pick the lease from the list" + (leases.Count > 8 ? ", or type part of the driver's name or the plate." : ".")
                        : hasSigned(row)
                            ? "This lease already has a signed copy. It stays in the driver's folder, and the new one is used from now on."
                            : "Put the signed lease in the scanner, or choose its file.";
                };
                combo.SelectedIndexChanged += (s, e) => showInfo();

                dlg.Controls.AddRange(new Control[] { combo, info, feederButton, glassButton, fileButton, cancel });
                dlg.ClientSize = new System.Drawing.Size(722, y + 150);
                dlg.CancelButton = cancel;
                ComboFilter.Watch(dlg); // typing finds the lease even while the list is closed
                // This preselects the first lease in createdHere that has no signed copy; when
                // none qualifies, the selection stays empty. Nothing is preselected while the page
                // has an unfinished lease.
                if (!unfinishedForm)
                    combo.SelectedItem = leases.FirstOrDefault(row => createdHere.Contains(row.Lease.LeaseId) && !hasSigned(row));
                // This is called directly so the buttons and text are right even when no selection
                // change fired.
                showInfo();
                // With a lease already chosen, focus starts on the feeder button, so Enter scans
                // from the feeder; otherwise focus starts on the list.
                dlg.ActiveControl = combo.SelectedItem == null ? combo : (Control)feederButton;

                // Both an OK result and a selected lease are required before the out values are
                // filled.
                if (dlg.ShowDialog(this) != DialogResult.OK || combo.SelectedItem == null) return false;
                lease = ((LeaseListRow)combo.SelectedItem).Lease;
                from = chosenFrom;
                return true;
            }
        }

        /// <summary>Scans one or many pages, asking between glass pages whether there is another one.</summary>
        private List<byte[]> ScanSignedPages(bool useFeeder, string title = "Signed lease", string what = "the lease")
        {
            // No scanners gives null, which differs from the empty list returned when nothing was
            // scanned.
            var scanners = OBLEBEX.Devices.Scanner.List();
            if (scanners.Count == 0)
            {
                MessageBox.Show("No scanner found. Check the scanner is switched on and connected, then try again.",
                    title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            // The last used scanner is kept if it is still listed; otherwise the first one is used
            // and becomes the remembered one.
            var scanner = scanners.FirstOrDefault(s => s.Id == lastScannerId) ?? scanners[0];
            lastScannerId = scanner.Id;

            var pages = new List<byte[]>();
            // The feeder gets one pass. The glass repeats for as long as the user answers Yes
            // after each page.
            do
            {
                Cursor = Cursors.WaitCursor;
                // The filter catches a scanner error only after some pages exist; a failure on the
                // very first scan propagates to the caller.
                try { pages.AddRange(OBLEBEX.Devices.Scanner.Scan(scanner, useFeeder, ScanColor.Color, 200)); }
                catch (ScannerException ex) when (pages.Count > 0)
                {
                    // Pages already scanned are kept and the loop ends without asking for more.
                    MessageBox.Show(ex.Message + "\r\n\r\nThe " + pages.Count + " page(s) already scanned will be saved.",
                        title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                }
                finally { Cursor = Cursors.Default; }

                // A non-null StoppedEarly only triggers a notice; the pages scanned so far stay in
                // the list.
                if (OBLEBEX.Devices.Scanner.StoppedEarly != null)
                    MessageBox.Show("The scanner stopped after " + pages.Count + (pages.Count == 1 ? " page" : " pages")
                        + " (they are kept).\r\n\r\n" + OBLEBEX.Devices.Scanner.StoppedEarly,
                        title, MessageBoxButtons.OK, MessageBoxIcon.Information);

                // An empty pass also ends the loop, so the user is not asked for a next page when
                // nothing came through.
                if (useFeeder || pages.Count == 0) break;
            } while (MessageBox.Show(pages.Count + (pages.Count == 1 ? " page" : " pages") + " scanned.\r\n\r\n"
                    + "Put the next page on the glass and click Yes to scan it, or click No if that was the last page.",
                    title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);

            // The empty list is still returned after the message, so the caller must check Count.
            if (pages.Count == 0)
                MessageBox.Show("Nothing was scanned. Put " + what + " in the scanner and try again.", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return pages;
        }

        /// <summary>
        /// Delete turns on only when the trimmed text exactly matches expected, with case counting.
        /// For example, with expected "1234", typing " 1234 " enables it and "123" does not. The
        /// result is checked again after the dialog closes.
        /// </summary>
        private bool ConfirmByTyping(string expected, string message)
        {
            using (var dlg = new Form
            {
                Text = "Delete Lease (step 2 of 2)", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, ClientSize = new System.Drawing.Size(420, 170),
                Font = new System.Drawing.Font("Segoe UI", 10f)
            })
            {
                var lbl = new Label { Text = message, Location = new System.Drawing.Point(14, 12), Size = new System.Drawing.Size(392, 46) };
                var box = new TextBox { Location = new System.Drawing.Point(14, 66), Width = 160, Font = new System.Drawing.Font("Segoe UI", 12f) };
                var hint = new Label { Text = "Type: " + expected, Location = new System.Drawing.Point(186, 72), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(120, 120, 120) };
                var delete = new Button
                {
                    Text = "Delete", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(222, 122), Size = new System.Drawing.Size(96, 34),
                    Enabled = false, BackColor = System.Drawing.Color.FromArgb(183, 28, 28), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat
                };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(326, 122), Size = new System.Drawing.Size(80, 34) };
                box.TextChanged += (s, e) =>
                {
                    delete.Enabled = box.Text.Trim() == expected;
                    delete.BackColor = delete.Enabled ? System.Drawing.Color.FromArgb(183, 28, 28) : System.Drawing.Color.FromArgb(225, 180, 180);
                };
                // TextChanged has not fired yet, so the disabled button starts with the faded
                // color here.
                delete.BackColor = System.Drawing.Color.FromArgb(225, 180, 180);
                dlg.Controls.AddRange(new Control[] { lbl, box, hint, delete, cancel });
                dlg.CancelButton = cancel;
                return dlg.ShowDialog(this) == DialogResult.OK && box.Text.Trim() == expected;
            }
        }

        /// <summary>
        /// The repository is fetched from Db on first use and cached in accidentRepository
        /// afterwards.
        /// </summary>
        private IAccidentRepository AccidentData => accidentRepository ?? (accidentRepository = Db.Accidents);
    }
}
