/*
 * Builds and runs the accident-report editor inside Form1. It lays out a four-column table of
 * labelled inputs for the car, the time, the driver, each field listed by AccidentFields, and the
 * status and closing date. Changing the car or the date asks the leaseOn callback which lease was
 * running then, fills in the driver and keeps that lease id alongside. When the car changed hands
 * that day, the driver dropdown decides which lease applies. Load and Clear fill the inputs with
 * the shared loading flag raised so the change handlers stay quiet, and Read turns the inputs back
 * into an Accident, warning the user and returning null on the first bad value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>An accident report: what happened, who was driving, and what
        /// came of it.</summary>
        private sealed partial class AccidentEditor
        {
            public readonly ComboBox CarBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
            public readonly DateTimePicker DateBox = new DateTimePicker { Format = DateTimePickerFormat.Custom,
                                                               CustomFormat = "MM/dd/yyyy   h:mm tt", Font = new Font("Segoe UI", 10F) };
            public readonly ComboBox DriverBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
            public readonly Label DriverHint = new Label { AutoSize = true, ForeColor = Color.FromArgb(84, 110, 122), Margin = new Padding(4, 0, 4, 6) };
            public readonly ComboBox StatusBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
            /// <summary>
            /// Its checkbox carries the closing date's presence: unchecked means the accident has
            /// no closing date, whatever date the picker shows.
            /// </summary>
            public readonly DateTimePicker ClosedOnBox = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true,
                                                                              Font = new Font("Segoe UI", 10F) };

            /// <summary>What went on in the accident.</summary>
            public readonly Dictionary<string, Control> Inputs = new Dictionary<string, Control>();
            /// <summary>
            /// Field definitions keyed by column name, the same keys as Inputs, so Read can look up
            /// each input's kind and label.
            /// </summary>
            private readonly Dictionary<string, AccidentField> fields = new Dictionary<string, AccidentField>();
            /// <summary>
            /// Leases of every driver who had the car on the chosen day, the running lease first.
            /// It stays empty unless the car changed hands, and the DriverBox handler maps a picked
            /// driver to its lease through it.
            /// </summary>
            private readonly List<DriverAtTime> sameDay = new List<DriverAtTime>();

            public AccidentEditor(string heading, IEnumerable<LeaseCar> cars, IEnumerable<LeaseDriver> drivers,
                                  Func<int, DateTime, DriverAtTime> leaseOn)
            {
                // Callback from car id and moment to the lease running then; FindDriver calls it
                // on every car or date change.
                this.leaseOn = leaseOn;

                CarBox.Items.AddRange(cars.Cast<object>().ToArray());
                // Item 0 carries no driver and stands for "none"; Clear, Load and FindDriver
                // select it by index 0, so it must stay first.
                DriverBox.Items.Add(new AccidentDriverItem());
                DriverBox.Items.AddRange(drivers.OrderBy(d => d.FullName)
                                                .Select(d => (object)new AccidentDriverItem { Driver = d }).ToArray());

                StatusBox.Items.AddRange(new object[] { "Open", "Closed" });

                // Columns go label, input, label, input; the row counter moves down as sections
                // and fields are placed.
                Panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 4, Padding = new Padding(14, 8, 14, 14), BackColor = WorkspaceBackColor };
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
                Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

                Heading = new Label { Text = heading, AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                                      ForeColor = AccidentColor, Margin = new Padding(4, 4, 4, 4) };
                Panel.Controls.Add(Heading, 0, row);
                Panel.SetColumnSpan(Heading, 4);
                row++;

                Section("Car, date and driver");

                Field("Car *", CarBox, 0, 3);
                row++;
                Field("Date and time *", DateBox, 0, 1);
                Field("Driver at the time", DriverBox, 2, 1);
                row++;
                // Column 3 puts the hint directly under DriverBox, whose input Field placed in
                // column 3.
                Panel.Controls.Add(DriverHint, 3, row);
                row++;

                // Narrow fields pair up on a row and wide ones take a full row. For example,
                // narrow A, narrow B, wide C, narrow D give A|B on one row, C alone, then D alone,
                // with the row closed after the group.
                foreach (var group in AccidentFields.Sections)
                {
                    Section(group.Key);

                    int column = 0;
                    foreach (AccidentField field in group.Value)
                    {
                        fields[field.Column] = field;
                        Control input = MakeInput(field);
                        Inputs[field.Column] = input;

                        // A wide field never shares a row, so a half-filled row is closed first.
                        if (field.Wide && column != 0) { row++; column = 0; }
                        Field(field.Label, input, column, field.Wide ? 3 : 1);

                        if (field.Wide || column == 2) { row++; column = 0; }
                        else column = 2;
                    }
                    // Closes a row left holding only a left-hand field, so the next section starts
                    // on a fresh row.
                    if (column != 0) row++;

                    // Status and closing date go only after a group named exactly "Follow-up".
                    if (group.Key == "Follow-up")
                    {
                        Field("Status", StatusBox, 0, 1);
                        Field("Closed on", ClosedOnBox, 2, 1);
                        row++;
                    }
                }

                CarBox.SelectedIndexChanged += (s, e) => { FindDriver(); };
                DateBox.ValueChanged += (s, e) => { FindDriver(); };

                // A manual driver pick keeps a lease only when that driver is among the same-day
                // leases; picking anyone else drops the lease id and the hint. Lookups in
                // FindDriver set the selection with loading raised, so they skip this.
                DriverBox.SelectedIndexChanged += (s, e) =>
                {
                    if (loading) return;
                    AccidentDriverItem pick = DriverBox.SelectedItem as AccidentDriverItem;
                    DriverAtTime same = pick == null || pick.Driver == null
                        ? null : sameDay.FirstOrDefault(l => l.DriverId == pick.Driver.DriverId);

                    leaseId = same == null ? (int?)null : same.LeaseId;
                    DriverHint.ForeColor = Color.FromArgb(84, 110, 122);
                    DriverHint.Text = same == null ? ""
                        : "You chose " + pick.Driver.FullName + " (lease " + same.LeaseId + ").";
                };

                // Choosing Closed ticks the closing date and sets it to today; choosing Open
                // unticks it.
                StatusBox.SelectedIndexChanged += (s, e) =>
                {
                    if (loading) return;
                    bool closed = (string)StatusBox.SelectedItem == "Closed";
                    ClosedOnBox.Checked = closed;
                    if (closed) ClosedOnBox.Value = DateTime.Today;
                };
            }

            private static Control MakeInput(AccidentField field)
            {
                Font font = new Font("Segoe UI", 10F);

                switch (field.Kind)
                {
                    case AccidentFieldKind.Multi:
                        return new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Height = 62, Font = font };

                    // An editable combo: the choices are suggestions and any typed text is kept.
                    case AccidentFieldKind.Choice:
                        {
                            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Font = font };
                            combo.Items.AddRange(field.Choices.Cast<object>().ToArray());
                            return combo;
                        }

                    // A list-only combo: only the given choices can be selected.
                    case AccidentFieldKind.Pick:
                        {
                            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = font };
                            combo.Items.AddRange(field.Choices.Cast<object>().ToArray());
                            return combo;
                        }

                    // Starts unchecked, which Read saves as no date.
                    case AccidentFieldKind.Date:
                        return new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Font = font };

                    case AccidentFieldKind.Money:
                    case AccidentFieldKind.Number:
                        return new TextBox { TextAlign = HorizontalAlignment.Right, MaxLength = 16, Font = font };

                    default:
                        return new TextBox { Font = font };
                }
            }

            private void Section(string title)
            {
                Label label = new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                                          ForeColor = Color.FromArgb(121, 85, 72), Margin = new Padding(4, 14, 4, 2) };
                Panel.Controls.Add(label, 0, row);
                Panel.SetColumnSpan(label, 4);
                row++;
            }

            /// <summary>
            /// Puts the label in the given column and the input just right of it. A span of 3
            /// stretches the input over columns 1 to 3.
            /// </summary>
            private void Field(string text, Control input, int column, int span)
            {
                Panel.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top,
                                               Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(4, 9, 8, 4) }, column, row);
                input.Dock = DockStyle.Fill;
                input.Margin = new Padding(4, 4, 14, 4);
                Panel.Controls.Add(input, column + 1, row);
                if (span > 1) Panel.SetColumnSpan(input, span);
            }

            /// <summary>Looks up the lease running for the chosen car at the chosen
            /// time and picks its driver. When the car changed hands that day it
            /// names all the drivers and leaves the choice to you.</summary>
            private void FindDriver()
            {
                // The loading check also stops this running while Load or Clear set the car and
                // date.
                if (loading || leaseOn == null) return;

                LeaseCar car = CarBox.SelectedItem as LeaseCar;
                if (car == null) return;

                DriverAtTime lease = null;
                // Only errors that DataError.Is accepts are caught here; the form is then left as
                // it was.
                try { lease = leaseOn(car.CarId, DateBox.Value); } catch (Exception ex) when (DataError.Is(ex)) { return; }

                // Raised so that setting DriverBox below does not fire its handler, which would
                // reset the lease id just found.
                loading = true;
                sameDay.Clear();
                DriverHint.ForeColor = Color.FromArgb(84, 110, 122);

                // A parked lease counts as no lease: driver set to none, no lease id.
                if (lease == null || lease.Parked)
                {
                    DriverBox.SelectedIndex = 0;       // <none>
                    leaseId = null;
                    DriverHint.Text = "No lease was running for this car at that time.";
                }
                else
                {
                    AccidentDriverItem set = DriverBox.Items.Cast<AccidentDriverItem>()
                                                  .FirstOrDefault(d => d.Driver != null && d.Driver.DriverId == lease.DriverId);
                    // A lease whose driver is not in the list leaves the driver on none; Read then
                    // drops the lease id as well.
                    DriverBox.SelectedItem = set ?? DriverBox.Items[0];
                    leaseId = lease.LeaseId;

                    if (lease.SameDay.Count == 0)
                    {
                        DriverHint.Text = "From lease " + lease.LeaseId + ", running at that time.";
                    }
                    else
                    {
                        // The running lease goes first so its driver is named first in the hint.
                        sameDay.Add(lease);
                        sameDay.AddRange(lease.SameDay);

                        // Names each same-day driver from the list, or as "driver" plus the id
                        // when the list lacks them, e.g. "Ann Lee or driver 42".
                        DriverHint.Text = "The car changed hands that day: "
                            + string.Join(" or ", sameDay.Select(l =>
                                  DriverBox.Items.Cast<AccidentDriverItem>().Where(d => d.Driver != null && d.Driver.DriverId == l.DriverId)
                                                 .Select(d => d.Driver.FullName).FirstOrDefault() ?? ("driver " + l.DriverId)))
                            + ". Pick the driver who had it.";
                        DriverHint.ForeColor = Form1.AccidentColor;
                    }
                }

                loading = false;
            }

            public void Clear()
            {
                // The loading flag keeps the reset car and date from triggering a lease lookup.
                loading = true;
                CarBox.SelectedIndex = -1;
                DateBox.Value = DateTime.Now;
                DriverBox.SelectedIndex = 0;
                DriverHint.Text = "";
                leaseId = null;

                foreach (KeyValuePair<string, Control> pair in Inputs)
                    SetInput(pair.Value, null);

                StatusBox.SelectedItem = "Open";
                ClosedOnBox.Value = DateTime.Today;
                ClosedOnBox.Checked = false;
                loading = false;
            }

            public void Load(Accident a)
            {
                loading = true;
                CarBox.SelectedItem = CarBox.Items.Cast<LeaseCar>().FirstOrDefault(c => c.CarId == a.CarId);
                // Dates earlier than the picker's minimum are shown as that minimum, since the
                // picker cannot hold them.
                DateBox.Value = a.AccidentDate < DateBox.MinDate ? DateBox.MinDate : a.AccidentDate;
                // A driver missing from the list shows as none, but the saved lease id is still
                // kept below.
                DriverBox.SelectedItem = DriverBox.Items.Cast<AccidentDriverItem>()
                                                  .FirstOrDefault(d => d.Driver != null && d.Driver.DriverId == a.DriverId)
                                          ?? DriverBox.Items[0];
                leaseId = a.LeaseId;
                DriverHint.Text = a.LeaseId == null ? "" : "From lease " + a.LeaseId + ".";

                foreach (KeyValuePair<string, Control> pair in Inputs)
                    SetInput(pair.Value, a[pair.Key]);

                StatusBox.SelectedItem = a.IsOpen ? "Open" : "Closed";
                ClosedOnBox.Value = a.ClosedOn ?? DateTime.Today;
                ClosedOnBox.Checked = a.ClosedOn != null;
                loading = false;
            }

            /// <summary>
            /// A null value leaves the input blank and, for dates, unchecked at today.
            /// </summary>
            private static void SetInput(Control input, object value)
            {
                DateTimePicker date = input as DateTimePicker;
                if (date != null) { date.Value = value == null ? DateTime.Today : (DateTime)value; date.Checked = value != null; return; }

                ComboBox combo = input as ComboBox;
                if (combo != null && combo.DropDownStyle == ComboBoxStyle.DropDownList)
                {
                    string text = value == null ? "" : value.ToString();
                    // A saved value that is not among a list-only combo's choices is added, so it
                    // can still be shown and saved back.
                    if (text.Length > 0 && !combo.Items.Contains(text)) combo.Items.Add(text);
                    combo.SelectedItem = text;
                    return;
                }

                // Amounts are shown with two decimals and current-culture grouping, e.g. 1234.5 as
                // 1,234.50 in US English, which Read accepts back.
                if (value is decimal) input.Text = ((decimal)value).ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
                else if (value is int) input.Text = ((int)value).ToString(System.Globalization.CultureInfo.CurrentCulture);
                else input.Text = value == null ? "" : value.ToString();
            }

            /// <summary>
            /// Only the inputs change; the heading, section labels and hint stay as they are.
            /// </summary>
            public void SetEnabled(bool enabled)
            {
                foreach (Control control in new Control[] { CarBox, DateBox, DriverBox, StatusBox, ClosedOnBox }
                    .Concat(Inputs.Values))
                    control.Enabled = enabled;
            }

            /// <summary>Gathers everything; null if something's wrong.</summary>
            public Accident Read()
            {
                LeaseCar car = CarBox.SelectedItem as LeaseCar;
                if (car == null) return Problem("Choose the car.", CarBox);

                AccidentDriverItem pick = DriverBox.SelectedItem as AccidentDriverItem;

                // With no status picked, Open is stored; the closing date keeps only its date
                // part.
                Accident a = new Accident
                {
                    CarId = car.CarId,
                    AccidentDate = DateBox.Value,
                    DriverId = pick == null || pick.Driver == null ? (int?)null : pick.Driver.DriverId,
                    LeaseId = leaseId,
                    Status = (string)StatusBox.SelectedItem ?? "Open",
                    ClosedOn = ClosedOnBox.Checked ? ClosedOnBox.Value.Date : (DateTime?)null
                };

                // A lease is only stored together with a driver, whichever way the lease id was
                // set.
                if (a.DriverId == null) a.LeaseId = null; // no driver, no lease

                // Allows up to one day ahead of now; anything later is refused.
                if (a.AccidentDate > DateTime.Now.AddDays(1)) return Problem("The accident's date is in the future.", DateBox);

                // Stops at the first bad value, so only one problem is reported per attempt.
                foreach (KeyValuePair<string, Control> pair in Inputs)
                {
                    AccidentField field = fields[pair.Key];
                    Control input = pair.Value;

                    if (input is DateTimePicker date)
                    {
                        a[field.Column] = date.Checked ? date.Value.Date : (object)null;
                        continue;
                    }

                    // Whitespace-only text counts as empty and is stored as null.
                    string text = (input.Text ?? "").Trim();
                    if (text.Length == 0) { a[field.Column] = null; continue; }

                    if (field.Kind == AccidentFieldKind.Money)
                    {
                        decimal amount;
                        // A leading $ and current-culture grouping are accepted, e.g. "$1,250.50"
                        // gives 1250.50. Negative amounts, amounts of 10,000,000,000 or more, and
                        // more than two decimals are refused, so 499.999 fails.
                        if (!decimal.TryParse(text.TrimStart('$'), System.Globalization.NumberStyles.Number,
                                              System.Globalization.CultureInfo.CurrentCulture, out amount)
                            || amount < 0m || amount >= 10000000000m || decimal.Round(amount, 2) != amount)
                            return Problem(field.Label.Replace(" ($)", "") + ": enter an amount with at most 2 decimals (e.g. 500 or 499.99), or leave it empty.", input);
                        a[field.Column] = amount;
                    }
                    else if (field.Kind == AccidentFieldKind.Number)
                    {
                        int whole;
                        // Commas and spaces are stripped first, so "1,250" and "1 250" both give
                        // 1250; negatives are refused.
                        if (!int.TryParse(text.Replace(",", "").Replace(" ", ""),
                                          System.Globalization.NumberStyles.Integer,
                                          System.Globalization.CultureInfo.InvariantCulture, out whole) || whole < 0)
                            return Problem(field.Label + ": enter a whole number, or leave it empty.", input);
                        a[field.Column] = whole;
                    }
                    else a[field.Column] = text;
                }

                // Checked after all fields are read: a non-empty address must contain an @.
                if (a.Text("AdjusterEmail").Length > 0 && !a.Text("AdjusterEmail").Contains("@"))
                    return Problem("The adjuster's email doesn't look right.", Inputs["AdjusterEmail"]);

                return a;
            }

            /// <summary>
            /// Shows the warning, moves focus to the offending input and returns null, so callers
            /// treat null as "not saved".
            /// </summary>
            private static Accident Problem(string message, Control focus)
            {
                MessageBox.Show(message, "Accident", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                focus.Focus();
                return null;
            }
        }
    }
}
