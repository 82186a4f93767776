/*
 * Describes tables as ordered fields and turns those descriptions into SQL for one table at a
 * time. Field, Section and TableDefinition fix the column order. TableRepository relies on that
 * order throughout: column i+1 of a reader belongs to fields[i], and parameter @pi carries
 * fields[i]. Record holds the values read, by column name. DataStore picks, per repository and
 * file store, either a local object on the connection string or a server proxy, depending on which
 * constructor built it. DataError decides which exceptions count as data failures for the catch
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Holds exactly one of the two values, because each factory sets only its own property and
    /// leaves the other null.
    /// </summary>
    internal sealed class PictureValue
    {
        // What the record holds now, whether there is a file behind it.
        public string StoredPath { get; private set; }

        // A file the user chose this time. Null when this row carries no new file.
        public string NewFile { get; private set; }

        public static PictureValue Stored(string relativePath)
        {
            return new PictureValue { StoredPath = relativePath };
        }

        public static PictureValue Chosen(string fullPath)
        {
            return new PictureValue { NewFile = fullPath };
        }
    }

    /// <summary>
    /// A Field is only made through the factories below. Each factory sets the properties that
    /// matter for its kind and leaves the rest at their defaults: zero, null or false.
    /// </summary>
    internal sealed class Field
    {
        public string Column { get; private set; }
        public string Label { get; private set; }
        public FieldKind Kind { get; private set; }
        public int MaxLength { get; private set; }     // text, and the storage size of a picture's path
        public byte Precision { get; private set; }    // decimal only, the whole number
        public byte Scale { get; private set; }        // decimal only, the part after the point
        public bool Required { get; private set; }
        public object NewValue { get; private set; }   // the value a new record starts with
        public bool NewIsToday { get; private set; }
        public int MinValue { get; private set; }      // integers
        public int MaxValue { get; private set; }
        public string PictureFolder { get; private set; }   // pictures only, under the company folder
        public string PictureTag { get; private set; }  // pictures only, starts each file name

        /// <summary>
        /// Add and Update leave Stamp fields out, so their values are only ever read, never
        /// written.
        /// </summary>
        public bool IsWritten { get { return Kind != FieldKind.Stamp; } }
        /// <summary>
        /// GetAll leaves pictures out of its SELECT, so list records carry no picture value; Get
        /// reads every field, pictures included.
        /// </summary>
        public bool ShowInList { get { return Kind != FieldKind.Picture; } }

        public static Field Text(string column, string label, int maxLength, bool required = false)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Text, MaxLength = maxLength, Required = required };
        }

        public static Field Date(string column, string label, bool newIsToday = false)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Date, NewIsToday = newIsToday };
        }

        public static Field DateTime(string column, string label, bool newIsToday = false, bool required = false)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.DateTime, NewIsToday = newIsToday, Required = required };
        }

        public static Field Decimal(string column, string label, byte precision = 18, byte scale = 2)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Decimal, Precision = precision, Scale = scale };
        }

        public static Field Integer(string column, string label, int minValue, int maxValue)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Integer, MinValue = minValue, MaxValue = maxValue };
        }

        public static Field Bool(string column, string label, bool newValue = false)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Bool, NewValue = newValue };
        }

        /// <summary>
        /// The stored relative path is written as NVarChar of maxLength characters, the same way as
        /// text.
        /// </summary>
        public static Field Picture(string column, string label, int maxLength, string folder, string fileTag)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Picture, MaxLength = maxLength, PictureFolder = folder, PictureTag = fileTag };
        }

        public static Field Stamp(string column, string label)
        {
            return new Field { Column = column, Label = label, Kind = FieldKind.Stamp };
        }
    }

    // A group of fields shown under one heading.
    internal sealed class Section
    {
        public string Title { get; private set; }
        public Field[] Fields { get; private set; }

        /// <summary>
        /// The array is kept as passed, and its order becomes part of the column order of the
        /// table.
        /// </summary>
        public Section(string title, params Field[] fields)
        {
            Title = title;
            Fields = fields;
        }
    }

    // Describes one table: which columns exist and how each is shown on the screen.
    internal sealed class TableDefinition
    {
        public string Singular { get; private set; }
        public string TableName { get; private set; }
        public string IdColumn { get; private set; }
        public string IdLabel { get; private set; }

        public Section[] Sections { get; private set; }

        // The fields of every section, in order.
        public Field[] Fields { get; private set; }

        public TableDefinition(string singular, string tableName, string idColumn, string idLabel, params Section[] sections)
        {
            Singular = singular;
            TableName = tableName;
            IdColumn = idColumn;
            IdLabel = idLabel;
            Sections = sections;
            Fields = sections.SelectMany(s => s.Fields).ToArray();
        }
    }

    /// <summary>
    /// Values are keyed without regard to case, and a column that was never set reads as null, the
    /// same as a column read as DBNull.
    /// </summary>
    internal sealed class Record
    {
        private readonly Dictionary<string, object> values =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public int Id { get; set; }

        public object this[string column]
        {
            get { object value; return values.TryGetValue(column, out value) ? value : null; }
            set { values[column] = value; }
        }

        // Every value read with the record, by column name.
        public IEnumerable<KeyValuePair<string, object>> AllValues { get { return values; } }
    }

    // Reads and writes one table straight in the database.
    internal sealed class TableRepository : ITableRepository
    {
        private readonly string connectionString;
        private readonly TableDefinition table;

        /// <summary>
        /// Only the connection string is checked here; the table definition is stored as given.
        /// </summary>
        public TableRepository(string connectionString, TableDefinition table)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
            this.table = table;
        }

        /// <summary>
        /// Throws InvalidOperationException when the MyCarsConnectionString entry is missing or
        /// blank, so a caller never gets an empty string.
        /// </summary>
        public static string AppConfigConnectionString()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["MyCarsConnectionString"];
            if (settings == null || string.IsNullOrWhiteSpace(settings.ConnectionString))
                throw new InvalidOperationException("The MyCarsConnectionString entry is missing from App.config.");
            return settings.ConnectionString;
        }

        public TableDefinition Table { get { return table; } }

        // The whole table, newest row first.
        public List<Record> GetAll()
        {
            // Picture fields are dropped here, so ReadRecord must get this same array to keep the
            // reader columns and the fields lined up.
            Field[] fields = table.Fields.Where(f => f.ShowInList).ToArray();

            // Every method opens its own connection and disposes it before returning; no
            // connection is kept between calls.
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "SELECT " + Quote(table.IdColumn) + ColumnList(fields, true) +
                " FROM " + table.TableName + " ORDER BY " + Quote(table.IdColumn) + " DESC", connection))
            using (var reader = command.ExecuteReader())
            {
                // An empty table gives an empty list, never null.
                List<Record> records = new List<Record>();
                while (reader.Read()) records.Add(ReadRecord(reader, fields));
                return records;
            }
        }

        /// <summary>
        /// Returns null when no row has this id, and otherwise a record with every field.
        /// </summary>
        public Record Get(int id)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "SELECT " + Quote(table.IdColumn) + ColumnList(table.Fields, true) +
                " FROM " + table.TableName + " WHERE " + Quote(table.IdColumn) + " = @Id", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = id;
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadRecord(reader, table.Fields) : null;
                }
            }
        }

        // Inserts one row and hands back its new id.
        public int Add(IDictionary<string, object> values)
        {
            // Only written fields are listed; a column missing from values is inserted as NULL.
            // For fields Make and Year the text is INSERT INTO dbo.Cars ([Make], [Year]) OUTPUT
            // INSERTED.[Id] VALUES (@p0, @p1).
            Field[] fields = table.Fields.Where(f => f.IsWritten).ToArray();

            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "INSERT INTO " + table.TableName + " (" + ColumnList(fields, false) + ")" +
                " OUTPUT INSERTED." + Quote(table.IdColumn) +
                " VALUES (" + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")", connection))
            {
                AddParameters(command, fields, values);
                // OUTPUT INSERTED returns the new id as the single value of the command, and
                // ExecuteScalar reads it.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public void Update(int id, IDictionary<string, object> values)
        {
            // Every written column is set on every update, so a column left out of values is set
            // to NULL, not kept. Callers pass the whole record.
            Field[] fields = table.Fields.Where(f => f.IsWritten).ToArray();

            using (SqlConnection connection = Open())
            using (SqlCommand command = new SqlCommand(
                "UPDATE " + table.TableName + " SET " +
                string.Join(", ", fields.Select((f, i) => Quote(f.Column) + " = @p" + i)) +
                " WHERE " + Quote(table.IdColumn) + " = @Id", connection))
            {
                AddParameters(command, fields, values);
                command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

                // Zero rows means the id is gone. The check also throws on any count above one.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("This " + table.Singular.ToLowerInvariant() + " no longer exists in the database. Go to the List tab to reload the list.");
            }
        }

        private Record ReadRecord(SqlDataReader reader, Field[] fields)
        {
            // Column 0 is always the id, because every SELECT here puts the id first.
            Record record = new Record { Id = Convert.ToInt32(reader.GetValue(0)) };

            for (int i = 0; i < fields.Length; i++)
                record[fields[i].Column] = reader.IsDBNull(i + 1) ? null : reader.GetValue(i + 1);

            return record;
        }

        private static void AddParameters(SqlCommand command, Field[] fields, IDictionary<string, object> values)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                Field field = fields[i];
                object value;
                // A missing key leaves value null, which becomes NULL in the database.
                values.TryGetValue(field.Column, out value);

                SqlParameter parameter;
                switch (field.Kind)
                {
                    case FieldKind.Date: parameter = command.Parameters.Add("@p" + i, SqlDbType.Date); break;
                    case FieldKind.DateTime: parameter = command.Parameters.Add("@p" + i, SqlDbType.DateTime); break;
                    case FieldKind.Bool: parameter = command.Parameters.Add("@p" + i, SqlDbType.Bit); break;
                    case FieldKind.Integer: parameter = command.Parameters.Add("@p" + i, SqlDbType.Int); break;
                    case FieldKind.Decimal:
                        parameter = command.Parameters.Add("@p" + i, SqlDbType.Decimal);
                        parameter.Precision = field.Precision;
                        parameter.Scale = field.Scale;
                        break;
                    // Text and Picture fields fall through to here as NVarChar sized by MaxLength;
                    // Stamp would too, but the callers filter it out first.
                    default: parameter = command.Parameters.Add("@p" + i, SqlDbType.NVarChar, field.MaxLength); break;
                }

                // An ADO.NET parameter whose Value is null counts as not supplied, so DBNull is
                // needed to send NULL.
                parameter.Value = value ?? (object)DBNull.Value;
            }
        }

        /// <summary>
        /// With leadingComma the list can follow the id in a SELECT: for Make and Model it gives ",
        /// [Make], [Model]". An empty field list gives an empty string, so the SELECT stays valid
        /// with only the id.
        /// </summary>
        private static string ColumnList(IEnumerable<Field> fields, bool leadingComma)
        {
            string list = string.Join(", ", fields.Select(f => Quote(f.Column)));
            return leadingComma && list.Length > 0 ? ", " + list : list;
        }

        /// <summary>
        /// Brackets let any column name be used, and a closing bracket inside the name is doubled:
        /// a]b becomes [a]]b].
        /// </summary>
        private static string Quote(string column) { return "[" + column.Replace("]", "]]") + "]"; }

        /// <summary>
        /// The caller owns the open connection and must dispose it.
        /// </summary>
        private SqlConnection Open()
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// Exactly one of connectionString and server is set, depending on the constructor; server
    /// being null is the test for local mode everywhere below.
    /// </summary>
    internal sealed class DataStore
    {
        private readonly string connectionString;
        private readonly OBLEBEX.Remote.ServerConnection server;
        /// <summary>
        /// Not readonly, because Folders fills it on first use unless the internal constructor gave
        /// it.
        /// </summary>
        private FolderFileStore folders;

        public DataStore(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
        }

        // The repositories on the server, and the pictures with them.
        public DataStore(OBLEBEX.Remote.ServerConnection server)
        {
            if (server == null) throw new ArgumentNullException("server");
            this.server = server;
        }

        public static DataStore FromAppConfig() { return new DataStore(TableRepository.AppConfigConnectionString()); }

        // True when the repositories are the server's.
        public bool UsesServer { get { return server != null; } }

        // Where the files are written from, on this computer only.
        internal DataStore(string connectionString, FolderFileStore folders) : this(connectionString)
        {
            this.folders = folders;
        }

        // The local folders, read from the settings when first needed.
        private FolderFileStore Folders
        {
            get
            {
                if (folders == null)
                {
                    // The three area names map to AppSettings entries, and the second argument is
                    // false here, while the copy store in PictureStore passes true.
                    folders = new FolderFileStore(new Dictionary<string, string>
                    {
                        { "Pictures", ConfigurationManager.AppSettings["PicturesFolder"] },
                        { "Leases", ConfigurationManager.AppSettings["LeaseDocumentsFolder"] },
                        { "Tickets", ConfigurationManager.AppSettings["TicketsFolder"] }
                    }, false);
                }
                return folders;
            }
        }

        // Where the files are really kept - the local folders, or the server.
        public IFileStore Files
        {
            // On a server, each read creates a new proxy named Files; locally, it returns the one
            // shared folder store.
            get { return server != null ? OBLEBEX.Remote.RemoteRepository.Create<IFileStore>(server, "Files") : Folders; }
        }

        // Where the pictures on the server are copied to, for the computer that is showing them.
        public string CopiesFolder
        {
            get
            {
                // The copies sit under the user's local application data and one folder per
                // company code, so two companies on one computer never share copies. Locally the
                // value is null.
                return server != null
                    ? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "ObleBex", "Files", server.CompanyCode)
                    : null;
            }
        }

        // Where the pictures are kept depends on how the program is connected.
        public PictureStore Pictures
        {
            // A new PictureStore is built on each read; on a server it gets a new Files proxy and
            // the copies folder.
            get { return server != null ? new PictureStore(Files, CopiesFolder) : new PictureStore(Folders); }
        }

        public ITableRepository Table(TableDefinition table)
        {
            // Locally, each call gives a new repository bound to the same connection string and
            // this definition.
            if (server == null) return new TableRepository(connectionString, table);

            // The part of the table name after 'dbo.', for the server.
            string tableName = table.TableName.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)
                ? table.TableName.Substring("dbo.".Length) : table.TableName;

            // The definition itself is passed to Create under the key get_Table, which matches the
            // getter of the Table property, alongside the server and the remote name.
            return OBLEBEX.Remote.RemoteRepository.Create<ITableRepository>(
                server, "Table." + tableName, new Dictionary<string, object> { { "get_Table", table } });
        }

        /// <summary>
        /// Each repository property below builds a new object on every read, a server proxy or a
        /// local repository on the connection string; a caller that needs one object for several
        /// calls should keep it.
        /// </summary>
        public ICompanyRepository Company
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ICompanyRepository>(server, "Company")
                    : (ICompanyRepository)new CompanyRepository(connectionString);
            }
        }

        public IInspectionRepository Inspections
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IInspectionRepository>(server, "Inspections")
                    : (IInspectionRepository)new InspectionRepository(connectionString);
            }
        }

        public IPartyRepository Parties
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IPartyRepository>(server, "Parties")
                    : (IPartyRepository)new PartyRepository(connectionString);
            }
        }

        public ICategoryRepository Categories
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ICategoryRepository>(server, "Categories")
                    : (ICategoryRepository)new CategoryRepository(connectionString);
            }
        }

        public ILeaseRepository Leases
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ILeaseRepository>(server, "Leases")
                    : (ILeaseRepository)new LeaseRepository(connectionString);
            }
        }

        public IInvoiceRepository Invoices
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IInvoiceRepository>(server, "Invoices")
                    : (IInvoiceRepository)new InvoiceRepository(connectionString);
            }
        }

        public ILeasePaymentRepository LeasePayments
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ILeasePaymentRepository>(server, "LeasePayments")
                    : (ILeasePaymentRepository)new LeasePaymentRepository(connectionString);
            }
        }

        public ITodayRepository Today
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ITodayRepository>(server, "Today")
                    : (ITodayRepository)new TodayRepository(connectionString);
            }
        }

        public ILeaseArchive LeaseArchive
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ILeaseArchive>(server, "LeaseArchive")
                    : (ILeaseArchive)new LeaseArchive(connectionString);
            }
        }

        public IAccountRepository Accounts
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IAccountRepository>(server, "Accounts")
                    : (IAccountRepository)new AccountRepository(connectionString);
            }
        }

        public ITollRepository Tolls
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ITollRepository>(server, "Tolls")
                    : (ITollRepository)new TollRepository(connectionString);
            }
        }

        public ITicketRepository Tickets
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ITicketRepository>(server, "Tickets")
                    : (ITicketRepository)new TicketRepository(connectionString);
            }
        }

        public IRepairRepository Repairs
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IRepairRepository>(server, "Repairs")
                    : (IRepairRepository)new RepairRepository(connectionString);
            }
        }

        public IAccidentRepository Accidents
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IAccidentRepository>(server, "Accidents")
                    : (IAccidentRepository)new AccidentRepository(connectionString);
            }
        }

        public ILeaseInsurance LeaseInsurance
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<ILeaseInsurance>(server, "LeaseInsurance")
                    : (ILeaseInsurance)new LeaseInsurance(connectionString);
            }
        }

        public IReportsRepository Reports
        {
            get
            {
                return server != null
                    ? OBLEBEX.Remote.RemoteRepository.Create<IReportsRepository>(server, "Reports")
                    : (IReportsRepository)new ReportsRepository(connectionString);
            }
        }

        // A report over a chosen source and fields, run locally or on the server.
        public System.Data.DataTable MasterReport(ReportSource source, IList<ReportField> fields, DateTime? from, DateTime? to, bool option)
        {
            // Locally, the report runs on the connection string with the source and field objects
            // themselves.
            if (server == null)
                return OBLEBEX.Data.MasterReport.Run(connectionString, source, fields, from, to, option);

            // For the server, each field becomes its key through FieldKey and the source is sent
            // by its Name, so only names travel and the server resolves them.
            var keys = fields.Select(OBLEBEX.Data.MasterReport.FieldKey).ToList();
            return OBLEBEX.Remote.RemoteRepository.Create<IMasterReport>(server, "MasterReport")
                .Run(source.Name, keys, from, to, option);
        }
    }

    // Whether an exception came from the DATABASE rather than from the program or
    // the disc - so every loader, save and load catches the same things.
    internal static class DataError
    {
        /// <summary>
        /// Used inside catch filters, such as the one in PictureStore.TryDelete, so the same data
        /// failures are caught with either kind of connection.
        /// </summary>
        public static bool Is(Exception ex)
        {
            // A local database is a SqlException. On the server, the same failure is a
            // RemoteDataException.
            return ex is SqlException || ex is OBLEBEX.Remote.RemoteDataException;
        }
    }
}
