/*
 * Stores and reads tolls and refund credits in SQL Server, and ties each toll to a car and a
 * lease. An import first adds rows through AddTolls or AddCredits. Both skip duplicates by the
 * agency's transaction id and run inside one transaction. Match then assigns cars and leases to
 * every toll not yet invoiced, and GetAll reads the result back joined to car, lease and driver.
 * The Plaza and Direction columns are optional: each call checks for them with HasPlace and builds
 * its SQL with or without them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Keeps only the connection string; every call opens its own connection and closes it before
    /// returning.
    /// </summary>
    internal sealed class TollRepository : ITollRepository
    {
        public const decimal DefaultWeeklyTollFee = 2.00m;

        private readonly string connectionString;

        /// <summary>
        /// A blank or whitespace-only string is refused here, before any query runs.
        /// </summary>
        public TollRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("A connection string is required.", "connectionString");

            this.connectionString = connectionString;
        }

        public List<Toll> GetAll()
        {
            var tolls = new List<Toll>();

            // Leases come from active and archived tables alike, so tolls on finished leases still
            // show their driver and rate. Every join is a left join, so a toll with no car, lease
            // or driver still appears. The driver name is trimmed after joining, so a missing
            // first or last name leaves no stray space. Newest crossings come first.
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(
                "SELECT t.TollId, t.IpassNumber, t.PlateNumber, t.TollDateTime, t.ChargeDateTime, " +
                "       t.AmountCharged, t.TypeOfToll, t.TransactionId, " +
                "       t.CarId, c.PlateNo, t.LeaseId, " +
                "       LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))), t.InvoiceId, " +
                "       ISNULL(l.LeaseRate, 0), " +
                "       {PLACE}, l.EndDate " +
                "FROM dbo.Tolls t " +
                "LEFT JOIN dbo.Cars c ON c.CarId = t.CarId " +
                "LEFT JOIN (SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.Leasing " +
                "           UNION ALL SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.LeasingArchive) l ON l.LeaseId = t.LeaseId " +
                "LEFT JOIN dbo.Drivers d ON d.DriverId = l.DriverId " +
                "ORDER BY t.TollDateTime DESC, t.ChargeDateTime DESC", connection))
            {
                connection.Open();
                // The swap happens after Open because HasPlace needs the open connection, and
                // before ExecuteReader so its query runs while no reader is open. Without the
                // columns two NULLs are selected, so the reader's positions stay the same either
                // way.
                command.CommandText = command.CommandText.Replace("{PLACE}", HasPlace(connection) ? "t.Plaza, t.Direction" : "NULL, NULL");

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Text columns come back trimmed and empty instead of null; LeaseRate
                        // needs no null check because the query puts 0 for a missing lease.
                        tolls.Add(new Toll
                        {
                            TollId = reader.GetInt32(0),
                            IpassNumber = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim(),
                            PlateNumber = reader.IsDBNull(2) ? "" : reader.GetString(2).Trim(),
                            TollDateTime = reader.GetDateTime(3),
                            ChargeDateTime = reader.GetDateTime(4),
                            AmountCharged = reader.GetDecimal(5),
                            TypeOfToll = reader.IsDBNull(6) ? "" : reader.GetString(6).Trim(),
                            TransactionId = reader.IsDBNull(7) ? "" : reader.GetString(7).Trim(),
                            CarId = reader.IsDBNull(8) ? (int?)null : reader.GetInt32(8),
                            CarText = reader.IsDBNull(9) ? "" : reader.GetString(9).Trim(),
                            LeaseId = reader.IsDBNull(10) ? (int?)null : reader.GetInt32(10),
                            DriverName = reader.IsDBNull(10) ? "" : reader.GetString(11),
                            InvoiceId = reader.IsDBNull(12) ? (int?)null : reader.GetInt32(12),
                            LeaseRate = reader.GetDecimal(13),
                            Plaza = reader.IsDBNull(14) ? "" : reader.GetString(14).Trim(),
                            Direction = reader.IsDBNull(15) ? "" : reader.GetString(15).Trim(),
                            LeaseEnd = reader.IsDBNull(16) ? (DateTime?)null : reader.GetDateTime(16)
                        });
                    }
                }
            }

            return tolls;
        }

        /// <summary>
        /// Returns only the number of newly inserted rows, so importing the same file twice returns
        /// 0 the second time.
        /// </summary>
        public int AddTolls(IEnumerable<Toll> tolls)
        {
            int inserted = 0;

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // If the fee already exists (maybe without its position, from an earlier, position-less file),
                // just fill in the position instead of adding a second copy.
                bool hasPlace = HasPlace(connection);
                // Each toll runs one batch. If its transaction id is already stored, nothing is
                // added. Otherwise the first stored toll without a transaction id that has the
                // same tag, plate, crossing time and amount takes this id. Only when neither
                // matches is a row inserted. The batch ends with SELECT 1 for an insert and SELECT
                // 0 otherwise.
                string insertSql =
                    hasPlace
                    ? "IF EXISTS (SELECT 1 FROM dbo.Tolls WHERE TransactionId = @Txn) " +
                      "BEGIN " +
                      "  UPDATE dbo.Tolls SET Plaza = @Plaza, Direction = @Direction WHERE TransactionId = @Txn AND Plaza IS NULL AND @Plaza IS NOT NULL; " +
                      "  SELECT 0 " +
                      "END " +
                      "ELSE BEGIN " +
                      "  UPDATE TOP (1) dbo.Tolls SET TransactionId = @Txn, Plaza = @Plaza, Direction = @Direction " +
                      "  WHERE TransactionId IS NULL AND ISNULL(IpassNumber, '') = @Tag AND ISNULL(PlateNumber, '') = @Plate " +
                      "    AND TollDateTime = @When AND AmountCharged = @Amount; " +
                      "  IF @@ROWCOUNT > 0 SELECT 0 ELSE BEGIN " +
                      "    INSERT INTO dbo.Tolls (IpassNumber, PlateNumber, TollDateTime, ChargeDateTime, AmountCharged, TypeOfToll, TransactionId, Plaza, Direction) " +
                      "    VALUES (@Tag, @Plate, @When, @Charged, @Amount, @Type, @Txn, @Plaza, @Direction); SELECT 1 END END"
                    : "IF EXISTS (SELECT 1 FROM dbo.Tolls WHERE TransactionId = @Txn) SELECT 0 " +
                      "ELSE BEGIN " +
                      "  UPDATE TOP (1) dbo.Tolls SET TransactionId = @Txn " +
                      "  WHERE TransactionId IS NULL AND ISNULL(IpassNumber, '') = @Tag AND ISNULL(PlateNumber, '') = @Plate " +
                      "    AND TollDateTime = @When AND AmountCharged = @Amount; " +
                      "  IF @@ROWCOUNT > 0 SELECT 0 ELSE BEGIN " +
                      "    INSERT INTO dbo.Tolls (IpassNumber, PlateNumber, TollDateTime, ChargeDateTime, AmountCharged, TypeOfToll, TransactionId) " +
                      "    VALUES (@Tag, @Plate, @When, @Charged, @Amount, @Type, @Txn); SELECT 1 END END";

                // An exception on any row leaves the block without Commit, so disposing the
                // transaction rolls back the whole file.
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (Toll toll in tolls)
                    {
                        using (var command = new SqlCommand(insertSql, connection, transaction))
                        {
                            // Blank positions go in as NULL, so the update never overwrites a
                            // stored position with nothing. Longer text is cut to the column
                            // sizes, 100 and 20 characters.
                            command.Parameters.Add("@Plaza", SqlDbType.NVarChar, 100).Value = string.IsNullOrWhiteSpace(toll.Plaza) ? (object)DBNull.Value : Cut(toll.Plaza.Trim(), 100);
                            command.Parameters.Add("@Direction", SqlDbType.NVarChar, 20).Value = string.IsNullOrWhiteSpace(toll.Direction) ? (object)DBNull.Value : Cut(toll.Direction.Trim(), 20);
                            // Tag and plate are sent as empty strings, not NULL, because the
                            // matching step compares them with ISNULL(column, '').
                            command.Parameters.Add("@Tag", SqlDbType.NVarChar, 50).Value = (toll.IpassNumber ?? "").Trim();
                            command.Parameters.Add("@Plate", SqlDbType.NVarChar, 50).Value = (toll.PlateNumber ?? "").Trim();
                            command.Parameters.Add("@When", SqlDbType.DateTime2).Value = toll.TollDateTime;
                            command.Parameters.Add("@Charged", SqlDbType.DateTime2).Value = toll.ChargeDateTime;
                            command.Parameters.Add("@Amount", SqlDbType.Decimal).Precision = 18;
                            command.Parameters["@Amount"].Scale = 2;
                            command.Parameters["@Amount"].Value = toll.AmountCharged;
                            command.Parameters.Add("@Type", SqlDbType.NVarChar, 40).Value = string.IsNullOrWhiteSpace(toll.TypeOfToll) ? (object)DBNull.Value : toll.TypeOfToll.Trim();
                            command.Parameters.Add("@Txn", SqlDbType.NVarChar, 40).Value = toll.TransactionId.Trim();

                            // ExecuteScalar returns the batch's final SELECT, 1 or 0, so the sum
                            // counts inserts only.
                            inserted += Convert.ToInt32(command.ExecuteScalar());
                        }
                    }

                    transaction.Commit();
                }
            }

            return inserted;
        }

        // Is the optional position column there?
        private static bool HasPlace(System.Data.SqlClient.SqlConnection connection)
        {
            // COL_LENGTH gives NULL for a missing column. Both columns must exist, so a table with
            // only one of them is treated as having neither.
            using (var command = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Tolls', 'Plaza') IS NULL OR COL_LENGTH('dbo.Tolls', 'Direction') IS NULL THEN 0 ELSE 1 END", connection))
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
        }

        private static string Cut(string text, int length)
        {
            return text.Length > length ? text.Substring(0, length) : text;
        }

        /// <summary>
        /// Two updates run in one batch. Cars come first because the lease match reads the CarId
        /// just written. Only tolls without an InvoiceId are touched, so invoiced tolls keep what
        /// they were billed under. A car matches on plate, ignoring spaces, hyphens and case. When
        /// the toll has no plate, it matches on the I-PASS tag, ignoring spaces. An active car
        /// wins, then the highest CarId. Through OUTER APPLY, a toll with no match is set to NULL
        /// rather than keeping its old car.
        /// </summary>
        public void Match()
        {
            // A lease matches when it is for the toll's car and the crossing date lies between its
            // start and end dates. A crossing before StartTime on the start day, or after
            // ReturnTime on the end day, is excluded. Leases with a recorded time on that boundary
            // day rank first, then the latest start. Example: lease A is returned at 10:00 and
            // lease B starts at 12:00 on the same day; a 14:00 toll fails A's return time and goes
            // to B. A toll without a car gets no lease.
            const string sql =
                "UPDATE t SET CarId = m.CarId " +
                "FROM dbo.Tolls t OUTER APPLY (SELECT TOP 1 c.CarId FROM dbo.Cars c " +
                "  WHERE (ISNULL(t.PlateNumber, '') <> '' AND UPPER(REPLACE(REPLACE(c.PlateNo, ' ', ''), '-', '')) = UPPER(REPLACE(REPLACE(t.PlateNumber, ' ', ''), '-', ''))) " +
                "     OR (ISNULL(t.PlateNumber, '') = '' AND ISNULL(t.IpassNumber, '') <> '' AND REPLACE(c.IpassTag, ' ', '') = REPLACE(t.IpassNumber, ' ', '')) " +
                "  ORDER BY c.Active DESC, c.CarId DESC) m WHERE t.InvoiceId IS NULL; " +
                // active and archived leases alike; prefer an end date on the same day over a start date
                "UPDATE t SET LeaseId = m.LeaseId " +
                "FROM dbo.Tolls t OUTER APPLY (SELECT TOP 1 l.LeaseId FROM (SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.Leasing " +
                "    UNION ALL SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.LeasingArchive) l " +
                "  WHERE l.CarId = t.CarId AND CAST(t.TollDateTime AS date) BETWEEN l.StartDate AND l.EndDate " +
                "    AND NOT (l.StartDate = CAST(t.TollDateTime AS date) AND l.StartTime IS NOT NULL AND CAST(t.TollDateTime AS time) < l.StartTime) " +
                "    AND NOT (l.EndDate = CAST(t.TollDateTime AS date) AND l.ReturnTime IS NOT NULL AND CAST(t.TollDateTime AS time) > l.ReturnTime) " +
                "  ORDER BY CASE WHEN (l.EndDate = CAST(t.TollDateTime AS date) AND l.ReturnTime IS NOT NULL) " +
                "                  OR (l.StartDate = CAST(t.TollDateTime AS date) AND l.StartTime IS NOT NULL) THEN 0 ELSE 1 END, " +
                "           l.StartDate DESC, l.LeaseId DESC) m WHERE t.InvoiceId IS NULL;";

            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        // Credits from the I-PASS exports.

        public List<TollCredit> GetCredits()
        {
            var credits = new List<TollCredit>();

            // The left join gives an AccountEntryId only while the linked entry still exists, so a
            // credit whose entry is gone reads as unbooked.
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(
                "SELECT t.CreditId, t.AccountNumber, t.CreditDateTime, t.Amount, t.CreditType, t.TransactionId, e.EntryId " +
                "FROM dbo.TollCredits t " +
                "LEFT JOIN dbo.AccountEntries e ON e.EntryId = t.AccountEntryId " +
                "ORDER BY t.CreditDateTime DESC, t.CreditId DESC", connection))
            {
                connection.Open();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        credits.Add(new TollCredit
                        {
                            CreditId = reader.GetInt32(0),
                            AccountNumber = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim(),
                            CreditDateTime = reader.GetDateTime(2),
                            Amount = reader.GetDecimal(3),
                            CreditType = reader.IsDBNull(4) ? "" : reader.GetString(4).Trim(),
                            TransactionId = reader.GetString(5).Trim(),
                            AccountEntryId = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6)
                        });
                    }
                }
            }

            return credits;
        }

        /// <summary>
        /// Credits are matched by transaction id alone and never take over an earlier row, unlike
        /// tolls. All rows share one transaction, so a failing row discards the whole batch.
        /// </summary>
        public int AddCredits(IEnumerable<TollCredit> credits)
        {
            int inserted = 0;

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    foreach (TollCredit credit in credits)
                    {
                        using (var command = new SqlCommand(
                            "IF NOT EXISTS (SELECT 1 FROM dbo.TollCredits WHERE TransactionId = @Txn) " +
                            "INSERT INTO dbo.TollCredits (AccountNumber, CreditDateTime, Amount, CreditType, TransactionId) " +
                            "VALUES (@Account, @When, @Amount, @Type, @Txn)", connection, transaction))
                        {
                            command.Parameters.Add("@Account", SqlDbType.NVarChar, 30).Value =
                                string.IsNullOrWhiteSpace(credit.AccountNumber) ? (object)DBNull.Value : credit.AccountNumber.Trim();
                            command.Parameters.Add("@When", SqlDbType.DateTime2).Value = credit.CreditDateTime;
                            command.Parameters.Add("@Amount", SqlDbType.Decimal).Precision = 18;
                            command.Parameters["@Amount"].Scale = 2;
                            command.Parameters["@Amount"].Value = credit.Amount;
                            command.Parameters.Add("@Type", SqlDbType.NVarChar, 60).Value =
                                string.IsNullOrWhiteSpace(credit.CreditType) ? (object)DBNull.Value : credit.CreditType.Trim();
                            command.Parameters.Add("@Txn", SqlDbType.NVarChar, 40).Value = credit.TransactionId.Trim();

                            // A skipped duplicate counts as zero.
                            inserted += command.ExecuteNonQuery() > 0 ? 1 : 0;
                        }
                    }

                    transaction.Commit();
                }
            }

            return inserted;
        }

        // Links a credit to the account entry it was booked as.
        public void SetCreditEntry(int creditId, int accountEntryId)
        {
            // An unknown creditId updates no row and raises no error.
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand("UPDATE dbo.TollCredits SET AccountEntryId = @Entry WHERE CreditId = @Id", connection))
            {
                command.Parameters.Add("@Entry", SqlDbType.Int).Value = accountEntryId;
                command.Parameters.Add("@Id", SqlDbType.Int).Value = creditId;

                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }

    // A credit from an I-PASS export.
    internal sealed class TollCredit
    {
        /// <summary>
        /// Set by the database; a credit built from a file keeps 0 until it is read back through
        /// GetCredits.
        /// </summary>
        public int CreditId { get; set; }
        public string AccountNumber { get; set; }
        public DateTime CreditDateTime { get; set; }
        public decimal Amount { get; set; }
        public string CreditType { get; set; }
        public string TransactionId { get; set; }
        /// <summary>
        /// Null while the credit is not booked, or when its entry no longer exists.
        /// </summary>
        public int? AccountEntryId { get; set; }
    }
}
