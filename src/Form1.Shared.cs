/*
 * Holds Form1's shared colours, payment-state legend, message templates and pick lists, plus four
 * pieces of UI. AskDriverPayment shows a modal dialog that checks a typed payment for an accident
 * and hands it back through out parameters only when the user confirms. ScanLicenseDialog gets
 * licence barcode text from a keyboard-style scanner, a flatbed scan or a picture file, and sends
 * each through TryText, which parses it and closes the dialog on success. TabOnDemand keeps a tab
 * page out of its TabControl until it is opened. RecordEditor builds input rows from a
 * TableDefinition and loads, clears, reads and compares a Record's values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Devices;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        private static readonly Color WorkspaceBackColor = Color.FromArgb(220, 238, 214);
        /// <summary>
        /// Percent thresholds kept in order: the warning level (80) sits below the full level (95),
        /// so a value crosses the warning before it counts as full.
        /// </summary>
        private const decimal SpaceWarnPercent = 80m;
        private const decimal SpaceFullPercent = 95m;
        /// <summary>
        /// Column names filled from a scanned licence; each must match a column name in the table
        /// the licence data is copied into.
        /// </summary>
        private static readonly string[] LicenseColumns = new string[]
        {
            "FirstName", "LastName", "DateOfBirth", "Address", "City", "State", "ZipCode", "DriversLicenseNo", "DriversLicenseExpirationDate"
        };
        private static readonly Color HeaderStart = Color.FromArgb(14, 94, 88);
        private static readonly Color HeaderEnd = Color.FromArgb(46, 160, 98);
        private static readonly Color TextDark = Color.FromArgb(38, 50, 56);
        /// <summary>
        /// Set once when the type is first used, because it is a static initializer.
        /// </summary>
        private static readonly string IconFontName = PickIconFont();
        /// <summary>
        /// True only when the Environment app setting equals "Development", ignoring case; a
        /// missing setting compares as null and gives false.
        /// </summary>
        private static readonly bool IsDevelopment = string.Equals(
            ConfigurationManager.AppSettings["Environment"], "Development", StringComparison.OrdinalIgnoreCase);
        private static readonly TimeSpan TodayWorkKeeps = TimeSpan.FromMinutes(10d);
        private static readonly Color SoftText = Color.FromArgb(84, 110, 122);
        private static readonly Size CardSize = new Size(279, 106);
        private static readonly Size TileSize = new Size(220, 106);
        /// <summary>
        /// Has the same keys as PaymentLegend, so a status drawn in a colour also has a legend
        /// caption; a new PaymentStatus needs an entry in both.
        /// </summary>
        private static readonly Dictionary<PaymentStatus, Color> PaymentColors = new Dictionary<PaymentStatus, Color>
        {
            { PaymentStatus.TwoPlusWeeksLate, Color.FromArgb(239, 154, 154) },
            { PaymentStatus.OneWeekLate, Color.FromArgb(255, 204, 128) },
            { PaymentStatus.DueThisWeek, Color.FromArgb(255, 241, 168) },
            { PaymentStatus.PaidUp, Color.FromArgb(200, 230, 201) },
            { PaymentStatus.NoRate, Color.FromArgb(224, 224, 224) }
        };
        private static readonly Dictionary<PaymentStatus, string> PaymentLegend = new Dictionary<PaymentStatus, string>
        {
            { PaymentStatus.TwoPlusWeeksLate, "2+ weeks late" },
            { PaymentStatus.OneWeekLate, "1 week late" },
            { PaymentStatus.DueThisWeek, "Due this week" },
            { PaymentStatus.PaidUp, "Paid up" },
            { PaymentStatus.NoRate, "No weekly rate" }
        };
        private static readonly Color FreeCarColor = Color.FromArgb(211, 47, 47);
        private static readonly string[] PaymentMethods = new string[]
        {
            "Cash", "Check", "Zelle", "Card", "Bank transfer", "Money order", "Cash App", "Venmo"
        };
        /// <summary>
        /// Static, so one value is shared by every Form1 instance and kept for the life of the
        /// process.
        /// </summary>
        private static int lastScanDpiIndex = 2;
        /// <summary>
        /// Internal rather than private, so code outside Form1 in this assembly can read the list
        /// of areas.
        /// </summary>
        internal static readonly string[] ChangeLogAreas = new string[]
        {
            "Car", "Driver", "Lease", "Invoice", "Account entry", "Ticket", "Toll", "Repair", "Accident",
            "Insurance certificate", "Party", "Category", "Archived lease", "Company details", "Kept file", "Login", "Companies"
        };
        /// <summary>
        /// Placeholders in braces, such as {first}, {plate} or {balance}, are left as literal text
        /// here. The "General message" text ends in a space so the user can type straight after it.
        /// </summary>
        private static readonly TextTemplate[] DefaultTextTemplates = new TextTemplate[]
        {
            new TextTemplate { Name = "Payment due", Text = "Hi {first}, this is {company}. Your weekly lease payment of {rate} for {plate} is due {nextdue}. Thank you." },
            new TextTemplate { Name = "Payment late", Text = "Hi {first}, this is {company}. Your lease payment for {plate} is {days} days late. The balance is {balance}. Please pay today. Thank you." },
            new TextTemplate { Name = "Lease ending", Text = "Hi {first}, this is {company}. Your lease for {car} ends on {leaseend}. Please let us know if you want to renew." },
            new TextTemplate { Name = "General message", Text = "Hi {first}, this is {company}. " }
        };
        private static readonly Color MissingColor = Color.FromArgb(211, 47, 47);
        private static readonly string[] RetireReasons = new string[]
        {
            "Sold", "Totaled", "Stolen", "Returned to finance company", "No longer used"
        };
        private static readonly Color AccidentColor = Color.FromArgb(198, 40, 40);
        private static readonly Color NotClaimedColor = Color.FromArgb(250, 214, 214);
        private static readonly Color WaitingColor = Color.FromArgb(255, 229, 180);
        private static readonly Color PaidColor = Color.FromArgb(208, 236, 208);

        /// <summary>
        /// Returns false when the dialog is cancelled or closed; the out values are set to 0, today
        /// and null first so they always have a value. On true, amount is a positive amount with at
        /// most 2 decimals, date has no time part, and method is null when Paid by was left blank.
        /// </summary>
        private bool AskDriverPayment(Accident accident, out decimal amount, out DateTime date, out string method)
        {
            amount = 0m;
            date = DateTime.Today;
            method = null;
            // The summary always shows dollars in US format, whatever the machine culture; the
            // amount box uses the current culture so its text parses back with the same culture.
            CultureInfo dollars = CultureInfo.GetCultureInfo("en-US");
            using (var form = new Form())
            {
                form.Text = "Driver paid - accident " + accident.AccidentId.ToString();
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(440, 230);
                form.Font = new Font("Segoe UI", 10f);
                form.ShowInTaskbar = false;

                var summary = new Label
                {
                    Location = new Point(16, 12),
                    Size = new Size(410, 44),
                    Text = accident.DriverName + " owes "
                        + accident.Money("DriverOwes").GetValueOrDefault().ToString("C2", dollars)
                        + " for this accident and has paid "
                        + accident.Money("DriverPaid").GetValueOrDefault().ToString("C2", dollars)
                        + "."
                };
                var amountBox = new TextBox
                {
                    Location = new Point(150, 62),
                    Width = 140,
                    TextAlign = HorizontalAlignment.Right,
                    Text = accident.DriverStillOwes > 0m
                        ? accident.DriverStillOwes.ToString("N2", CultureInfo.CurrentCulture)
                        : ""
                };
                var paidOn = new DateTimePicker
                {
                    Location = new Point(150, 98),
                    Width = 140,
                    Format = DateTimePickerFormat.Short,
                    Value = DateTime.Today
                };
                var paidBy = new ComboBox
                {
                    Location = new Point(150, 134),
                    Width = 180,
                    DropDownStyle = ComboBoxStyle.DropDown
                };
                paidBy.Items.AddRange(new object[] { "Cash", "Zelle", "Check", "Card", "Taken from deposit" });
                // This button has no DialogResult of its own; its Click handler sets OK only after
                // the amount passes the check, so a bad amount leaves the dialog open.
                var recordButton = new Button
                {
                    Text = "Record in Accounts",
                    Location = new Point(150, 180),
                    Size = new Size(160, 34)
                };
                var cancelButton = new Button
                {
                    Text = "Cancel",
                    Location = new Point(320, 180),
                    Size = new Size(100, 34),
                    DialogResult = DialogResult.Cancel
                };
                form.Controls.AddRange(new Control[]
                {
                    summary,
                    new Label { Text = "Amount ($)", Location = new Point(16, 65), AutoSize = true },
                    amountBox,
                    new Label { Text = "Date paid", Location = new Point(16, 101), AutoSize = true },
                    paidOn,
                    new Label { Text = "Paid by", Location = new Point(16, 137), AutoSize = true },
                    paidBy,
                    recordButton,
                    cancelButton
                });
                // Enter runs the same check as clicking Record, and Escape cancels.
                form.AcceptButton = recordButton;
                form.CancelButton = cancelButton;

                // The lambda writes into this local, and it is read after ShowDialog returns.
                // TryParse overwrites it on every click, but the dialog only closes with OK after
                // a click that passed the check, so the value read later is always a valid one.
                decimal typed = 0m;
                recordButton.Click += (s, e) =>
                {
                    // A leading "$" is cut off and NumberStyles.Number allows group separators, so
                    // "$1,250.00" gives 1250.00 in a US culture. "12.345" is rejected because
                    // rounding to 2 places changes it; 0, negative amounts and values of
                    // 10,000,000,000 or more are rejected too.
                    if (!decimal.TryParse(amountBox.Text.Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.CurrentCulture, out typed)
                        || typed <= 0m
                        || typed >= 10000000000m
                        || decimal.Round(typed, 2) != typed)
                    {
                        MessageBox.Show(form, "Enter the amount paid, with at most 2 decimals.", "Driver paid",
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        // Puts the cursor back in the amount box so the user can correct it.
                        amountBox.Focus();
                        return;
                    }
                    form.DialogResult = DialogResult.OK;
                };

                // Anything but OK, including closing the window, leaves the out values at the
                // defaults set at the top.
                if (form.ShowDialog(this) != DialogResult.OK) return false;

                amount = typed;
                date = paidOn.Value.Date;
                string paidByText = paidBy.Text.Trim();
                // Whitespace-only text is trimmed to empty and turned into null.
                method = paidByText.Length == 0 ? null : paidByText;
                return true;
            }
        }

        /// <summary>
        /// Keeps a tab page out of a TabControl until it is needed. Open inserts it just after
        /// another page and selects it, Close removes it after moving the selection elsewhere, and
        /// the page is disposed together with the TabControl.
        /// </summary>
        private sealed class TabOnDemand
        {
            private readonly TabControl tabs;
            private readonly TabPage page;
            private readonly TabPage after;

            public TabOnDemand(TabControl tabs, TabPage page, TabPage after)
            {
                this.tabs = tabs;
                this.page = page;
                this.after = after;
                // Tinted at construction, so the page already has the workspace colour the first
                // time it is shown.
                page.BackColor = WorkspaceBackColor;
                // The page is not a child of the TabControl while it is closed, so disposing the
                // TabControl would not reach it; this handler disposes it either way.
                tabs.Disposed += (s, e) => page.Dispose();
            }

            public void Open()
            {
                // Only inserts when the page isn't already shown, so calling Open again just
                // selects it.
                if (!tabs.TabPages.Contains(page))
                {
                    // Makes sure the TabControl's handle exists first; a WinForms TabControl can
                    // ignore TabPages.Insert while it has no handle yet.
                    _ = tabs.Handle;
                    // If the page named as "after" isn't in the control, IndexOf gives -1 and the
                    // page goes in first, at index 0.
                    tabs.TabPages.Insert(tabs.TabPages.IndexOf(after) + 1, page);
                }
                tabs.SelectedTab = page;
            }

            public void Close(TabPage next)
            {
                // Does nothing when the page is already closed, so the selection is left alone.
                if (!tabs.TabPages.Contains(page)) return;
                // Selects the chosen page before removing this one, so the control doesn't jump to
                // a neighbouring tab on its own.
                tabs.SelectedTab = next;
                tabs.TabPages.Remove(page);
            }
        }

        internal sealed class ScanLicenseDialog : Form
        {
            /// <summary>
            /// Static, so the scanner last used is remembered by every later dialog for the life of
            /// the process.
            /// </summary>
            private static string lastScannerId;

            /// <summary>
            /// Set only by a successful TryText, just before the dialog closes with OK; stays null
            /// after a cancel.
            /// </summary>
            public LicenseData Result { get; private set; }

            /// <summary>
            /// Handheld scanners type the barcode in as keystrokes, which land in this box.
            /// Multiline with AcceptsReturn keeps the line breaks the scanner sends as part of the
            /// text instead of letting Enter end the input.
            /// </summary>
            private readonly TextBox typed = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                AcceptsTab = false,
                WordWrap = false,
                ScrollBars = ScrollBars.None
            };
            private readonly Label status = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(84, 110, 122)
            };
            /// <summary>
            /// Debounce timer: every change restarts it, so the text is parsed only after 500 ms
            /// with no further input, once the scanner has finished typing.
            /// </summary>
            private readonly Timer quiet = new Timer { Interval = 500 };

            public ScanLicenseDialog()
            {
                Text = "Scan Licence";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MaximizeBox = MinimizeBox = false;
                ShowInTaskbar = false;
                ClientSize = new Size(540, 300);
                Font = new Font("Segoe UI", 10f);
                BackColor = Color.White;
                KeyPreview = false;

                var title = new Label
                {
                    Text = "Scan the barcode on the BACK of the licence",
                    Font = new Font("Segoe UI Semibold", 13f),
                    AutoSize = true,
                    Location = new Point(20, 16)
                };
                var help = new Label
                {
                    AutoSize = false,
                    Location = new Point(22, 52),
                    Size = new Size(500, 64),
                    Text = "Bluetooth barcode scanner: point it at the large square barcode on the back of the licence and press its button. The details fill in by themselves.\r\nNo handheld scanner? Use the scanner glass or a phone photo."
                };
                typed.Location = new Point(24, 124);
                typed.Size = new Size(492, 30);
                typed.BackColor = Color.FromArgb(240, 246, 250);
                typed.ForeColor = Color.FromArgb(120, 130, 140);
                typed.Font = new Font("Consolas", 8f);
                status.Location = new Point(22, 160);
                status.Size = new Size(500, 46);
                status.Text = "Waiting for the barcode scanner...";
                var glassButton = new Button { Text = "Scan on Glass", Size = new Size(140, 36), Location = new Point(24, 240) };
                var photoButton = new Button { Text = "Choose Photo...", Size = new Size(140, 36), Location = new Point(174, 240) };
                var cancelButton = new Button
                {
                    Text = "Cancel",
                    Size = new Size(100, 36),
                    Location = new Point(416, 240),
                    DialogResult = DialogResult.Cancel
                };
                var tips = new ToolTip();
                tips.SetToolTip(glassButton, "Put the licence FACE DOWN on the scanner glass, BACK side down (barcode on the glass).");
                tips.SetToolTip(photoButton, "A clear phone photo of the back of the licence, close up, with the whole barcode in it.");
                Controls.AddRange(new Control[] { title, help, typed, status, glassButton, photoButton, cancelButton });
                CancelButton = cancelButton;

                typed.TextChanged += (s, e) =>
                {
                    quiet.Stop();
                    // Clearing the box also raises TextChanged; with length 0 the timer stays
                    // stopped, so a clear never starts a parse.
                    if (typed.TextLength > 0)
                    {
                        status.Text = "Reading...";
                        quiet.Start();
                    }
                };
                quiet.Tick += (s, e) =>
                {
                    quiet.Stop();
                    TryText(typed.Text, "the barcode scanner");
                };
                glassButton.Click += (s, e) =>
                {
                    ScanGlass();
                    typed.Focus();
                };
                photoButton.Click += (s, e) =>
                {
                    ChoosePhoto();
                    typed.Focus();
                };
                // Focus is put back on the input box when the dialog opens, when it is
                // reactivated, and after each button, so scanner keystrokes always land in it.
                Shown += (s, e) => typed.Focus();
                Activated += (s, e) => typed.Focus();
                // Stops and frees the timer so a pending Tick can't parse after the dialog has
                // closed.
                FormClosed += (s, e) =>
                {
                    quiet.Dispose();
                    typed.Clear();
                };
            }

            /// <summary>
            /// Shared end point for all three input paths. A null result from LicenseBarcode.Parse
            /// counts as "not a licence" and the reason is shown in red; on success the parsed data
            /// goes in Result and setting DialogResult closes the modal dialog with OK.
            /// </summary>
            internal bool TryText(string text, string from)
            {
                LicenseData license = LicenseBarcode.Parse(text);
                // The box is emptied before the result is checked, so a failed read doesn't stay
                // in the box and get mixed into the next scan.
                typed.Clear();
                if (license == null)
                {
                    status.ForeColor = Color.FromArgb(198, 40, 40);
                    // Empty or whitespace text means nothing was read; any other text that failed
                    // to parse was some other barcode, and the message names where it came from.
                    status.Text = string.IsNullOrWhiteSpace(text)
                        ? "No barcode found."
                        : "That isn't a driver's licence barcode (read with " + from + "). Scan the large square barcode on the back of the licence.";
                    return false;
                }
                Result = license;
                DialogResult = DialogResult.OK;
                return true;
            }

            private void ScanGlass()
            {
                try
                {
                    List<ScannerInfo> scanners = Scanner.List();
                    if (scanners.Count == 0)
                    {
                        MessageBox.Show(this, "No scanner found. Check the scanner is switched on and connected, then try again.",
                            Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    // Uses the scanner picked last time if it is still listed, otherwise the first
                    // one found.
                    ScannerInfo scanner = scanners.FirstOrDefault(s => s.Id == lastScannerId) ?? scanners[0];
                    if (MessageBox.Show(this,
                            "Put the licence on the scanner glass with its BACK (the barcode side) down, then click OK.\r\n\r\nScanner: " + scanner.Name,
                            Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK)
                        return;
                    // Remembered only once the user has confirmed with OK.
                    lastScannerId = scanner.Id;
                    status.ForeColor = Color.FromArgb(84, 110, 122);
                    status.Text = "Scanning...";
                    // Repaints now so "Scanning..." appears before the scan call blocks the UI
                    // thread.
                    Refresh();

                    Cursor = Cursors.WaitCursor;
                    List<byte[]> pages;
                    try
                    {
                        // Cursor is restored in finally so it doesn't stay a wait cursor if the
                        // scan throws.
                        pages = Scanner.Scan(scanner, false, ScanColor.Grayscale, 300);
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                    // Treats both null and an empty list as nothing scanned. Only the first page
                    // is read later.
                    if (pages == null || pages.Count == 0)
                    {
                        status.Text = "Nothing was scanned.";
                        return;
                    }

                    Cursor = Cursors.WaitCursor;
                    string text;
                    try
                    {
                        // The Bitmap needs its stream open for as long as it is used, so both stay
                        // open until the barcode has been read and are then disposed together.
                        using (var stream = new MemoryStream(pages[0]))
                        using (var picture = new Bitmap(stream))
                        {
                            text = LicenseBarcode.ReadFromPicture(picture);
                        }
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                    if (text == null)
                    {
                        NotFound("the scan");
                        return;
                    }
                    // A barcode that is found but isn't a licence gets the message from TryText;
                    // no barcode at all gets NotFound.
                    TryText(text, "the scanner glass");
                }
                catch (ScannerException ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                catch (COMException ex)
                {
                    MessageBox.Show(this, "Scan error: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                catch (ArgumentException ex)
                {
                    MessageBox.Show(this, "The scan couldn't be read: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }

            private void ChoosePhoto()
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "Choose a photo of the back of the licence";
                    dialog.Filter = "Pictures|*.jpg;*.jpeg;*.png;*.heic;*.heif;*.bmp;*.gif;*.tif;*.tiff|All files|*.*";
                    // Null when no known picture folder exists, which leaves the starting folder
                    // to OpenFileDialog's default.
                    dialog.InitialDirectory = PhotoFolder();
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;

                    Cursor = Cursors.WaitCursor;
                    status.ForeColor = Color.FromArgb(84, 110, 122);
                    status.Text = "Reading the photo...";
                    // Repaints so "Reading the photo..." shows before the file is read on the UI
                    // thread.
                    Refresh();
                    string text;
                    try
                    {
                        text = LicenseBarcode.ReadFromPicture(dialog.FileName);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                        || ex is ArgumentException || ex is OutOfMemoryException)
                    {
                        status.ForeColor = Color.FromArgb(198, 40, 40);
                        status.Text = "That file couldn't be read as a picture.";
                        return;
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                    if (text == null)
                    {
                        NotFound("the photo");
                        return;
                    }
                    TryText(text, "the photo");
                }
            }

            /// <summary>
            /// Picks its hint by exact text: only "the photo" gets the photo hint; any other value,
            /// such as "the scan", gets the scanner-glass hint.
            /// </summary>
            private void NotFound(string where)
            {
                status.ForeColor = Color.FromArgb(198, 40, 40);
                status.Text = "No licence barcode found in " + where
                    + ". Make sure the back of the licence (the large square barcode) "
                    + (where == "the photo" ? "is sharp and fills most of the photo." : "is face down on the glass.");
            }

            /// <summary>
            /// Returns the first folder that exists, in this order: Pictures\Camera Roll under the
            /// OneDrive folder, then that Pictures folder, then the user's My Pictures; null if
            /// none exist. The OneDrive folder comes from the OneDrive environment variable, or the
            /// user profile's OneDrive folder when that variable is unset.
            /// </summary>
            private static string PhotoFolder()
            {
                string oneDrive = Environment.GetEnvironmentVariable("OneDrive");
                if (string.IsNullOrEmpty(oneDrive))
                    oneDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive");
                foreach (string folder in new string[]
                {
                    Path.Combine(oneDrive, "Pictures", "Camera Roll"),
                    Path.Combine(oneDrive, "Pictures"),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                })
                {
                    if (Directory.Exists(folder)) return folder;
                }
                return null;
            }
        }

        private sealed partial class RecordEditor : UserControl
        {
            /// <summary>
            /// Gives the sections and fields the editor builds its inputs from, and the column
            /// names used as keys in inputs.
            /// </summary>
            private readonly TableDefinition table;
            private readonly PictureStore store;
            private readonly TextBox idBox;
            private readonly Label heading;
            /// <summary>
            /// Heading text restored by Clear, when the editor shows no record.
            /// </summary>
            private readonly string emptyHeading;
            /// <summary>
            /// True only while LoadRecord or Clear fill the inputs from code.
            /// </summary>
            private bool loading;

            public event EventHandler Changed;

            public Record LoadedRecord { get; private set; }

            /// <summary>
            /// When set, it replaces the "Editing ..." heading on every later LoadRecord until it
            /// is set back to null.
            /// </summary>
            public string LoadedHeading { get; set; }

            /// <summary>
            /// One input per field column, looked up with case-insensitive names, so "LastName" and
            /// "lastname" find the same control.
            /// </summary>
            private readonly Dictionary<string, Control> inputs = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);

            public RecordEditor(TableDefinition table, string headingText, PictureStore store)
            {
                this.table = table;
                this.store = store;
                emptyHeading = headingText;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;

                var layout = new TableLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 4,
                    Dock = DockStyle.Top,
                    Padding = new Padding(4)
                };
                // Four columns: two fixed 200-pixel columns and two that share the remaining width
                // 50/50.
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

                int row = 0;
                int column = 0;
                heading = AddHeading(layout, headingText, 12f, ref row, ref column);
                idBox = new TextBox { Font = new Font("Segoe UI", 10f), ReadOnly = true, TabStop = false };
                // The read-only Id box is added only inside the first section, right after its
                // heading; required fields get " *" after their label.
                for (int i = 0; i < table.Sections.Length; i++)
                {
                    Section section = table.Sections[i];
                    AddHeading(layout, section.Title, 10.5f, ref row, ref column);
                    if (i == 0)
                        AddField(layout, table.IdLabel, idBox, ref row, ref column);
                    foreach (Field field in section.Fields)
                        AddField(layout, field.Required ? field.Label + " *" : field.Label, CreateInput(field), ref row, ref column);
                }
                Controls.Add(layout);
                // Starts the editor in new-record state, with default values and no LoadedRecord.
                Clear();
            }

            public void FocusFirstField()
            {
                // Focuses the first written field in table order; does nothing if the table has no
                // written fields.
                Field first = table.Fields.FirstOrDefault(f => f.IsWritten);
                if (first != null)
                    inputs[first.Column].Focus();
            }

            public void LoadRecord(Record record)
            {
                loading = true;
                LoadedRecord = record;
                // Without a LoadedHeading the heading is built from the table's singular name,
                // e.g. "Editing car 12".
                heading.Text = LoadedHeading ?? "Editing " + table.Singular.ToLowerInvariant() + " " + record.Id.ToString();
                idBox.Text = record.Id.ToString();
                // Fills every field, including ones that aren't written, from the record's column
                // of the same name.
                foreach (Field field in table.Fields)
                    SetInput(field, record[field.Column]);
                loading = false;
            }

            public void Clear()
            {
                loading = true;
                LoadedRecord = null;
                heading.Text = emptyHeading;
                idBox.Text = "Assigned when saved";
                foreach (Field field in table.Fields)
                {
                    // Stamp fields show a placeholder until saved. Other fields get today's date
                    // when NewIsToday is set, otherwise their NewValue default.
                    if (field.Kind == FieldKind.Stamp)
                        inputs[field.Column].Text = "Set when saved";
                    else
                        SetInput(field, field.NewIsToday ? (object)DateTime.Today : field.NewValue);
                }
                loading = false;
            }

            /// <summary>
            /// Only written fields are enabled or disabled; other inputs keep their state.
            /// </summary>
            public void SetEditable(bool editable)
            {
                foreach (Field field in table.Fields.Where(f => f.IsWritten))
                    inputs[field.Column].Enabled = editable;
            }

            /// <summary>
            /// First throws InvalidOperationException for an unknown column. The valid flag is
            /// ignored, so this returns whatever ReadInput gives even for input that failed to
            /// read.
            /// </summary>
            public object GetValue(string column)
            {
                bool valid;
                return ReadInput(
                    table.Fields.First(f => string.Equals(f.Column, column, StringComparison.OrdinalIgnoreCase)),
                    out valid);
            }

            /// <summary>
            /// Unlike LoadRecord, this fires the field-changed handler afterwards, so a value set
            /// from code is handled the same way as a user's edit.
            /// </summary>
            public void SetValue(string column, object value)
            {
                SetInput(
                    table.Fields.First(f => string.Equals(f.Column, column, StringComparison.OrdinalIgnoreCase)),
                    value);
                OnFieldChanged(this, EventArgs.Empty);
            }

            /// <summary>
            /// Judged from the first written field alone, since SetEditable enables or disables all
            /// written fields together; a table with no written fields counts as editable.
            /// </summary>
            public bool IsEditable
            {
                get
                {
                    Field first = table.Fields.FirstOrDefault(f => f.IsWritten);
                    return first == null || inputs[first.Column].Enabled;
                }
            }

            /// <summary>
            /// Always false while no record is loaded, so a new, unsaved record never reports
            /// changes. With a record loaded, any written field whose input can't be read counts as
            /// a change, as does any value that SameValue finds different from the stored one.
            /// </summary>
            public bool HasChanges()
            {
                Record loaded = LoadedRecord;
                if (loaded == null) return false;
                foreach (Field field in table.Fields.Where(f => f.IsWritten))
                {
                    bool valid;
                    object value = ReadInput(field, out valid);
                    if (!valid || !SameValue(field, value, loaded[field.Column]))
                        return true;
                }
                return false;
            }
        }
    }
}
