/*
 * Holds one toll charge together with the car, lease and driver it was matched to, and classifies
 * the toll from its invoice and lease fields. Place joins the location parts for display.
 * IsWaiting and IsLeftOver compare the lease end with the date part of the given day. For an
 * uninvoiced toll on a lease with a positive rate, exactly one of them is true. Both are false
 * once InvoiceId is set, when there is no lease, or when the rate is zero or less.
 */
using System;
using System.Data.SqlClient;
using System.IO.Compression;

namespace OBLEBEX.Data
{
    /// <summary>One toll row with the car and lease it belongs to.</summary>
    internal sealed class Toll
    {
        public int TollId { get; set; }
        public string IpassNumber { get; set; }
        public string PlateNumber { get; set; }
        public DateTime TollDateTime { get; set; }
        public DateTime ChargeDateTime { get; set; }
        public decimal AmountCharged { get; set; }
        public string TypeOfToll { get; set; }
        public string TransactionId { get; set; }
        /// <summary>Toll location; combined with Direction by the Place property.</summary>
        public string Plaza { get; set; }
        public string Direction { get; set; }
        /// <summary>"Plaza (Direction)" when a direction exists, else just
        /// the Plaza.</summary>
        public string Place
        {
            get
            {
                // Null parts count as empty. For example, Plaza "Gate 4" with Direction "N" gives
                // "Gate 4 (N)", an empty Plaza gives just "N", and an empty Direction gives just
                // the Plaza.
                string plaza = (Plaza ?? "").Trim();
                string direction = (Direction ?? "").Trim();
                return direction.Length > 0
                    ? (plaza.Length > 0 ? plaza + " (" + direction + ")" : direction)
                    : plaza;
            }
        }
        public int? CarId { get; set; }
        public string CarText { get; set; }
        public int? LeaseId { get; set; }
        public string DriverName { get; set; }
        /// <summary>Lease rate and end date — drive the Waiting / LeftOver
        /// statuses.</summary>
        public decimal LeaseRate { get; set; }
        public DateTime? LeaseEnd { get; set; }
        public int? InvoiceId { get; set; }
        /// <summary>Awaiting assignment: not invoiced, but inside a rate-bearing
        /// lease that has not ended.</summary>
        public bool IsWaiting(DateTime today)
        {
            // A null LeaseEnd counts as still running, and a lease ending on today's date is still
            // waiting. Only the date of today matters, not its time.
            return InvoiceId == null && LeaseId != null && LeaseRate > 0
                && (LeaseEnd == null || LeaseEnd.Value >= today.Date);
        }

        /// <summary>Leftover: not invoiced and belonging to a rate-bearing
        /// lease whose end date has passed.</summary>
        public bool IsLeftOver(DateTime today)
        {
            // This becomes true from the day after LeaseEnd onward; a lease with a null LeaseEnd
            // is never leftover.
            return InvoiceId == null && LeaseId != null && LeaseRate > 0
                && LeaseEnd != null && LeaseEnd.Value < today.Date;
        }
    }
}
