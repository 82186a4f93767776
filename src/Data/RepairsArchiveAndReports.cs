/*
 * Reads and writes a car rental office's SQL Server data through ADO.NET: repairs joined to their
 * cars, live leases moved into and out of an archive table, and plain descriptions of printable
 * reports. Each data class holds only a connection string and opens a fresh connection for every
 * call, disposing it when the call ends, so no connection or transaction is shared between calls.
 * For the archive, a caller derives the cutoff day with Cutoff, can count what is due with
 * CountDue, and then moves those leases with ArchiveDue. Available reports whether the archive
 * table and the Company column used by LastAsked and SetLastAsked exist; every other archive query
 * names them and fails without them. The report runner binds its connection string and hands each
 * request straight to MasterReport.RunByName.
 */
using System;
using System.Windows.Forms;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Only RepairId, CarId, RepairDate, Mileage, Cost and Comments are ever written back. The car
    /// display fields below are read-only copies that Add and Update ignore.
    /// </summary>
    internal sealed class Repair
    {
        public int RepairId { get; set; }
        public int CarId { get; set; }
        public DateTime RepairDate { get; set; }
        /// <summary>
        /// Null means no reading. It is stored as SQL NULL and read back as null.
        /// </summary>
        public int? Mileage { get; set; }
        public decimal Cost { get; set; }
        public string Comments { get; set; }

        /// <summary>The car's plate number, for grids and print-outs; filled in by GetAll.</summary>
        public string PlateNo { get; set; }

        /// <summary>The car's make, for grids and print-outs; filled in by GetAll.</summary>
        public string Make { get; set; }

        /// <summary>The car's model, for grids and print-outs; filled in by GetAll.</summary>
        public string Model { get; set; }

        /// <summary>The car's model year, for grids and print-outs; filled in by GetAll.</summary>
        public string Year { get; set; }
    }

    /// <summary>
    /// Each public method opens its own connection, so the repository can be kept and reused
    /// without holding any database state.
    /// </summary>
    internal sealed class RepairRepository : IRepairRepository
    {
        /// <summary>Maximum comments length.</summary>
        public const int CommentsMaxLength = 1000;

        private readonly string connectionString;

        public RepairRepository(string connectionString)
        {
            // Null, empty and whitespace-only strings all fail here, so a missing setting shows up
            // when the repository is built rather than at the first query.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
        }

        /// <summary>All the repairs, the newest first, each with its car's plate number.</summary>
        public System.Collections.Generic.List<Repair> GetAll()
        {
            var list = new System.Collections.Generic.List<Repair>();
            // The LEFT JOIN keeps repairs whose car row is gone. ISNULL turns the missing car
            // values into empty strings, so the GetString calls on columns 6 to 8 never meet
            // DBNull.
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "SELECT r.RepairId, r.CarId, r.RepairDate, r.Mileage, r.Cost, r.Comments, " +
                "       ISNULL(c.PlateNo, ''), ISNULL(c.Make, ''), ISNULL(c.Model, ''), ISNULL(c.[Year], '') " +
                "FROM dbo.Repairs r LEFT JOIN dbo.Cars c ON c.CarId = r.CarId " +
                "ORDER BY r.RepairId DESC", connection))
            using (var reader = cmd.ExecuteReader())
            {
                // A NULL Comments column is read back as an empty string. AddValues writes an
                // empty string as NULL, so the value survives a read and a write unchanged.
                while (reader.Read())
                {
                    // Year is read through GetValue and Convert.ToString rather than GetString, so
                    // the read works whatever SQL type the column has.
                    list.Add(new Repair
                    {
                        RepairId = reader.GetInt32(0),
                        CarId = reader.GetInt32(1),
                        RepairDate = reader.GetDateTime(2),
                        Mileage = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                        Cost = reader.GetDecimal(4),
                        Comments = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        PlateNo = reader.GetString(6).Trim(),
                        Make = reader.GetString(7).Trim(),
                        Model = reader.GetString(8).Trim(),
                        Year = Convert.ToString(reader.GetValue(9)).Trim()
                    });
                }
            }
            return list;
        }

        /// <summary>Adds a repair and returns its new RepairId.</summary>
        public int Add(Repair repair)
        {
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "INSERT INTO dbo.Repairs (CarId, RepairDate, Mileage, Cost, Comments) " +
                "OUTPUT INSERTED.RepairId VALUES (@CarId, @Date, @Mileage, @Cost, @Comments)", connection))
            {
                AddValues(cmd, repair);
                // OUTPUT INSERTED.RepairId returns the new identity as the single row and column
                // of the result, which ExecuteScalar hands back for the cast to int.
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>Updates a repair. Returns false when the row no longer exists.</summary>
        public bool Update(Repair repair)
        {
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "UPDATE dbo.Repairs SET CarId = @CarId, RepairDate = @Date, Mileage = @Mileage, " +
                "Cost = @Cost, Comments = @Comments WHERE RepairId = @Id", connection))
            {
                AddValues(cmd, repair);
                // @Id is added after the shared values. SqlClient binds parameters by name, so
                // their order does not matter.
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = repair.RepairId;
                // ExecuteNonQuery returns the number of rows affected. It is 0 when the RepairId
                // matches no row, for example one deleted in the meantime.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>Deletes a repair. Returns false when the row no longer exists.</summary>
        public bool Delete(int repairId)
        {
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "DELETE FROM dbo.Repairs WHERE RepairId = @Id", connection))
            {
                cmd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = repairId;
                // Returns false for a zero count rather than throwing, the same way Update does.
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Shared by Add and Update, so both statements receive identical parameter names and
        /// identical normalisation of the values.
        /// </summary>
        private static void AddValues(System.Data.SqlClient.SqlCommand command, Repair repair)
        {
            var p = command.Parameters;
            p.Add("@CarId", System.Data.SqlDbType.Int).Value = repair.CarId;
            // The time of day is dropped, and the Date type stores only the day.
            p.Add("@Date", System.Data.SqlDbType.Date).Value = repair.RepairDate.Date;
            // A null int? boxes to null, so ?? sends DBNull. A mileage of 52000 is sent as that
            // number.
            p.Add("@Mileage", System.Data.SqlDbType.Int).Value = (object)repair.Mileage ?? System.DBNull.Value;
            var cost = p.Add("@Cost", System.Data.SqlDbType.Decimal);
            // The cost is sent typed as decimal(18,2).
            cost.Precision = 18;
            cost.Scale = 2;
            cost.Value = repair.Cost;
            // Comments are trimmed first and only then capped. A 1005-character comment keeps its
            // first 1000 characters, and a whitespace-only comment becomes NULL.
            var comments = (repair.Comments ?? "").Trim();
            if (comments.Length > CommentsMaxLength)
                comments = comments.Substring(0, CommentsMaxLength);
            p.Add("@Comments", System.Data.SqlDbType.NVarChar, CommentsMaxLength).Value =
                comments.Length == 0 ? (object)System.DBNull.Value : comments;
        }

        /// <summary>
        /// Returns an already open connection. The caller owns it and disposes it through its using
        /// block.
        /// </summary>
        private System.Data.SqlClient.SqlConnection Open()
        {
            var connection = new System.Data.SqlClient.SqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// A flattened display row. The driver and the car are held as ready-made text rather than as
    /// ids.
    /// </summary>
    internal sealed class ArchivedLease
    {
        public int LeaseId { get; set; }
        public string DriverText { get; set; }
        public string CarText { get; set; }
        public decimal LeaseRate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string StartMileage { get; set; }
        public DateTime ArchivedOn { get; set; }
    }

    internal sealed class LeaseArchive : ILeaseArchive
    {
        /// <summary>How many months after its end date a lease stays live before it is archived.</summary>
        public const int Months = 6;

        /// <summary>Every lease there is: the live ones and the archived ones. An archived lease keeps
        /// its own LeaseId, so the two tables never share an id.</summary>
        public const string AllLeases =
            "(SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.Leasing " +
            " UNION ALL " +
            " SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime FROM dbo.LeasingArchive)";

        /// <summary>How long a lease stays live, as shown to the user.</summary>
        public static readonly string AgeText = Months + " months";

        private readonly string connectionString;

        public LeaseArchive(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>A lease that ended before the cutoff is due for the archive.</summary>
        private const string DueWhere = "l.EndDate < @Cutoff";

        /// <summary>The cutoff day: six months before the given day.</summary>
        public static DateTime Cutoff(DateTime today)
        {
            // The time is dropped, so the cutoff is a midnight and the strict < keeps a lease that
            // ends on the cutoff day live. AddMonths clamps to the end of a shorter month, so from
            // the 31st it can land on the 30th or on the last day of February.
            return today.Date.AddMonths(-Months);
        }

        /// <summary>Whether the archive table is installed, and its last-asked column with it.</summary>
        public bool Available()
        {
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.LeasingArchive') IS NOT NULL " +
                "        AND COL_LENGTH('dbo.Company', 'LeaseArchiveAsked') IS NOT NULL THEN 1 ELSE 0 END",
                connection))
            {
                // OBJECT_ID returns NULL for a missing table and COL_LENGTH returns NULL for a
                // missing column. The result is 1 only when both are present.
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        /// <summary>The day the archive question was last asked, or null when it never was.</summary>
        public DateTime? LastAsked()
        {
            // Reads the lowest CompanyId row, the same row that SetLastAsked writes through
            // MIN(CompanyId). ExecuteScalar gives null when there is no Company row and DBNull
            // when the column was never set; both become null.
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "SELECT TOP 1 LeaseArchiveAsked FROM dbo.Company ORDER BY CompanyId", connection))
            {
                var value = cmd.ExecuteScalar();
                return value == null || value is DBNull ? (DateTime?)null : (DateTime)value;
            }
        }

        public void SetLastAsked(DateTime day)
        {
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "UPDATE dbo.Company SET LeaseArchiveAsked = @Day " +
                "WHERE CompanyId = (SELECT MIN(CompanyId) FROM dbo.Company)", connection))
            {
                // Only the day is stored. With no Company row the UPDATE matches nothing and
                // completes without error.
                cmd.Parameters.Add("@Day", System.Data.SqlDbType.Date).Value = day.Date;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>How many leases are due to go.</summary>
        public int CountDue(DateTime cutoff)
        {
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "SELECT COUNT(*) FROM dbo.Leasing l WHERE " + DueWhere, connection))
            {
                // The cutoff is passed as a day, so the comparison matches the one ArchiveDue
                // makes.
                cmd.Parameters.Add("@Cutoff", System.Data.SqlDbType.Date).Value = cutoff.Date;
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Copies every due lease into dbo.LeasingArchive and removes it from dbo.Leasing, in one
        /// transaction. Returns the number of leases removed.
        /// </summary>
        public int ArchiveDue(DateTime cutoff)
        {
            // Copy and delete share one transaction. If anything throws before Commit, disposing
            // the uncommitted transaction rolls both back. The column checks in AnchorColumn run
            // on the same connection and transaction, as SqlClient requires while a transaction is
            // pending. AnchorColumn is called twice, without and with the l. prefix, so the insert
            // list and the select list gain the same columns in the same order. NOT EXISTS skips
            // leases already in the archive, yet the DELETE still removes them from the live
            // table. @@ROWCOUNT therefore counts every row deleted: with 5 due and 1 already
            // archived, 4 rows are copied and 5 are returned.
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                // The due ids are captured first, under UPDLOCK, HOLDLOCK, so the copy and the delete
                // work on exactly the same leases.
                "SELECT l.LeaseId INTO #due FROM dbo.Leasing l WITH (UPDLOCK, HOLDLOCK) WHERE l.EndDate < @Cutoff; " +
                "INSERT INTO dbo.LeasingArchive (LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, " +
                    "DocumentPath, SignedDocumentPath, ArchivedOn, StartTime, ReturnTime" + AnchorColumn(connection, transaction, "") + ") " +
                "SELECT l.LeaseId, l.DriverId, l.CarId, l.LeaseRate, l.StartDate, l.EndDate, l.StartMileage, " +
                    "l.DocumentPath, l.SignedDocumentPath, GETDATE(), l.StartTime, l.ReturnTime" + AnchorColumn(connection, transaction, "l.") + " " +
                "FROM dbo.Leasing l JOIN #due d ON d.LeaseId = l.LeaseId " +
                "WHERE NOT EXISTS (SELECT 1 FROM dbo.LeasingArchive a WHERE a.LeaseId = l.LeaseId); " +
                "DELETE l FROM dbo.Leasing l JOIN #due d ON d.LeaseId = l.LeaseId; " +
                "SELECT @@ROWCOUNT;", connection, transaction))
            {
                cmd.Parameters.Add("@Cutoff", System.Data.SqlDbType.Date).Value = cutoff.Date;
                // The only result set the batch produces is the final SELECT @@ROWCOUNT, so
                // ExecuteScalar returns the delete count.
                var archived = Convert.ToInt32(cmd.ExecuteScalar());
                transaction.Commit();
                return archived;
            }
        }

        /// <summary>The DueAnchor column, when both tables have it, followed by the NoDeductibleFee
        /// column, when both tables have that.</summary>
        private static string AnchorColumn(System.Data.SqlClient.SqlConnection connection, System.Data.SqlClient.SqlTransaction transaction, string prefix)
        {
            // Each column is added independently, DueAnchor first and then NoDeductibleFee. With
            // the l. prefix the result is one of "", ", l.DueAnchor", ", l.NoDeductibleFee" or ",
            // l.DueAnchor, l.NoDeductibleFee". The CASE yields an int, which is why the direct
            // (int) cast holds.
            using (var check = new System.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Leasing', 'DueAnchor') IS NULL OR " +
                "COL_LENGTH('dbo.LeasingArchive', 'DueAnchor') IS NULL THEN 0 ELSE 1 END", connection, transaction))
            {
                return ((int)check.ExecuteScalar() == 1 ? ", " + prefix + "DueAnchor" : "") +
                       NoDeductibleColumn(connection, transaction, prefix);
            }
        }

        /// <summary>The NoDeductibleFee column, when both tables have it.</summary>
        private static string NoDeductibleColumn(System.Data.SqlClient.SqlConnection connection, System.Data.SqlClient.SqlTransaction transaction, string prefix)
        {
            using (var check = new System.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Leasing', 'NoDeductibleFee') IS NULL OR " +
                "COL_LENGTH('dbo.LeasingArchive', 'NoDeductibleFee') IS NULL THEN 0 ELSE 1 END", connection, transaction))
            {
                return (int)check.ExecuteScalar() == 1 ? ", " + prefix + "NoDeductibleFee" : "";
            }
        }

        /// <summary>Every lease archived, newest first.</summary>
        public System.Collections.Generic.List<ArchivedLease> GetAll()
        {
            var list = new System.Collections.Generic.List<ArchivedLease>();
            // The LEFT JOINs keep archived leases whose driver or car row has since been deleted.
            // Columns 14 and 15 come from the archive row itself, so the not-found text can still
            // show the stored id.
            using (var connection = Open())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                "SELECT a.LeaseId, a.LeaseRate, a.StartDate, a.EndDate, a.StartMileage, a.ArchivedOn, " +
                "       d.DriverId, d.FirstName, d.LastName, c.CarId, c.PlateNo, c.[Year], c.Make, c.Model, " +
                "       a.DriverId, a.CarId " +
                "FROM dbo.LeasingArchive a " +
                "LEFT JOIN dbo.Drivers d ON d.DriverId = a.DriverId " +
                "LEFT JOIN dbo.Cars c ON c.CarId = a.CarId " +
                "ORDER BY a.LeaseId DESC", connection))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The same displays as for a live lease, so an archived lease reads the same way.
                    var driver = new LeaseDriver { FirstName = Text(reader, 7), LastName = Text(reader, 8) };
                    // When the car row is missing, its columns read as empty strings through Text,
                    // but CarText then uses the not-found text instead.
                    var car = new LeaseCar
                    {
                        PlateNo = Text(reader, 10),
                        Year = Text(reader, 11),
                        Make = Text(reader, 12),
                        Model = Text(reader, 13),
                        Active = true
                    };
                    list.Add(new ArchivedLease
                    {
                        LeaseId = reader.GetInt32(0),
                        LeaseRate = reader.GetDecimal(1),
                        StartDate = reader.GetDateTime(2),
                        EndDate = reader.GetDateTime(3),
                        StartMileage = Text(reader, 4),
                        ArchivedOn = reader.GetDateTime(5),
                        // The driver or the car may have been deleted since.
                        DriverText = reader.IsDBNull(6) ? "(driver " + reader.GetInt32(14) + " not found)" : driver.FullName,
                        CarText = reader.IsDBNull(9) ? "(car " + reader.GetInt32(15) + " not found)" : car.ToString()
                    });
                }
            }
            return list;
        }

        /// <summary>Puts an archived lease back into the live table. False if it was not restored.</summary>
        public bool Restore(int leaseId)
        {
            // On the normal path, the INSERT selects the lease from the archive and the DELETE
            // removes it from there inside one transaction, so the lease is never in both tables
            // or in neither. SET IDENTITY_INSERT lets the original LeaseId go back into the live
            // table's identity column. @n is captured straight after the INSERT because the later
            // SET and DELETE overwrite @@ROWCOUNT. An id missing from the archive inserts 0 rows,
            // so the result is false and no table changes. When the id is already live, the first
            // branch returns 0, so the result is false even though the archive copy was deleted.
            // The AnchorColumn lists need no prefix here because each statement reads a single
            // table.
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            using (var cmd = new System.Data.SqlClient.SqlCommand(
                // A lease that is already in dbo.Leasing is only removed from the archive, so the
                // INSERT below never hits the dbo.Leasing primary key.
                "IF EXISTS (SELECT 1 FROM dbo.Leasing WHERE LeaseId = @LeaseId) " +
                "BEGIN DELETE FROM dbo.LeasingArchive WHERE LeaseId = @LeaseId; SELECT 0; RETURN; END; " +
                "SET IDENTITY_INSERT dbo.Leasing ON; " +
                "INSERT INTO dbo.Leasing (LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, DocumentPath, SignedDocumentPath, StartTime, ReturnTime" + AnchorColumn(connection, transaction, "") + ") " +
                "SELECT LeaseId, DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, DocumentPath, SignedDocumentPath, StartTime, ReturnTime" + AnchorColumn(connection, transaction, "") + " FROM dbo.LeasingArchive WHERE LeaseId = @LeaseId; " +
                "DECLARE @n int = @@ROWCOUNT; " +
                "SET IDENTITY_INSERT dbo.Leasing OFF; " +
                "DELETE FROM dbo.LeasingArchive WHERE LeaseId = @LeaseId; " +
                "SELECT @n;", connection, transaction))
            {
                cmd.Parameters.Add("@LeaseId", System.Data.SqlDbType.Int).Value = leaseId;
                // In either branch the first result set the batch produces is a single number, 0
                // or @n, so ExecuteScalar reads the right value.
                var restored = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                transaction.Commit();
                return restored;
            }
        }

        private System.Data.SqlClient.SqlConnection Open()
        {
            var connection = new System.Data.SqlClient.SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Gives NULL as an empty string, and any other value as its trimmed string form, whatever
        /// its SQL type.
        /// </summary>
        private static string Text(System.Data.SqlClient.SqlDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index)).Trim();
        }
    }

    /// <summary>
    /// One printable column. Label is what the user sees; Sql is what is selected.
    /// </summary>
    internal sealed class ReportField
    {
        public string Group { get; set; }
        public string Label { get; set; }
        public string Sql { get; set; }
        public ReportKind Kind { get; set; }

        /// <summary>
        /// Returns Label, so a list control bound to these objects shows the user's label rather
        /// than the SQL.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>One report source and the columns it offers.</summary>
    internal sealed class ReportSource
    {
        public string Name { get; set; }
        public string From { get; set; }
        public string Order { get; set; }

        /// <summary>The label shown for the report's date, and the column it filters on.</summary>
        public string DateLabel { get; set; }
        public string DateSql { get; set; }

        /// <summary>The label of the report's optional filter, and its predicate.
        /// Empty for a report that has none.</summary>
        public string OptionLabel { get; set; }
        public string OptionSql { get; set; }

        public System.Collections.Generic.List<ReportField> Fields { get; set; }

        /// <summary>
        /// Returns Name, which is also the key MasterReportRunner passes on as the source name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>Runs a master report, chosen by its source name.</summary>
    internal sealed class MasterReportRunner : IMasterReport
    {
        /// <summary>
        /// The only state held. It is bound here so callers of Run never handle a connection
        /// string.
        /// </summary>
        private readonly string connectionString;

        public MasterReportRunner(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public System.Data.DataTable Run(string sourceName, System.Collections.Generic.List<string> fieldKeys,
            DateTime? from, DateTime? to, bool option)
        {
            // Every argument goes through unchanged. This class adds nothing beyond supplying the
            // stored connection string.
            return MasterReport.RunByName(connectionString, sourceName, fieldKeys, from, to, option);
        }
    }
}
