/*
 * Static helpers and two instance methods of the main form serve as predicates, selectors and row
 * notes for tolls, toll credits, categories, signed-lease grid rows and the invoice due-day
 * dialog. Each toll is sorted by a few checks: whether it has an invoice, is waiting for the next
 * invoice today, is left over from an ended lease, or lacks a car, lease or plaza. BillingNote
 * turns those same checks into the note shown in a grid row. For the due day, PreviewDueDayChange
 * asks Invoices for a plan, describes it and enables OK. ApplyDueDayChange then makes the change
 * for the weekday still selected.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using OBLEBEX.Data;
using OBLEBEX.Documents;

namespace OBLEBEX
{
    public partial class Form1 : Form
    {
        // ----- Dates ----- //

        private static string DayAndDate(DateTime d)
        {
            // Invariant culture keeps the abbreviated day name in English and the slashes fixed,
            // whatever the user's regional settings.
            return d.ToString("ddd MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        // ----- Tolls ----- //

        private static bool IsWaitingToday(Toll t)
        {
            // DateTime.Today is read on every call, so a list filtered before and after midnight
            // can differ.
            return t.IsWaiting(DateTime.Today);
        }

        private static bool IsLeftOverToday(Toll t)
        {
            return t.IsLeftOver(DateTime.Today);
        }

        /// <summary>
        /// Always true, so this filter keeps every toll.
        /// </summary>
        private static bool AnyToll(Toll t)
        {
            return true;
        }

        private static bool IsBilled(Toll t)
        {
            return t.InvoiceId.HasValue;
        }

        private static bool HasCarButNoLease(Toll t)
        {
            return t.CarId.HasValue && !t.LeaseId.HasValue;
        }

        private static bool HasNoCar(Toll t)
        {
            return !t.CarId.HasValue;
        }

        private static bool HasNoPlaza(Toll t)
        {
            return string.IsNullOrWhiteSpace(t.Plaza);
        }

        private static decimal ChargedOf(Toll t)
        {
            return t.AmountCharged;
        }

        private static string TransactionOf(Toll t)
        {
            return t.TransactionId;
        }

        private static bool IsNotBooked(TollCredit c)
        {
            return !c.AccountEntryId.HasValue;
        }

        private static decimal AmountOf(TollCredit c)
        {
            return c.Amount;
        }

        /// <summary>
        /// A toll that is not billed, not waiting for the next invoice and not left
        /// over from a lease that has ended.
        /// </summary>
        private static bool CantBill(Toll t, Func<Toll, bool> waits, Func<Toll, bool> leftOver)
        {
            // These are the same three checks BillingNote makes first, so every toll counted here
            // gets one of its later notes: no weekly rate, no lease that day, or no car for the
            // plate or tag.
            return !t.InvoiceId.HasValue && !waits(t) && !leftOver(t);
        }

        /// <summary>
        /// The billing state of a toll as shown in its grid row.
        /// </summary>
        private static string BillingNote(Toll t, Func<Toll, bool> waits, Func<Toll, bool> leftOver, CultureInfo us)
        {
            // Order matters: a billed toll shows its invoice even when it would also count as
            // waiting or left over.
            if (t.InvoiceId.HasValue)
            {
                return "Billed on INV-" + t.InvoiceId.Value.ToString();
            }
            if (waits(t))
            {
                return "Next invoice";
            }
            if (leftOver(t))
            {
                // This relies on leftOver being true only for tolls whose LeaseEnd has a value;
                // otherwise Value throws.
                return "Lease ended " + t.LeaseEnd.Value.ToString("d", us);
            }
            // Reached only when the toll has a lease but neither waits nor is left over.
            if (t.LeaseId.HasValue)
            {
                return "Lease " + t.LeaseId.Value.ToString() + " has no weekly rate";
            }
            if (t.CarId.HasValue)
            {
                return "No lease that day";
            }
            // PlateNumber must be non-null here. An empty plate leads to the I-PASS tag note.
            if (t.PlateNumber.Length != 0)
            {
                return "No car with this plate";
            }
            return "No car with this I-PASS tag";
        }

        private static void OpenIpassWebsite(object sender, EventArgs e)
        {
            string address = Form1.IpassWebsite();
            try
            {
                Process.Start(address);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                // Only these two exception types are caught and shown; any other exception
                // propagates to the caller.
                MessageBox.Show("The I-PASS website couldn't be opened:\r\n" + address + "\r\n\r\n" + ex.Message,
                    "Open I-PASS", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        // ----- Categories ----- //

        private static bool IsCategoryTypeP(Category c)
        {
            return c.CategoryType == 'P';
        }

        private static string SubCategoryName(SubCategory x)
        {
            return x.Name;
        }

        // ----- Signed leases ----- //

        private static SignedLeaseFound SignedLeaseOf(DataGridViewRow r)
        {
            // Gives null when the row's Tag is not a SignedLeaseFound.
            return r.Tag as SignedLeaseFound;
        }

        private static bool IsMarkedToSave(DataGridViewRow r)
        {
            object value = r.Cells["Save"].Value;
            // A null or non-bool cell value counts as not marked; only a boxed true does.
            return value is bool && (bool)value;
        }

        private static byte[] JpegOf(ScannedPage p)
        {
            return p.Jpeg;
        }

        // ----- Invoice due day ----- //

        private static bool IsOtherDueDay(InvoiceRecord inv, DayOfWeek d)
        {
            // True only for weekdays that differ from the weekday the invoice is now due on.
            return d != inv.DueDate.DayOfWeek;
        }

        /// <summary>
        /// Shows what moving the lease's due day to the picked weekday would do,
        /// and enables the OK button only when the change can be made.
        /// </summary>
        private void PreviewDueDayChange(InvoiceRecord inv, ComboBox dayBox, Label result, Button ok,
            Func<DateTime, string> date, CultureInfo us)
        {
            // Disabling first means every early return below leaves OK off.
            ok.Enabled = false;
            if (dayBox.SelectedItem == null)
            {
                return;
            }

            DueDayChange plan = null;
            string problem = null;
            try
            {
                // The cast assumes the combo box holds DayOfWeek values.
                plan = Invoices.PlanDueDayChange(inv.LeaseId, (DayOfWeek)dayBox.SelectedItem);
            }
            catch (InvalidOperationException ex)
            {
                problem = ex.Message;
            }
            catch (Exception ex) when (DataError.Is(ex))
            {
                // Data errors are recognised by DataError.Is. Any other exception escapes the
                // preview.
                problem = ex.Message;
            }

            // With no plan, the problem message is shown in red and OK stays disabled.
            if (plan == null)
            {
                result.ForeColor = System.Drawing.Color.FromArgb(183, 28, 28);
                result.Text = problem;
                return;
            }

            StringBuilder text = new StringBuilder();
            text.Append("The last invoice (due ").Append(date(plan.LastDue))
                .Append(") stays as it is: paid through ").Append(date(plan.LastBilledDay)).Append(".\r\n\r\n");
            text.Append("Next invoice due ").Append(date(plan.FirstNewDue))
                .Append(", for ").Append(date(plan.NewWeekStart)).Append(" - ").Append(date(plan.NewWeekEnd)).Append(":\r\n   ");
            text.Append(plan.WeeklyRate.ToString("C2", us)).Append(" weekly lease");
            // Zero or negative PaidDays means the whole weekly rate is due on the first new
            // invoice.
            if (plan.PaidDays <= 0)
            {
                text.Append(" (nothing of it paid yet)\r\n\r\n");
            }
            else
            {
                // PaidDays 1 prints "day" and any other count "days". Credit and FirstAmount come
                // from the plan as they are; nothing is computed here.
                text.Append("\r\n   - ").Append(plan.Credit.ToString("C2", us))
                    .Append(" already paid ")
                    .Append(plan.NewWeekStart.ToString("MM/dd", CultureInfo.InvariantCulture))
                    .Append(" - ")
                    .Append(plan.LastBilledDay.ToString("MM/dd", CultureInfo.InvariantCulture))
                    .Append(" (").Append(plan.PaidDays.ToString()).Append(plan.PaidDays == 1 ? " day" : " days").Append(")\r\n   = ")
                    .Append(plan.FirstAmount.ToString("C2", us)).Append("\r\n\r\n");
            }
            // C0 drops the cents, so a weekly rate of 349.60 reads "$350 a week".
            text.Append("Then ").Append(plan.WeeklyRate.ToString("C0", us))
                .Append(" a week, due every ").Append(plan.NewWeekday.ToString()).Append(".");

            result.ForeColor = System.Drawing.Color.FromArgb(35, 91, 150);
            result.Text = text.ToString();
            // OK is enabled only after a plan was built without error.
            ok.Enabled = true;
        }

        private DueDayChange ApplyDueDayChange(InvoiceRecord inv, ComboBox dayBox)
        {
            // The weekday is read from the box again, so the change uses whatever is selected when
            // OK is pressed.
            return Invoices.ChangeDueDay(inv.LeaseId, (DayOfWeek)dayBox.SelectedItem);
        }
    }
}
