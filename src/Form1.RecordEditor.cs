/*
 * Builds and reads the record editing form for a table and handles its picture fields.
 * RecordEditor makes one input per column in CreateInput, lays them out with AddHeading and
 * AddField, and fills them from a saved record with SetInput. On save, TryReadValues runs Validate
 * and ReadInput over every written field and returns a column-to-value dictionary, or stops at the
 * first bad field. ImageField holds a PictureValue that is either already stored or newly chosen;
 * files from the open dialog and from the scanner both go through LoadFile, and scans are cropped
 * first by TrimToContent. Edits are reported upward through OnFieldChanged and ImageField.Changed,
 * which stay quiet while a record is loading.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The editing area for a table: one text box (or checkbox / date / picture
        /// field) per column, laid out two fields to a row.
        /// </summary>
        private sealed partial class RecordEditor : UserControl
        {
            /// <summary>
            /// The current values, keyed by column name and ready to hand to
            /// Database.AddRecord or Database.UpdateRecord. A field the user left
            /// empty comes through as null. A picture comes through as PictureValue.
            /// Returns false - and points the cursor at the bad box - if one of them
            /// doesn't fit its column.
            /// </summary>
            public bool TryReadValues(out Dictionary<string, object> values)
            {
                // Keys are compared ignoring case, so callers can look up a column as "Plate" or
                // "PLATE" and get the same entry.
                values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Fields are checked in table order, and the loop returns at the first one that
                // fails. The user sees one problem at a time, and the cursor goes to the earliest
                // bad box.
                foreach (Field field in table.Fields.Where(f => f.IsWritten))
                {
                    string problem = Validate(field);
                    if (problem != null)
                    {
                        // The dialog title uses the table's singular name in lower case. For a
                        // table whose Singular is "Vehicle", the title reads "Check vehicle
                        // details".
                        MessageBox.Show(problem, "Check " + table.Singular.ToLowerInvariant() + " details",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        inputs[field.Column].Focus();
                        // On failure the out parameter is null rather than half filled, so a
                        // caller can't save some of the values by mistake.
                        values = null;
                        return false;
                    }
                    bool valid;
                    // Validate has already passed for this field. The value is therefore null, a
                    // typed value of the field's own kind, a bool, or a PictureValue, and never
                    // the raw text of a bad number.
                    object value = ReadInput(field, out valid);
                    if (field.Kind == FieldKind.DateTime && value != null && LoadedRecord != null)
                    {
                        // The picker only gives back the day, so when it's the same
                        // day as the one already saved, keep the saved time of day
                        // rather than wiping it out.
                        DateTime? saved = LoadedRecord[field.Column] as DateTime?;
                        // The time is only kept when the day is unchanged. If the saved value is
                        // 14:30 on some day and the picker still shows that day, 14:30 is kept. If
                        // the user picks another day, the value is midnight on that day.
                        if (saved.HasValue && saved.Value.Date == (DateTime)value)
                            value = saved.Value;
                    }
                    // A null value is stored under the column, not left out. This lets the caller
                    // clear the column instead of leaving its old value in place.
                    values[field.Column] = value;
                }
                return true;
            }

            /// <summary>
            /// Returns a message for the user, or null when the field is acceptable. The required
            /// check comes first, so an empty required number says "is required" rather than giving
            /// a range message. A Bool field is never null and always passes the required check.
            /// </summary>
            private string Validate(Field field)
            {
                bool valid;
                object value = ReadInput(field, out valid);
                if (field.Required && value == null)
                    return field.Label + " is required.";
                // A number that failed to parse comes back from ReadInput as its typed string,
                // which is not null. That is why the valid flag is checked before the cast to int.
                if (field.Kind == FieldKind.Integer && value != null)
                {
                    if (!valid)
                        return field.Label + " must be a whole number.";
                    int number = (int)value;
                    // Both limits are inclusive. With MinValue 1 and MaxValue 9, the values 1 and
                    // 9 pass and 0 and 10 fail.
                    return number >= field.MinValue && number <= field.MaxValue
                        ? null
                        : field.Label + " must be a number from " + field.MinValue + " to " + field.MaxValue + ".";
                }
                if (field.Kind != FieldKind.Decimal || value == null)
                    return null;
                if (!valid)
                    return field.Label + " must be a number.";
                decimal number2 = (decimal)value;
                // Checks the number of decimal places by rounding to Scale digits and comparing.
                // With Scale 2, 12.35 rounds to itself and passes, while 12.345 becomes 12.34 or
                // 12.35 and is rejected.
                if (decimal.Round(number2, field.Scale) != number2)
                    return field.Label + " can have at most " + field.Scale + " digits after the decimal point.";
                // The integer part may have Precision minus Scale digits. With Precision 6 and
                // Scale 2 the limit is 10^4, so 9999.99 passes and 10000 is too large. Negative
                // numbers are checked the same way through Math.Abs.
                if (Math.Abs(number2) >= (decimal)Math.Pow(10, field.Precision - field.Scale))
                    return field.Label + " is too large.";
                return null;
            }

            /// <summary>
            /// Reads a control. A blank text box is null; text in a numeric box that
            /// isn't a number comes back as typed with valid==false, so nobody turns
            /// a typo into 0.
            /// </summary>
            private object ReadInput(Field field, out bool valid)
            {
                // Only the Integer and Decimal branches can clear the flag. Every other kind
                // always reports valid.
                valid = true;
                Control input = inputs[field.Column];
                switch (field.Kind)
                {
                    case FieldKind.Date:
                    case FieldKind.DateTime:
                        DateTimePicker picker = (DateTimePicker)input;
                        // Both Date and DateTime return midnight of the picked day. TryReadValues
                        // puts a saved time back for DateTime fields when the day hasn't changed.
                        // An unticked picker means no date and gives null.
                        return picker.Checked ? (object)picker.Value.Date : null;
                    case FieldKind.Bool:
                        return ((CheckBox)input).Checked;
                    case FieldKind.Picture:
                        // null, an image that was already stored, or a newly chosen file.
                        return ((ImageField)input).Value;
                }
                // The text is trimmed before any check, so a box holding only spaces counts as
                // blank and gives null. Text values never carry leading or trailing spaces.
                string typed = input.Text.Trim();
                if (typed.Length == 0)
                    return null;
                if (field.Kind == FieldKind.Text)
                    return typed;
                if (field.Kind == FieldKind.Integer)
                {
                    int number;
                    // Parses in the user's culture. NumberStyles.Integer allows a sign and
                    // surrounding spaces but no thousands separator, so "1,000" fails and is
                    // reported as not a whole number.
                    if (int.TryParse(typed, NumberStyles.Integer, CultureInfo.CurrentCulture, out number))
                        return number;
                    valid = false;
                    return typed;
                }
                decimal number2;
                // NumberStyles.Number accepts thousands separators and the culture's decimal
                // point. In a culture that uses a comma for decimals, "1.250,50" reads as 1250.50,
                // while "1,250.50" fails or reads differently.
                if (decimal.TryParse(typed, NumberStyles.Number, CultureInfo.CurrentCulture, out number2))
                    return number2;
                valid = false;
                return typed;
            }

            /// <summary>
            /// The reverse of ReadInput. It puts a saved value into the matching control, and a
            /// null value shows as an empty box, an unticked picker or an unticked checkbox.
            /// </summary>
            private void SetInput(Field field, object value)
            {
                Control input = inputs[field.Column];
                switch (field.Kind)
                {
                    case FieldKind.Date:
                    case FieldKind.DateTime:
                        DateTimePicker picker = (DateTimePicker)input;
                        // The picker always needs some date, so an empty record shows today. The
                        // unticked box is what marks the value as absent.
                        picker.Value = value == null ? DateTime.Today : ((DateTime)value).Date;
                        picker.Checked = value != null;   // box left unticked = no date on file
                        return;
                    case FieldKind.Bool:
                        ((CheckBox)input).Checked = value != null && (bool)value;
                        return;
                    case FieldKind.Picture:
                        string path = value as string;
                        ((ImageField)input).Value = string.IsNullOrWhiteSpace(path) ? null : PictureValue.Stored(path.Trim());
                        return;
                    case FieldKind.Stamp:
                        // Stamp values are display only. A DateTime is shown with the "g" format,
                        // which is the culture's short date and short time, and anything else is
                        // shown as its plain string.
                        input.Text = value == null ? string.Empty
                            : value is DateTime ? ((DateTime)value).ToString("g") : value.ToString();
                        return;
                    case FieldKind.Decimal:
                        input.Text = value == null ? string.Empty
                            : ((decimal)value).ToString(CultureInfo.CurrentCulture);
                        return;
                    case FieldKind.Integer:
                        input.Text = value == null ? string.Empty
                            : Convert.ToInt32(value).ToString(CultureInfo.CurrentCulture);
                        return;
                }
                input.Text = value == null ? string.Empty : value.ToString();
            }

            /// <summary>
            /// Compares a value read from an input with the saved column value after bringing the
            /// saved one to the same form that ReadInput gives. This way an untouched field
            /// compares equal.
            /// </summary>
            private static bool SameValue(Field field, object current, object saved)
            {
                switch (field.Kind)
                {
                    case FieldKind.Text:
                        // The saved text is trimmed, and empty becomes null, to match ReadInput. A
                        // saved "  abc " equals a typed "abc", and a saved "" equals an empty box.
                        string savedText = saved == null ? null : saved.ToString().Trim();
                        return Equals(current, string.IsNullOrEmpty(savedText) ? null : (object)savedText);
                    case FieldKind.Date:
                    case FieldKind.DateTime:
                        // Only the day is compared, because the picker never returns a time. A
                        // saved 14:30 on the same day counts as unchanged.
                        return Equals(current, saved == null ? null : (object)((DateTime)saved).Date);
                    case FieldKind.Bool:
                        // A null saved bool counts as false, matching an unticked checkbox, which
                        // never reads as null.
                        return Equals(current, (object)(saved ?? false));
                    case FieldKind.Integer:
                        return Equals(current, saved == null ? null : (object)Convert.ToInt32(saved));
                    case FieldKind.Picture:
                        PictureValue picture = current as PictureValue;
                        string storedPath = saved == null ? null : saved.ToString().Trim();
                        // No picture matches only a blank saved path. A picture matches only when
                        // no new file was chosen and its stored path equals the saved one,
                        // ignoring case. Any newly chosen or scanned file therefore counts as a
                        // change.
                        return picture == null
                            ? string.IsNullOrEmpty(storedPath)
                            : picture.NewFile == null
                                && string.Equals(picture.StoredPath, storedPath, StringComparison.OrdinalIgnoreCase);
                    default:
                        return Equals(current, saved);
                }
            }

            /// <summary>
            /// Every control it makes is also registered in inputs under the column name.
            /// ReadInput, SetInput and TryReadValues rely on that entry to find the control for a
            /// field.
            /// </summary>
            private Control CreateInput(Field field)
            {
                Control input;
                switch (field.Kind)
                {
                    case FieldKind.Date:
                    case FieldKind.DateTime:
                        // ShowCheckBox: until you tick it there's no date on the record.
                        DateTimePicker picker = new DateTimePicker
                        {
                            Format = DateTimePickerFormat.Short,
                            ShowCheckBox = true,
                            Checked = false,
                        };
                        picker.ValueChanged += OnFieldChanged;
                        input = picker;
                        break;
                    case FieldKind.Bool:
                        CheckBox check = new CheckBox { Text = "Yes", AutoSize = true };
                        check.CheckedChanged += OnFieldChanged;
                        input = check;
                        break;
                    case FieldKind.Picture:
                        // The picture field is given the editor's store so it can turn stored
                        // relative paths into files it can open.
                        ImageField image = new ImageField(field.Label, this.store);
                        image.Changed += OnFieldChanged;
                        input = image;
                        break;
                    case FieldKind.Stamp:
                        // Stamp boxes get no change handler and can't be tabbed to, because the
                        // user can't edit them.
                        input = new TextBox { ReadOnly = true, TabStop = false };
                        break;
                    default:
                        // An Integer box is limited to 11 characters, which is the length of the
                        // smallest int, "-2147483648". Text boxes take the column's own MaxLength.
                        TextBox box = new TextBox
                        {
                            MaxLength = field.Kind == FieldKind.Text ? field.MaxLength
                                : field.Kind == FieldKind.Integer ? 11 : 32,
                        };
                        if (field.Kind == FieldKind.Decimal || field.Kind == FieldKind.Integer)
                            box.TextAlign = HorizontalAlignment.Right;
                        box.TextChanged += OnFieldChanged;
                        input = box;
                        break;
                }
                // Every input, including the picture field, is given the same font, so text boxes
                // and pickers line up in height.
                input.Font = new Font("Segoe UI", 10);
                inputs[field.Column] = input;
                return input;
            }

            /// <summary>
            /// Forwards any edit as the editor's Changed event. While loading is set, for example
            /// while SetInput fills controls from a record, the event is held back, so loading a
            /// record is not reported as an edit.
            /// </summary>
            private void OnFieldChanged(object sender, EventArgs args)
            {
                if (!loading && Changed != null)
                    Changed(this, EventArgs.Empty);
            }

            /// <summary>
            /// Headings always start a fresh row. If the last field filled only the left half of a
            /// row, cell is not zero, so the row is closed first. The heading spans all four
            /// columns, which is two label-and-input pairs.
            /// </summary>
            private static Label AddHeading(TableLayoutPanel layout, string text, float size, ref int row, ref int cell)
            {
                if (cell != 0) { row++; cell = 0; }
                Label heading = new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = new Font("Segoe UI", size, FontStyle.Bold),
                    ForeColor = Color.FromArgb(35, 91, 150),
                    Margin = new Padding(4, row == 0 ? 4 : 14, 4, 6),
                };
                layout.Controls.Add(heading, 0, row);
                layout.SetColumnSpan(heading, 4);
                // Moves row past the heading. The next AddField call then starts at cell 0 on a
                // new row.
                row++;
                return heading;
            }

            private static void AddField(TableLayoutPanel layout, string label, Control input,
                ref int row, ref int cell)
            {
                // Each row holds two fields, each a label and an input. Cell 0 uses columns 0 and
                // 1, and cell 1 uses columns 2 and 3.
                int column = cell * 2;
                layout.Controls.Add(new Label
                {
                    Text = label,
                    AutoSize = true,
                    Anchor = input is ImageField ? AnchorStyles.Top | AnchorStyles.Left : AnchorStyles.Left,
                    Margin = new Padding(4, 9, 8, 4),
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                }, column, row);

                // Checkboxes and picture fields keep their own size. Text boxes and pickers are
                // docked to fill the cell, so they stretch with the column.
                if (input is CheckBox || input is ImageField)
                    input.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                else
                    input.Dock = DockStyle.Fill;
                input.Margin = new Padding(4, 5, 14, 5);

                layout.Controls.Add(input, column + 1, row);
                cell++;
                // After the second field the row is full, so cell goes back to 0 and row moves
                // down. row and cell are passed by ref so later AddField and AddHeading calls
                // carry on from here.
                if (cell == 2) { cell = 0; row++; }
            }
        }

        /// <summary>
        /// A picture field: the picture is shown right there (double-click to blow it
        /// up), with buttons for choosing a file, removing it or scanning one in. When
        /// it shows nothing, the message says whether the record has no picture or the
        /// recorded file can't be opened.
        /// </summary>
        private sealed class ImageField : UserControl
        {
            /// <summary>
            /// The upper limit for a picture file: 10 × 1024 × 1024 = 10,485,760 bytes. It is
            /// checked in LoadFile after any conversion.
            /// </summary>
            private const int MaxBytes = 10 * 1024 * 1024;

            private readonly PictureBox preview;
            private readonly Label emptyText;
            private readonly Button removeButton;
            private readonly string label;
            private readonly PictureStore store;
            private PictureValue value;
            /// <summary>
            /// Static, so one remembered folder is shared by every picture field for as long as the
            /// program runs.
            /// </summary>
            private static string lastChooseFolder;

            /// <summary>
            /// Raised when the user changes the picture.
            /// </summary>
            public event EventHandler Changed;

            public ImageField(string label, PictureStore store)
            {
                this.label = label;
                this.store = store;
                // The layout sizes add up within the control: the preview is 156 high, and the
                // button row starts at 162 and is 30 high, ending at 192 inside the 196-pixel
                // height.
                this.Size = new Size(300, 196);

                preview = new PictureBox
                {
                    Location = new Point(0, 0),
                    Size = new Size(300, 156),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    Cursor = Cursors.Hand,
                };
                emptyText = new Label
                {
                    Text = "No picture",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.Gray,
                    BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", 9.5f),
                };
                // The hint label lies on top of the preview and fills it. ShowPicture shows it
                // only when there is no image to display.
                preview.Controls.Add(emptyText);

                Button chooseButton = new Button
                {
                    Text = "Choose picture…",
                    Location = new Point(0, 162),
                    Size = new Size(130, 30),
                    Font = new Font("Segoe UI", 9f),
                };
                removeButton = new Button
                {
                    Text = "Remove",
                    Location = new Point(136, 162),
                    Size = new Size(80, 30),
                    Font = new Font("Segoe UI", 9f),
                };
                Button scanButton = new Button
                {
                    Text = "Scan",
                    Location = new Point(222, 162),
                    Size = new Size(78, 30),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                };
                chooseButton.Click += (sender, args) => ChooseFile();
                scanButton.Click += (sender, args) => ScanPicture();
                this.Controls.Add(scanButton);
                // Removing the picture goes through SetValue with raiseChanged true, so the editor
                // sees it as an edit. The Value setter passes false instead.
                removeButton.Click += (sender, args) => SetValue(null, true);
                preview.DoubleClick += (sender, args) => ShowLarge();
                // The hint label covers the preview, so it needs its own double-click handler.
                // Otherwise double-clicks on it would never reach the preview.
                emptyText.DoubleClick += (sender, args) => ShowLarge();
                this.Controls.Add(preview);
                this.Controls.Add(chooseButton);
                this.Controls.Add(removeButton);
                // Sets the starting state: the "No picture" hint in grey and the Remove button
                // disabled.
                ShowPicture(null);
            }

            /// <summary>
            /// The picture as one value: null = none, PictureValue = an image that's
            /// already stored, PictureValue with NewFile = one chosen here but not yet
            /// saved.
            /// </summary>
            public PictureValue Value
            {
                get { return this.value; }
                // Setting Value doesn't raise Changed. Loading a record into the field is
                // therefore not reported as an edit by the user.
                set { SetValue(value, false); }
            }

            /// <summary>
            /// Takes a chosen or scanned file as the picture, after checking it.
            /// </summary>
            public bool LoadFile(string path)
            {
                // A phone's HEIC photo comes through this same path: it's prepared
                // here rather than making the phone export a JPEG first.
                string converted = Documents.PhotoImport.Prepare(path);
                // A null result from Prepare means the file can't be used. Nothing is changed, and
                // false is returned with a message.
                if (converted == null)
                {
                    MessageBox.Show("That file isn't a picture this app can show.", label,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                path = converted;

                // The size is checked on the prepared file, not the original. A large original can
                // pass if the prepared file is under 10 MB. Errors from FileInfo or ReadAllBytes
                // are not caught here; ChooseFile and ScanPicture handle them.
                long size = new FileInfo(path).Length;
                if (size > MaxBytes)
                {
                    MessageBox.Show("That picture is larger than 10 MB. Choose a smaller one.", label,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // See whether it's an image at all BEFORE it becomes the record's
                // picture, so a wrong file or a .txt can't be saved to the record.
                using (Image image = ToImage(File.ReadAllBytes(path)))
                {
                    // ToImage returns null for bytes that can't be decoded. A real image is only
                    // test-decoded here and disposed at once; ShowPicture loads its own copy when
                    // SetValue runs.
                    if (image == null)
                    {
                        MessageBox.Show("That file isn't a picture this app can show.", label,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
                // The file is recorded by its full path as a newly chosen picture. It is a change,
                // so Changed is raised.
                SetValue(PictureValue.Chosen(Path.GetFullPath(path)), true);
                return true;
            }

            /// <summary>
            /// The folder the open dialog should come up in: the one the most
            /// recent pick came from, otherwise the OneDrive camera roll or
            /// pictures folder, otherwise the user's pictures folder.
            /// </summary>
            private static string ChooseStartFolder()
            {
                // A remembered folder that has since been deleted or disconnected is skipped, and
                // the search falls through to the other folders.
                if (!string.IsNullOrEmpty(lastChooseFolder) && Directory.Exists(lastChooseFolder))
                    return lastChooseFolder;
                string oneDrive = Environment.GetEnvironmentVariable("OneDrive");
                // When the OneDrive environment variable isn't set, the usual OneDrive folder
                // under the user profile is tried instead.
                if (string.IsNullOrEmpty(oneDrive))
                    oneDrive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive");
                string[] candidates =
                {
                    Path.Combine(oneDrive, "Pictures", "Camera Roll"),
                    Path.Combine(oneDrive, "Pictures"),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                };
                // Returns the first of these folders that exists, in order. It returns null when
                // none of them exist.
                return candidates.FirstOrDefault(Directory.Exists);
            }

            private void ChooseFile()
            {
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = "Choose " + label.ToLowerInvariant() + " (a scan, or a photo taken with the phone)",
                    Filter = "Pictures|*.jpg;*.jpeg;*.png;*.heic;*.heif;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
                    InitialDirectory = ChooseStartFolder(),
                })
                {
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                    {
                        // Remember where it came from, so the next pick opens
                        // right there.
                        lastChooseFolder = Path.GetDirectoryName(dialog.FileName);
                        try
                        {
                            // The result is ignored, because LoadFile shows its own message when
                            // it refuses a file. Read errors that it throws are reported below.
                            LoadFile(dialog.FileName);
                        }
                        catch (IOException problem)
                        {
                            MessageBox.Show("Couldn't read that file.\r\n\r\n" + problem.Message, label,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        catch (UnauthorizedAccessException problem)
                        {
                            MessageBox.Show("Couldn't read that file.\r\n\r\n" + problem.Message, label,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }

            /// <summary>
            /// Scans straight into the slot: single sheet, colour, 300 DPI, and the
            /// last scanner used is reselected. A scanner that isn't switched on isn't
            /// listed, so that has its own message. The result goes through the
            /// ordinary LoadFile check, so an unreadable scan is refused rather than
            /// attached.
            /// </summary>
            private void ScanPicture()
            {
                Form owner = FindForm();
                try
                {
                    // The scanner is picked here: the one whose Id matches Form1.lastScannerId, or
                    // else the first one listed.
                    List<Devices.ScannerInfo> scanners = Devices.Scanner.List();
                    if (scanners.Count == 0)
                    {
                        MessageBox.Show("No scanner found. Check the scanner is switched on and connected, then try again.",
                            label, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Devices.ScannerInfo scanner = scanners.FirstOrDefault(s => s.Id == Form1.lastScannerId)
                                                  ?? scanners[0];
                    // " picture" is removed from the label for the prompt. A field labelled
                    // "Licence picture" asks for the "licence" to be put face down on the glass.
                    if (MessageBox.Show("Put the " + label.ToLowerInvariant().Replace(" picture", "")
                            + " face down on the scanner glass, then click OK.\r\n\r\nScanner: " + scanner.Name,
                            label, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                        return;

                    // The choice is saved only after the user confirms. A cancelled prompt leaves
                    // the remembered scanner as it was.
                    Form1.lastScannerId = scanner.Id;
                    if (owner != null) owner.Cursor = Cursors.WaitCursor;
                    List<byte[]> pages;
                    try
                    {
                        // The arguments ask for one sheet, in colour, at 300 DPI. The wait cursor
                        // is reset in finally, so a scanner error doesn't leave the form with a
                        // busy cursor.
                        pages = Devices.Scanner.Scan(scanner, false, Devices.ScanColor.Color, 300);
                    }
                    finally
                    {
                        if (owner != null) owner.Cursor = Cursors.Default;
                    }
                    // Only the first page is used, even if more than one comes back.
                    if (pages == null || pages.Count == 0)
                    {
                        MessageBox.Show("Nothing was scanned.", label, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // The scan is kept under a unique name in a scans folder in the
                    // temp directory, trimmed down to the photo on the sheet.
                    string saved = Path.Combine(Path.GetTempPath(), "ObleBex scans",
                        "Scan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".jpg");
                    // CreateDirectory does nothing when the folder already exists, so it is safe
                    // to call before every scan.
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    File.WriteAllBytes(saved, TrimToContent(pages[0]));
                    // The cropped scan goes through the same checks as a chosen file, and LoadFile
                    // raises Changed when it accepts it.
                    LoadFile(saved);
                }
                catch (Devices.ScannerException problem)
                {
                    MessageBox.Show(problem.Message, label, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (IOException problem)
                {
                    MessageBox.Show("Couldn't keep the scan.\r\n\r\n" + problem.Message, label,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (UnauthorizedAccessException problem)
                {
                    MessageBox.Show("Couldn't keep the scan.\r\n\r\n" + problem.Message, label,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (COMException problem)
                {
                    MessageBox.Show("Scan error: " + problem.Message, label, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            /// <summary>
            /// Scans come off the glass as a whole page with the photo sitting on it.
            /// This crops to the photo: everything that isn't near-white or is coloured
            /// is marked, the largest joined area of marks is taken as the photo, and
            /// the scan is cut to its bounds plus a small margin. A scan where nothing
            /// is found, the area is too small, or it's almost the whole page is left
            /// uncropped. Either way a JPEG comes out.
            /// </summary>
            internal static byte[] TrimToContent(byte[] scan)
            {
                // The scan bytes must decode as a bitmap. Only one pixel in eight in each
                // direction is examined, but the crop is cut from the full-size original.
                using (MemoryStream input = new MemoryStream(scan))
                using (Bitmap original = new Bitmap(input))
                {
                    // Analysed at an eighth of the size, which keeps a photo's edges and
                    // ignores the specks and dust in the bed.
                    int width = Math.Max(1, original.Width / 8);
                    // Math.Max keeps each side at least one pixel. For example, a 2480 × 3508 scan
                    // is analysed at 310 × 438.
                    int height = Math.Max(1, original.Height / 8);
                    using (Bitmap small = new Bitmap(original, width, height))
                    {
                        // A thin strip round the outside is left out, where the
                        // scanner lid casts its shadow.
                        int marginX = width / 50, marginY = height / 50;
                        bool[,] dark = new bool[width, height];
                        for (int y = marginY; y < height - marginY; y++)
                            for (int x = marginX; x < width - marginX; x++)
                            {
                                Color p = small.GetPixel(x, y);
                                int hi = Math.Max(p.R, Math.Max(p.G, p.B));
                                int lo = Math.Min(p.R, Math.Min(p.G, p.B));
                                // A pixel is marked when any channel is below 215, or when its
                                // brightest and dimmest channels differ by more than 30. Pale but
                                // coloured areas are therefore kept as well as dark ones.
                                if (p.R < 215 || p.G < 215 || p.B < 215 || hi - lo > 30)
                                {
                                    // Each hit marks its 5 × 5 neighbourhood, clipped to the
                                    // margin. Marks five pixels apart along a row or column now
                                    // touch, so the parts of a photo join into one area.
                                    for (int dy = -2; dy <= 2; dy++)
                                        for (int dx = -2; dx <= 2; dx++)
                                        {
                                            int px = x + dx, py = y + dy;
                                            if (px < marginX || py < marginY || px >= width - marginX || py >= height - marginY)
                                                continue;
                                            dark[px, py] = true;
                                        }
                                }
                            }

                        // The bounds start inverted, with left and top at the far edge and right
                        // and bottom at -1. They stay that way if nothing is marked, and the found
                        // check below depends on this.
                        int left = width, top = height, right = -1, bottom = -1, largest = 0;
                        bool[,] seen = new bool[width, height];
                        Queue<Point> queue = new Queue<Point>();
                        // Each unvisited marked pixel starts a breadth-first flood fill over its
                        // four side neighbours. The fill counts the pixels in the area and tracks
                        // the area's bounding box.
                        for (int sy = marginY; sy < height - marginY; sy++)
                            for (int sx = marginX; sx < width - marginX; sx++)
                            {
                                if (!dark[sx, sy] || seen[sx, sy]) continue;
                                int size = 0, l = sx, t = sy, r = sx, b = sy;
                                seen[sx, sy] = true; queue.Enqueue(new Point(sx, sy));
                                while (queue.Count > 0)
                                {
                                    Point p = queue.Dequeue();
                                    size++;
                                    if (p.X < l) l = p.X; if (p.X > r) r = p.X;
                                    if (p.Y < t) t = p.Y; if (p.Y > b) b = p.Y;
                                    foreach (Point n in new[] { new Point(p.X + 1, p.Y), new Point(p.X - 1, p.Y),
                                                                new Point(p.X, p.Y + 1), new Point(p.X, p.Y - 1) })
                                    {
                                        // Pixels outside the margin are never marked, so checking
                                        // against the full width and height is enough to stay
                                        // inside the array.
                                        if (n.X < 0 || n.Y < 0 || n.X >= width || n.Y >= height || !dark[n.X, n.Y] || seen[n.X, n.Y]) continue;
                                        seen[n.X, n.Y] = true; queue.Enqueue(n);
                                    }
                                }
                                // The photograph is one area joined right across it,
                                // while a sheet's printing is a scatter of separate
                                // little marks, so the largest area wins out.
                                if (size > largest) { largest = size; left = l; top = t; right = r; bottom = b; }
                            }

                        // Too thin an area or too much of it to be a photograph.
                        bool found = right > left && bottom > top;
                        // The check is made in original pixels by multiplying by 8. An area 18
                        // small pixels wide is 144 pixels across, which is under 150, so the crop
                        // is refused.
                        bool tooSmall = found && ((right - left) * 8 < 150 || (bottom - top) * 8 < 150);
                        // Both sides must exceed 90% for the area to count as the whole page. At
                        // 310 × 438 that means more than 279 wide and more than 394.2 tall.
                        bool tooBig = found && (right - left) > width * 0.9 && (bottom - top) > height * 0.9;
                        if (!found || tooSmall || tooBig)
                            return Documents.ImagePdf.AsJpeg(scan);

                        // Scales up and adds a margin of 1% of the original width, at least 6
                        // pixels. Using right + 1 and bottom + 1 includes the last small pixel.
                        // With left 40, right 200 and a width of 2480, the margin is 24 and the
                        // crop runs from 296 to 1632.
                        int margin = Math.Max(6, original.Width / 100);
                        Rectangle crop = Rectangle.FromLTRB(
                            Math.Max(0, left * 8 - margin), Math.Max(0, top * 8 - margin),
                            Math.Min(original.Width, (right + 1) * 8 + margin),
                            Math.Min(original.Height, (bottom + 1) * 8 + margin));
                        // The crop is copied as 24-bit RGB with the scan's DPI, so the JPEG has no
                        // alpha channel and keeps its print size.
                        using (Bitmap clone = original.Clone(crop, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                        using (MemoryStream output = new MemoryStream())
                        {
                            clone.SetResolution(original.HorizontalResolution, original.VerticalResolution);
                            clone.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                            return output.ToArray();
                        }
                    }
                }
            }

            /// <summary>
            /// Used for everything that changes the picture: the buttons and the
            /// Value setter when a record is loaded.
            /// </summary>
            private void SetValue(PictureValue picture, bool raiseChanged)
            {
                // The field is updated and redrawn first, and only then is Changed raised. A
                // listener therefore reads the new Value.
                value = picture;
                ShowPicture(picture);
                if (raiseChanged && Changed != null)
                    Changed(this, EventArgs.Empty);
            }

            private void ShowPicture(PictureValue picture)
            {
                // Every way this can fail says what went wrong: the record's blank,
                // the path doesn't match any file on this PC, or the file's there
                // but isn't an image.
                string hint = "No picture";
                Image image = null;
                if (picture != null)
                {
                    try
                    {
                        // A newly chosen file is read from its own path. A stored picture is
                        // turned into a full path by the store.
                        string path = picture.NewFile ?? store.FullPath(picture.StoredPath);
                        if (!File.Exists(path))
                            hint = "Picture file not found:\r\n" + (picture.StoredPath ?? path);
                        else if ((image = ToImage(File.ReadAllBytes(path))) == null)
                            hint = "This file isn't a picture:\r\n" + (picture.StoredPath ?? path);
                    }
                    catch (IOException problem)
                    {
                        hint = "Couldn't open the picture file:\r\n" + problem.Message;
                    }
                    catch (UnauthorizedAccessException problem)
                    {
                        hint = "Couldn't open the picture file:\r\n" + problem.Message;
                    }
                    catch (InvalidOperationException problem)
                    {
                        // For an InvalidOperationException raised while resolving or reading the
                        // picture, its message is shown as the hint as it stands.
                        hint = problem.Message;
                    }
                }
                Image previous = preview.Image;
                preview.Image = image;
                // The old image is disposed only after the PictureBox has been given the new one,
                // so the box never holds an image that has already been disposed.
                if (previous != null)
                    previous.Dispose();
                emptyText.Visible = image == null;
                emptyText.Text = hint;
                // Grey means the record has no picture. Red means the record names a picture that
                // couldn't be shown.
                emptyText.ForeColor = picture == null ? Color.Gray : Color.Firebrick;

                // Remove greys out when there's nothing to remove.
                removeButton.Enabled = picture != null && this.Enabled;
            }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                // Keeps Remove in step when the whole field is enabled or disabled. It stays off
                // while there is no picture, even when the field is enabled.
                removeButton.Enabled = value != null && this.Enabled;
            }

            /// <summary>
            /// Shows the picture zoomed to fit in a larger window of its own.
            /// </summary>
            private void ShowLarge()
            {
                // Only an image that actually decoded can be enlarged. Double-clicks on a missing
                // or broken file do nothing.
                Image picture = preview.Image;
                if (picture == null) return;
                using (Form form = new Form
                {
                    Text = label,
                    StartPosition = FormStartPosition.CenterParent,
                    Size = new Size(1000, 750),
                    ShowInTaskbar = false,
                })
                {
                    form.Controls.Add(new PictureBox
                    {
                        Dock = DockStyle.Fill,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = picture,
                    });
                    form.ShowDialog(FindForm());
                }
            }

            private static Image ToImage(byte[] bytes)
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream(bytes))
                    using (Image source = Image.FromStream(stream))
                        return new Bitmap(source);   // detach from the stream
                }
                catch (ArgumentException) { return null; }
                catch (OutOfMemoryException) { return null; }
            }
        }
        private sealed class NavItem
        {
            public string Title, Description;
            public char Glyph;
            public Color Color;
            public Action Open;
            public NavButton Button;
        }


        private abstract class PaintedControl : Control
        {
            protected bool Hovered { get; private set; }

            protected PaintedControl()
            {
                // Together these styles make the control draw itself fully in its own paint
                // handler, through an off-screen buffer. It is repainted whole on resize and may
                // have a transparent background colour.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                         | ControlStyles.SupportsTransparentBackColor
                         | ControlStyles.AllPaintingInWmPaint
                         | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// Hovered can only be changed by these two handlers. Each one invalidates the control,
            /// so a subclass's paint code can draw the hover state from the flag.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { Hovered = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { Hovered = false; Invalidate(); base.OnMouseLeave(e); }
        }

        /// <summary>Banner across the top of the home menu.</summary>
        private sealed partial class HeaderBar : PaintedControl
        {
            public string LoggedIn;
        }
    }
}
