/*
 * Builds the ticket tab: a form for entering or reading one ticket, a bar of actions, and a grid
 * of every recorded ticket. All the parts are wired together by local lambdas that share state
 * captured in this one method. Reading a file fills the form from the ticket found in it. When a
 * file holds several tickets, the fully matched ones can be added at once, and the rest wait in a
 * queue that Add Ticket and Clear step through one by one. After each change the grid is reloaded
 * from Tickets.GetAll and mirrored into a dictionary by Ticket ID, which the duplicate checks and
 * the selection actions read. The selected tickets feed the letter, save and transfer-file
 * actions, each of which reports per ticket and goes on with the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    partial class Form1
    {
        // Driver's ticket: read a PDF, scan or photo into ticket number, car (plate), place and date/time.
        private Control CreateTicketTab()
        {
            // A factory rather than one shared Font, so each label that the add helper creates
            // gets a bold font object of its own.
            Func<Font> bold = () => new Font("Segoe UI", 9F, FontStyle.Bold);

            var driverBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F)
            };

            var carBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10F)
            };

            var numberBox = new TextBox
            {
                MaxLength = 50,
                Font = new Font("Segoe UI", 10F)
            };

            var typeBox = new TextBox
            {
                MaxLength = 100,
                Font = new Font("Segoe UI", 10F),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource
            };

            // The custom format shows minutes but no seconds. That is why clear and Add Ticket
            // strip the seconds, so the stored value matches what the user sees.
            var whenBox = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy   hh:mm tt",
                Font = new Font("Segoe UI", 10F)
            };

            var placeBox = new TextBox
            {
                MaxLength = 200,
                Font = new Font("Segoe UI", 10F)
            };

            var issuedByBox = new TextBox
            {
                MaxLength = 150,
                Font = new Font("Segoe UI", 10F)
            };

            // Sits under the car box. clear, suggestCar and fillFrom rewrite it to say where the
            // chosen car and driver came from, or what the user still has to choose.
            var carHint = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(84, 110, 122),
                Margin = new Padding(4, 0, 4, 4)
            };

            // Read opens a file picker and fills the form; see its Click handler further down for
            // the one-ticket and many-ticket paths.
            var readBtn = CreateActionButton("Read");
            readBtn.BackColor = Color.FromArgb(46, 125, 50);
            new ToolTip().SetToolTip(readBtn,
                "Read a ticket (a PDF, a scan or a photo) and fill in the ticket number, car, place, date and time.");

            // Add Ticket validates the form, asks about duplicate numbers, keeps the read copy and
            // saves the row; Clear resets the form or steps through the waiting tickets.
            var saveBtn = CreateActionButton("Add Ticket");
            var clearBtn = CreateActionButton("Clear");
            clearBtn.BackColor = Color.FromArgb(120, 134, 142);

            // Four columns: a fixed 130-pixel label column, an input column, a second 130-pixel
            // label column, and a second input column. The two input columns split the remaining
            // width half and half.
            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                Padding = new Padding(14, 10, 14, 4),
                BackColor = WorkspaceBackColor
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // Puts a bold label in the given column and its input in the next column of the same
            // row. span widens only the input, so a span of 3 at column 0 runs the input across
            // columns 1 to 3, the full width of the form.
            Action<string, Control, int, int, int> add = (label, input, row, column, span) =>
            {
                form.Controls.Add(new Label
                {
                    Text = label,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Font = bold(),
                    Margin = new Padding(4, 9, 8, 4)
                }, column, row);

                input.Dock = DockStyle.Fill;
                // The wider right margin keeps an input in the first input column clear of the
                // label in the next column.
                input.Margin = new Padding(4, 5, 14, 5);
                form.Controls.Add(input, column + 1, row);

                if (span > 1)
                {
                    form.SetColumnSpan(input, span);
                }
            };

            var heading = new Label
            {
                Text = "Add a ticket",
                AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150),
                Margin = new Padding(4, 2, 4, 8)
            };
            // The heading spans all four columns of row 0. clear resets its text and showNext
            // rewrites it to name the file and how many tickets are still waiting.
            form.Controls.Add(heading, 0, 0);
            form.SetColumnSpan(heading, 4);

            // Every ticket is saved against the driver and the car that were leasing on the ticket's date.
            add("Driver *", driverBox, 1, 0, 3);
            add("Car *", carBox, 2, 0, 3);
            // The hint takes row 3 under the car box and starts in the input column, so it lines
            // up with the boxes above it.
            form.Controls.Add(carHint, 1, 3);
            form.SetColumnSpan(carHint, 3);

            // What the ticket printed: its number, type, where it was issued, who issued it, and the date and time.
            add("Ticket number *", numberBox, 4, 0, 1);
            add("Type of ticket", typeBox, 4, 2, 1);
            // A Label shows a doubled ampersand as a single one, so this reads as "Date & time"
            // rather than marking a mnemonic key.
            add("Date && time *", whenBox, 5, 0, 1);
            add("Place", placeBox, 5, 2, 1);
            add("Issued by", issuedByBox, 6, 0, 1);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 8, 0, 4)
            };
            readBtn.Margin = new Padding(4, 0, 10, 0);
            saveBtn.Margin = new Padding(0, 0, 10, 0);
            clearBtn.Margin = new Padding(0);
            buttons.Controls.Add(readBtn);
            buttons.Controls.Add(saveBtn);
            buttons.Controls.Add(clearBtn);
            // Read, Add Ticket and Clear sit together in row 7, spanning the full width under the
            // fields.
            form.Controls.Add(buttons, 0, 7);
            form.SetColumnSpan(buttons, 4);

            // What is already recorded.
            var listTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 91, 150),
                Margin = new Padding(4, 10, 24, 0)
            };

            var deleteBtn = CreateActionButton("Delete");
            deleteBtn.BackColor = Color.FromArgb(183, 28, 28);
            var viewPdfBtn = CreateActionButton("View PDF");
            var saveFileBtn = CreateActionButton("Save PDF");
            var transferBtn = CreateActionButton("Transfer File");
            transferBtn.BackColor = Color.FromArgb(46, 125, 50);

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(12, 4, 12, 0),
                WrapContents = false,
                BackColor = WorkspaceBackColor
            };
            // The list title sits at the left of the action bar; loadList sets its text with the
            // current ticket count.
            actions.Controls.Add(listTitle);

            foreach (var button in new[] { viewPdfBtn, saveFileBtn, transferBtn, deleteBtn })
            {
                // Transfer File has the longest caption, so it gets a 132-pixel button against 116
                // for the others.
                button.Size = new Size(button == transferBtn ? 132 : 116, 34);
                button.Margin = new Padding(0, 2, 10, 0);
                actions.Controls.Add(button);
            }

            var actionTips = new ToolTip();
            actionTips.SetToolTip(deleteBtn, "Delete the ticket selected in the list.");
            actionTips.SetToolTip(viewPdfBtn,
                "Make the letter to the City of Chicago for each selected ticket (name, licence, address, ticket number) and open it.");
            actionTips.SetToolTip(saveFileBtn,
                "Save each selected ticket's letter in its own file in the Tickets folder, named with the ticket number and driver's name.");
            actionTips.SetToolTip(transferBtn,
                "For each selected ticket, put its letter, its copy and the driver's lease for the car into one PDF of its own, saved in today's folder under Ticket Transfer Files.");

            var grid = CreateGrid();
            // Multi-select lets the letter, save and transfer actions work on several tickets at
            // once; deleting still insists on exactly one.
            grid.MultiSelect = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            grid.Columns.Add("TicketId", "Ticket ID");
            grid.Columns.Add("When", "Date & time");
            grid.Columns.Add("Driver", "Driver");
            grid.Columns.Add("Car", "Car");
            grid.Columns.Add("TicketNumber", "Ticket number");
            grid.Columns.Add("TicketType", "Type of ticket");
            grid.Columns.Add("Place", "Place");
            grid.Columns.Add("IssuedBy", "Issued by");
            // Ticket IDs are numbers, so they are right-aligned like the other numeric columns.
            grid.Columns["TicketId"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            // Suggested "type of ticket" choices
            string[] commonTypes =
            {
                "Parking",
                "Red light",
                "Speeding",
                "Toll",
                "Camera",
                "Equipment"
            };

            // The tickets in the list, by their Ticket ID.
            var shown = new Dictionary<int, Ticket>();

            // Rebuilds both the grid and the shown dictionary from a fresh Tickets.GetAll,
            // clearing both first so no stale row or entry stays behind. The duplicate checks and
            // the mapping from a selected row back to its Ticket read shown, so they are only as
            // current as the last call here.
            Action loadList = () => TryDbOperation("Load tickets", () =>
            {
                List<Ticket> tickets = Tickets.GetAll();

                grid.Rows.Clear();
                shown.Clear();

                foreach (Ticket t in tickets)
                {
                    // Uses indexer assignment rather than Add, so a repeated Ticket ID replaces
                    // the earlier entry instead of throwing.
                    shown[t.TicketId] = t;

                    int row = grid.Rows.Add(
                        t.TicketId,
                        t.TicketDateTime.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture),
                        t.DriverName,
                        t.CarText,
                        t.TicketNumber,
                        t.TicketType,
                        t.Place,
                        t.IssuedBy);

                    // The row's Tag holds the Ticket ID. selectedTickets and the reselection after
                    // a bulk add use it to get back to the Ticket, so the displayed cell text is
                    // never parsed.
                    grid.Rows[row].Tag = t.TicketId;
                }

                // Counts every ticket loaded, which is every ticket in the grid.
                listTitle.Text = "All tickets (" + tickets.Count + ")";

                // Suggestions are the common types followed by every type already used, with
                // blanks dropped and repeats removed ignoring case. Distinct keeps the first
                // spelling it meets, so a stored "parking" adds nothing next to the built-in
                // "Parking".
                var autofill = new AutoCompleteStringCollection();
                autofill.AddRange(commonTypes
                    .Concat(tickets.Select(t => t.TicketType))
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray());
                typeBox.AutoCompleteCustomSource = autofill;
            });

            // The tickets already recorded under the same ticket number, in ticket order.
            // Numbers are matched ignoring case, spaces and dashes.
            Func<string, string> numberKey = n => new string((n ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

            // Compares the normalised key against every ticket in shown and returns the matches in
            // Ticket ID order. Normalising keeps only letters and digits and upper-cases them, so
            // "ab-12 34" and "AB1234" both become "AB1234" and match. A number with no letters or
            // digits gives an empty key and never counts as a duplicate.
            Func<string, List<Ticket>> sameNumber = number =>
            {
                string key = numberKey(number);

                return key.Length == 0
                    ? new List<Ticket>()
                    : shown.Values.Where(t => numberKey(t.TicketNumber) == key).OrderBy(t => t.TicketId).ToList();
            };

            // One indented line per ticket (ID, driver, date and time), used in both duplicate
            // warnings.
            Func<List<Ticket>, string> listTickets = tickets =>
                string.Join("\r\n", tickets.Select(t =>
                    "   Ticket ID " + t.TicketId + ":  " + t.DriverName + ",  " +
                    t.TicketDateTime.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture)));

            // The ticket whose details are showing in the form, if a file has been read (kept as its copy).
            FoundTicket readTicket = null;

            // The next tickets in the file that was read, with two or more in it, to walk through in order.
            var waiting = new Queue<FoundTicket>();

            // Shows the next ticket in the file that was read, or clears the form if there isn't one.
            Action<string> showNext = null;

            // Keeps a copy of the ticket that was read, named by the ticket number. Returns the file name kept,
            // or the file it was read from when the copy couldn't be made.
            Func<FoundTicket, string, string> keepCopy = (found, number) =>
            {
                // Only file, access, data-format, argument and data errors are caught here; any
                // other exception propagates to whichever handler called keepCopy.
                TicketCopies copies = TicketCopies.For(Db);

                try
                {
                    // The copy paths of every listed ticket are handed to SaveCopy along with the
                    // ticket that was read and its number.
                    var otherCopies = shown.Values
                        .Select(t => t.DocumentPath)
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .ToList();

                    return copies.SaveCopy(found, number, otherCopies);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is ArgumentException || DataError.Is(ex))
                {
                    // When copies.Remote is set there is no local fallback, and the ticket is
                    // saved with no copy path. Otherwise found.CopyPath, the file the ticket was
                    // read from when the reader set it, is recorded instead and the message says
                    // so.
                    string fallback = copies.Remote ? null : found.CopyPath;

                    MessageBox.Show(
                        "Ticket " + number + "'s copy couldn't be saved in " + copies.FolderText + ".\r\n\r\n" + ex.Message +
                        (fallback != null ? "\r\n\r\nThe file it was read from is kept as its copy instead." : ""),
                        "Ticket copy", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return fallback;
                }
            };

            // Clears the ticket-details fields
            Action clear = () =>
            {
                // Dropping readTicket means a ticket typed in by hand after a clear is saved
                // without a copy.
                readTicket = null;
                heading.Text = "Add a ticket";

                // The driver is cleared before the date is reset. The whenBox change that follows
                // then finds no driver selected and never calls suggestCar.
                driverBox.SelectedIndex = -1;
                carBox.SelectedIndex = -1;
                numberBox.Clear();
                typeBox.Clear();
                placeBox.Clear();
                issuedByBox.Clear();
                // Takes the current time with its seconds removed to match the picker's minute
                // precision: 10:42:37 becomes 10:42:00, plus whatever milliseconds Now had, which
                // Add Ticket strips in turn.
                whenBox.Value = DateTime.Now.AddSeconds(-DateTime.Now.Second);
                carHint.Text = "Choose a driver: the car they were leasing on the ticket's date is filled in for you.";
            };

            // True while fillFrom sets the fields. The driver and date change events it causes
            // then leave suggestCar to return early, so the car found by the ticket's plate isn't
            // replaced.
            bool filling = false;

            // Fills in the car the chosen driver was leasing on the ticket's date.
            Action suggestCar = () =>
            {
                // Nothing is suggested when no driver is chosen or while the form is being filled
                // from a read ticket.
                if (!(driverBox.SelectedItem is LeaseDriver driver) || filling)
                {
                    return;
                }

                int? carId = null;
                // If the lookup fails, carId stays null and the hint reads as if the driver had no
                // lease on that date.
                TryDbOperation("Find the driver's car", () => carId = Tickets.CarLeasedBy(driver.DriverId, whenBox.Value));

                // The returned car id is matched against the cars loaded into carBox; a car
                // missing from that list is treated the same as no lease.
                var car = carId.HasValue ? carBox.Items.Cast<LeaseCar>().FirstOrDefault(c => c.CarId == carId.Value) : null;

                if (car != null)
                {
                    carBox.SelectedItem = car;
                    carHint.Text = "Filled in: the car " + driver.FullName + " was leasing on " +
                                   whenBox.Value.ToShortDateString() + ". Change it if needed.";
                }
                else
                {
                    carHint.Text = driver.FullName + " had no lease on " +
                                   whenBox.Value.ToShortDateString() + ". Choose the car.";
                }
            };

            driverBox.SelectedIndexChanged += (s, e) => suggestCar();
            // Changing the date re-suggests the car only when a driver is already chosen, since
            // the suggestion depends on both.
            whenBox.ValueChanged += (s, e) =>
            {
                if (driverBox.SelectedItem != null)
                {
                    suggestCar();
                }
            };

            // Saves the ticket details
            saveBtn.Click += (s, e) =>
            {
                // The form's current choices; as-casts leave them null when nothing is selected.
                LeaseDriver driver = driverBox.SelectedItem as LeaseDriver;
                LeaseCar car = carBox.SelectedItem as LeaseCar;

                // Checks run in order driver, car, ticket number, and only the first problem is
                // reported; focus then moves to that field. The number check uses the trimmed
                // text, so a number of only spaces counts as empty.
                string error = driver == null ? "Choose a driver." :
                               car == null ? "Choose a car." :
                               numberBox.Text.Trim().Length == 0 ? "Enter the ticket number." : null;

                if (error != null)
                {
                    MessageBox.Show(error, "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (driver == null ? (Control)driverBox : car == null ? carBox : numberBox).Focus();
                    return;
                }

                // A ticket number already on file (often because the same scan had two tickets on it) isn't saved twice without asking.
                List<Ticket> duplicates = sameNumber(numberBox.Text);

                // The duplicate question defaults to No, so pressing Enter keeps the ticket from
                // being added twice. The same-number check runs against the list as last loaded.
                if (duplicates.Count > 0 && MessageBox.Show(
                        "Ticket number " + numberBox.Text.Trim() + " is already recorded:\r\n\r\n" + listTickets(duplicates) +
                        "\r\n\r\nAdd it again anyway?",
                        "Ticket already recorded",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    numberBox.Focus();
                    return;
                }

                // The remaining fields are stored as typed. Seconds and milliseconds are removed
                // from the time, so 10:42:37.250 is stored as 10:42:00.000.
                var ticket = new Ticket
                {
                    DriverId = driver.DriverId,
                    CarId = car.CarId,
                    TicketNumber = numberBox.Text,
                    TicketType = typeBox.Text,
                    Place = placeBox.Text,
                    IssuedBy = issuedByBox.Text,
                    TicketDateTime = whenBox.Value
                        .AddSeconds(-whenBox.Value.Second)
                        .AddMilliseconds(-whenBox.Value.Millisecond)
                };

                // The ticket's own pages of the scan are kept against the ticket, named by its number.
                if (readTicket != null)
                {
                    // The copy is kept before the row is added, so its path goes into the database
                    // with the ticket. keepCopy may return null, which leaves the ticket with no
                    // copy path.
                    Cursor = Cursors.WaitCursor;
                    try
                    {
                        ticket.DocumentPath = keepCopy(readTicket, numberBox.Text);
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                }

                int id = 0;
                // When the save fails the form keeps its contents, so the user can try again.
                if (!TryDbOperation("Save ticket", () => id = Tickets.Add(ticket)))
                {
                    return;
                }

                // Reload before clear, so the new ticket is in shown for the next duplicate check.
                // clear also drops readTicket, so its copy can't be attached to the next ticket
                // entered.
                loadList();
                clear();

                string saved = "Ticket " + id + " saved for " + driver.FullName + ".";

                // When more read tickets are waiting, the next one is shown with this note instead of a message of its own.
                if (waiting.Count > 0)
                {
                    // showNext puts the saved note at the top of the next ticket's message, so the
                    // user sees one dialog instead of two.
                    showNext(saved);
                }
                else
                {
                    MessageBox.Show(saved, "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            clearBtn.Click += (s, e) =>
            {
                // With read tickets still queued, Clear offers three choices: Yes skips only this
                // ticket, No drops the whole queue, and Cancel does nothing.
                if (waiting.Count > 0)
                {
                    DialogResult step = MessageBox.Show(
                        waiting.Count + " more ticket" + (waiting.Count == 1 ? " is" : "s are") + " waiting from the file that was read.\r\n\r\n" +
                        "Yes:  skip this ticket and fill in the next one.\r\n" +
                        "No:  skip all of them and clear the form.",
                        "Clear", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                    if (step == DialogResult.Cancel)
                    {
                        return;
                    }

                    if (step == DialogResult.Yes)
                    {
                        // The ticket on screen isn't put back in the queue, so it is dropped for
                        // good.
                        showNext("This ticket was skipped (not added).");
                        return;
                    }

                    // No empties the queue so that the clear below leaves nothing waiting.
                    waiting.Clear();
                }

                clear();
            };

            // The tickets highlighted in the list, in the order they are shown. If none are highlighted,
            // the one that holds the cursor; if there are none, the user is asked to select one.
            Func<List<Ticket>> selectedTickets = () =>
            {
                // SelectedRows doesn't follow display order, so rows are sorted by index and the
                // tickets are acted on top to bottom as listed.
                List<DataGridViewRow> rows = grid.SelectedRows.Cast<DataGridViewRow>()
                    .OrderBy(r => r.Index)
                    .ToList();

                // With no row highlighted, the row holding the cursor counts as the selection.
                if (rows.Count == 0 && grid.CurrentRow != null)
                {
                    rows.Add(grid.CurrentRow);
                }

                var tickets = new List<Ticket>();

                foreach (DataGridViewRow r in rows)
                {
                    Ticket t;
                    // Only rows whose Tag is a Ticket ID still in shown are used; anything else is
                    // skipped.
                    if (r.Tag is int && shown.TryGetValue((int)r.Tag, out t))
                    {
                        tickets.Add(t);
                    }
                }

                // The message is the only feedback: callers then loop over an empty list and do
                // nothing.
                if (tickets.Count == 0)
                {
                    MessageBox.Show("Select a ticket in the list first.", "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return tickets;
            };

            // One ticket for the actions that act on a single ticket (deleting).
            Func<Ticket> selectedTicket = () =>
            {
                List<Ticket> tickets = selectedTickets();

                // Two or more selected is refused outright, not cut down to the first.
                if (tickets.Count > 1)
                {
                    MessageBox.Show("Select just one ticket for this.", "Ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }

                return tickets.FirstOrDefault();
            };

            // One line describing a ticket, for the "are you sure" question.
            Func<Ticket, string> describe = t =>
                "Ticket ID:  " + t.TicketId + "\r\n" +
                "Ticket number:  " + t.TicketNumber + "\r\n" +
                "Driver:  " + t.DriverName + "\r\n" +
                "Car:  " + t.CarText + "\r\n" +
                "Date & time:  " + t.TicketDateTime.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture);

            // Deletes ticket
            deleteBtn.Click += (s, e) =>
            {
                // MayDelete is checked first, before anything is selected or asked.
                if (!MayDelete())
                {
                    return;
                }

                Ticket ticket = selectedTicket();
                if (ticket == null)
                {
                    return;
                }

                // The confirmation defaults to No, and it notes that a letter already saved in the
                // Tickets folder stays on disk.
                if (MessageBox.Show(
                        "Delete this ticket?\r\n\r\n" + describe(ticket) +
                        "\r\n\r\nThis can't be undone. (A PDF already saved in the Tickets folder is kept.)",
                        "Delete ticket", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                bool deleted = false;
                // Tickets.Delete reports whether a row was removed. false means the ticket was
                // already gone, and the list is reloaded either way to show the current state.
                if (!TryDbOperation("Delete ticket", () => deleted = Tickets.Delete(ticket.TicketId)))
                {
                    return;
                }

                loadList();

                MessageBox.Show(
                    deleted
                        ? "Ticket " + ticket.TicketId + " deleted."
                        : "Ticket " + ticket.TicketId + " was already deleted.",
                    "Delete ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            // Writes the City of Chicago letter for a recorded ticket, filled in from its details. When the driver's
            // name, licence number or address is missing, the user is asked whether to make it anyway.
            Func<Ticket, byte[]> makePdf = t =>
            {
                // Lists which driver details are absent. With any missing, the user must confirm,
                // defaulting to No, and null is returned on refusal so callers skip this ticket.
                List<string> missing = TicketPdf.MissingDetails(t);
                if (missing.Count > 0 && MessageBox.Show(
                        t.DriverName + "'s " + string.Join(" and ", missing) + (missing.Count == 1 ? " is" : " are") +
                        " not saved on the Drivers page, so the letter will have a blank there.\r\n\r\nMake the letter anyway?",
                        "Ticket PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return null;
                }

                Cursor = Cursors.WaitCursor;
                try
                {
                    string signature = null;
                    // The result of the signature load isn't checked; when it fails, the signature
                    // stays null and is passed to TicketPdf.Create as null.
                    TryDbOperation("Load the signature", () => signature = CompanySignaturePath());

                    // The letter is dated today and uses the letter template that CompanyTemplates
                    // returns.
                    return TicketPdf.Create(
                        t,
                        CompanyTemplates.PathFor(Db, CompanyTemplates.Kind.Letter),
                        DateTime.Today,
                        signature);
                }
                catch (Exception ex)
                {
                    // Any failure making the PDF is reported here and null is returned, so callers
                    // move on to the next ticket.
                    MessageBox.Show("The ticket's PDF couldn't be made.\r\n\r\n" + ex.Message, "Ticket PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            };

            // Opens a file (the letter PDFs that are shown, or a saved letter) in its own program.
            Action<string> openFile = path =>
            {
                try
                {
                    // Process.Start with a file path opens it in the program registered for its
                    // extension; if that fails, the path is shown so the user can open it by hand.
                    Process.Start(path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The PDF couldn't be opened:\r\n" + path + "\r\n\r\n" + ex.Message, "Ticket PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Shows the letter for each selected ticket ("View PDF")
            viewPdfBtn.Click += (s, e) =>
            {
                foreach (Ticket ticket in selectedTickets())
                {
                    byte[] pdf = makePdf(ticket);
                    if (pdf == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Letters for viewing go to a fixed folder under the user's temp
                        // directory. A later view of the same ticket writes to the same file name,
                        // replacing the earlier file.
                        string folder = Path.Combine(Path.GetTempPath(), "ObleBex Tickets");
                        Directory.CreateDirectory(folder);

                        string path = Path.Combine(folder, TicketPdf.FileName(ticket));
                        // Writing fails while a viewer still has the earlier file open, which is
                        // why the message below suggests closing it.
                        File.WriteAllBytes(path, pdf);
                        openFile(path);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Ticket " + ticket.TicketNumber + "'s PDF couldn't be shown.\r\n\r\n" + ex.Message +
                                        "\r\n\r\nIf it is already open, close it and try again.", "Ticket PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            };

            // Saves the letter for each selected ticket as its own file in the Tickets folder, named by ticket number and driver.
            saveFileBtn.Click += (s, e) =>
            {
                var saved = new List<string>();

                foreach (Ticket ticket in selectedTickets())
                {
                    byte[] pdf = makePdf(ticket);
                    if (pdf == null)
                    {
                        continue;
                    }

                    string path = null;
                    try
                    {
                        // The folder is created if it doesn't exist, and the file name comes from
                        // TicketPdf.FileName for this ticket.
                        string folder = TicketPdf.TicketsFolder();
                        Directory.CreateDirectory(folder);

                        path = Path.Combine(folder, TicketPdf.FileName(ticket));

                        // Replacing defaults to No. continue leaves the ticket out of saved and
                        // goes on to the next one without writing.
                        if (File.Exists(path) && MessageBox.Show(
                                "Ticket " + ticket.TicketNumber + "'s PDF is already saved:\r\n" + path + "\r\n\r\nReplace it?",
                                "Save PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        {
                            continue;
                        }

                        File.WriteAllBytes(path, pdf);
                        saved.Add(path);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("The PDF couldn't be saved" + (path == null ? "" : " as\r\n" + path) + "\r\n\r\n" + ex.Message +
                                        "\r\n\r\nIf it is open in another program, close it and try again.", "Save PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // Nothing is reported when no letter was saved, since each failure or refusal was
                // already shown on its own.
                if (saved.Count == 0)
                {
                    return;
                }

                // One summary lists every saved path, and one answer opens all of them.
                if (MessageBox.Show(
                        "Saved" + (saved.Count > 1 ? " " + saved.Count + " letters, each in its own file" : "") + ":\r\n" + string.Join("\r\n", saved) +
                        "\r\n\r\nOpen " + (saved.Count > 1 ? "them" : "it") + " now?",
                        "Save PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    foreach (string path in saved)
                    {
                        openFile(path);
                    }
                }
            };

            // Builds one ticket's transfer file: its letter, its copy and the driver's own lease for that car, in that order.
            // The file's path is returned, or null (with the reasons added to "why").
            Func<Ticket, List<string>, List<string>, string> makeTransfer = (t, contents, why) =>
            {
                // The ticket's date alone, used in the reasons and in the contents line.
                string dateWord = t.TicketDateTime.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture);

                int? leaseId = null;
                LeaseListRow row = null;
                LeaseCar car = null;
                LeaseDriver driver = null;
                var theirLeases = new List<Lease>();

                // All the lookups run in one database operation; if any of them fails, the ticket
                // is reported as missed with a single reason.
                if (!TryDbOperation("Load the lease", () =>
                {
                    // LeaseFor gives the lease of this driver and car on the ticket's date, if
                    // any. row is that lease's list entry and is used only to point ChooseFor at
                    // its existing signed file.
                    leaseId = Tickets.LeaseFor(t.DriverId, t.CarId, t.TicketDateTime);

                    List<LeaseListRow> all = Leases.GetLeases();
                    // Every lease of this driver on this car, whatever its dates. Signed copies of
                    // all of them are gathered, and the one valid on the ticket's date is chosen
                    // afterwards.
                    theirLeases = all.Where(r => r.Lease.DriverId == t.DriverId && r.Lease.CarId == t.CarId).Select(r => r.Lease).ToList();
                    row = leaseId.HasValue ? all.FirstOrDefault(r => r.Lease.LeaseId == leaseId.Value) : null;
                    car = Leases.GetCars().FirstOrDefault(c => c.CarId == t.CarId);
                    driver = Leases.GetDrivers().FirstOrDefault(d => d.DriverId == t.DriverId);
                }))
                {
                    why.Add("The leases couldn't be loaded from the database.");
                    return null;
                }

                // A driver or car removed since the ticket was recorded stops the file here,
                // reporting whichever one is missing (the driver is checked first).
                if (driver == null || car == null)
                {
                    why.Add(driver == null ? "The ticket's driver isn't in the app any more." : "The ticket's car isn't in the app any more.");
                    return null;
                }

                // With no lease at all for this driver and car there are no signed copies to look
                // for.
                if (theirLeases.Count == 0)
                {
                    why.Add(t.DriverName + " has no lease in the app for " + t.CarText + ".");
                    return null;
                }

                // Only this driver's own folder is looked at for signed copies of the lease.
                string lookedAt = "Looked only in " + t.DriverName + "'s folder:  " + LeaseDocs.DriverFolder(driver);

                var copies = new List<SignedCopy>();
                Cursor = Cursors.WaitCursor;
                try
                {
                    // Each signed file found for these leases is read. A failure reading any one
                    // of them stops this ticket, even if the others were read.
                    foreach (string path in LeaseDocs.AllSignedCopies(theirLeases, car, driver))
                    {
                        copies.Add(LeaseDocuments.ReadSignedCopy(path));
                    }
                }
                catch (Exception ex) when (ex is TicketReaderException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    why.Add("The signed leases couldn't be read: " + ex.Message);
                    return null;
                }
                finally
                {
                    Cursor = Cursors.Default;
                }

                // The reasons name the one folder that was searched, so the user knows where to
                // put the signed lease.
                if (copies.Count == 0)
                {
                    why.Add("No signed lease of " + t.DriverName + " for " + t.CarText + " was found.");
                    why.Add(lookedAt);
                    return null;
                }

                // ChooseFor gets every copy read, the ticket's date, the signed path of the lease
                // covering that date (null when none does), and the driver's name. It returns null
                // when none of them fits.
                SignedCopy lease = LeaseDocuments.ChooseFor(copies, t.TicketDateTime, row == null ? null : LeaseDocs.ExistingSignedPathFor(row.Lease), driver.FullName);

                if (lease == null)
                {
                    why.Add("No signed lease of " + t.DriverName + " for " + t.CarText + " is valid on the ticket's date, " + dateWord + ":");

                    // Undated copies sort last, standing in as DateTime.MaxValue, so the list
                    // reads in term order. A copy whose lessee isn't this driver is marked as
                    // such.
                    foreach (SignedCopy c in copies.OrderBy(c => c.Start ?? DateTime.MaxValue))
                    {
                        why.Add("   " + Path.GetFileName(c.Path) + ":  " + c.TermText +
                                (c.IsFor(driver.FullName) ? "" : "  - the lessee on it isn't " + t.DriverName));
                    }

                    why.Add(lookedAt);
                    return null;
                }

                // The ticket's own copy: the one recorded with the ticket, else its file named by the ticket number.
                TicketCopies copies2 = TicketCopies.For(Db);
                string ticketCopy;
                try
                {
                    // LocalPath turns the stored copy path into a local file. When that gives
                    // null, FindCopy looks for a file named by the ticket number.
                    ticketCopy = copies2.LocalPath(t.DocumentPath);

                    if (ticketCopy == null)
                    {
                        string foundCopy = copies2.FindCopy(t.TicketNumber);
                        if (foundCopy != null)
                        {
                            // The found path is stored in the database, and on this Ticket only
                            // when that update succeeds. The local copy is used for this transfer
                            // file either way.
                            if (TryDbOperation("Remember the ticket's copy", () => Tickets.SetDocumentPath(t.TicketId, foundCopy)))
                            {
                                t.DocumentPath = foundCopy;
                            }

                            ticketCopy = copies2.LocalPath(foundCopy);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || DataError.Is(ex))
                {
                    why.Add("Ticket " + t.TicketNumber + "'s copy couldn't be fetched: " + ex.Message);
                    return null;
                }
                // Still no copy: the user is offered a file picker, and the reason explains
                // whether the app never had a copy or lost track of the one it had.
                if (ticketCopy == null)
                {
                    // The copy can't be tracked down: let the user point at it, which also keeps it by its name
                    // from then on. Yes goes straight to the picker; No gives up on this ticket.
                    string reason = string.IsNullOrWhiteSpace(t.DocumentPath)
                        ? "The app doesn't have a copy of ticket " + t.TicketNumber + "."
                        : "Ticket " + t.TicketNumber + "'s copy isn't where it was:  " + t.DocumentPath;

                    // Repeats the ticket number as the file name that FindCopy looked for, so the
                    // user knows what name would be found next time.
                    reason += "\r\nThere is no " + t.TicketNumber + ".pdf in " + copies2.FolderText + " either.";

                    if (MessageBox.Show(reason + "\r\n\r\nChoose the ticket's copy (its scan, photo or PDF) now?",
                            "Transfer file", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        string picked;

                        using (var dialog = new OpenFileDialog())
                        {
                            dialog.Title = "Choose the copy of ticket " + t.TicketNumber;
                            dialog.Filter = "Tickets (PDF or picture)|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif|All files|*.*";

                            // The picker starts in the scans folder when that folder exists.
                            string start = ScansFolder();
                            if (Directory.Exists(start))
                            {
                                dialog.InitialDirectory = start;
                            }

                            // Cancelling the picker gives up on this ticket with the reason shown
                            // in the summary.
                            if (dialog.ShowDialog(this) != DialogResult.OK)
                            {
                                if (ticketCopy == null)
                                {
                                    why.Add(reason);
                                }
                                return null;
                            }

                            ticketCopy = dialog.FileName;
                        }

                        try
                        {
                            // KeepChosen keeps the chosen file under the ticket's number, and its
                            // returned path is what gets recorded. ticketCopy still points at the
                            // picked file itself, which is what goes into this transfer file.
                            picked = copies2.KeepChosen(ticketCopy, t.TicketNumber, null);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || DataError.Is(ex))
                        {
                            why.Add("The chosen copy couldn't be kept: " + ex.Message);
                            return null;
                        }

                        // As with a found copy, the Ticket is updated only if the database
                        // accepted the new path.
                        if (TryDbOperation("Remember the ticket's copy", () => Tickets.SetDocumentPath(t.TicketId, picked)))
                        {
                            t.DocumentPath = picked;
                        }
                    }

                    // Reached when the user answered No to choosing a copy; the reason goes to the
                    // summary.
                    if (ticketCopy == null)
                    {
                        why.Add(reason);
                        return null;
                    }
                }

                // Unlike View PDF, missing driver details stop the transfer file rather than
                // asking. This check comes after the lease and the copy were found, so a copy may
                // already have been chosen and kept by then.
                List<string> missing = TicketPdf.MissingDetails(t);
                if (missing.Count > 0)
                {
                    why.Add(t.DriverName + "'s " + string.Join(" and ", missing) + (missing.Count == 1 ? " is" : " are") +
                            " not saved on the Drivers page, so the letter can't be made.");
                    return null;
                }

                string path2 = null;
                Cursor = Cursors.WaitCursor;
                try
                {
                    string signature = null;
                    // A failed signature load leaves it null here too, and the letter is made
                    // anyway.
                    TryDbOperation("Load the signature", () => signature = CompanySignaturePath());

                    byte[] letter = TicketPdf.Create(
                        t,
                        CompanyTemplates.PathFor(Db, CompanyTemplates.Kind.Letter),
                        DateTime.Today,
                        signature);

                    // The parts go in the order letter, ticket copy, signed lease, with "Ticket
                    // <number> - <driver>" as the combined file's title. The copy and the lease
                    // are read from their files by FromFile.
                    byte[] file = TicketTransferFile.Combine(new List<TransferPart>
                    {
                        new TransferPart { Name = "The letter", Bytes = letter, IsPdf = true },
                        TransferPart.FromFile("The ticket's copy", ticketCopy),
                        TransferPart.FromFile("The signed lease", lease.Path)
                    }, "Ticket " + t.TicketNumber + " - " + t.DriverName);

                    // NewPath picks the file's location from the ticket and today's date; its
                    // folder is created before writing.
                    path2 = TicketTransferFile.NewPath(t, DateTime.Today);
                    Directory.CreateDirectory(Path.GetDirectoryName(path2));
                    File.WriteAllBytes(path2, file);
                }
                catch (Exception ex)
                {
                    // path2 is still null when the failure came before a path was chosen, so the
                    // path is named only if it exists.
                    why.Add("It couldn't be made" + (path2 == null ? "" : " as " + path2) + ": " + ex.Message);
                    return null;
                }
                finally
                {
                    Cursor = Cursors.Default;
                }

                // contents is filled only after the file is written, so a missed ticket never
                // lists parts.
                contents.Add("the letter");
                contents.Add("the ticket's copy");
                contents.Add("the signed lease " + Path.GetFileName(lease.Path) + " (" + lease.TermText + ", covers " + dateWord + ")");

                return path2;
            };

            // Makes a transfer file for each selected ticket and saves it in today's folder ("Ticket Transfer Files").
            transferBtn.Click += (s, e) =>
            {
                // made holds the paths written, detail lists each with its contents, and missed
                // gathers each failed ticket with its reasons.
                var made = new List<string>();
                var detail = new StringBuilder();

                // The tickets left out, with the reasons under the heading of the summary.
                var missed = new StringBuilder();

                foreach (Ticket ticket in selectedTickets())
                {
                    var contents = new List<string>();
                    var why = new List<string>();

                    // Each ticket gets fresh contents and why lists, so one ticket's reasons never
                    // show up under another.
                    string path = makeTransfer(ticket, contents, why);

                    if (path != null)
                    {
                        made.Add(path);
                        detail.AppendLine(path).AppendLine("      (has " + string.Join(", ", contents) + ")");
                    }
                    else
                    {
                        // Each missed ticket gets a header line, its reasons indented under it,
                        // and a blank line after.
                        missed.AppendLine("Ticket " + ticket.TicketNumber + " (" + ticket.DriverName + ", " + ticket.CarText + "):")
                            .AppendLine(string.Join("\r\n", why.Select(w => "   " + w)))
                            .AppendLine();
                    }
                }

                // Both empty means no ticket was selected, and selectedTickets has already said
                // so.
                if (made.Count == 0 && missed.Length == 0)
                {
                    return;
                }

                var summary = new StringBuilder();

                if (made.Count > 0)
                {
                    summary.AppendLine("Saved" + (made.Count > 1 ? " " + made.Count + " transfer files, one for each ticket" : "") + ":")
                        .Append(detail).AppendLine();
                }

                if (missed.Length > 0)
                {
                    // Missed tickets come after the saved ones, under a heading that makes clear
                    // no letter or transfer file exists for them.
                    summary.AppendLine("NOT made (no letter or transfer file):").AppendLine().Append(missed);
                }

                // When nothing was made, only the warning is shown and there is nothing to offer
                // to open.
                if (made.Count == 0)
                {
                    MessageBox.Show(summary.ToString().TrimEnd(), "Transfer file not made", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The icon turns to a warning when some tickets were missed, even though others
                // were saved.
                if (MessageBox.Show(
                        summary.ToString().TrimEnd() + "\r\n\r\nOpen the saved file" + (made.Count > 1 ? "s" : "") + " now?",
                        "Transfer file", MessageBoxButtons.YesNo, missed.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    foreach (string path in made)
                    {
                        openFile(path);
                    }
                }
            };

            // Fills in the form from one ticket found in the file that was read.
            Action<FoundTicket, string, string> fillFrom = (ticket, headingText, before) =>
            {
                // found collects what was read and goes into the message; missing names the fields
                // the user still has to fill in.
                TicketDetails read = ticket.Details;

                var found = new List<string>();
                var missing = new List<string>();

                // filling stays set for every field change below, and finally clears it even if
                // filling throws.
                filling = true;
                try
                {
                    // clear also sets readTicket to null, which is why the ticket is stored only
                    // after this block.
                    clear();

                    if (read.TicketNumber != null)
                    {
                        numberBox.Text = read.TicketNumber;
                        found.Add("Ticket number:  " + read.TicketNumber);
                    }
                    else
                    {
                        missing.Add("ticket number");
                    }

                    if (read.Date != null)
                    {
                        // The read date plus the read time, or midnight when no time was read. A
                        // time of 14:35 puts the picker at 2:35 PM on that date.
                        DateTime when = read.Date.Value.Date + (read.Time ?? TimeSpan.Zero);

                        // A date outside the picker's range is listed as found but not set, so the
                        // picker keeps the current time that clear put there.
                        if (when >= whenBox.MinDate && when <= whenBox.MaxDate)
                        {
                            whenBox.Value = when;
                        }

                        found.Add("Date:  " + read.Date.Value.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture));
                    }
                    else
                    {
                        missing.Add("date");
                    }

                    if (read.Time != null)
                    {
                        // The time is shown in 12-hour form, so 14:35 reads 02:35 PM. A time read
                        // without a date is listed but never reaches the picker.
                        found.Add("Time:  " + DateTime.Today.Add(read.Time.Value).ToString("hh:mm tt", CultureInfo.CurrentCulture));
                    }
                    else
                    {
                        missing.Add("time");
                    }

                    if (read.Place != null)
                    {
                        placeBox.Text = read.Place;
                        found.Add("Place:  " + read.Place);
                    }
                    else
                    {
                        missing.Add("place");
                    }

                    if (read.Issuer != null)
                    {
                        issuedByBox.Text = read.Issuer;
                        found.Add("Issued by:  " + read.Issuer);
                    }
                    else
                    {
                        missing.Add("issued by");
                    }

                    if (read.TicketType != null)
                    {
                        typeBox.Text = read.TicketType;
                    }

                    // The car is found by the plate on the ticket, whatever way the plate is written.
                    var car = read.PlateNumber == null ? null :
                        carBox.Items.Cast<LeaseCar>().FirstOrDefault(c => TicketReader.SamePlate(c.PlateNo, read.PlateNumber));

                    // The driver is worked out only when the plate matched a car; otherwise the
                    // hint asks for both the driver and the car.
                    if (car != null)
                    {
                        carBox.SelectedItem = car;
                        found.Add("Plate:  " + read.PlateNumber + "  (car " + car.CarId + ")");

                        // Who had the car then: whoever was leasing it on that date, whatever was on the ticket.
                        DriverAtTime lease = null;
                        // The lease lookup uses the picker's value, which is the ticket's time
                        // only when the date was read and in range. A failed lookup leaves lease
                        // null, and the no-lease branch follows.
                        TryDbOperation("Find who was driving the car", () => lease = Tickets.DriverLeasing(car.CarId, whenBox.Value));

                        // The car changed hands that same day and the day of the ticket can't tell who was in it: ask.
                        bool chosen = false;
                        // The car changed hands that same day and no driver was chosen.
                        bool ambiguous = false;
                        // SameDay holds other leases of the car on that day. AskWhichDriver then
                        // chooses, and a null answer leaves the driver unset.
                        if (lease != null && lease.SameDay.Count > 0)
                        {
                            DriverAtTime picked = AskWhichDriver(lease, whenBox.Value, car, driverBox.Items.Cast<LeaseDriver>());

                            if (picked != null)
                            {
                                lease = picked;
                                chosen = true;
                            }
                            else
                            {
                                ambiguous = true;
                            }
                        }

                        // The lease's driver must also be among the loaded drivers. When it isn't,
                        // the last branch reports no lease, just as if there were none.
                        LeaseDriver owner = lease != null ? driverBox.Items.Cast<LeaseDriver>().FirstOrDefault(d => d.DriverId == lease.DriverId) : null;

                        if (ambiguous)
                        {
                            driverBox.SelectedIndex = -1;
                            missing.Add("driver");
                            carHint.Text = "Read from the ticket. The car changed hands on " + whenBox.Value.ToShortDateString() +
                                           ": choose the driver who had it at " + whenBox.Value.ToString("h:mm tt", CultureInfo.InvariantCulture) + ".";
                        }
                        else if (owner != null && lease.Parked)
                        {
                            // A parked car gets no driver even though a previous lease exists, and
                            // the hint shows when that lease ended.
                            driverBox.SelectedIndex = -1;
                            found.Add("Driver:  none - the car was parked. " + owner.FullName + "'s lease " + lease.LeaseId +
                                      " ended " + LeaseRepository.DateAndTime(lease.LeaseEnd, lease.ReturnTime) + " and no lease had started since.");
                            carHint.Text = "Read from the ticket. Car was parked: no driver. " + owner.FullName + "'s lease " + lease.LeaseId +
                                           " ended " + LeaseRepository.DateAndTime(lease.LeaseEnd, lease.ReturnTime) +
                                           ", before the ticket. If a lease date is wrong, fix it on the Lease page; else choose the driver.";
                        }
                        else if (owner != null)
                        {
                            // Setting the driver fires suggestCar, which returns at once because
                            // filling is still set.
                            driverBox.SelectedItem = owner;

                            if (chosen)
                            {
                                found.Add("Driver:  " + owner.FullName + "  (lease " + lease.LeaseId + ", chosen by you: the car changed hands that day)");
                                carHint.Text = "Read from the ticket. The car changed hands that day; you chose " + owner.FullName + " (lease " + lease.LeaseId + "). Check everything, then Add Ticket.";
                            }
                            else
                            {
                                found.Add("Driver:  " + owner.FullName + "  (lease " + lease.LeaseId + ", started " + lease.LeaseStart.ToShortDateString() + ")");
                                carHint.Text = "Read from the ticket. " + owner.FullName + " had this car: lease " + lease.LeaseId + " started " +
                                               lease.LeaseStart.ToShortDateString() + ", the last lease before the ticket. Check everything, then Add Ticket.";
                            }
                        }
                        else
                        {
                            // Reached with no lease at all, or a lease whose driver isn't listed.
                            missing.Add("driver");
                            carHint.Text = "Read from the ticket. This car had no lease starting before " + whenBox.Value.ToShortDateString() + ". Choose the driver.";
                        }
                    }
                    else if (read.PlateNumber != null)
                    {
                        // The plate is still reported, so the user can compare it with the cars on
                        // file.
                        found.Add("Plate:  " + read.PlateNumber + "  (no car has this plate)");
                        carHint.Text = "The ticket's plate " + read.PlateNumber + " doesn't match any car. Choose the driver and car.";
                    }
                    else
                    {
                        missing.Add("plate number");
                        carHint.Text = "No plate number was found on the ticket. Choose the driver and car.";
                    }
                }
                finally
                {
                    // Reset before the message below, so choosing a driver afterwards gets car
                    // suggestions again.
                    filling = false;
                }

                // The ticket that was read is kept, so its copy is saved with it when it is added.
                readTicket = ticket;

                // A single read passes no heading, so the "Add a ticket" text that clear set
                // stays.
                if (headingText != null)
                {
                    heading.Text = headingText;
                }

                var body = new StringBuilder();
                // before carries a note from the previous step, such as the saved message from Add
                // Ticket, shown above this ticket's details.
                if (before != null)
                {
                    body.AppendLine(before).AppendLine();
                }
                if (found.Count > 0)
                {
                    body.AppendLine("Read from " + Path.GetFileName(ticket.Source) + ":").AppendLine().AppendLine(string.Join("\r\n", found));
                }
                if (missing.Count > 0)
                {
                    body.AppendLine().AppendLine("Not found: " + string.Join(", ", missing) + ". Please fill " + (missing.Count == 1 ? "it" : "them") + " in.");
                }
                // With nothing recognised, up to 700 characters of the text are shown: a
                // 1,000-character text shows its first 700 followed by " ...".
                if (found.Count == 0)
                {
                    // No label was recognised at all: show the text so a better picture can be tried and the fields filled in by hand.
                    string text = read.Text.Length > 700 ? read.Text.Substring(0, 700) + " ..." : read.Text;
                    body.AppendLine().AppendLine("The text that was read:").AppendLine().AppendLine(text);
                }

                // The same ticket number already on file.
                List<Ticket> duplicates = read.TicketNumber == null ? new List<Ticket>() : sameNumber(read.TicketNumber);
                // The duplicate check uses the number as read, against the list as last loaded.
                if (duplicates.Count > 0)
                {
                    body.AppendLine().AppendLine("WARNING: this ticket is already recorded:").AppendLine(listTickets(duplicates));
                }

                body.AppendLine().Append(duplicates.Count > 0
                    ? "Only press Add Ticket if you really want it twice."
                    : "Check the details, then press Add Ticket.");

                // The information icon is used only when something was read and the number isn't
                // on file already; otherwise it is a warning.
                MessageBox.Show(
                    body.ToString(),
                    duplicates.Count > 0 ? "Read ticket - already recorded" : "Read ticket",
                    MessageBoxButtons.OK,
                    found.Count > 0 && duplicates.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            };

            // Takes the next queued ticket and fills the form from it. With three queued, one is
            // taken and the heading reads "(2 more waiting after this one)"; the final one reads
            // "(the last one)".
            showNext = before =>
            {
                // An empty queue just clears the form, as after the last waiting ticket is added
                // or skipped.
                if (waiting.Count == 0)
                {
                    clear();
                    return;
                }

                FoundTicket next = waiting.Dequeue();

                fillFrom(next, "Add a ticket  -  from " + Path.GetFileName(next.Source) +
                    (waiting.Count > 0 ? "  (" + waiting.Count + " more waiting after this one)" : "  (the last one)"), before);
            };

            // The car recorded on a ticket, found by its plate number.
            Func<TicketDetails, LeaseCar> carOnTicket = read => read.PlateNumber == null ? null :
                carBox.Items.Cast<LeaseCar>().FirstOrDefault(c => TicketReader.SamePlate(c.PlateNo, read.PlateNumber));

            // The ticket's date and time together, or null when the date is missing or can't be shown.
            Func<TicketDetails, DateTime?> whenOnTicket = read =>
            {
                // Same date and time rule as fillFrom, but it leaves the picker alone, so each
                // ticket in a multi-ticket file can be checked before anything is shown.
                if (read.Date == null)
                {
                    return null;
                }

                DateTime when = read.Date.Value.Date + (read.Time ?? TimeSpan.Zero);
                return when >= whenBox.MinDate && when <= whenBox.MaxDate ? when : (DateTime?)null;
            };

            // Reads a PDF, scan or photo into the fields.
            readBtn.Click += (s, e) =>
            {
                // Reading a new file would discard the queued tickets, so the user must agree
                // first; the default is No.
                if (waiting.Count > 0)
                {
                    if (MessageBox.Show(
                            waiting.Count + " ticket" + (waiting.Count == 1 ? "" : "s") +
                            " from the last file " + (waiting.Count == 1 ? "is" : "are") + " still waiting to be added.\r\n\r\n" +
                            "Read another file and skip " + (waiting.Count == 1 ? "it" : "them") + "?",
                            "Read ticket", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        return;
                    }
                }

                string path;

                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "Choose the ticket to read";
                    dialog.Filter = "Tickets (PDF or picture)|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif|All files|*.*";

                    string start = ScansFolder();
                    if (Directory.Exists(start))
                    {
                        dialog.InitialDirectory = start;
                    }

                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    path = dialog.FileName;
                }

                List<FoundTicket> found;
                Cursor = Cursors.WaitCursor;
                try
                {
                    // The plates of the loaded cars are passed to the reader. Any failure while
                    // reading is shown, and the queue is left as it was.
                    found = TicketReader.ReadTickets(path, carBox.Items.Cast<LeaseCar>().Select(c => c.PlateNo), null);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The ticket couldn't be read.\r\n\r\n" + ex.Message, "Read ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                finally
                {
                    Cursor = Cursors.Default;
                }

                // All returns true on an empty list, so a file in which no ticket was found at all
                // also gets this message.
                if (found.All(t => t.Details.Text.Trim().Length == 0))
                {
                    MessageBox.Show(
                        "No text was found in " + Path.GetFileName(path) + ".\r\n\r\n" +
                        "If it is a photo, try a sharper, straight-on picture or a scan.",
                        "Read ticket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The queue is cleared only once a readable file is in hand. Cancelling the picker
                // or a failed read therefore keeps the earlier queue, even after the user agreed
                // to skip it.
                waiting.Clear();

                // A single ticket fills the form outright; with several, each is first checked against what is
                // already recorded and against the other numbers in the file.
                if (found.Count == 1)
                {
                    // The file itself is kept as the copy to fall back on, so a transfer file can be made for this ticket later.
                    found[0].CopyPath = path;
                    // fillFrom takes this one ticket straight into the form, without the summary
                    // that several tickets get.
                    fillFrom(found[0], null, null);
                    return;
                }

                var makeSure = new List<Ticket>();
                var sureFound = new List<FoundTicket>();
                var fillIn = new List<FoundTicket>();
                var report = new List<string>();

                // How often each normalised number appears in this file, so a number printed on
                // two of its tickets can be flagged.
                var numberCount = found
                    .Where(t => t.Details.TicketNumber != null)
                    .GroupBy(t => numberKey(t.Details.TicketNumber))
                    .ToDictionary(g => g.Key, g => g.Count());

                for (int i = 0; i < found.Count; i++)
                {
                    TicketDetails read = found[i].Details;
                    LeaseCar car = carOnTicket(read);
                    DateTime? when = whenOnTicket(read);
                    DriverAtTime lease = null;

                    // Who was leasing the car is looked up only when both the car and the date are
                    // known; otherwise owner stays null.
                    if (car != null && when != null)
                    {
                        TryDbOperation("Find who was driving the car", () => lease = Tickets.DriverLeasing(car.CarId, when.Value));
                    }

                    LeaseDriver owner = lease == null ? null : driverBox.Items.Cast<LeaseDriver>().FirstOrDefault(d => d.DriverId == lease.DriverId);

                    // Gives the first problem in priority order, or null when the ticket can be
                    // added unchecked. A ticket with a number but no date reports "no date found"
                    // even when its plate is missing too. By the number-count test the number is
                    // non-null, so its key is in numberCount.
                    string doubt = read.TicketNumber == null ? "no ticket number found"
                        : when == null ? "no date found"
                        : car == null ? (read.PlateNumber == null ? "no plate found" : "plate " + read.PlateNumber + " matches no car")
                        : owner == null ? "nobody was leasing car " + car.CarId + " then"
                        : lease.Parked ? "car was parked: no driver (" + owner.FullName + "'s lease " + lease.LeaseId +
                                         " ended " + LeaseRepository.DateAndTime(lease.LeaseEnd, lease.ReturnTime) + ")"
                        : lease.SameDay.Count > 0 ? "the car changed hands that day: choose " +
                                         string.Join(" or ", new[] { lease }.Concat(lease.SameDay).Select(l => driverBox.Items.Cast<LeaseDriver>()
                                             .Where(d => d.DriverId == l.DriverId).Select(d => d.FullName).FirstOrDefault() ?? "driver " + l.DriverId))
                        : sameNumber(read.TicketNumber).Count > 0 ? "already recorded"
                        : numberCount[numberKey(read.TicketNumber)] > 1 ? "this number is in the file twice"
                        : null;

                    // Each report line gives the position, the number and the date. The driver
                    // appears only when one was settled; the car appears whenever it was matched.
                    report.Add((i + 1) + ".  " + (read.TicketNumber ?? "(no number)") + ",  " + (when == null ? "no date" : when.Value.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.CurrentCulture)) +
                        (owner == null || lease.Parked || lease.SameDay.Count > 0 ? (car == null ? "" : ",  car " + car.CarId) : ",  " + owner.FullName + ",  car " + car.CarId) +
                        (doubt == null ? "" : "   - to check: " + doubt));

                    // makeSure and sureFound are filled in step, so index k in one is the same
                    // ticket as index k in the other; the copy loop below depends on that.
                    if (doubt == null)
                    {
                        makeSure.Add(new Ticket
                        {
                            DriverId = owner.DriverId,
                            CarId = car.CarId,
                            TicketNumber = read.TicketNumber,
                            TicketType = read.TicketType,
                            Place = read.Place,
                            IssuedBy = read.Issuer,
                            TicketDateTime = when.Value
                        });
                        sureFound.Add(found[i]);
                    }
                    else
                    {
                        fillIn.Add(found[i]);
                    }
                }

                var summary = new StringBuilder();
                // The summary names the folder the copies will go to, then lists every ticket with
                // what still needs checking.
                summary.AppendLine(Path.GetFileName(path) + " has " + found.Count + " tickets. When each one is added, its own pages are saved as its copy (named by its ticket number) in:")
                    .AppendLine(TicketCopies.For(Db).FolderText).AppendLine()
                    .AppendLine(string.Join("\r\n", report)).AppendLine();

                if (makeSure.Count > 0)
                {
                    summary.AppendLine("Yes:  add the " + makeSure.Count + " ticket" + (makeSure.Count == 1 ? "" : "s") +
                        " without a \"to check\" now, each to its own driver and car" +
                        (fillIn.Count > 0 ? ", then fill in the other " + fillIn.Count + " one at a time." : "."))
                        .AppendLine("No:  fill in all " + found.Count + " one at a time, to check each before adding it.")
                        .Append("Cancel:  add nothing.");
                }
                else
                {
                    summary.Append("None of them could be matched fully, so they will be filled in one at a time to check and add.");
                }

                // With nothing fully matched there is no Yes choice: OK is treated as No (fill in
                // one at a time) so both cases share the code below.
                DialogResult answer = makeSure.Count > 0
                    ? MessageBox.Show(summary.ToString(), "Read ticket - " + found.Count + " tickets", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question)
                    : MessageBox.Show(summary.ToString(), "Read ticket - " + found.Count + " tickets", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK ? DialogResult.No : DialogResult.Cancel;

                if (answer == DialogResult.Cancel)
                {
                    return;
                }

                string added = null;

                if (answer == DialogResult.Yes)
                {
                    var ids = new List<int>();
                    var lines = new List<string>();

                    // Each ticket's own pages of the scan are kept against it, named by its number.
                    Cursor = Cursors.WaitCursor;
                    try
                    {
                        // Every copy is kept before any ticket is saved, so each Ticket carries
                        // its DocumentPath when it is added.
                        for (int k = 0; k < makeSure.Count; k++)
                        {
                            makeSure[k].DocumentPath = keepCopy(sureFound[k], makeSure[k].TicketNumber);
                        }
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }

                    foreach (Ticket ticket in makeSure)
                    {
                        int id = 0;
                        // A ticket whose save fails is left out of ids and lines; TryDbOperation
                        // handles the failure and the loop goes on.
                        if (TryDbOperation("Save ticket " + ticket.TicketNumber, () => id = Tickets.Add(ticket)))
                        {
                            ids.Add(id);
                            // owner came from driverBox, so First finds the driver whose ID was
                            // stored.
                            string driverName = driverBox.Items.Cast<LeaseDriver>().First(d => d.DriverId == ticket.DriverId).FullName;
                            lines.Add("   Ticket " + id + ":  " + ticket.TicketNumber + "  for " + driverName);
                        }
                    }

                    loadList();
                    // The newly added rows are selected, so Save PDF or Transfer File can act on
                    // exactly them next.
                    grid.ClearSelection();
                    foreach (DataGridViewRow r in grid.Rows)
                    {
                        if (r.Tag is int && ids.Contains((int)r.Tag))
                        {
                            r.Selected = true;
                        }
                    }

                    added = "Added " + ids.Count + " ticket" + (ids.Count == 1 ? "" : "s") + ":\r\n" + string.Join("\r\n", lines) +
                            "\r\n\r\nThey are selected in the list: Save PDF or Transfer File makes a separate file for each one.";

                    // Only the tickets with something to check are queued after a Yes.
                    foreach (FoundTicket t in fillIn)
                    {
                        waiting.Enqueue(t);
                    }
                }
                else
                {
                    // After No, every ticket in the file is queued, including the fully matched
                    // ones.
                    foreach (FoundTicket t in found)
                    {
                        waiting.Enqueue(t);
                    }
                }

                if (waiting.Count > 0)
                {
                    // The added note goes above the first queued ticket, so the user reads one
                    // message instead of two.
                    showNext(added == null ? null : added + "\r\n\r\nNow the tickets to check, one at a time:");
                }
                else
                {
                    // This branch is reached only after Yes with nothing left to check, so added
                    // is always set here.
                    clear();
                    MessageBox.Show(added, "Read ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // Load drivers and cars, then show the existing tickets
            TryDbOperation("Load drivers and cars", () =>
            {
                // Drivers and cars are loaded once, when the tab is built; the combo boxes hold
                // the LeaseDriver and LeaseCar objects themselves.
                driverBox.Items.AddRange(Leases.GetDrivers().Cast<object>().ToArray());
                carBox.Items.AddRange(Leases.GetCars().Cast<object>().ToArray());
            });

            // clear sets the hint and the picker's time before the list is first shown.
            clear();
            loadList();

            var tab = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = WorkspaceBackColor
            };
            // Docked controls added later are laid out first, so the form takes the top edge, the
            // action bar sits under it, and the grid is laid out after both.
            tab.Controls.Add(grid);
            tab.Controls.Add(actions);
            tab.Controls.Add(form);
            return tab;
        }
    }
}
