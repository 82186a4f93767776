/*
 * Stores accident cases and their attached-file records in SQL Server through ADO.NET. Each
 * Accidents row has a few fixed columns plus a long list of optional fields described once in the
 * Columns table. That one list builds the SELECT, INSERT and UPDATE text and drives the parameter
 * loop in AddValues, so a field added there reaches all of them at once. Every method opens its
 * own connection through Connect and closes it before returning. File rows hold only a stored
 * path, and Delete hands those paths back so the caller can remove the files on disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Los siniestros y sus archivos en la base de datos.
    /// </summary>
    internal interface IAccidentRepository
    {
        /// <summary>
        /// Returns true only when both the Accidents and the AccidentFiles tables exist.
        /// </summary>
        bool TablesExist();

        /// <summary>
        /// When openOnly is true, cases whose Status is Closed are left out.
        /// </summary>
        List<Accident> GetAll(bool openOnly);
        Accident Get(int accidentId);
        int Add(Accident accident);
        bool Update(Accident accident);
        /// <summary>
        /// Writes only the two link columns; passing null clears a link.
        /// </summary>
        void SetLinks(int accidentId, int? accountEntryId, int? repairId);
        /// <summary>
        /// Removes the case and its file rows, then returns the stored paths of those files.
        /// </summary>
        List<string> Delete(int accidentId);

        List<AccidentFile> GetFiles(int accidentId);
        /// <summary>
        /// A blank kind is saved as "Other"; the new FileId is returned.
        /// </summary>
        int AddFile(int accidentId, string kind, string relativePath, string originalName);
        void SetFileKind(int fileId, string kind);
        void DeleteFile(int fileId);
    }

    internal sealed class AccidentRepository : IAccidentRepository
    {
        /// <summary>
        /// These are the only Status values AddValues writes. GetAll's open-only filter compares
        /// against the literal 'Closed', so the two must stay equal.
        /// </summary>
        public const string Open = "Open";
        public const string Closed = "Closed";

        public const string StageNotClaimed = "Not claimed yet";
        public const string StageWaiting = "Claimed - waiting";
        public const string StagePaid = "Paid - not closed";
        public const string StageDenied = "Claim denied";
        public const string StageNoClaim = "No claim (we / driver pay)";

        // Qué guarda cada campo.
        private static readonly Column[] Columns = new Column[]
        {
            // Dónde y cuándo
            T("Location", 300), T("City", 100), T("AccidentType", 60), T("Fault", 40),
            T("Weather", 60), T("Description", 2000),
            T("Injuries", 60), T("InjuryNotes", 1000),
            T("Drivable", 10), T("Towed", 10), T("TowedTo", 200),
            I("Mileage"),

            // El reporte de policía
            T("PoliceReport", 10), T("PoliceReportNo", 60), T("PoliceDept", 100),
            T("OfficerName", 100), T("OfficerBadge", 40), T("TicketGiven", 100),

            // La otra parte
            T("OtherName", 100), T("OtherPhone", 40), T("OtherAddress", 200),
            T("OtherLicense", 60), T("OtherPlate", 20), T("OtherCar", 100),
            T("OtherInsurance", 100), T("OtherPolicy", 60),
            T("OtherInsurancePhone", 40), T("OtherClaimNo", 60),
            T("Witnesses", 1000),

            // El seguro nuestro
            T("OurInsurance", 100), T("ClaimNo", 60), D("ClaimDate"),
            T("AdjusterName", 100), T("AdjusterPhone", 40), T("AdjusterEmail", 200),
            T("ClaimStatus", 40),
            M("InsurancePaid"), M("Deductible"), T("DeductiblePaidBy", 40),
            T("DamageDescription", 1000),

            // La reparación
            T("EstimateShop", 100), M("EstimateAmount"),
            T("RepairShop", 100), D("RepairIn"), D("RepairOut"), M("RepairCost"),

            // La cuenta y el carro de renta
            T("WhoPays", 60), M("DriverOwes"), M("DriverPaid"),
            I("DaysOffRoad"), T("ReplacementCar", 100),

            // Qué sigue
            T("NextStep", 300), D("FollowUpDate"), T("Notes", 2000),
        };

        // Las columnas fijas, que no van en la lista de campos.
        private static readonly string[] FixedColumns =
        {
            "AccidentId", "CarId", "DriverId", "LeaseId", "AccidentDate",
            "Status", "ClosedOn", "AccountEntryId", "RepairId", "CreatedAt",
        };

        private readonly string connectionString;

        /// <summary>
        /// Holds a field's name and SQL type. For text it also holds the maximum length, which
        /// serves both as the parameter size and as the limit for Cut.
        /// </summary>
        private sealed class Column
        {
            public readonly string Name;
            public readonly SqlDbType Type;
            public readonly int Size;
            public Column(string name, SqlDbType type, int size) { Name = name; Type = type; Size = size; }
        }

        // Atajos para no escribir lo mismo cien veces.
        private static Column T(string name, int size) { return new Column(name, SqlDbType.NVarChar, size); }
        /// <summary>
        /// Non-text builders give size 0, which is never used because only text parameters are
        /// given a size.
        /// </summary>
        private static Column M(string name) { return new Column(name, SqlDbType.Decimal, 0); }
        private static Column D(string name) { return new Column(name, SqlDbType.Date, 0); }
        private static Column I(string name) { return new Column(name, SqlDbType.Int, 0); }

        /// <summary>
        /// Rejects a null, empty or whitespace string here; the connection itself is opened later,
        /// once per call, in Connect.
        /// </summary>
        public AccidentRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("A connection string is required.", nameof(connectionString));
            this.connectionString = connectionString;
        }

        public bool TablesExist()
        {
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.Accidents') IS NULL OR OBJECT_ID('dbo.AccidentFiles') IS NULL THEN 0 ELSE 1 END",
                connection))
            {
                // The CASE yields 1 only if both OBJECT_ID lookups found a table, so one missing
                // table is enough to return false.
                return (int)command.ExecuteScalar() == 1;
            }
        }

        public List<Accident> GetAll(bool openOnly)
        {
            var list = new List<Accident>();
            // The select list is FixedColumns first, then every Columns entry in order, then
            // plate, car text, driver name and file count, and the reader below relies on exactly
            // this order. LEFT JOINs keep cases whose car or driver row is missing, and ISNULL
            // turns those values into empty strings so GetString never meets a NULL. Rows come
            // newest accident date first, with the higher AccidentId first on ties.
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "SELECT " + string.Join(", ", FixedColumns.Select(c => "a." + c)) + ", " +
                string.Join(", ", Columns.Select(c => "a." + c.Name)) + @",
                        ISNULL(c.PlateNo, ''), LTRIM(RTRIM(ISNULL(CAST(c.[Year] AS nvarchar(10)), '') + ' ' + ISNULL(c.Make, '') + ' ' + ISNULL(c.Model, ''))),
                        LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))),
                        (SELECT COUNT(*) FROM dbo.AccidentFiles f WHERE f.AccidentId = a.AccidentId)
                 FROM dbo.Accidents a LEFT JOIN dbo.Cars c ON c.CarId = a.CarId
                                        LEFT JOIN dbo.Drivers d ON d.DriverId = a.DriverId " +
                (openOnly ? "WHERE a.Status <> N'Closed' " : "") +
                "ORDER BY a.AccidentDate DESC, a.AccidentId DESC",
                connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Ordinals 0 to 9 follow the order of FixedColumns; reordering that array
                    // requires the same change here.
                    var accident = new Accident
                    {
                        AccidentId = reader.GetInt32(0),
                        CarId = reader.GetInt32(1),
                        DriverId = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2),
                        LeaseId = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                        AccidentDate = reader.GetDateTime(4),
                        Status = reader.GetString(5),
                        ClosedOn = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6),
                        AccountEntryId = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7),
                        RepairId = reader.IsDBNull(8) ? (int?)null : reader.GetInt32(8),
                        CreatedAt = reader.GetDateTime(9),
                    };
                    // With 10 fixed and 54 field columns, fields are read from ordinals 10 to 63,
                    // then plate at 64, car text at 65, driver name at 66 and file count at 67.
                    int i = FixedColumns.Length;
                    foreach (var column in Columns)
                    {
                        // A NULL field is left out of Values altogether rather than stored as
                        // null.
                        if (!reader.IsDBNull(i)) accident.Values[column.Name] = reader.GetValue(i);
                        i++;
                    }
                    accident.PlateNo = reader.GetString(i++).Trim();
                    // The SQL joins year, make and model with spaces and trims the ends. Year
                    // 2019, make Ford and a NULL model give "2019 Ford"; a missing make leaves a
                    // double space inside, as in "2019  Transit".
                    accident.CarText = reader.GetString(i++).Trim();
                    accident.DriverName = reader.GetString(i++).Trim();
                    accident.FileCount = reader.GetInt32(i);
                    list.Add(accident);
                }
            }
            return list;
        }

        public Accident Get(int accidentId)
        {
            // Loads every case, closed ones included, and picks the match in memory; returns null
            // when no case has that ID.
            return GetAll(false).FirstOrDefault(a => a.AccidentId == accidentId);
        }

        public int Add(Accident accident)
        {
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "INSERT INTO dbo.Accidents (CarId, DriverId, LeaseId, AccidentDate, Status, ClosedOn, " +
                string.Join(", ", Columns.Select(c => c.Name)) + ") " +
                "OUTPUT INSERTED.AccidentId VALUES (@CarId, @DriverId, @LeaseId, @AccidentDate, @Status, @ClosedOn, " +
                string.Join(", ", Columns.Select(c => "@" + c.Name)) + ")",
                connection))
            {
                AddValues(command, accident);
                // OUTPUT INSERTED.AccidentId makes ExecuteScalar return the new ID.
                // AccountEntryId, RepairId and CreatedAt are not in the insert list, and the links
                // are set afterwards with SetLinks.
                return (int)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Leaves AccountEntryId, RepairId and CreatedAt untouched, so saving an edited case keeps
        /// its links.
        /// </summary>
        public bool Update(Accident accident)
        {
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "UPDATE dbo.Accidents SET CarId = @CarId, DriverId = @DriverId, LeaseId = @LeaseId, " +
                "AccidentDate = @AccidentDate, Status = @Status, ClosedOn = @ClosedOn, " +
                string.Join(", ", Columns.Select(c => c.Name + " = @" + c.Name)) +
                " WHERE AccidentId = @Id",
                connection))
            {
                AddValues(command, accident);
                command.Parameters.Add("@Id", SqlDbType.Int).Value = accident.AccidentId;
                // Returns false when no row has that AccidentId.
                return command.ExecuteNonQuery() > 0;
            }
        }

        public void SetLinks(int accidentId, int? accountEntryId, int? repairId)
        {
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "UPDATE dbo.Accidents SET AccountEntryId = @Entry, RepairId = @Repair WHERE AccidentId = @Id", connection))
            {
                command.Parameters.Add("@Entry", SqlDbType.Int).Value = (object)accountEntryId ?? DBNull.Value;
                command.Parameters.Add("@Repair", SqlDbType.Int).Value = (object)repairId ?? DBNull.Value;
                command.Parameters.Add("@Id", SqlDbType.Int).Value = accidentId;
                command.ExecuteNonQuery();
            }
        }

        public List<string> Delete(int accidentId)
        {
            // Los archivos del disco.
            var paths = GetFiles(accidentId).Select(f => f.FilePath).ToList();
            // The paths are read before the rows go, because they cannot be looked up afterwards.
            // File rows are deleted before the case row in the same batch.
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "DELETE FROM dbo.AccidentFiles WHERE AccidentId = @Id; " +
                "DELETE FROM dbo.Accidents WHERE AccidentId = @Id;", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = accidentId;
                command.ExecuteNonQuery();
            }
            // Paths are returned exactly as stored in FilePath; this method deletes nothing on
            // disk.
            return paths;
        }

        private static void AddValues(SqlCommand command, Accident a)
        {
            var p = command.Parameters;
            p.Add("@CarId", SqlDbType.Int).Value = a.CarId;
            p.Add("@DriverId", SqlDbType.Int).Value = (object)a.DriverId ?? DBNull.Value;
            p.Add("@LeaseId", SqlDbType.Int).Value = (object)a.LeaseId ?? DBNull.Value;
            p.Add("@AccidentDate", SqlDbType.DateTime).Value = a.AccidentDate;
            // Status comes from IsOpen, so whatever string is in a.Status is never what gets
            // saved.
            p.Add("@Status", SqlDbType.NVarChar, 20).Value = a.IsOpen ? Open : Closed;
            // An open case always gets NULL. A closed case with no ClosedOn gets today, so a case
            // closed on save without a date is stamped with the current day, and any time part is
            // dropped.
            p.Add("@ClosedOn", SqlDbType.Date).Value = a.IsOpen ? (object)DBNull.Value : (a.ClosedOn ?? DateTime.Today).Date;

            foreach (var column in Columns)
            {
                object value = a[column.Name];
                if (column.Type == SqlDbType.NVarChar)
                {
                    // Text is converted with the current culture, trimmed and cut to the column
                    // size, and blank text becomes NULL. A 45-character Fault is saved as its
                    // first 40 characters, and "   " is saved as NULL.
                    var parameter = p.Add("@" + column.Name, SqlDbType.NVarChar, column.Size);
                    parameter.Value = (object)Cut(value == null ? null : Convert.ToString(value,
                        System.Globalization.CultureInfo.CurrentCulture), column.Size) ?? DBNull.Value;
                }
                else if (column.Type == SqlDbType.Decimal)
                {
                    var parameter = p.Add("@" + column.Name, SqlDbType.Decimal);
                    // Precision 12 with scale 2 allows at most 10 digits before the decimal point.
                    parameter.Precision = 12; parameter.Scale = 2;
                    // Strings are parsed with the invariant culture here, unlike text fields,
                    // which use the current culture.
                    parameter.Value = value == null ? (object)DBNull.Value
                                                     : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (column.Type == SqlDbType.Date)
                {
                    // The value must be an actual DateTime, because the cast throws
                    // InvalidCastException for any other type; only the date part is stored.
                    p.Add("@" + column.Name, SqlDbType.Date).Value =
                        value == null ? (object)DBNull.Value : ((DateTime)value).Date;
                }
                else
                {
                    // This branch handles the remaining Int columns, Mileage and DaysOffRoad.
                    p.Add("@" + column.Name, SqlDbType.Int).Value = value == null ? (object)DBNull.Value
                        : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        // ---- Archivos ----

        /// <summary>Con qué nombre se guarda un archivo. La persona lo elige.</summary>
        public static readonly string[] FileKinds = new[]
        {
            "Damage photo", "Police report", "Insurance letter", "Estimate",
            "Repair invoice", "Driver statement", "Other party papers", "Other",
        };

        public List<AccidentFile> GetFiles(int accidentId)
        {
            var list = new List<AccidentFile>();
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "SELECT FileId, AccidentId, Kind, FilePath, ISNULL(OriginalName, ''), AddedOn FROM dbo.AccidentFiles WHERE AccidentId = @Id ORDER BY FileId", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = accidentId;
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        list.Add(new AccidentFile
                        {
                            FileId = reader.GetInt32(0), AccidentId = reader.GetInt32(1), Kind = reader.GetString(2),
                            FilePath = reader.GetString(3), OriginalName = reader.GetString(4), AddedOn = reader.GetDateTime(5),
                        });
            }
            return list;
        }

        public int AddFile(int accidentId, string kind, string relativePath, string originalName)
        {
            using (var connection = Connect())
            using (var command = new SqlCommand(
                "INSERT INTO dbo.AccidentFiles (AccidentId, Kind, FilePath, OriginalName) OUTPUT INSERTED.FileId VALUES (@Id, @Kind, @Path, @Name)", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = accidentId;
                // Kind is trimmed and cut to 40 characters, and blank becomes "Other", the same
                // rule SetFileKind uses.
                command.Parameters.Add("@Kind", SqlDbType.NVarChar, 40).Value = Cut(kind, 40) ?? "Other";
                // The path is passed as given, without trimming or cutting.
                command.Parameters.Add("@Path", SqlDbType.NVarChar, 400).Value = relativePath;
                // A blank original name is stored as NULL, and GetFiles later returns it as "".
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 260).Value = (object)Cut(originalName, 260) ?? DBNull.Value;
                return (int)command.ExecuteScalar();
            }
        }

        public void SetFileKind(int fileId, string kind)
        {
            using (var connection = Connect())
            using (var command = new SqlCommand("UPDATE dbo.AccidentFiles SET Kind = @Kind WHERE FileId = @Id", connection))
            {
                command.Parameters.Add("@Kind", SqlDbType.NVarChar, 40).Value = Cut(kind, 40) ?? "Other";
                command.Parameters.Add("@Id", SqlDbType.Int).Value = fileId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes only the database row; the file on disk stays where it is.
        /// </summary>
        public void DeleteFile(int fileId)
        {
            using (var connection = Connect())
            using (var command = new SqlCommand("DELETE FROM dbo.AccidentFiles WHERE FileId = @Id", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = fileId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Trims, then turns blank into null and cuts to size. Cut("  abcdef ", 4) gives "abcd",
        /// and Cut(null, 4) gives null.
        /// </summary>
        private static string Cut(string text, int size)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return null;
            return text.Length <= size ? text : text.Substring(0, size);
        }

        /// <summary>
        /// Returns an already opened connection. The caller owns it, and every method here disposes
        /// it through using.
        /// </summary>
        private SqlConnection Connect()
        {
            var connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
