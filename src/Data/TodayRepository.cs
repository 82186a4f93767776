/*
 * Gathers the counts shown on the daily overview into one TodayWork object. Late drivers come from
 * LeasePaymentRepository.RunningLeases, so they follow the same payment rule as the unpaid list.
 * Free cars come from LeaseRepository, which is given the connection string rather than a
 * connection. Invoices and tolls are then counted over one connection opened afterwards, with each
 * optional feature probed through InvoiceRepository before its SQL is built.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    internal sealed class TodayWork
    {
        public int LateDrivers { get; set; }
        public decimal LateOwed { get; set; }

        public int InvoicesDue { get; set; }
        public int InvoicesToEmail { get; set; }

        public int TollsWaiting { get; set; }
        public decimal TollsAmount { get; set; }
        public DateTime? NewestToll { get; set; }

        public int FreeCars { get; set; }
        public int FreeCarsNoReason { get; set; }
        /// <summary>
        /// ActiveCars counts every active car; FreeCars and FreeCarsNoReason are counted only among
        /// those active cars.
        /// </summary>
        public int ActiveCars { get; set; }
    }

    internal sealed class TodayRepository : ITodayRepository
    {
        private readonly string connectionString;

        public TodayRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
        }

        // Must agree with the unpaid list, so the count and the list under it never disagree.
        public TodayWork Get(DateTime today)
        {
            // The time of day is dropped so every comparison and every SQL Date parameter works on
            // whole days.
            today = today.Date;
            TodayWork work = new TodayWork();

            foreach (LeasePayment payment in new LeasePaymentRepository(connectionString).RunningLeases(today))
                if (payment.Status == PaymentStatus.OneWeekLate || payment.Status == PaymentStatus.TwoPlusWeeksLate)
                {
                    work.LateDrivers++;
                    // LateOwed sums the Balance of late leases only; leases in any other status
                    // add nothing.
                    work.LateOwed += payment.Balance;
                }

            CountCars(work, today);

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                CountInvoices(connection, work, today);
                CountTolls(connection, work, today);
            }
            return work;
        }

        private void CountCars(TodayWork work, DateTime today)
        {
            LeaseRepository repository = new LeaseRepository(connectionString);
            System.Collections.Generic.Dictionary<int, CarLeaseStatus> statuses = repository.CarLeaseStatuses(today);
            foreach (LeaseCar car in repository.GetCars())
            {
                if (!car.Active) continue;
                work.ActiveCars++;
                CarLeaseStatus status;
                // A car counts as leased only when it has a status with both HasLease and Leased
                // set. A car missing from the dictionary counts as free, and because TryGetValue
                // then leaves status null, it also counts as having no reason.
                if (statuses.TryGetValue(car.CarId, out status) && status.HasLease && status.Leased) continue;
                work.FreeCars++;
                if (status == null || string.IsNullOrEmpty(status.IdleReason)) work.FreeCarsNoReason++;
            }
        }

        private static void CountInvoices(SqlConnection connection, TodayWork work, DateTime today)
        {
            bool dayed = InvoiceRepository.HasDueOn(connection);
            string due = InvoiceRepository.DueSql(dayed, "i");
            string anchored = InvoiceRepository.HasAdjustments(connection) ? "ISNULL(l.DueAnchor, l.StartDate)" : "l.StartDate";

            // Two result sets run in one batch. The first counts weekly invoices due today and how
            // many of them have not been emailed. The second counts leases whose invoice for today
            // has not been created. Such a lease has a rate above zero, a real span still running
            // at @Week, and today a whole number of weeks after its anchor. It also has no weekly
            // invoice due on or after today or covering a day past today. With the anchor on day 3
            // and today on day 17, DATEDIFF gives 14 and 14 % 7 = 0, so the lease counts.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT COUNT(*), COUNT(CASE WHEN i.EmailedAt IS NULL THEN 1 END) " +
                    "FROM dbo.Invoices i WHERE i.Kind = 'W' AND " + due + " = @Today; " +
                "SELECT COUNT(*) FROM dbo.Leasing l " +
                  "WHERE ISNULL(l.LeaseRate, 0) > 0 AND l.EndDate > l.StartDate AND l.EndDate >= @Week " +
                    "AND " + anchored + " <= @Today " +
                    "AND DATEDIFF(day, " + anchored + ", @Today) % 7 = 0 " +
                    "AND (@BillingFrom IS NULL OR @BillingFrom <= @Week) " +
                    "AND NOT EXISTS (SELECT 1 FROM dbo.Invoices i WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W' " +
                                    "AND (" + due + " >= @Today OR ISNULL(i.PeriodEnd, DATEADD(day, 6, i.WeekStart)) > @Today));", connection))
            {
                cmd.Parameters.Add("@Today", SqlDbType.Date).Value = today;
                // No due day stored: the week starts tomorrow.
                cmd.Parameters.Add("@Week", SqlDbType.Date).Value = dayed ? today : today.AddDays(1);
                cmd.Parameters.Add("@BillingFrom", SqlDbType.Date).Value = (object)InvoiceRepository.BillingFrom(connection) ?? DBNull.Value;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // A batch of COUNT queries always returns one row per set, so Read needs no
                    // check.
                    reader.Read();
                    work.InvoicesDue = reader.GetInt32(0);
                    work.InvoicesToEmail = reader.GetInt32(1);
                    reader.NextResult();
                    reader.Read();
                    work.InvoicesDue += reader.GetInt32(0);
                    // An invoice not yet created cannot have been emailed, so each missing invoice
                    // also counts as one to email.
                    work.InvoicesToEmail += reader.GetInt32(0);
                }
            }
        }

        // Skipped until toll billing has been installed.
        private static void CountTolls(SqlConnection connection, TodayWork work, DateTime today)
        {
            // On an install without toll billing, the three toll fields keep their defaults: zero,
            // zero and null.
            if (!InvoiceRepository.HasTollBilling(connection)) return;

            // Tolls not yet on an invoice, for leases with a rate that have not ended.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT COUNT(w.Amount), ISNULL(SUM(w.Amount), 0), MAX(t.TollDateTime) " +
                  "FROM dbo.Tolls t LEFT JOIN dbo.Leasing l ON l.LeaseId = t.LeaseId " +
                  "OUTER APPLY (SELECT t.AmountCharged AS Amount WHERE t.InvoiceId IS NULL AND l.LeaseRate > 0 AND l.EndDate >= @Today) w", connection))
            {
                cmd.Parameters.Add("@Today", SqlDbType.Date).Value = today;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    // COUNT(w.Amount) counts only the tolls the apply matched: uninvoiced, with a
                    // non-null charge, on a lease with a positive rate that has not ended. A toll
                    // with no lease fails the LeaseRate test. MAX reads t outside the apply, so
                    // NewestToll is the newest date over all toll rows.
                    work.TollsWaiting = reader.GetInt32(0);
                    work.TollsAmount = reader.GetDecimal(1);
                    work.NewestToll = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2);
                }
            }
        }
    }
}
