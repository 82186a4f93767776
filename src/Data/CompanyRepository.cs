/*
 * Reads the one company profile row, and reads, writes and clears the named text settings kept in
 * dbo.CompanySettings. Get asks InvoiceRepository.HasNoDeductible whether the NoDeductibleFee
 * column exists and builds its select around the answer, so both old and new databases give the
 * same nine columns. GetSetting and SaveSetting both call CheckSettingName first, so only names
 * listed in SettingNames ever reach the database. Each call opens and disposes its own connection,
 * and the connection string is the only shared state.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    // The company profile, and the settings that are simple words kept beside
    // it -- the IPASS web link, the email wording, the change-car messages.
    //
    // An empty setting is taken as not being set, so one that was never filled
    // falls back to its built-in wording.
    internal sealed class CompanyRepository : ICompanyRepository
    {
        private readonly string connectionString;

        public CompanyRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public CompanyInfo Get()
        {
            using (SqlConnection connection = new SqlConnection(this.connectionString))
            {
                connection.Open();

                // NoDeductibleFee joins the profile when the column is there
                // (the migration added it); before then it is simply blank.  A
                // constant NULL keeps the CompanyInfo type the one source for
                // the column.
                string amount = InvoiceRepository.HasNoDeductible(connection, null) ? "NoDeductibleFee " : "CAST(NULL AS decimal(18, 2)) ";

                // When several rows exist, the one with the lowest CompanyId is the profile; an
                // empty table makes Get return null.
                string sql = "SELECT TOP 1 CompanyName, Address, City, State, ZipCode, PhoneNumber, EmailAddress, "
                    + "InvoiceNotes, " + amount + "FROM dbo.Company ORDER BY CompanyId";

                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }

                        // Turns DBNull into null and any other value into its string form, so the
                        // profile's text fields are null rather than empty when unset.
                        Func<int, string> text = delegate (int i)
                        {
                            return reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
                        };

                        CompanyInfo company = new CompanyInfo
                        {
                            Name = text(0),
                            Address = text(1),
                            City = text(2),
                            State = text(3),
                            ZipCode = text(4),
                            Phone = text(5),
                            Email = text(6),
                            InvoiceNotes = text(7)
                        };
                        // When the constant NULL was selected, this column is always DBNull, so
                        // the fee comes back as null.
                        company.NoDeductibleFee = reader.IsDBNull(8) ? (decimal?)null : reader.GetDecimal(8);
                        return company;
                    }
                }
            }
        }

        private static void CheckSettingName(string name)
        {
            // Array.IndexOf uses default string equality, so the match is case-sensitive and
            // "ipasswebsite" is rejected; a null name matches nothing and is rejected too.
            if (Array.IndexOf(SettingNames, name) < 0)
            {
                throw new ArgumentException("There is no company setting called " + name + ".", "name");
            }
        }

        public string GetSetting(string name)
        {
            CheckSettingName(name);

            using (SqlConnection connection = new SqlConnection(this.connectionString))
            using (SqlCommand command = new SqlCommand(
                "IF OBJECT_ID('dbo.CompanySettings', 'U') IS NOT NULL "
                + "SELECT Value FROM dbo.CompanySettings WHERE Name = @Name", connection))
            {
                // A database before the migration has no settings table at all;
                // an application a step ahead of its database still runs, on the
                // wording built into it.
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 100).Value = name;

                connection.Open();
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null both when the IF skips the select and when no row has
                // this name, and DBNull when the row's Value is NULL; all three read as not set.
                return value == null || value == DBNull.Value ? null : (string)value;
            }
        }

        // Empties the setting to take it back to no value -- which every caller
        // reads as not being set, and so as the built-in wording.
        public void SaveSetting(string name, string value)
        {
            CheckSettingName(name);

            // The length is checked before any connection is opened; a null value passes and is
            // sent to the DELETE branch.
            if (value != null && value.Length > MaxSettingLength)
            {
                throw new ArgumentException("This setting is too long.", "value");
            }

            // An empty or null value deletes the row; otherwise the UPDATE runs first and the
            // INSERT only when it touched no row, so each name keeps a single row.
            using (SqlConnection connection = new SqlConnection(this.connectionString))
            using (SqlCommand command = new SqlCommand(
                string.IsNullOrEmpty(value)
                ? "DELETE FROM dbo.CompanySettings WHERE Name = @Name"
                : "UPDATE dbo.CompanySettings SET Value = @Value, ChangedAt = SYSUTCDATETIME() WHERE Name = @Name; "
                + "IF @@ROWCOUNT = 0 INSERT INTO dbo.CompanySettings (Name, Value) VALUES (@Name, @Value);", connection))
            {
                command.Parameters.Add("@Name", SqlDbType.NVarChar, 100).Value = name;
                // A size of -1 sends nvarchar(max), so a value up to MaxSettingLength characters
                // is not cut short by the parameter.
                command.Parameters.Add("@Value", SqlDbType.NVarChar, -1).Value = (object)value ?? DBNull.Value;

                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private const int MaxSettingLength = 200000;

        // What can be kept here, so the name sent to the database is not asked
        // off the caller.
        public static readonly string[] SettingNames = new string[]
        {
            IpassWebsite, EmailWording, TextMessages, LeaseSetupAsked
        };

        /// <summary>
        /// These constants are the exact Name values stored in the table; because they are
        /// compile-time constants, SettingNames gets their values even though it is declared above
        /// them.
        /// </summary>
        public const string IpassWebsite = "IpassWebsite";

        public const string EmailWording = "EmailWording";

        public const string TextMessages = "TextMessages";

        public const string LeaseSetupAsked = "LeaseSetupAsked";
    }
}
