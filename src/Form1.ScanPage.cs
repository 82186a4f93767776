/*
 * Builds the scan page and the helpers behind it, which turn scanned, opened, rotated and saved
 * pages into byte arrays and pictures. The page-building method wires local controls to lambdas
 * that all share the form's scanPages list, where each entry holds encoded Data and a decoded
 * Picture. The refreshPages lambda rebuilds the thumbnail strip from that list, so every change to
 * the list is followed by a call to it. The static helpers decode, split, rotate and save those
 * byte arrays, and the last-used scanner and settings live in form fields, so they carry over to
 * the next visit to the page.
 */
using OBLEBEX.Data;
using OBLEBEX.Devices;
using OBLEBEX.Documents;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The scan page: pick a scanner, put the right paper in, scan, and keep or throw each page.
        /// The scanner choice is remembered for the rest of the run.
        /// </summary>
        private void ShowScanPage()
        {
            var side = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 300,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(18, 14, 12, 12),
                BackColor = Color.FromArgb(244, 249, 242),
            };
            // Small local factories, so every caption, drop-down and action button on the side
            // panel gets the same look and width.
            Label caption(string text) => new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Margin = new Padding(0, 10, 0, 3),
            };
            ComboBox box() => new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 260,
                Font = new Font("Segoe UI", 10),
            };
            Button action(string text)
            {
                Button button = CreateActionButton(text);
                button.Width = 260;
                button.Margin = new Padding(0, 6, 0, 0);
                return button;
            }

            var title    = new Label { Text = "Scan documents", AutoSize = true, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.FromArgb(0, 137, 145) };

            var scannerBox = box();
            var refresh    = new LinkLabel { Text = "Refresh list", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };

            var sourceBox  = box();
            sourceBox.Items.AddRange(new object[] { "Flatbed (glass)", "Document feeder" });

            var colorBox   = box();
            colorBox.Items.AddRange(new object[] { "Colour", "Grayscale", "Black & white" });

            var dpiBox     = box();
            dpiBox.Items.AddRange(new object[] { "150 dpi", "200 dpi", "300 dpi", "600 dpi" });

            // Restores the choices from the last scan. These indexes must stay valid for the item
            // lists just added, and they are only written back from SelectedIndex when Scan is
            // clicked.
            sourceBox.SelectedIndex = lastScanSource;
            colorBox.SelectedIndex  = lastScanColor;
            dpiBox.SelectedIndex    = lastScanDpiIndex;

            var scanButton = action("Scan");
            scanButton.Height = 44;
            scanButton.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            scanButton.BackColor = Color.FromArgb(0, 137, 145);
            var fileButton = action("Open file…");

            var saveButton    = action("Save as…");
            var printButton   = action("Print…");
            var rotateButton  = action("Rotate page");
            var deleteButton  = action("Delete page");
            var clearButton   = action("Clear all pages");

            var status = new Label
            {
                AutoSize = false,
                Width = 260,
                Height = 90,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(0, 12, 0, 0),
            };

            // Order in this array is the top-to-bottom order in the top-down flow panel.
            side.Controls.AddRange(new Control[]
            {
                title,
                caption("Scanner"), scannerBox, refresh,
                caption("Scan from"), sourceBox,
                caption("Colour"), colorBox,
                caption("Resolution"), dpiBox,
                scanButton, fileButton,
                caption("Pages"), saveButton, printButton, rotateButton, deleteButton, clearButton,
                status,
            });

            var preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
            };
            // Sits inside the preview as a child control, so it covers the picture area until
            // refreshPages hides it once there is at least one page.
            var empty = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "No pages yet.\r\n\r\nPut a document on the scanner and click Scan,\r\nor click Open file… to add a picture or PDF.",
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.Gray,
                BackColor = Color.Transparent,
            };
            preview.Controls.Add(empty);

            // Slot i in this list is the thumbnail of scanPages[i], and ListView items point to
            // their picture by that index.
            var thumbnails = new ImageList
            {
                ImageSize = new Size(90, 116),
                ColorDepth = ColorDepth.Depth24Bit,
            };
            var strip = new ListView
            {
                Dock = DockStyle.Bottom,
                Height = 170,
                View = View.LargeIcon,
                LargeImageList = thumbnails,
                MultiSelect = false,
                HideSelection = false,
                BackColor = Color.FromArgb(236, 243, 234),
            };

            var viewer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            viewer.Controls.Add(preview);
            viewer.Controls.Add(strip);

            var page = new Panel { Dock = DockStyle.Fill };
            page.Controls.Add(viewer);
            page.Controls.Add(side);          // added after, so it sits on the left

            // Every status message in this page goes through this helper, so the newest message
            // replaces the old one.
            Action<string> say = text => status.Text = text;

            // Redraws the page list. "select" is the page that should end up selected
            // (0 .. pages.Count-1, or -1 for none).
            Action<int> refreshPages = select =>
            {
                // BeginUpdate and EndUpdate wrap the rebuild, so the strip redraws once and not
                // once per page.
                strip.BeginUpdate();
                strip.Items.Clear();
                // Disposes the images taken from the list before clearing it, because a new
                // Thumbnail bitmap is made for every page on each rebuild.
                foreach (Image thumbnailImage in thumbnails.Images)
                    thumbnailImage.Dispose();
                thumbnails.Images.Clear();

                for (int i = 0; i < scanPages.Count; i++)
                {
                    // The strip keeps Image slots in step with pages: slot == page index.
                    thumbnails.Images.Add(Thumbnail(scanPages[i].Picture, thumbnails.ImageSize));
                    strip.Items.Add(new ListViewItem("Page " + (i + 1), i));
                }
                strip.EndUpdate();

                // The page buttons are only usable while there is a page, which is what lets
                // SaveScan and the other handlers index scanPages without checking for an empty
                // list.
                bool any = scanPages.Count > 0;
                empty.Visible = !any;
                foreach (Button b in new[] { saveButton, printButton, rotateButton, deleteButton, clearButton })
                    b.Enabled = any;

                if (any)
                {
                    // Clamps the wanted slot into range. With 3 pages, select 5 gives 2 and select
                    // -1 gives 0. After the last of 3 pages is deleted, select 2 gives 1, so the
                    // new last page is shown.
                    int keep = Math.Max(0, Math.Min(select, scanPages.Count - 1));
                    strip.Items[keep].Selected = true;
                    strip.EnsureVisible(keep);
                    preview.Image = scanPages[keep].Picture;
                }
                else
                {
                    preview.Image = null;
                }
            };

            // The slot of the page currently shown, or -1 if there isn't one.
            Func<int> current = () =>
                strip.SelectedIndices.Count > 0 ? strip.SelectedIndices[0] : (scanPages.Count > 0 ? 0 : -1);

            // Changing selection only swaps the preview picture. The strip itself is not rebuilt.
            strip.SelectedIndexChanged += (s, e) =>
            {
                int i = current();
                if (i >= 0)
                    preview.Image = scanPages[i].Picture;
            };

            // Clears the list and turns off Scan and Refresh while the search runs, so a scan
            // can't start on a stale list and a second search can't overlap.
            Action loadScanners = () =>
            {
                scannerBox.Items.Clear();
                scanButton.Enabled = false;
                refresh.Enabled = false;
                say("Looking for scanners…");
                Scanner.ListInBackground((scanners, error) =>
                {
                    // BeginInvoke needs a live window handle, so the callback stops here if the
                    // form has already closed.
                    if (IsDisposed || !IsHandleCreated)
                        return;
                    try
                    {
                        // BeginInvoke moves the result onto the form's UI thread before any
                        // control is touched.
                        BeginInvoke(new Action(() =>
                        {
                            // The user may have moved to another page while the search ran. The
                            // controls of this page are then disposed and must not be updated.
                            if (page.IsDisposed)
                                return;
                            refresh.Enabled = true;
                            if (error != null)
                            {
                                say(error);
                            }
                            else
                            {
                                scannerBox.Items.AddRange(scanners.Cast<object>().ToArray());
                                // Reselects the scanner used last time by its Id, and falls back
                                // to the first one listed when it is no longer there.
                                int remembered = scanners.FindIndex(s => s.Id == lastScannerId);
                                if (scanners.Count > 0)
                                    scannerBox.SelectedIndex = remembered >= 0 ? remembered : 0;
                                say(scanners.Count == 0
                                    ? "No scanner found. Check the scanner is switched on and connected (USB or network), then click Refresh list."
                                    : scanners.Count + (scanners.Count == 1 ? " scanner" : " scanners") + " found.");
                            }
                            // After an error the list stays empty, so Scan stays disabled until a
                            // later refresh finds a scanner.
                            scanButton.Enabled = scannerBox.Items.Count > 0;
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                        // Window went away while the scanner list was loading.
                    }
                });
            };
            refresh.LinkClicked += (s, e) => loadScanners();

            scanButton.Click += (s, e) =>
            {
                // Does nothing when no scanner is selected.
                if (!(scannerBox.SelectedItem is ScannerInfo scanner))
                    return;
                // Saves the current choices in form fields, so the page opens with them next time.
                lastScannerId  = scanner.Id;
                lastScanSource = sourceBox.SelectedIndex;
                lastScanColor  = colorBox.SelectedIndex;
                lastScanDpiIndex = dpiBox.SelectedIndex;
                // These arrays run in parallel with the items of colorBox and dpiBox. Index 2 of
                // the colour box, for example, must mean BlackAndWhite, so the item order and the
                // array order must change together.
                var levels = new[] { ScanColor.Color, ScanColor.Grayscale, ScanColor.BlackAndWhite };
                var dpis   = new[] { 150, 200, 300, 600 };
                ScanColor level = levels[colorBox.SelectedIndex];
                int dpi = dpis[dpiBox.SelectedIndex];

                say("Scanning on " + scanner.Name + "…");
                scanButton.Enabled = false;
                Cursor = Cursors.WaitCursor;
                try
                {
                    // Index 1 of sourceBox is the document feeder, and any other index scans from
                    // the flatbed.
                    var scanned = Scanner.Scan(scanner, sourceBox.SelectedIndex == 1, level, dpi);
                    // Remembers where the new pages start. If 3 pages were already there and 2 are
                    // scanned, refreshPages(3) selects and shows page 4. If nothing was scanned,
                    // the index is clamped to the last existing page.
                    int first = scanPages.Count;
                    foreach (byte[] page_data in scanned)
                        scanPages.Add(new ScanPage { Data = page_data, Picture = LoadPicture(page_data) });
                    refreshPages(first);
                    say(scanned.Count == 0
                        ? "Nothing was scanned."
                        : "Scanned " + scanned.Count + (scanned.Count == 1 ? " page." : " pages.") + " Click Save as… or Print… when you're ready.");

                    // If the queue stopped early (a stuck document, a paper jam…) the pages got
                    // are still here — tell the user plainly instead of looking complete.
                    if (Scanner.StoppedEarly != null)
                        MessageBox.Show(
                            "The scanner stopped after " + scanned.Count + (scanned.Count == 1 ? " page" : " pages") + " (they are kept).\r\n\r\n" +
                            Scanner.StoppedEarly,
                            "Scan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (ScannerException ex)
                {
                    // The error goes to both the status label and a message box, and the pages
                    // already in the list are left alone.
                    say(ex.Message);
                    MessageBox.Show(ex.Message, "Scan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // This runs on success and on failure, so the cursor always comes back and
                    // Scan is re-enabled whenever scanners are listed.
                    Cursor = Cursors.Default;
                    scanButton.Enabled = scannerBox.Items.Count > 0;
                }
            };

            fileButton.Click += (s, e) =>
            {
                using (var dialog = new OpenFileDialog
                {
                    Title = "Open pictures or PDFs",
                    Multiselect = true,
                    Filter = "Pictures and PDFs|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|" +
                             "PDF documents|*.pdf|" +
                             "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|" +
                             "All files|*.*",
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;

                    // The first new page is shown afterwards, the same way as after a scan.
                    int first = scanPages.Count;
                    int added = 0;
                    Cursor = Cursors.WaitCursor;
                    foreach (string file in dialog.FileNames)
                    {
                        // Each file has its own try, so a file that can't be read is reported and
                        // the remaining files are still opened. Picture frames come from a lazy
                        // sequence, so frames read before a failure stay in the list. A PDF's
                        // pages are all rendered before any is added, so a failing PDF adds none.
                        try
                        {
                            foreach (byte[] page_data in PagesFromFile(file))
                            {
                                scanPages.Add(new ScanPage { Data = page_data, Picture = LoadPicture(page_data) });
                                added++;
                            }
                        }
                        catch (PdfRendererException ex)
                        {
                            MessageBox.Show(
                                "\"" + Path.GetFileName(file) + "\" couldn't be opened.\r\n\r\n" + ex.Message,
                                "Open file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        catch (Exception ex) when (ex is IOException || ex is ArgumentException
                                                     || ex is OutOfMemoryException || ex is UnauthorizedAccessException)
                        {
                            MessageBox.Show(
                                "\"" + Path.GetFileName(file) + "\" couldn't be opened as a picture or PDF.",
                                "Open file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    Cursor = Cursors.Default;
                    refreshPages(first);
                    say(added == 0 ? "No pages added." : "Added " + added + (added == 1 ? " page." : " pages."));
                }
            };

            saveButton.Click += (s, e) =>
            {
                // The folder is created first, so the dialog can open in it even on first use.
                string folder = ScansFolder();
                Directory.CreateDirectory(folder);
                // The suggested name uses hyphens in the time, because colons are not allowed in
                // Windows file names.
                using (var dialog = new SaveFileDialog
                {
                    Title = "Save scan",
                    InitialDirectory = folder,
                    FileName = "Scan " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"),
                    // More than one way to save the pages.
                    Filter = SaveChoices,
                    OverwritePrompt = true,
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    try
                    {
                        // FilterIndex is passed straight through, and SaveScan maps it to a
                        // format. current() is -1 only when there are no pages, which the disabled
                        // button rules out.
                        List<string> saved = SaveScan(dialog.FileName, dialog.FilterIndex, scanPages, current());
                        // An empty list means the user declined to replace existing files in the
                        // one-file-per-page choice.
                        if (saved.Count == 0)
                        {
                            say("Not saved.");
                            return;
                        }
                        say(saved.Count == 1 ? "Saved to " + saved[0] : "Saved " + saved.Count + " files:\r\n" +
                            string.Join("\r\n", saved.Select(Path.GetFileName)));

                        // When all the pages have just gone out (one file, or a file per page), offer a
                        // fresh, empty screen so the next scan doesn't repeat them — clearing never
                        // deletes anything already saved. Suggested, not forced.
                        // (Filter items start at 1.)
                        if (dialog.FilterIndex == 1 || dialog.FilterIndex == 3)
                        {
                            string what = saved.Count == 1 ? "Saved." : "Saved " + saved.Count + " files.";
                            if (MessageBox.Show(
                                    what + "\r\n\r\nClear the pages from the screen, so the next scan starts a new file?",
                                    "Save scan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                // Each page is disposed before the list is cleared, so its decoded
                                // Picture is released.
                                foreach (var pageToClear in scanPages)
                                    pageToClear.Dispose();
                                scanPages.Clear();
                                refreshPages(-1);
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                                 || ex is InvalidDataException || ex is ArgumentException
                                                 || ex is System.Runtime.InteropServices.ExternalException)
                    {
                        MessageBox.Show(
                            "The scan couldn't be saved.\r\n\r\n" + ex.Message,
                            "Save scan", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };

            printButton.Click += (s, e) =>
            {
                // The print document gets the decoded pictures in page order, and the using block
                // disposes it after the preview closes.
                using (var document = new ImagePrintDocument(scanPages.Select(p => p.Picture).ToList(), "ObleBex scan"))
                {
                    int printed = ShowPrintPreview(document, scanPages.Count, "Scanned pages");
                    // The printer name is read after the preview, so it names the printer the user
                    // actually picked there.
                    if (printed > 0)
                        say("Sent " + printed + (printed == 1 ? " page" : " pages") + " to " + document.PrinterSettings.PrinterName + ".");
                }
            };

            rotateButton.Click += (s, e) =>
            {
                int i = current();
                if (i < 0)
                    return;
                // Rotates the encoded bytes, not the shown picture, and builds a fresh ScanPage
                // from them, so Data and Picture stay the same image. The old entry is disposed
                // before it is replaced.
                byte[] turned = RotateClockwise(scanPages[i].Data);
                scanPages[i].Dispose();
                scanPages[i] = new ScanPage { Data = turned, Picture = LoadPicture(turned) };
                // Keeps the rotated page selected.
                refreshPages(i);
            };

            deleteButton.Click += (s, e) =>
            {
                int i = current();
                if (i < 0)
                    return;
                // Disposes the page before removing it. refreshPages(i) then shows the page that
                // moved into slot i, or the new last page if the last one was deleted.
                scanPages[i].Dispose();
                scanPages.RemoveAt(i);
                refreshPages(i);
                say("Page deleted.");
            };

            clearButton.Click += (s, e) =>
            {
                // Clearing needs a Yes, because the unsaved pages are lost.
                if (MessageBox.Show("Remove all " + scanPages.Count + " pages from this screen? (Saved files are not affected.)",
                        "Clear pages", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                foreach (var pageToClear in scanPages)
                    pageToClear.Dispose();
                scanPages.Clear();
                refreshPages(-1);
                say("All pages cleared.");
            };

            ShowPage(page);
            side.BackColor = Color.FromArgb(244, 249, 242);
            viewer.BackColor = WorkspaceBackColor;
            // Starts with an empty strip, which shows the hint and disables the page buttons. The
            // scanner search then runs in the background.
            refreshPages(-1);
            loadScanners();
        }

        /// <summary>Where saved scans go: the ScansFolder setting in App.config, falling back to a
        /// Scans folder on each user's OneDrive Desktop.</summary>
        private static string ScansFolder()
        {
            // Environment variables in the setting are expanded, then GetFullPath makes it
            // absolute. A relative setting therefore resolves against the process's current
            // directory.
            string setting = ConfigurationManager.AppSettings["ScansFolder"];
            if (string.IsNullOrWhiteSpace(setting))
                setting = @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Scans";
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(setting));
        }

        /// <summary>Writes the scanned pages to <paramref name="path"/>. <paramref name="filterIndex"/> is
        /// which choice was picked in the save dialog (see <see cref="SaveChoices"/>). Nothing is thrown
        /// away from the screen: the caller asks about that separately.</summary>
        /// <returns>The files that were written — empty if the user chose not to replace files that
        /// already exist.</returns>
        private static List<string> SaveScan(string path, int filterIndex, List<ScanPage> pages, int currentPage)
        {
            // Picks the page used by the single-page choices. A currentPage of -1 falls back to
            // page 0. An empty list would throw here, which the caller avoids by disabling Save
            // when there are no pages.
            ScanPage page = pages[Math.Max(0, currentPage)];
            switch (filterIndex)
            {
                // The PDF's title is the chosen file name without its extension. For the chosen
                // path, the save dialog has already asked before replacing an existing file.
                case 1:     // PDF, all pages in one file
                    File.WriteAllBytes(path, ImagePdf.Create(pages.Select(p => p.Data).ToList(), Path.GetFileNameWithoutExtension(path)));
                    return new List<string> { path };
                case 2:     // PDF, this page only
                    File.WriteAllBytes(path, ImagePdf.Create(new List<byte[]> { page.Data }, Path.GetFileNameWithoutExtension(path)));
                    return new List<string> { path };
                case 3:     // PDF, each page its own file
                    // A single page saves as one PDF under the chosen name, without a number.
                    if (pages.Count == 1)
                        goto case 1;
                    string folder = Path.GetDirectoryName(path);
                    string stem   = Path.GetFileNameWithoutExtension(path);
                    // Numbers the files from 1 after the chosen name. "Scan A" with 3 pages gives
                    // "Scan A 1.pdf", "Scan A 2.pdf" and "Scan A 3.pdf" in the same folder.
                    var names = Enumerable.Range(1, pages.Count)
                        .Select(n => Path.Combine(folder, pages.Count == 1 ? stem + ".pdf" : stem + " " + n + ".pdf"))
                        .ToList();
                    // Ask before replacing files that are already there.
                    List<string> clashes = names.Where(File.Exists).ToList();
                    // One question covers all the clashing files. No is the default button, and
                    // answering No writes nothing at all, not just the clashing files.
                    if (clashes.Count > 0 &&
                        MessageBox.Show(
                            "These files already exist:\r\n\r\n" + string.Join("\r\n", clashes.Select(Path.GetFileName)) +
                            "\r\n\r\nReplace them?",
                            "Save scan", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return new List<string>();
                    // Each file holds one page, and its PDF title is its own file name.
                    for (int n = 0; n < pages.Count; n++)
                        File.WriteAllBytes(names[n], ImagePdf.Create(new List<byte[]> { pages[n].Data }, Path.GetFileNameWithoutExtension(names[n])));
                    return names;
                case 4:     // JPEG picture of this page
                    File.WriteAllBytes(path, ImagePdf.AsJpeg(page.Data));
                    return new List<string> { path };
                // PNG is written from the decoded Picture, not from Data, so it holds the pixels
                // as shown.
                default:    // PNG picture of this page
                    using (var stream = new MemoryStream())
                    {
                        page.Picture.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        File.WriteAllBytes(path, stream.ToArray());
                    }
                    return new List<string> { path };
            }
        }

        private static Image LoadPicture(byte[] bytes)
        {
            // GDI+ needs the source stream to stay open for as long as an image loaded with
            // Image.FromStream is used, which is why a copy is taken before the stream is closed.
            using (var stream = new MemoryStream(bytes))
            using (var image = Image.FromStream(stream))
            {
                // A deep copy, so the byte[] can go and the image stays valid after the stream closes.
                var loaded = new Bitmap(image);

                // Keep the original's resolution, so its size on screen and on paper stays right,
                // when it has one (a JPEG written without one reads back as 0 dpi).
                if (image.HorizontalResolution > 0 && image.VerticalResolution > 0)
                    loaded.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                // The caller owns the returned Bitmap and disposes it through its ScanPage.
                // RotateClockwise depends on it being a Bitmap.
                return loaded;
            }
        }

        /// <summary>The pages inside a file — every page of a PDF as JPEG bytes, or one picture (or every
        /// frame of a multi-page TIFF).</summary>
        private static IEnumerable<byte[]> PagesFromFile(string file)
        {
            // The check ignores case, so ".PDF" is also rendered. Every other extension is treated
            // as a picture.
            if (!string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase))
                return PictureFramesFromFile(file);

            var pages = new List<byte[]>();
            using (var renderer = new PdfRenderer(file))
            {
                for (int page = 0; page < renderer.PageCount; page++)
                {
                    // Each page is rendered, then saved as PNG and turned into JPEG bytes, so PDF
                    // pages end up in the same encoded form as rotated pages.
                    using (var bitmap = renderer.RenderPage(page, 200))
                    using (var stream = new MemoryStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        pages.Add(ImagePdf.AsJpeg(stream.ToArray()));
                    }
                }
            }
            // The whole list is built before it is returned, so a failure part-way through a PDF
            // returns no pages.
            return pages;
        }

        /// <summary>Each frame of a picture file, as PNG bytes. A normal picture has one frame; a
        /// multi-page TIFF — what many scanners and fax machines give you — has all of them.</summary>
        private static IEnumerable<byte[]> PictureFramesFromFile(string file)
        {
            // The whole file is read first, so a single-frame picture can be returned as its
            // original bytes and format.
            byte[] bytes = File.ReadAllBytes(file);
            using (var stream = new MemoryStream(bytes))
            using (var image = Image.FromStream(stream))
            {
                // Only images with a Page frame dimension are counted by frame. Anything else
                // counts as one frame.
                int frames = image.FrameDimensionsList.Contains(System.Drawing.Imaging.FrameDimension.Page.Guid)
                    ? image.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page)
                    : 1;
                if (frames <= 1)
                {
                    yield return bytes;
                    yield break;
                }
                // Each frame is selected and re-encoded as PNG. Because this is an iterator, the
                // image stays open between yields until the caller finishes enumerating.
                for (int frame = 0; frame < frames; frame++)
                {
                    image.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, frame);
                    using (var output = new MemoryStream())
                    {
                        image.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                        yield return output.ToArray();
                    }
                }
            }
        }

        /// <summary>The same picture, turned a quarter-turn clockwise (keeps the DPI so its size on the
        /// page stays right).</summary>
        private static byte[] RotateClockwise(byte[] bytes)
        {
            using (Image image = LoadPicture(bytes))
            {
                // Both resolutions are read before the turn. After a quarter turn the axes swap,
                // so a 300 by 200 dpi picture becomes 200 by 300 dpi and keeps its printed size.
                float dpiX = image.HorizontalResolution, dpiY = image.VerticalResolution;
                image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                if (dpiX > 0 && dpiY > 0)
                    ((Bitmap)image).SetResolution(dpiY, dpiX);

                using (var stream = new MemoryStream())
                {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    return ImagePdf.AsJpeg(stream.ToArray());   // back to compact JPEG for the PDF makers
                }
            }
        }

        /// <summary>
        /// Fits the picture inside the thumbnail with a 3-pixel margin and keeps its aspect ratio.
        /// A 2480 by 3508 page scales by about 0.0314 to roughly 77 by 110, centred at x 6, y 3, on
        /// the strip's background colour.
        /// </summary>
        private static Image Thumbnail(Image picture, Size size)
        {
            // The caller owns the returned bitmap. refreshPages adds it to the thumbnail list.
            var thumb = new Bitmap(size.Width, size.Height);
            using (var graphics = Graphics.FromImage(thumb))
            {
                graphics.Clear(Color.FromArgb(236, 243, 234));
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                double scale = Math.Min((size.Width - 6d) / picture.Width, (size.Height - 6d) / picture.Height);
                int width = (int)(picture.Width * scale), height = (int)(picture.Height * scale);
                var rect = new Rectangle((size.Width - width) / 2, (size.Height - height) / 2, width, height);
                graphics.DrawImage(picture, rect);
                graphics.DrawRectangle(Pens.Silver, rect);
            }
            return thumb;
        }

        /// <summary>Shows a print preview window and returns the pages printed
        /// (0 if it was closed without printing).</summary>
        private int ShowPrintPreview(PrintDocument document, int pageCount, string title)
        {
            int printed = 0;
            // PagesPrinted is read before the window is disposed, and 0 is returned if it was
            // closed without printing.
            using (var preview = new PrintPreviewWindow(document, pageCount, title))
            {
                preview.ShowDialog(this);
                printed = preview.PagesPrinted;
            }
            return printed;
        }

        /// <summary>
        /// Builds the developer page as two tabs, Lease Rates and Lease Update, in that order, and
        /// shows it in place of the current page.
        /// </summary>
        private void ShowDeveloperPage()
        {
            TabControl content = CreatePageTabs(DeveloperPageTitle);

            TabPage leaseRatesPage = new TabPage("Lease Rates");
            leaseRatesPage.Controls.Add(CreateLeaseRatesTab());
            content.TabPages.Add(leaseRatesPage);

            TabPage leaseUpdatePage = new TabPage("Lease Update");
            leaseUpdatePage.Controls.Add(CreateLeaseUpdateTab());
            content.TabPages.Add(leaseUpdatePage);

            ShowPage(content);
        }
    }
}
