/*
 * Reads and writes cars, drivers and leases through ADO.NET. Each public call opens its own
 * SqlConnection through Open and closes it when the call returns. Many queries first test whether
 * an optional column or table exists, using COL_LENGTH, OBJECT_ID or the InvoiceRepository checks.
 * They then either select a typed NULL in its place or run the dependent statement through
 * sp_executesql, so the same code runs on databases with or without those columns. Add, Update and
 * SetDates pass the proposed car and dates through CheckCarIsFree before writing; Update and
 * SetDates go through SavedCarAndDates and CheckEdit first. An overlapping booking throws
 * InvalidOperationException with a message meant for the user. Add and Delete run their several
 * statements inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Holds only the connection string, so calls need no setup order beyond construction, and each
    /// one works on a connection of its own.
    /// </summary>
    internal sealed class LeaseRepository : ILeaseRepository
    {
        /// <summary>
        /// Size given to the NVARCHAR parameter for mileage, used both for the lease's StartMileage
        /// and for the car's Mileage copy that Add writes.
        /// </summary>
        public const int MileageMaxLength = 30;

        private readonly string connectionString;

        public LeaseRepository(string connectionString)
        {
            // A blank string is refused here, so the failure shows at construction rather than at
            // the first Open.
            if (string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Returns every car, with active ones first (Active DESC sorts 1 before 0 and puts a NULL
        /// Active last), then by plate and id.
        /// </summary>
        public List<LeaseCar> GetCars()
        {
            List<LeaseCar> cars = new List<LeaseCar>();
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("SELECT CarId, PlateNo, [Year], Make, Model, Mileage, VinNo, Color, Active FROM dbo.Cars ORDER BY Active DESC, PlateNo, CarId", connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                // Text runs each column through Convert.ToString, so a numeric Year or Mileage
                // column still arrives as a string, and NULL arrives as null.
                while (reader.Read())
                {
                    // Active is treated as true when it is null.
                    cars.Add(new LeaseCar
                    {
                        CarId = reader.GetInt32(0),
                        PlateNo = Text(reader, 1),
                        Year = Text(reader, 2),
                        Make = Text(reader, 3),
                        Model = Text(reader, 4),
                        Mileage = Text(reader, 5),
                        VinNo = Text(reader, 6),
                        Color = Text(reader, 7),
                        Active = reader.IsDBNull(8) || reader.GetBoolean(8)
                    });
                }
            }
            return cars;
        }

        /// <summary>
        /// Drivers are ordered by first name, then last name, then id.
        /// </summary>
        public List<LeaseDriver> GetDrivers()
        {
            List<LeaseDriver> drivers = new List<LeaseDriver>();
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("SELECT DriverId, FirstName, LastName, DriversLicenseNo, Address, City, State, ZipCode, Phone, EmailAddress, Active FROM dbo.Drivers ORDER BY FirstName, LastName, DriverId", connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Unlike cars, a driver with a NULL Active is read as inactive.
                    drivers.Add(new LeaseDriver
                    {
                        DriverId = reader.GetInt32(0),
                        FirstName = Text(reader, 1),
                        LastName = Text(reader, 2),
                        LicenseNo = Text(reader, 3),
                        Address = Text(reader, 4),
                        City = Text(reader, 5),
                        State = Text(reader, 6),
                        ZipCode = Text(reader, 7),
                        Phone = Text(reader, 8),
                        Email = Text(reader, 9),
                        Active = !reader.IsDBNull(10) && reader.GetBoolean(10)
                    });
                }
            }
            return drivers;
        }

        /// <summary>
        /// Lists every lease, newest id first. It uses LEFT JOINs, so a lease whose driver or car
        /// row is missing still appears, with placeholder text instead of the name.
        /// </summary>
        public List<LeaseListRow> GetLeases()
        {
            List<LeaseListRow> leases = new List<LeaseListRow>();
            // DueAnchor and NoDeductibleFee are selected only when the InvoiceRepository checks
            // report them present. Otherwise a typed NULL stands in, which keeps the column count
            // and the positions 20 and 21 fixed for the reader.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                       "SELECT l.LeaseId, l.CarId, l.DriverId, l.LeaseRate, l.StartDate, l.EndDate, l.StartMileage, " +
                       "d.FirstName, d.LastName, c.PlateNo, c.[Year], c.Make, c.Model, d.DriverId, c.CarId, l.DocumentPath, c.Active, " +
                       "l.SignedDocumentPath, l.StartTime, l.ReturnTime, " +
                           (InvoiceRepository.HasAdjustments(connection, null) ? "l.DueAnchor, " : "CAST(NULL AS date), ") +
                           (InvoiceRepository.HasNoDeductible(connection, null) ? "l.NoDeductibleFee " : "CAST(NULL AS decimal(18, 2)) ") +
                       "FROM dbo.Leasing l " +
                       "LEFT JOIN dbo.Drivers d ON d.DriverId = l.DriverId " +
                       "LEFT JOIN dbo.Cars c ON c.CarId = l.CarId " +
                       "ORDER BY l.LeaseId DESC", connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                // ReadLease takes positions 0 to 6 and the rest are read by index below, so the
                // SELECT list and these indexes must change together.
                while (reader.Read())
                {
                    Lease lease = ReadLease(reader);
                    lease.DueAnchor = reader.IsDBNull(20) ? (DateTime?)null : reader.GetDateTime(20);
                    lease.NoDeductibleFee = reader.IsDBNull(21) ? (decimal?)null : reader.GetDecimal(21);
                    lease.DocumentPath = Text(reader, 15);
                    lease.SignedDocumentPath = Text(reader, 17);
                    // StartTime is at position 18 and ReturnTime at 19, next to each other as
                    // ReadTimes expects.
                    ReadTimes(reader, 18, lease);
                    // These objects are built only to reuse the FullName and ToString text of the
                    // driver and car for the list row.
                    LeaseDriver driver = new LeaseDriver { FirstName = Text(reader, 7), LastName = Text(reader, 8) };
                    LeaseCar car = new LeaseCar { PlateNo = Text(reader, 9), Year = Text(reader, 10), Make = Text(reader, 11), Model = Text(reader, 12), Active = reader.IsDBNull(16) || reader.GetBoolean(16) };
                    // d.DriverId (13) and c.CarId (14) are NULL only when the join found no row,
                    // which is how a dangling reference is detected. For example, a lease with
                    // CarId 7 and no car 7 shows "(car 7 not found)".
                    leases.Add(new LeaseListRow
                    {
                        Lease = lease,
                        DriverText = reader.IsDBNull(13) ? "(driver " + lease.DriverId + " not found)" : driver.FullName,
                        CarText = reader.IsDBNull(14) ? "(car " + lease.CarId + " not found)" : car.ToString()
                    });
                }
            }
            return leases;
        }

        /// <summary>
        /// Builds one status per car, keyed by CarId, from the car's most recent lease that has
        /// started on or before today. A car with no such lease still gets an entry, with HasLease
        /// false.
        /// </summary>
        public Dictionary<int, CarLeaseStatus> CarLeaseStatuses(DateTime today)
        {
            Dictionary<int, CarLeaseStatus> statuses = new Dictionary<int, CarLeaseStatus>();
            using (SqlConnection connection = Open())
            {
                // The idle annotation is only read when its columns exist, and only shown when it
                // was set after the car's latest lease started.
                bool columnExists;
                // COL_LENGTH gives NULL for a missing column, so the CASE yields exactly 0 or 1,
                // and the cast of the scalar to int holds.
                using (SqlCommand check = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Cars', 'IdleSetOn') IS NULL THEN 0 ELSE 1 END", connection))
                {
                    columnExists = (int)check.ExecuteScalar() == 1;
                }
                // The test is >=, so an annotation written on the day the lease started still
                // shows. When the car has no started lease, x.StartDate is NULL and ISNULL puts an
                // early date in its place, so any written annotation shows.
                string reasonColumns = columnExists
                    ? "CASE WHEN c.IdleSetOn >= ISNULL(x.StartDate, '19000101') THEN c.IdleReason END, " +
                      "CASE WHEN c.IdleSetOn >= ISNULL(x.StartDate, '19000101') THEN c.IdleNote END, " +
                      "CASE WHEN c.IdleSetOn >= ISNULL(x.StartDate, '19000101') THEN c.IdleSince END "
                    : "CAST(NULL AS nvarchar(40)), CAST(NULL AS nvarchar(200)), CAST(NULL AS date) ";
                // For each car, OUTER APPLY picks the one lease with the latest StartDate not
                // after @Today, taking the higher LeaseId on a tie; a lease that starts in the
                // future is ignored. Trimming the joined name removes the stray space left when
                // the first or last name is missing.
                using (SqlCommand command = new SqlCommand(
                           "SELECT c.CarId, x.LeaseId, x.EndDate, LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))), " +
                           reasonColumns +
                           "FROM dbo.Cars c " +
                           "OUTER APPLY (SELECT TOP 1 l.LeaseId, l.StartDate, l.EndDate, l.DriverId FROM dbo.Leasing l WHERE l.CarId = c.CarId AND l.StartDate <= @Today " +
                                        "ORDER BY l.StartDate DESC, l.LeaseId DESC) x " +
                           "LEFT JOIN dbo.Drivers d ON d.DriverId = x.DriverId", connection))
                {
                    command.Parameters.Add("@Today", SqlDbType.Date).Value = today.Date;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Leased means the latest started lease ends after today, so a lease
                            // ending today no longer counts. For example, with today the 10th, a
                            // lease ending the 10th gives Leased false and LastEnd the 10th, while
                            // one ending the 11th gives Leased true.
                            statuses[reader.GetInt32(0)] = new CarLeaseStatus
                            {
                                HasLease = !reader.IsDBNull(1),
                                Leased = !reader.IsDBNull(1) && reader.GetDateTime(2) > today.Date,
                                LastEnd = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2),
                                Driver = reader.IsDBNull(3) ? "" : reader.GetString(3),
                                IdleReason = reader.IsDBNull(4) ? "" : reader.GetString(4),
                                IdleNote = reader.IsDBNull(5) ? "" : reader.GetString(5),
                                IdleSince = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6)
                            };
                        }
                    }
                }
            }
            return statuses;
        }

        /// <summary>
        /// Probes the same IdleSetOn column that CarLeaseStatuses and GetInactiveCars check.
        /// SetIdleReason names these columns in its UPDATE without such a check.
        /// </summary>
        public bool HasIdleReasons()
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Cars', 'IdleSetOn') IS NULL THEN 0 ELSE 1 END", connection))
            {
                return (int)command.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Returns true when a car row with that id was updated.
        /// </summary>
        public bool SetCarActive(int carId, bool active)
        {
            // @was is read before the UPDATE, so the later test sees the old value. @@ROWCOUNT is
            // saved straight after the UPDATE because later statements reset it. A car whose
            // Active was NULL keeps its idle fields, since @was = 0 is not true for NULL.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                       "DECLARE @was bit = (SELECT Active FROM dbo.Cars WHERE CarId = @CarId); " +
                       "UPDATE dbo.Cars SET Active = @Active WHERE CarId = @CarId; DECLARE @n int = @@ROWCOUNT; " +
                       // A car that is made active again loses its idle annotation - guarded,
                       // because the columns only exist once the SQL has been run.
                       "IF @Active = 1 AND @was = 0 AND COL_LENGTH('dbo.Cars', 'IdleReason') IS NOT NULL " +
                       "  EXEC sp_executesql N'UPDATE dbo.Cars SET IdleReason = NULL, IdleNote = NULL, IdleSince = NULL, IdleSetOn = NULL " +
                       "                       WHERE CarId = @id', N'@id int', @CarId; " +
                       "SELECT @n;", connection))
            {
                command.Parameters.Add("@Active", SqlDbType.Bit).Value = active;
                command.Parameters.Add("@CarId", SqlDbType.Int).Value = carId;
                // SELECT @n returns the UPDATE's row count, so an unknown carId gives false.
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Lists only cars whose Active is exactly 0; NULL is left out, in line with GetCars
        /// reading NULL as active. Each row carries its idle annotation, unfiltered by IdleSetOn,
        /// and the end date and driver of the car's latest lease by StartDate, even one that has
        /// not started yet.
        /// </summary>
        public List<InactiveCar> GetInactiveCars()
        {
            List<InactiveCar> cars = new List<InactiveCar>();
            using (SqlConnection connection = Open())
            {
                // The columns only exist once the SQL has been run.
                bool reasonColumns;
                // Same existence probe as in CarLeaseStatuses; it decides whether the real
                // annotation columns or NULLs fill positions 5 to 7.
                using (SqlCommand check = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Cars', 'IdleSetOn') IS NULL THEN 0 ELSE 1 END", connection))
                {
                    reasonColumns = (int)check.ExecuteScalar() == 1;
                }
                // Without the annotation columns, the three NULLs keep EndDate at position 8 and
                // the driver name at 9, so the reads below need no branch.
                using (SqlCommand command = new SqlCommand(
                           "SELECT c.CarId, c.PlateNo, c.[Year], c.Make, c.Model, " +
                           (reasonColumns ? "c.IdleReason, c.IdleNote, c.IdleSince, " : "NULL, NULL, NULL, ") +
                           "x.EndDate, LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))) " +
                           "FROM dbo.Cars c " +
                           "OUTER APPLY (SELECT TOP 1 l.EndDate, l.DriverId FROM dbo.Leasing l WHERE l.CarId = c.CarId ORDER BY l.StartDate DESC, l.LeaseId DESC) x " +
                           "LEFT JOIN dbo.Drivers d ON d.DriverId = x.DriverId " +
                           "WHERE c.Active = 0 ORDER BY c.PlateNo, c.CarId", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The LeaseCar is built only to get its Description text for the row.
                        LeaseCar car = new LeaseCar
                        {
                            CarId = reader.GetInt32(0),
                            PlateNo = Text(reader, 1),
                            Year = Text(reader, 2),
                            Make = Text(reader, 3),
                            Model = Text(reader, 4),
                            Active = true
                        };
                        cars.Add(new InactiveCar
                        {
                            CarId = car.CarId,
                            PlateNo = car.PlateNo,
                            Description = car.Description,
                            Reason = Text(reader, 5),
                            Note = Text(reader, 6),
                            Since = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7),
                            LastLeaseEnd = reader.IsDBNull(8) ? (DateTime?)null : reader.GetDateTime(8),
                            LastDriver = Text(reader, 9)
                        });
                    }
                }
            }
            return cars;
        }

        /// <summary>
        /// A blank or whitespace reason clears the whole annotation: all four columns, IdleSetOn
        /// included, become NULL whatever note or date is passed. Otherwise the reason and note are
        /// trimmed, a blank note becomes NULL and since keeps only its date.
        /// </summary>
        public void SetIdleReason(int carId, string reason, string note, DateTime? since)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                       "UPDATE dbo.Cars SET IdleReason = @Reason, IdleNote = @Note, IdleSince = @Since, IdleSetOn = @SetOn WHERE CarId = @CarId", connection))
            {
                bool clear = string.IsNullOrWhiteSpace(reason);
                command.Parameters.Add("@Reason", SqlDbType.NVarChar, 40).Value = clear ? (object)DBNull.Value : reason.Trim();
                command.Parameters.Add("@Note", SqlDbType.NVarChar, 200).Value = clear || string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note.Trim();
                command.Parameters.Add("@Since", SqlDbType.Date).Value = clear || !since.HasValue ? (object)DBNull.Value : since.Value.Date;
                // Dated here, when the annotation is written, so it is only shown until the
                // next lease starts.
                command.Parameters.Add("@SetOn", SqlDbType.Date).Value = clear ? (object)DBNull.Value : (object)DateTime.Today;
                command.Parameters.Add("@CarId", SqlDbType.Int).Value = carId;
                // The row count is not checked, so an unknown carId changes nothing and raises no
                // error.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no lease has the id. After position 6 the columns are in a different
        /// order from GetLeases, so the indexes below belong to this query only.
        /// </summary>
        public Lease Get(int leaseId)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                       "SELECT LeaseId, CarId, DriverId, LeaseRate, StartDate, EndDate, StartMileage, DocumentPath, SignedDocumentPath, StartTime, ReturnTime, " +
                           (InvoiceRepository.HasNoDeductible(connection, null) ? "NoDeductibleFee, " : "CAST(NULL AS decimal(18, 2)), ") +
                           (InvoiceRepository.HasAdjustments(connection, null) ? "DueAnchor " : "CAST(NULL AS date) ") +
                       "FROM dbo.Leasing WHERE LeaseId = @LeaseId", connection))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    Lease lease = ReadLease(reader);
                    lease.DocumentPath = Text(reader, 7);
                    lease.SignedDocumentPath = Text(reader, 8);
                    ReadTimes(reader, 9, lease);
                    lease.NoDeductibleFee = reader.IsDBNull(11) ? (decimal?)null : reader.GetDecimal(11);
                    lease.DueAnchor = reader.IsDBNull(12) ? (DateTime?)null : reader.GetDateTime(12);
                    return lease;
                }
            }
        }

        /// <summary>
        /// The rate goes as decimal(18,2), the same as in AddLeaseParameters. An unknown leaseId
        /// updates no row and raises no error.
        /// </summary>
        public void SetLeaseRate(int leaseId, decimal rate)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("UPDATE dbo.Leasing SET LeaseRate = @LeaseRate WHERE LeaseId = @LeaseId", connection))
            {
                SqlParameter rateParameter = command.Parameters.Add("@LeaseRate", SqlDbType.Decimal);
                rateParameter.Precision = 18;
                rateParameter.Scale = 2;
                rateParameter.Value = rate;
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                command.ExecuteNonQuery();
            }
        }

        // Counts what is linked to the lease before it is deleted - for the confirmation
        // message: invoices are removed with the lease, a linked toll is only unlinked.
        // Zero when the respective table or column does not exist yet.
        public void CountLinked(int leaseId, out int invoices, out int tolls)
        {
            // Each count runs through sp_executesql with an OUTPUT parameter, so the batch itself
            // never names the optional table or column. When a guard skips, the declared default
            // of 0 comes back.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                       "DECLARE @i int = 0, @t int = 0; " +
                       "IF OBJECT_ID('dbo.Invoices') IS NOT NULL EXEC sp_executesql N'SELECT @i = COUNT(*) FROM dbo.Invoices WHERE LeaseId = @id', N'@id int, @i int OUTPUT', @LeaseId, @i OUTPUT; " +
                       "IF COL_LENGTH('dbo.Tolls', 'LeaseId') IS NOT NULL EXEC sp_executesql N'SELECT @t = COUNT(*) FROM dbo.Tolls WHERE LeaseId = @id', N'@id int, @t int OUTPUT', @LeaseId, @t OUTPUT; " +
                       "SELECT @i, @t", connection))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // The final SELECT always yields exactly one row, so the result of Read is not
                    // checked.
                    reader.Read();
                    invoices = reader.GetInt32(0);
                    tolls = reader.GetInt32(1);
                }
            }
        }

        // Deletes a lease together with its invoices, unlinking the tolls and notes that point
        // at it. false when the lease is gone.
        public bool Delete(int leaseId)
        {
            // All statements share one transaction. If any of them throws, the using block
            // disposes the uncommitted transaction, which rolls it back, so nothing changes.
            using (SqlConnection connection = Open())
            using (SqlTransaction transaction = connection.BeginTransaction())
            using (SqlCommand command = new SqlCommand(
                       // The link columns on Tolls may not exist yet - guarded; tolls linked to
                       // the lease's invoices are unlinked as well.
                       "IF COL_LENGTH('dbo.Tolls', 'LeaseId') IS NOT NULL " +
                       "  EXEC sp_executesql N'UPDATE dbo.Tolls SET InvoiceId = NULL, LeaseId = NULL " +
                       "                       WHERE LeaseId = @id OR InvoiceId IN (SELECT InvoiceId FROM dbo.Invoices WHERE LeaseId = @id)', N'@id int', @LeaseId; " +
                       "IF OBJECT_ID('dbo.Invoices') IS NOT NULL EXEC sp_executesql N'DELETE FROM dbo.Invoices WHERE LeaseId = @id', N'@id int', @LeaseId; " +
                       // A note that pointed at the lease is unlinked rather than dropped.
                       "IF OBJECT_ID('dbo.Notes') IS NOT NULL EXEC sp_executesql N'UPDATE dbo.Notes SET LeaseId = NULL WHERE LeaseId = @id', N'@id int', @LeaseId; " +
                       "DELETE FROM dbo.Leasing WHERE LeaseId = @LeaseId; SELECT @@ROWCOUNT;", connection, transaction))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                // The final @@ROWCOUNT counts only the Leasing DELETE, so false means no lease had
                // this id.
                bool deleted = Convert.ToInt32(command.ExecuteScalar()) > 0;
                transaction.Commit();
                return deleted;
            }
        }

        public void SetSignedDocumentPath(int leaseId, string signedPath)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("UPDATE dbo.Leasing SET SignedDocumentPath = @SignedDocumentPath WHERE LeaseId = @LeaseId", connection))
            {
                // A blank or whitespace path is stored as NULL; any other path is stored as given,
                // untrimmed.
                command.Parameters.Add("@SignedDocumentPath", SqlDbType.NVarChar, 400).Value = string.IsNullOrWhiteSpace(signedPath) ? (object)DBNull.Value : signedPath;
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                command.ExecuteNonQuery();
            }
        }

        public void SetDocumentPath(int leaseId, string documentPath)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand("UPDATE dbo.Leasing SET DocumentPath = @DocumentPath WHERE LeaseId = @LeaseId", connection))
            {
                // Same rule as SetSignedDocumentPath: blank becomes NULL, and other text is stored
                // untrimmed.
                command.Parameters.Add("@DocumentPath", SqlDbType.NVarChar, 400).Value = string.IsNullOrWhiteSpace(documentPath) ? (object)DBNull.Value : documentPath;
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The overlap check, the insert and the car's mileage update share one transaction, so a
        /// refused booking or a vanished car leaves no lease behind. 0 is passed as the lease to
        /// exclude, since the new lease has no id yet.
        /// </summary>
        public int Add(Lease lease)
        {
            using (SqlConnection connection = Open())
            using (SqlTransaction transaction = connection.BeginTransaction())
            {
                CheckCarIsFree(connection, transaction, 0, lease.CarId, lease.StartDate, lease.EndDate, lease.StartTime, lease.ReturnTime);
                int id;
                // NoDeductibleColumn throws before any insert when a no-deductible lease meets a
                // database without the column. Its result decides whether the column appears in
                // the INSERT.
                bool noDeductible = NoDeductibleColumn(connection, transaction, lease);
                using (SqlCommand insert = new SqlCommand(
                           "INSERT INTO dbo.Leasing (DriverId, CarId, LeaseRate, StartDate, EndDate, StartMileage, StartTime, ReturnTime" + (noDeductible ? ", NoDeductibleFee" : "") + ") " +
                           "OUTPUT INSERTED.LeaseId VALUES (@DriverId, @CarId, @LeaseRate, @StartDate, @EndDate, @StartMileage, @StartTime, @ReturnTime" + (noDeductible ? ", @NoDeductibleFee" : "") + ")", connection, transaction))
                {
                    AddLeaseParameters(insert, lease);
                    // OUTPUT INSERTED.LeaseId returns the new row's id as the scalar result.
                    id = (int)insert.ExecuteScalar();
                }
                // The car's Mileage is overwritten only when a start mileage is given. The row
                // count then also confirms the car still exists, and the throw below rolls back
                // the insert.
                if (!string.IsNullOrWhiteSpace(lease.StartMileage))
                {
                    using (SqlCommand update = new SqlCommand("UPDATE dbo.Cars SET Mileage = @Mileage WHERE CarId = @CarId", connection, transaction))
                    {
                        update.Parameters.Add("@Mileage", SqlDbType.NVarChar, MileageMaxLength).Value = lease.StartMileage.Trim();
                        update.Parameters.Add("@CarId", SqlDbType.Int).Value = lease.CarId;
                        if (update.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException("The selected car no longer exists. Reopen the Lease page to reload the cars.");
                        }
                    }
                }
                transaction.Commit();
                return id;
            }
        }

        public void Update(Lease lease)
        {
            // When the lease is gone, SavedCarAndDates returns null and CheckEdit does nothing;
            // the UPDATE then affects no row and the error below is thrown.
            using (SqlConnection connection = Open())
            {
                // Moving the lease to another car, or extending it into days the car is already
                // leased, would double-book it - so such an edit is checked before it is saved.
                CheckEdit(connection, SavedCarAndDates(connection, lease.LeaseId), lease.LeaseId, lease.CarId, lease.StartDate, lease.EndDate, lease.StartTime, lease.ReturnTime);
                // Decides whether the SET list includes NoDeductibleFee; it throws if a
                // no-deductible lease needs a column the database lacks.
                bool noDeductible = NoDeductibleColumn(connection, null, lease);
                using (SqlCommand command = new SqlCommand(
                           "UPDATE dbo.Leasing SET DriverId = @DriverId, CarId = @CarId, LeaseRate = @LeaseRate, " +
                               "StartDate = @StartDate, EndDate = @EndDate, StartMileage = @StartMileage, StartTime = @StartTime, ReturnTime = @ReturnTime" + (noDeductible ? ", NoDeductibleFee = @NoDeductibleFee" : "") + " " +
                           "WHERE LeaseId = @LeaseId", connection))
                {
                    AddLeaseParameters(command, lease);
                    command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = lease.LeaseId;
                    // Exactly one row is expected because the WHERE clause matches on the key.
                    if (command.ExecuteNonQuery() != 1)
                    {
                        throw new InvalidOperationException("This lease no longer exists in the database. Go to the List tab to reload the leases.");
                    }
                }
            }
        }

        // A no-deductible lease is refused on a database that lacks the column, rather than
        // saving a column that does not exist.
        private static bool NoDeductibleColumn(SqlConnection connection, SqlTransaction transaction, Lease lease)
        {
            // When the column is missing and the lease is an ordinary one, false just leaves the
            // column out of the statement.
            bool exists = InvoiceRepository.HasNoDeductible(connection, transaction);
            if (!exists && lease.NoDeductible) throw new InvalidOperationException("No deductible needs tools\\Add-NoDeductible.sql to be run on the database first.");
            return exists;
        }

        // Sets the start and end dates and times of a lease, checked the same as Update would
        // check them. Returns the number of existing invoices the new range no longer reaches
        // into; throws when the lease was not found.
        public int SetDates(int leaseId, DateTime start, DateTime end, TimeSpan? startTime, TimeSpan? returnTime)
        {
            using (SqlConnection connection = Open())
            {
                // The car is never changed here, so CheckEdit receives saved.CarId and only checks
                // days outside the saved range and their edges. When the lease is missing, the
                // check is skipped and the -1 below reports it.
                CarAndDates saved = SavedCarAndDates(connection, leaseId);
                if (saved != null)
                {
                    CheckEdit(connection, saved, leaseId, saved.CarId, start, end, startTime, returnTime);
                }
                // An invoice counts when its week (WeekStart through six days later) lies wholly
                // after the new end or wholly before the new start. For example, with new dates
                // the 10th to 20th, a WeekStart of the 21st counts, and a WeekStart of the 3rd
                // (week ending the 9th) counts. A WeekStart of the 4th (week ending the 10th) does
                // not count.
                using (SqlCommand command = new SqlCommand(
                           "UPDATE dbo.Leasing SET StartDate = @StartDate, EndDate = @EndDate, StartTime = @StartTime, ReturnTime = @ReturnTime WHERE LeaseId = @LeaseId; " +
                           "IF @@ROWCOUNT = 0 BEGIN SELECT -1; RETURN; END; DECLARE @n int = 0; " +
                           "IF OBJECT_ID('dbo.Invoices') IS NOT NULL EXEC sp_executesql N'SELECT @n = COUNT(*) FROM dbo.Invoices " +
                           "  WHERE LeaseId = @id AND (WeekStart > @e OR DATEADD(day, 6, WeekStart) < @s)', N'@id int, @s date, @e date, @n int OUTPUT', " +
                           "  @LeaseId, @StartDate, @EndDate, @n OUTPUT; SELECT @n;", connection))
                {
                    command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                    command.Parameters.Add("@StartDate", SqlDbType.Date).Value = start.Date;
                    command.Parameters.Add("@EndDate", SqlDbType.Date).Value = end.Date;
                    AddTimeParameters(command, startTime, returnTime);
                    // A count is never negative, so -1 can only mean the UPDATE found no lease
                    // row.
                    int result = Convert.ToInt32(command.ExecuteScalar());
                    if (result < 0) throw new InvalidOperationException("This lease no longer exists in the database. Reload the list.");
                    return result;
                }
            }
        }

        // null when the lease is not there. Read before an Update/SetDates, so that the edit is
        // compared with what is saved.
        private static CarAndDates SavedCarAndDates(SqlConnection connection, int leaseId)
        {
            // Runs on the caller's connection with no transaction.
            using (SqlCommand command = new SqlCommand("SELECT CarId, StartDate, EndDate, StartTime, ReturnTime FROM dbo.Leasing WHERE LeaseId = @LeaseId", connection))
            {
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    // StartDate and EndDate are read without null checks, so this requires both
                    // columns to hold values.
                    return new CarAndDates
                    {
                        CarId = reader.GetInt32(0),
                        StartDate = reader.GetDateTime(1),
                        EndDate = reader.GetDateTime(2),
                        StartTime = reader.IsDBNull(3) ? (TimeSpan?)null : reader.GetTimeSpan(3),
                        ReturnTime = reader.IsDBNull(4) ? (TimeSpan?)null : reader.GetTimeSpan(4)
                    };
                }
            }
        }

        // A lease moved to another car is checked over its whole range; otherwise only the days
        // outside the saved range, each joined to the saved day beside it, are checked.
        private static void CheckEdit(SqlConnection connection, CarAndDates saved, int leaseId, int carId, DateTime start, DateTime end, TimeSpan? startTime, TimeSpan? returnTime)
        {
            // For example, a lease saved as the 10th to 20th and edited to the 8th to 25th checks
            // the 8th to 10th with the new start time and no return time. It then checks the 20th
            // to 25th with no start time and the new return time. Shortening a lease checks
            // nothing.
            if (saved == null) return;
            if (saved.CarId != carId)
            {
                CheckCarIsFree(connection, null, leaseId, carId, start, end, startTime, returnTime);
                return;
            }
            if (start.Date < saved.StartDate)
            {
                // The range runs through the saved start, so a lease that starts on the 9th, the
                // day before the saved start, cannot pass the same-day clause in CheckCarIsFree.
                CheckCarIsFree(connection, null, leaseId, carId, start, saved.StartDate, startTime, null);
            }
            if (end.Date > saved.EndDate)
            {
                CheckCarIsFree(connection, null, leaseId, carId, saved.EndDate, end, null, returnTime);
            }
        }

        // Refuses a range in which the car already has another lease. A lease may end on the
        // day another one begins when either time is missing or the return is not after the start.
        private static void CheckCarIsFree(SqlConnection connection, SqlTransaction transaction, int leaseId, int carId, DateTime start, DateTime end, TimeSpan? startTime, TimeSpan? returnTime)
        {
            // Leases clash when their date ranges overlap, ends included, except for a same-day
            // handover. For example, an existing lease ending the 10th with ReturnTime 9:00 lets a
            // new lease start the 10th at 10:00 but refuses one starting at 8:00. Equal times
            // pass. The second NOT clause mirrors this for a lease that ends on the day another
            // starts. The excluded LeaseId keeps an edit from clashing with itself, and TOP 1
            // reports the latest-starting clash.
            using (SqlCommand command = new SqlCommand(
                       "SELECT TOP 1 o.LeaseId, o.StartDate, o.EndDate, o.ReturnTime, ISNULL(c.PlateNo, ''), " +
                       "       LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))) " +
                       "FROM dbo.Leasing o LEFT JOIN dbo.Cars c ON c.CarId = o.CarId LEFT JOIN dbo.Drivers d ON d.DriverId = o.DriverId " +
                       "WHERE o.CarId = @CarId AND o.LeaseId <> @LeaseId AND o.StartDate <= @End AND o.EndDate >= @Start  " +
                       "  AND NOT (o.EndDate = @Start AND (o.ReturnTime IS NULL OR @StartTime IS NULL OR o.ReturnTime <= @StartTime))  " +
                       "  AND NOT (o.StartDate = @End AND (o.StartTime IS NULL OR @ReturnTime IS NULL OR @ReturnTime <= o.StartTime)) " +
                       "ORDER BY o.StartDate DESC, o.LeaseId DESC", connection, transaction))
            {
                command.Parameters.Add("@CarId", SqlDbType.Int).Value = carId;
                command.Parameters.Add("@LeaseId", SqlDbType.Int).Value = leaseId;
                command.Parameters.Add("@Start", SqlDbType.Date).Value = start.Date;
                command.Parameters.Add("@End", SqlDbType.Date).Value = end.Date;
                AddTimeParameters(command, startTime, returnTime);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    // ISNULL in the SELECT means plate and driver come back as empty strings,
                    // never NULL; empty ones get generic wording instead.
                    string plate = reader.GetString(4).Length > 0 ? reader.GetString(4) : "This car";
                    string driver = reader.GetString(5).Length > 0 ? reader.GetString(5) : "another driver";
                    DateTime endDate = reader.GetDateTime(2);
                    TimeSpan? endTime = reader.IsDBNull(3) ? (TimeSpan?)null : reader.GetTimeSpan(3);
                    // The message shows the clashing lease's id, its start date, and its end with
                    // any return time, using DateAndTime. The requested range is worded as a
                    // single day when start and end share a date.
                    throw new InvalidOperationException(plate + " is still leased to " + driver + " (lease " + reader.GetInt32(0) + ", " + reader.GetDateTime(1).ToShortDateString() + " to " + DateAndTime(endDate, endTime) + "), so it can't be leased " + (start.Date == end.Date ? "on " + start.ToShortDateString() : "from " + start.ToShortDateString() + " to " + end.ToShortDateString()) + ".\r\n\r\nIf the car has come back, first set that lease's end date to the day it was returned " + "(Lease > List: double-click its End date, or Accounts > Invoices: Car Came Back).");
                }
            }
        }

        private static void AddLeaseParameters(SqlCommand command, Lease lease)
        {
            command.Parameters.Add("@DriverId", SqlDbType.Int).Value = lease.DriverId;
            command.Parameters.Add("@CarId", SqlDbType.Int).Value = lease.CarId;
            SqlParameter rate = command.Parameters.Add("@LeaseRate", SqlDbType.Decimal);
            rate.Precision = 18;
            rate.Scale = 2;
            rate.Value = lease.LeaseRate;
            command.Parameters.Add("@StartDate", SqlDbType.Date).Value = lease.StartDate.Date;
            command.Parameters.Add("@EndDate", SqlDbType.Date).Value = lease.EndDate.Date;
            // Blank mileage is stored as NULL, and other text is trimmed before it is sent.
            command.Parameters.Add("@StartMileage", SqlDbType.NVarChar, MileageMaxLength).Value = string.IsNullOrWhiteSpace(lease.StartMileage) ? (object)DBNull.Value : lease.StartMileage.Trim();
            AddTimeParameters(command, lease.StartTime, lease.ReturnTime);
            SqlParameter noDeductible = command.Parameters.Add("@NoDeductibleFee", SqlDbType.Decimal);
            noDeductible.Precision = 18;
            noDeductible.Scale = 2;
            noDeductible.Value = lease.NoDeductible ? (object)Math.Round(lease.NoDeductibleFee.Value, 2) : DBNull.Value;
        }

        // Times are stored to the minute.
        private static void AddTimeParameters(SqlCommand command, TimeSpan? startTime, TimeSpan? returnTime)
        {
            // Seconds and fractions are dropped, not rounded: 9:14:59 is sent as 9:14. Whole days
            // are dropped as well, since only Hours and Minutes are kept. CheckCarIsFree and
            // SetDates rely on these exact parameter names.
            System.Func<TimeSpan?, object> time = t => t.HasValue ? (object)new TimeSpan(t.Value.Hours, t.Value.Minutes, 0) : (object)DBNull.Value;
            command.Parameters.Add("@StartTime", SqlDbType.Time).Value = time(startTime);
            command.Parameters.Add("@ReturnTime", SqlDbType.Time).Value = time(returnTime);
        }

        private static void ReadTimes(SqlDataReader reader, int index, Lease lease)
        {
            // The return time must sit in the column right after index.
            lease.StartTime = reader.IsDBNull(index) ? (TimeSpan?)null : reader.GetTimeSpan(index);
            lease.ReturnTime = reader.IsDBNull(index + 1) ? (TimeSpan?)null : reader.GetTimeSpan(index + 1);
        }

        // The short date, followed by "h:mm tt" when a time is given.
        public static string DateAndTime(DateTime date, TimeSpan? time)
        {
            // The time is added to today's date only so it can be formatted. The invariant culture
            // keeps AM/PM in English, for example 14:05 gives 2:05 PM, while the date part follows
            // the current culture.
            string result = date.ToShortDateString();
            if (time.HasValue) result += " " + DateTime.Today.Add(time.Value).ToString("h:mm tt", CultureInfo.InvariantCulture);
            return result;
        }

        private static Lease ReadLease(SqlDataReader reader)
        {
            // Reads the first seven columns, which every lease query here selects in the same
            // order; the first six are read without null checks.
            return new Lease
            {
                LeaseId = reader.GetInt32(0),
                CarId = reader.GetInt32(1),
                DriverId = reader.GetInt32(2),
                LeaseRate = reader.GetDecimal(3),
                StartDate = reader.GetDateTime(4),
                EndDate = reader.GetDateTime(5),
                StartMileage = Text(reader, 6)
            };
        }

        private static string Text(SqlDataReader reader, int index)
        {
            // Gives null for NULL, not an empty string; other values go through Convert.ToString,
            // which formats numbers in the current culture.
            return reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index));
        }

        private SqlConnection Open()
        {
            // The caller owns the open connection it gets back and disposes it with using; no
            // connection is shared between calls.
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        // A lease's saved car, dates and times (see SavedCarAndDates)
        private sealed class CarAndDates
        {
            /// <summary>
            /// The StartDate and EndDate below are compared in CheckEdit with the date part of the
            /// edited values, and also serve as the ends of the outer ranges it checks.
            /// </summary>
            public int CarId;
            public DateTime StartDate;
            public DateTime EndDate;
            public TimeSpan? StartTime;
            public TimeSpan? ReturnTime;
        }
    }
}
