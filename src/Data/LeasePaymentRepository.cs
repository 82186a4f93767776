/*
 * Builds the list of running leases, one per car, each with its weekly rate, the receipts paid
 * since the first due day, and the tolls and adjustments on weekly invoices already due. One
 * connection serves every query. It first probes for optional tables and columns through
 * InvoiceRepository, then splices either a real OUTER APPLY or a NULL placeholder into the main
 * query, so the column layout the reader expects never changes. Leases with a due anchor then get
 * the invoices billed before the anchor. Only after that does each record run Calculate for the
 * given day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    internal sealed class LeasePaymentRepository : ILeasePaymentRepository
    {
        private readonly string connectionString;

        public LeasePaymentRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Every active lease on <paramref name="today" /> with what has been paid and billed against it.
        /// </summary>
        public List<LeasePayment> RunningLeases(DateTime today)
        {
            List<LeasePayment> list = new List<LeasePayment>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Payments enter as account entries; a database without them still reports every lease as unpaid.
                bool entries;
                // OBJECT_ID is NULL when the table is missing, and the CASE yields an int either
                // way, so the cast on the scalar always holds.
                using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.AccountEntries') IS NULL THEN 0 ELSE 1 END", connection))
                    entries = (int)cmd.ExecuteScalar() == 1;

                // Sums receipts (type 'R') for the lease's driver from the lease's first due day,
                // on this car or on no car. OUTER APPLY keeps leases with no receipts; their NULL
                // totals become 0 in the main query and LastPaid stays null.
                string pay = entries
                    ? "OUTER APPLY (SELECT SUM(e.Amount) AS Paid, MAX(e.EntryDate) AS LastPaid FROM dbo.AccountEntries e " +
                          "WHERE e.EntryType = 'R' AND e.DriverId = l.DriverId AND e.EntryDate >= " + InvoiceRepository.FirstDueSql("l") + " " +
                            "AND (e.CarId = l.CarId OR e.CarId IS NULL)) p "
                    : "OUTER APPLY (SELECT CAST(NULL AS decimal(18, 2)) AS Paid, CAST(NULL AS date) AS LastPaid) p ";

                // The due-day expression for alias i is built once and reused by both billed
                // subqueries and by the pre-anchor invoice query, so all three judge an invoice as
                // due in the same way.
                string due = InvoiceRepository.DueSql(InvoiceRepository.HasDueOn(connection), "i");
                // Tolls billed on weekly invoices due by today.
                string billedTolls = InvoiceRepository.HasTollBilling(connection)
                    ? "OUTER APPLY (SELECT SUM(i.Tolls + i.TollFee" + (InvoiceRepository.HasNoDeductible(connection) ? " + i.NoDeductibleFee" : "") +
                          ") AS Billed FROM dbo.Invoices i WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W' AND " + due + " <= @Today) tb "
                    : "OUTER APPLY (SELECT CAST(NULL AS decimal(18, 2)) AS Billed) tb ";
                // The same probe decides whether l.DueAnchor is read. Without it, column 13 is a
                // NULL date and no lease takes the anchor path below.
                bool adjustments = InvoiceRepository.HasAdjustments(connection);
                string billedAdjustments = adjustments
                    ? "OUTER APPLY (SELECT SUM(a.Amount) AS Amount FROM dbo.InvoiceAdjustments a JOIN dbo.Invoices i ON i.InvoiceId = a.InvoiceId " +
                          "WHERE i.LeaseId = l.LeaseId AND i.Kind = 'W' AND " + due + " <= @Today) ad "
                    : "OUTER APPLY (SELECT CAST(NULL AS decimal(18, 2)) AS Amount) ad ";

                // Column order is fixed by the reader indexes below, and ORDER BY 3 sorts by the
                // trimmed driver name. The NOT EXISTS keeps, per car, only the lease that started
                // latest on or before today, with ties going to the higher LeaseId. If one car has
                // running leases starting on day 1 and day 10 and today is day 12, only the day 10
                // lease is returned.
                using (SqlCommand cmd = new SqlCommand(
                    "SELECT l.LeaseId, l.DriverId, LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))), l.CarId, " +
                        "LTRIM(RTRIM(ISNULL(c.PlateNo, '') + '  ' + ISNULL(c.[Year], '') + ' ' + ISNULL(c.Make, '') + ' ' + ISNULL(c.Model, ''))), " +
                        "ISNULL(l.LeaseRate, 0), l.StartDate, l.EndDate, ISNULL(p.Paid, 0), p.LastPaid, ISNULL(tb.Billed, 0), " + InvoiceRepository.FirstDueSql("l") + ", " +
                        "ISNULL(ad.Amount, 0), " + (adjustments ? "l.DueAnchor" : "CAST(NULL AS date)") + " " +
                        "FROM dbo.Leasing l JOIN dbo.Drivers d ON d.DriverId = l.DriverId LEFT JOIN dbo.Cars c ON c.CarId = l.CarId " +
                        pay + billedTolls + billedAdjustments +
                        "WHERE @Today BETWEEN l.StartDate AND l.EndDate " +
                          "AND NOT EXISTS (SELECT 1 FROM dbo.Leasing n WHERE n.CarId = l.CarId AND n.StartDate <= @Today " +
                                          "AND (n.StartDate > l.StartDate OR (n.StartDate = l.StartDate AND n.LeaseId > l.LeaseId))) " +
                        "ORDER BY 3, l.LeaseId", connection))
                {
                    cmd.Parameters.Add("@Today", SqlDbType.Date).Value = today.Date;
                    // Supplied for the SQL fragments taken from InvoiceRepository; an unset
                    // billing start is sent as DBNull.
                    cmd.Parameters.Add("@BillingFrom", SqlDbType.Date).Value = (object)InvoiceRepository.BillingFrom(connection) ?? DBNull.Value;
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns 8, 10 and 12 are wrapped in ISNULL in the query, so
                            // GetDecimal never meets NULL there; LastPayment and DueAnchor stay
                            // nullable.
                            LeasePayment payment = new LeasePayment
                            {
                                LeaseId = reader.GetInt32(0),
                                DriverId = reader.GetInt32(1),
                                DriverName = reader.GetString(2),
                                CarId = reader.GetInt32(3),
                                CarText = reader.IsDBNull(4) ? "" : reader.GetString(4),
                                WeeklyRate = reader.GetDecimal(5),
                                StartDate = reader.GetDateTime(6),
                                EndDate = reader.GetDateTime(7),
                                Paid = reader.GetDecimal(8),
                                LastPayment = reader.IsDBNull(9) ? (DateTime?)null : reader.GetDateTime(9),
                                TollsBilled = reader.GetDecimal(10),
                                FirstDue = reader.GetDateTime(11),
                                Adjustments = reader.GetDecimal(12),
                                DueAnchor = reader.IsDBNull(13) ? (DateTime?)null : reader.GetDateTime(13),
                            };
                            list.Add(payment);
                        }
                    }
                }

                // Only leases whose due day was moved need the invoices billed before the move.
                List<LeasePayment> changed = list.FindAll(delegate(LeasePayment x) { return x.DueAnchor.HasValue; });
                if (changed.Count > 0)
                {
                    Dictionary<int, LeasePayment> byLease = new Dictionary<int, LeasePayment>();
                    foreach (LeasePayment payment in changed) byLease[payment.LeaseId] = payment;
                    // Reads pre-anchor weekly invoices for every anchored lease in the database;
                    // the dictionary drops leases not in this list. Rows come ordered by lease,
                    // then WeekStart, so each BilledBeforeChange list ends up in week order. Rent
                    // falls back to the invoice's WeeklyRate.
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT i.LeaseId, " + due + ", ISNULL(i.Rent, i.WeeklyRate) FROM dbo.Invoices i JOIN dbo.Leasing l ON l.LeaseId = i.LeaseId " +
                        "WHERE l.DueAnchor IS NOT NULL AND i.Kind = 'W' AND " + due + " < l.DueAnchor AND " + due + " >= " + InvoiceRepository.FirstDueSql("l") + " ORDER BY i.LeaseId, i.WeekStart", connection))
                    {
                        // A new command needs its own parameters, and this query uses no @Today.
                        cmd.Parameters.Add("@BillingFrom", SqlDbType.Date).Value = (object)InvoiceRepository.BillingFrom(connection) ?? DBNull.Value;
                        using (SqlDataReader reader = cmd.ExecuteReader())
                            while (reader.Read())
                                if (byLease.TryGetValue(reader.GetInt32(0), out LeasePayment payment))
                                    payment.BilledBeforeChange.Add(new KeyValuePair<DateTime, decimal>(reader.GetDateTime(1), reader.GetDecimal(2)));
                    }
                }

                // Calculate runs last, after BilledBeforeChange is filled, so it sees the invoices
                // billed before the change.
                foreach (LeasePayment payment in list) payment.Calculate(today);
            }
            return list;
        }
    }
}
