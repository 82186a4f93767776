/*
 * Works out where a driver's weekly lease payments stand on a given day. The repository fills in
 * the lease, the amount paid, the tolls billed and the adjustments. Calculate then walks the
 * weekly due dates from Dues twice. The first pass totals what has fallen due, and the second
 * finds the first week the payments don't cover. From these it sets the balance, next due date,
 * days overdue and status, which StatusText turns into text.
 */
using System;
using System.Collections.Generic;

namespace OBLEBEX.Data
{
    internal sealed class LeasePayment
    {
        // The lease.
        public int LeaseId { get; set; }
        public int DriverId { get; set; }
        public string DriverName { get; set; }
        public int CarId { get; set; }
        public string CarText { get; set; }
        public decimal WeeklyRate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        // Filled in by the repository.
        public decimal Paid { get; set; }
        public DateTime? LastPayment { get; set; }
        public decimal TollsBilled { get; set; }
        public DateTime FirstDue { get; set; }

        // Charges or refunds made straight on the account; they count toward what is owed.
        public decimal Adjustments { get; set; }

        // When set, the weeks fall due from this date instead of from the start of the lease.
        public DateTime? DueAnchor { get; set; }

        public System.DayOfWeek DueWeekday => (DueAnchor ?? StartDate).DayOfWeek;

        // Everything below is worked out by Calculate() against the date it is given.
        public int WeeksDue { get; private set; }
        public decimal TotalDue { get; private set; }
        public decimal Balance { get; private set; }
        public DateTime? NextDue { get; private set; }
        public int DaysOverdue { get; private set; }
        public PaymentStatus Status { get; private set; }

        // The due dates, week after week, each with the amount owed for it.
        private IEnumerable<KeyValuePair<DateTime, decimal>> Dues()
        {
            // Without an anchor, the weeks start at the later of FirstDue and the lease start. The
            // sequence ends after 100000 weekly rows, which keeps it finite.
            DateTime next;
            if (DueAnchor != null)
            {
                // The weeks billed before the anchor keep their rate and due date; from the anchor on,
                // the current weekly rate applies.
                foreach (var row in BilledBeforeChange)
                    yield return row;
                next = DueAnchor.Value.Date;
            }
            else
                next = FirstDue > StartDate.Date ? FirstDue.Date : StartDate.Date;
            for (int week = 0; week < 100000; week++, next = next.AddDays(7))
                yield return new KeyValuePair<DateTime, decimal>(next, WeeklyRate);
        }

        /// <summary>
        /// Run it before reading the computed properties, and again when the inputs or the day
        /// change. Example: rate 300, first due on day 0, today day 10. Dues on days 0 and 7 give
        /// WeeksDue 2 and 600 billed. With tolls of 20 and 320 paid, TotalDue is 620 and Balance
        /// 300. Payments less tolls leave 300, which covers day 0 only. So NextDue is day 7,
        /// DaysOverdue is 3, and the text reads Due (3 days).
        /// </summary>
        public void Calculate(DateTime today)
        {
            today = today.Date;

            WeeksDue = 0;
            decimal billed = 0m;
            foreach (var due in Dues())
            {
                // The loop stops at the first due date after today, so the anchored rows must be
                // in date order and fall before the anchor.
                if (due.Key > today) break;
                WeeksDue++;
                billed += due.Value;
            }

            TotalDue = billed + TollsBilled + Adjustments;
            Balance = TotalDue - Paid;

            // TotalDue and Balance are still set above for a lease without a positive rate.
            if (WeeklyRate <= 0m)
            {
                Status = PaymentStatus.NoRate;
                NextDue = null;
                DaysOverdue = 0;
                return;
            }

            // What the payments cover once the tolls and adjustments are taken off.
            decimal paid = Paid - TollsBilled - Adjustments;
            NextDue = null;
            foreach (var due in Dues())
            {
                // Free weeks (rate zero) ride along: with nothing to pay they stay covered.
                if (due.Value > 0m && paid < due.Value)
                {
                    NextDue = due.Key;
                    break;
                }
                paid -= due.Value;
            }

            // Balance is the account's one figure; what is overdue shows from the undercovered week.
            DaysOverdue = (Balance > 0m && NextDue != null && NextDue.Value <= today) ? (int)(today - NextDue.Value).TotalDays : 0;
            // Under 7 days overdue is due this week, 7 to 13 is one week late, and 14 or more is
            // two or more weeks late.
            Status = Balance <= 0m ? PaymentStatus.PaidUp
                : DaysOverdue < 7 ? PaymentStatus.DueThisWeek
                : DaysOverdue < 14 ? PaymentStatus.OneWeekLate
                : PaymentStatus.TwoPlusWeeksLate;
        }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case PaymentStatus.PaidUp:           return Balance < 0m ? "Paid ahead" : "Paid up";
                    case PaymentStatus.DueThisWeek:      return DaysOverdue == 0 ? "Due today" : "Due (" + DaysOverdue + (DaysOverdue == 1 ? " day)" : " days)");
                    case PaymentStatus.OneWeekLate:      return "1 week late";
                    // Integer division gives whole weeks, so 20 days overdue reads as 2 weeks
                    // late.
                    case PaymentStatus.TwoPlusWeeksLate: return (DaysOverdue / 7) + " weeks late";
                    default:                             return "No weekly rate";
                }
            }
        }

        /// <summary>Weeks billed before the due anchor,
        /// with the rate and the due date each one was owed under.</summary>
        public List<KeyValuePair<DateTime, decimal>> BilledBeforeChange { get; set; } = new List<KeyValuePair<DateTime, decimal>>();
    }
}
