/*
 * Reads and writes ledger rows in dbo.AccountEntries, each flagged 'P' or 'R', and answers two
 * lookups, one against dbo.Leasing and one against past receivables. Every public method opens its
 * own connection through Open and disposes it, with its command, before returning. The repository
 * keeps no state except the connection string, so its methods can be called in any order. Text on
 * the way in passes through TextOrNull, which trims it and caps it at the declared parameter
 * sizes. Text on the way out passes through Text, which turns SQL NULL into an empty string. Add
 * and Update bind the same parameter set, so a change to a column must be made in both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    /// <summary>SQL Server CRUD for the Accounts ledger (dbo.AccountEntries).</summary>
    internal sealed class AccountRepository : IAccountRepository
    {
        /// <summary>
        /// Each cap is used twice, once as the declared NVarChar size and once as the TextOrNull
        /// cut-off, so the two always agree.
        /// </summary>
        public const int MethodMaxLength = 30;
        public const int ReferenceMaxLength = 100;
        public const int NotesMaxLength = 500;

        private readonly string connectionString;

        public AccountRepository(string connectionString)
        {
            // Null, empty and whitespace-only strings are rejected here, so Open is never handed a
            // blank connection string.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("A connection string is required.", nameof(connectionString));
            }
            this.connectionString = connectionString;
        }

        /// <summary>Adds an entry; returns the new EntryId.</summary>
        public int Add(AccountEntry entry)
        {
            // OUTPUT INSERTED.EntryId returns the id the database assigned in the same round trip,
            // and ExecuteScalar reads it below.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                @"INSERT INTO dbo.AccountEntries
                     (EntryType, EntryDate, PartyId, DriverId, CarId,
                      CategoryId, SubCategoryId, Amount,
                      PaymentMethod, Reference, Notes)
                  OUTPUT INSERTED.EntryId
                  VALUES (@Type, @Date, @PartyId, @DriverId, @CarId,
                          @CategoryId, @SubCategoryId, @Amount,
                          @Method, @Reference, @Notes)",
                connection))
            {
                SqlParameterCollection parameters = command.Parameters;
                parameters.Add("@Type", SqlDbType.Char, 1).Value = entry.EntryType.ToString();
                // Only the day is stored because .Date drops any time of day, which matches the
                // date-only bounds that GetEntries and Totals compare against.
                parameters.Add("@Date", SqlDbType.Date).Value = entry.EntryDate.Date;
                // Null party, driver, car and sub-category ids become DBNull, so those columns are
                // stored empty. CategoryId is never mapped to DBNull, so every entry is written
                // with a category.
                parameters.Add("@PartyId", SqlDbType.Int).Value = (object)entry.PartyId ?? DBNull.Value;
                parameters.Add("@DriverId", SqlDbType.Int).Value = (object)entry.DriverId ?? DBNull.Value;
                parameters.Add("@CarId", SqlDbType.Int).Value = (object)entry.CarId ?? DBNull.Value;
                parameters.Add("@CategoryId", SqlDbType.Int).Value = (object)entry.CategoryId;
                parameters.Add("@SubCategoryId", SqlDbType.Int).Value = (object)entry.SubCategoryId ?? DBNull.Value;
                // The amount is sent as decimal(18,2), and Update declares it the same way.
                SqlParameter amount = parameters.Add("@Amount", SqlDbType.Decimal);
                amount.Precision = 18;
                amount.Scale = 2;
                amount.Value = (object)entry.Amount;
                // Blank text is stored as NULL and longer text is cut, so a 40-character payment
                // method keeps its first 30 characters.
                parameters.Add("@Method", SqlDbType.NVarChar, MethodMaxLength).Value =
                    TextOrNull(entry.PaymentMethod, MethodMaxLength);
                parameters.Add("@Reference", SqlDbType.NVarChar, ReferenceMaxLength).Value =
                    TextOrNull(entry.Reference, ReferenceMaxLength);
                parameters.Add("@Notes", SqlDbType.NVarChar, NotesMaxLength).Value =
                    TextOrNull(entry.Notes, NotesMaxLength);
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>All PAYABLE ('P') or RECEIVABLE ('R') entries dated from..to.</summary>
        public List<AccountEntry> GetEntries(char entryType, DateTime from, DateTime to)
        {
            List<AccountEntry> entries = new List<AccountEntry>();
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                @"SELECT e.EntryId, e.EntryType, e.EntryDate, e.DriverId,
                        pa.PartyName, e.CarId, e.CategoryId, e.SubCategoryId, e.Amount,
                        e.PaymentMethod, e.Reference, e.Notes,
                        LTRIM(RTRIM(ISNULL(d.FirstName,'') + ' ' + ISNULL(d.LastName,''))),
                        LTRIM(RTRIM(ISNULL(c.PlateNo,'') + '  ' + ISNULL(c.[Year],'') + ' '
                              + ISNULL(c.Make,'') + ' ' + ISNULL(c.Model,''))),
                        cat.CategoryName, sub.SubCategoryName, e.PartyId
                 FROM dbo.AccountEntries e
                 JOIN dbo.Categories cat ON cat.CategoryId = e.CategoryId
                 LEFT JOIN dbo.SubCategories sub ON sub.SubCategoryId = e.SubCategoryId
                 LEFT JOIN dbo.Parties pa ON pa.PartyId = e.PartyId
                 LEFT JOIN dbo.Drivers d ON d.DriverId = e.DriverId
                 LEFT JOIN dbo.Cars c ON c.CarId = e.CarId
                 WHERE e.EntryType = @Type AND e.EntryDate BETWEEN @From AND @To
                 ORDER BY e.EntryId DESC",
                connection))
            {
                // BETWEEN includes both ends, and both bounds are truncated to whole days, so
                // passing the same day as from and to returns that day's entries.
                command.Parameters.Add("@Type", SqlDbType.Char, 1).Value = entryType.ToString();
                command.Parameters.Add("@From", SqlDbType.Date).Value = from.Date;
                command.Parameters.Add("@To", SqlDbType.Date).Value = to.Date;
                // Columns are read by position, so their order in the SELECT must match the
                // indices below. PartyId was placed last, at index 16.
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(new AccountEntry
                        {
                            EntryId = reader.GetInt32(0),
                            EntryType = reader.GetString(1)[0],
                            EntryDate = reader.GetDateTime(2),
                            DriverId = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                            PartyName = Text(reader, 4),
                            CarId = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                            CategoryId = reader.GetInt32(6),
                            SubCategoryId = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7),
                            Amount = reader.GetDecimal(8),
                            PaymentMethod = Text(reader, 9),
                            Reference = Text(reader, 10),
                            Notes = Text(reader, 11),
                            DriverName = reader.IsDBNull(3) ? "" : Text(reader, 12),
                            CarText = reader.IsDBNull(5) ? "" : Text(reader, 13),
                            CategoryName = Text(reader, 14),
                            SubCategoryName = Text(reader, 15),
                            PartyId = reader.IsDBNull(16) ? (int?)null : reader.GetInt32(16)
                        });
                    }
                }
            }
            return entries;
        }

        /// <summary>Totals per category and subcategory for a period.</summary>
        public List<AccountTotal> Totals(DateTime from, DateTime to)
        {
            List<AccountTotal> totals = new List<AccountTotal>();
            // Rows with no sub-category are grouped under an empty name. Receivables ('R') sort
            // before every other type, then rows sort by category and sub-category name. Both
            // entry types are counted in one pass.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                @"SELECT e.EntryType, cat.CategoryName, ISNULL(sub.SubCategoryName, ''),
                        COUNT(*), SUM(e.Amount)
                 FROM dbo.AccountEntries e
                 JOIN dbo.Categories cat ON cat.CategoryId = e.CategoryId
                 LEFT JOIN dbo.SubCategories sub ON sub.SubCategoryId = e.SubCategoryId
                 WHERE e.EntryDate BETWEEN @From AND @To
                 GROUP BY e.EntryType, cat.CategoryName, sub.SubCategoryName
                 ORDER BY CASE e.EntryType WHEN 'R' THEN 0 ELSE 1 END,
                          cat.CategoryName, ISNULL(sub.SubCategoryName, '')",
                connection))
            {
                // These bounds work as in GetEntries. For example, three 'P' entries of 20, 30 and
                // 50 in one category without a sub-category produce a single row: 'P', that
                // category, '', 3, 100.
                command.Parameters.Add("@From", SqlDbType.Date).Value = from.Date;
                command.Parameters.Add("@To", SqlDbType.Date).Value = to.Date;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        totals.Add(new AccountTotal
                        {
                            EntryType = reader.GetString(0)[0],
                            CategoryName = reader.GetString(1),
                            SubCategoryName = reader.GetString(2),
                            Entries = reader.GetInt32(3),
                            Total = reader.GetDecimal(4)
                        });
                    }
                }
            }
            return totals;
        }

        /// <summary>The car a driver was leased for on a given date, preferring
        /// a lease still running on that day, else the most recently ended one;
        /// null when no lease started by then.</summary>
        public int? CarOfDriver(int driverId, DateTime day)
        {
            // Among candidate leases, StartDate and then LeaseId break ties. For day 10, a lease
            // ending on day 20 beats one that ended on day 5. If the only leases ended on days 5
            // and 8, the one ending on day 8 is returned.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                @"SELECT TOP 1 CarId FROM dbo.Leasing
                 WHERE DriverId = @DriverId AND StartDate <= @Day
                 ORDER BY CASE WHEN EndDate >= @Day THEN 0 ELSE 1 END,
                          CASE WHEN EndDate < @Day THEN EndDate END DESC,
                          StartDate DESC, LeaseId DESC",
                connection))
            {
                command.Parameters.Add("@DriverId", SqlDbType.Int).Value = driverId;
                command.Parameters.Add("@Day", SqlDbType.Date).Value = day.Date;
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the CarId value is
                // NULL; both produce a null result.
                return value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
            }
        }

        /// <summary>The payer from the driver's most recent RECEIVABLE entry;
        /// null when the driver has none yet.</summary>
        public int? LastPartyOfDriver(int driverId)
        {
            // Most recent means the highest EntryId, not the latest EntryDate. If that entry has
            // no PartyId, the result is null even when older entries name a payer.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                @"SELECT TOP 1 PartyId FROM dbo.AccountEntries
                 WHERE EntryType = @Type AND DriverId = @DriverId
                 ORDER BY EntryId DESC",
                connection))
            {
                command.Parameters.Add("@Type", SqlDbType.Char, 1).Value = 'R'.ToString();
                command.Parameters.Add("@DriverId", SqlDbType.Int).Value = driverId;
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? (int?)null : Convert.ToInt32(value);
            }
        }

        /// <summary>Updates an existing entry's date, amount, party, driver,
        /// car, category, sub-category and the payment details.</summary>
        public bool Update(AccountEntry entry)
        {
            // EntryType appears in the WHERE clause but not in SET, so this method never changes
            // an entry's type. An id paired with the wrong type updates nothing and returns false.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                @"UPDATE dbo.AccountEntries
                 SET EntryDate = @Date, PartyId = @PartyId, DriverId = @DriverId, CarId = @CarId,
                     CategoryId = @CategoryId, SubCategoryId = @SubCategoryId, Amount = @Amount,
                     PaymentMethod = @Method, Reference = @Reference, Notes = @Notes
                 WHERE EntryId = @Id AND EntryType = @Type",
                connection))
            {
                SqlParameterCollection parameters = command.Parameters;
                parameters.Add("@Id", SqlDbType.Int).Value = entry.EntryId;
                parameters.Add("@Type", SqlDbType.Char, 1).Value = entry.EntryType.ToString();
                // These parameters mirror Add: the same date truncation, DBNull mapping,
                // decimal(18,2) amount and text caps.
                parameters.Add("@Date", SqlDbType.Date).Value = entry.EntryDate.Date;
                parameters.Add("@PartyId", SqlDbType.Int).Value = (object)entry.PartyId ?? DBNull.Value;
                parameters.Add("@DriverId", SqlDbType.Int).Value = (object)entry.DriverId ?? DBNull.Value;
                parameters.Add("@CarId", SqlDbType.Int).Value = (object)entry.CarId ?? DBNull.Value;
                parameters.Add("@CategoryId", SqlDbType.Int).Value = (object)entry.CategoryId;
                parameters.Add("@SubCategoryId", SqlDbType.Int).Value = (object)entry.SubCategoryId ?? DBNull.Value;
                SqlParameter amount = parameters.Add("@Amount", SqlDbType.Decimal);
                amount.Precision = 18;
                amount.Scale = 2;
                amount.Value = (object)entry.Amount;
                parameters.Add("@Method", SqlDbType.NVarChar, MethodMaxLength).Value =
                    TextOrNull(entry.PaymentMethod, MethodMaxLength);
                parameters.Add("@Reference", SqlDbType.NVarChar, ReferenceMaxLength).Value =
                    TextOrNull(entry.Reference, ReferenceMaxLength);
                parameters.Add("@Notes", SqlDbType.NVarChar, NotesMaxLength).Value =
                    TextOrNull(entry.Notes, NotesMaxLength);
                // Returns false when no row has this id and type.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>Deletes the entry; true when a row was removed.</summary>
        public bool Delete(int entryId)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "DELETE FROM dbo.AccountEntries WHERE EntryId = @Id", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = entryId;
                // Returns false when no row has this id.
                return command.ExecuteNonQuery() > 0;
            }
        }

        private static object TextOrNull(string text, int maxLength)
        {
            // Null becomes empty and surrounding whitespace is removed before the length check. So
            // "   " is stored as NULL, " x " is stored as "x", and the cut counts only trimmed
            // characters.
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                return DBNull.Value;
            }
            return text.Length <= maxLength ? (object)text : text.Substring(0, maxLength);
        }

        private static string Text(SqlDataReader reader, int index)
        {
            // This is the reverse of TextOrNull: NULL reads as an empty string and values are
            // trimmed, so GetEntries never returns null text fields.
            return reader.IsDBNull(index) ? "" : reader.GetString(index).Trim();
        }

        private SqlConnection Open()
        {
            // The caller receives an already open connection and must dispose it; every method in
            // this class does so with using.
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
