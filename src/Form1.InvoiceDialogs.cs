/*
 * Defines three dialogs and helpers on the main form: a lazily cached invoice repository and the
 * invoice folder path. AskChangeDueDay builds a modal dialog that lists the six weekdays other
 * than the current due day. It previews each choice with DueDayMath.Build and saves the chosen day
 * through Db.ChangeLeaseDueDay inside TryDbOperation. AskCarCameBack builds a dialog with a date
 * picker bounded to the invoice week and shows the prorated rent as the date changes. It saves
 * nothing; it hands the chosen day and the end-lease choice back through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBLEBEX.Data;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns null when the dialog is cancelled. Otherwise it returns whatever
        /// Db.ChangeLeaseDueDay produced, which is still null if that lambda never completes inside
        /// TryDbOperation.
        /// </summary>
        private DueDayChange AskChangeDueDay(InvoiceRecord inv)
        {
            // The us culture formats currency. Dates use the invariant culture, so the "ddd" day
            // names stay English whatever the machine's culture is.
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            Func<DateTime, string> date = d => d.ToString("ddd MM/dd/yyyy",
                CultureInfo.InvariantCulture);

            using (Form f = new Form())
            {
                f.Text = "Change due day - lease " + inv.LeaseId;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(560, 360);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.Font = new Font("Segoe UI", 10f);

                Label header = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 12),
                    Size = new Size(492, 44),
                    Text = inv.DriverName + ", lease " + inv.LeaseId + "\r\n" +
                           "Now due on " + inv.DueDate.DayOfWeek + "s, " +
                           inv.WeeklyRate.ToString("C0", us) + " a week"
                };

                Label lbl = new Label
                {
                    AutoSize = true,
                    Location = new Point(14, 66),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    Text = "New due day:"
                };

                ComboBox dayBox = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(130, 63),
                    Width = 160
                };
                // The current due weekday is left out, so a no-op change can't be picked. The list
                // runs Monday to Sunday rather than in the enum's Sunday-first order.
                foreach (DayOfWeek day in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday,
                    DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
                    DayOfWeek.Saturday, DayOfWeek.Sunday }
                    .Where(d => d != inv.DueDate.DayOfWeek).ToList())
                {
                    dayBox.Items.Add(day);
                }

                Label result = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 104),
                    Size = new Size(532, 200),
                    ForeColor = Color.FromArgb(35, 91, 150)
                };

                // Change starts disabled and is enabled only by the selection handler. Enter (the
                // AcceptButton) therefore can't confirm before a day is chosen.
                Button ok = new Button
                {
                    Text = "Change",
                    DialogResult = DialogResult.OK,
                    Location = new Point(360, 316),
                    Size = new Size(88, 32),
                    Enabled = false
                };
                Button cancel = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(458, 316),
                    Size = new Size(88, 32)
                };

                f.Controls.AddRange(new Control[] { header, lbl, dayBox, result, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                dayBox.SelectedIndexChanged += (s, e) =>
                    PreviewDueDayChange(inv, dayBox, result, ok, date, us);

                // Change is only enabled after a selection, but the second test is still what
                // binds newDay for the save below.
                if (f.ShowDialog(this) != DialogResult.OK ||
                    !(dayBox.SelectedItem is DayOfWeek newDay))
                {
                    return null;
                }

                DueDayChange change = null;
                TryDbOperation("Change the due day", () =>
                    change = ApplyDueDayChange(inv, dayBox));
                return change;
            }
        }

        /// <summary>
        /// Db.Invoices is read only on first use and is then cached in invoiceRepository for every
        /// later call.
        /// </summary>
        private IInvoiceRepository Invoices =>
            invoiceRepository ?? (invoiceRepository = Db.Invoices);

        /// <summary>
        /// Returns false on cancel and true on Save. Nothing is written to the database here; the
        /// caller acts on returnDay and endLease.
        /// </summary>
        private bool AskCarCameBack(InvoiceRecord inv,
            out DateTime returnDay, out bool endLease)
        {
            // Out parameters must be assigned on every path. On cancel they keep these defaults:
            // inv.WeekEnd and true.
            returnDay = inv.WeekEnd;
            endLease = true;
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");
            Func<DateTime, string> date = d => d.ToString("ddd MM/dd/yyyy",
                CultureInfo.InvariantCulture);
            // The week's last day used throughout the dialog is always WeekStart plus six, so the
            // week covers seven days including both ends.
            DateTime weekEnd = inv.WeekStart.AddDays(6);

            using (Form f = new Form())
            {
                f.Text = "Car came back - " + inv.Number;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(470, 250);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.Font = new Font("Segoe UI", 10f);

                Label info = new Label
                {
                    AutoSize = false,
                    Location = new Point(14, 12),
                    Size = new Size(442, 44),
                    Text = inv.DriverName + ", lease " + inv.LeaseId + "\r\n" +
                           "Week " + date(inv.WeekStart) + " - " + date(weekEnd) + ",  " +
                           inv.WeeklyRate.ToString("C0", us) + " a week"
                };

                Label lbl = new Label
                {
                    AutoSize = true,
                    Location = new Point(14, 66),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    Text = "The car came back on:"
                };

                // The range starts one day before WeekStart, so a return before the week began can
                // be picked. The initial value is PeriodEnd if it is set. Otherwise it is today
                // when today lies in the range, or else weekEnd.
                DateTimePicker picker = new DateTimePicker
                {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "ddd MM/dd/yyyy",
                    Location = new Point(14, 92),
                    Width = 180,
                    MinDate = inv.WeekStart.AddDays(-1),
                    MaxDate = weekEnd,
                    Value = inv.PeriodEnd ?? (DateTime.Today >= inv.WeekStart.AddDays(-1) &&
                                              DateTime.Today <= weekEnd
                        ? DateTime.Today : weekEnd)
                };

                Label result = new Label
                {
                    AutoSize = false,
                    Location = new Point(206, 92),
                    Size = new Size(250, 50),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(35, 91, 150)
                };

                CheckBox endBox = new CheckBox
                {
                    AutoSize = true,
                    Location = new Point(14, 150),
                    Checked = true,
                    Text = "Also end lease " + inv.LeaseId + " on that day " +
                           "(later invoices are deleted)"
                };

                // Recomputes the result label from the picker. A day before WeekStart means the
                // invoice is deleted, and weekEnd means the full weekly rate. Any other day is
                // prorated.
                Action update = () =>
                {
                    DateTime chosen = picker.Value.Date;
                    if (chosen < inv.WeekStart)
                    {
                        result.Text = "Before the week started:\r\nthe invoice is deleted.";
                        return;
                    }

                    if (chosen >= weekEnd)
                    {
                        result.Text = "The full week: " +
                            inv.WeeklyRate.ToString("C2", us);
                        return;
                    }

                    // Both values are whole dates, so TotalDays is a whole number. The +1 charges
                    // the return day itself, so returning on WeekStart counts as 1 day.
                    int days = (int)(chosen - inv.WeekStart).TotalDays + 1;
                    // Rounds to whole dollars, halves away from zero, before showing with cents.
                    // At a 300 rate and 1 day, 300 x 1 / 7 = 42.857 rounds to 43, shown as $43.00.
                    // At 350 and 3 days the result is exactly 150.
                    decimal amount = Math.Round(
                        inv.WeeklyRate * days / 7m, 0, MidpointRounding.AwayFromZero);
                    result.Text = days + (days == 1 ? " day" : " days") + ": " +
                        amount.ToString("C2", us) + "\r\n(" +
                        inv.WeeklyRate.ToString("C0", us) + " / 7 x " + days + ")";
                };
                picker.ValueChanged += (s, e) => update();
                // Fills the label for the initial picker value before any ValueChanged event
                // fires.
                update();

                Button ok = new Button
                {
                    Text = "Save",
                    DialogResult = DialogResult.OK,
                    Location = new Point(270, 200),
                    Size = new Size(88, 32)
                };
                Button cancel = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(368, 200),
                    Size = new Size(88, 32)
                };

                f.Controls.AddRange(new Control[] { info, lbl, picker, result, endBox, ok,
                    cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                // Only the date part is returned, so any time of day the picker holds is dropped.
                returnDay = picker.Value.Date;
                endLease = endBox.Checked;
                return true;
            }
        }

        /// <summary>
        /// Reads the InvoicesFolder app setting. When that setting is missing or blank, a default
        /// path under the user profile is used. It never creates the folder.
        /// </summary>
        internal static string InvoicesFolder()
        {
            string configured =
                ConfigurationManager.AppSettings["InvoicesFolder"];
            if (string.IsNullOrWhiteSpace(configured))
            {
                configured = @"%USERPROFILE%\OneDrive\Desktop\OBLEBEX\Invoices";
            }
            // ExpandEnvironmentVariables replaces %USERPROFILE% and any other %VAR% in the
            // setting. GetFullPath turns a relative setting into an absolute path based on the
            // current directory.
            return Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(configured));
        }
    }
}
