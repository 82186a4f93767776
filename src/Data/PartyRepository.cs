/*
 * Keeps the parties that account charges are made to, backed by the Parties table. GetAll returns
 * each party with its number of account entries. Add trims and checks the text, inserts one party
 * and returns its new id, and Delete removes one by id; each call opens its own connection through
 * Open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    // A party you can charge something to: a driver, an owner, or anyone else who comes up.
    internal sealed class Party
    {
        public int PartyId { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Notes { get; set; }
        public int Entries { get; set; }            // how many charges it has

        /// <summary>
        /// Lets a party show as its name wherever a list control displays it.
        /// </summary>
        public override string ToString() { return Name; }
    }

    internal sealed class PartyRepository : IPartyRepository
    {
        /// <summary>
        /// Text longer than these limits is cut, not refused.
        /// </summary>
        public const int NameMaxLength = 150;
        public const int PhoneMaxLength = 30;
        public const int NotesMaxLength = 250;

        private readonly string connectionString;

        public PartyRepository(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("A connection string is required.", "connectionString");

            this.connectionString = connectionString;
        }

        public List<Party> GetAll()
        {
            var parties = new List<Party>();

            // Parties come sorted by name; a subquery counts each party's entries, so a party with
            // none shows 0.
            using (var connection = Open())
            using (var command = new SqlCommand(
                "SELECT p.PartyId, p.PartyName, p.Phone, p.Notes, " +
                "       (SELECT COUNT(*) FROM dbo.AccountEntries e WHERE e.PartyId = p.PartyId) " +
                "FROM dbo.Parties p ORDER BY p.PartyName", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    parties.Add(new Party
                    {
                        PartyId = reader.GetInt32(0),
                        Name = reader.GetString(1),
                        Phone = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        Notes = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        Entries = reader.GetInt32(4)
                    });
                }
            }

            return parties;
        }

        public int Add(string name, string phone, string notes)
        {
            // A null or blank name is refused. One longer than 150 characters is cut and trimmed
            // again, so the cut leaves no trailing space.
            name = (name ?? "").Trim();
            if (name.Length == 0)
                throw new ArgumentException("A name is required.", "name");
            if (name.Length > NameMaxLength)
                name = name.Substring(0, NameMaxLength).Trim();

            using (var connection = Open())
            using (var command = new SqlCommand(
                "INSERT INTO dbo.Parties (PartyName, Phone, Notes) OUTPUT INSERTED.PartyId VALUES (@Name, @Phone, @Notes)", connection))
            {
                command.Parameters.Add("@Name", SqlDbType.NVarChar, NameMaxLength).Value = name;
                command.Parameters.Add("@Phone", SqlDbType.NVarChar, PhoneMaxLength).Value = TextOrNull(phone, PhoneMaxLength);
                command.Parameters.Add("@Notes", SqlDbType.NVarChar, NotesMaxLength).Value = TextOrNull(notes, NotesMaxLength);

                try
                {
                    // OUTPUT INSERTED.PartyId returns the new identity from the same statement.
                    return (int)command.ExecuteScalar();
                }
                catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)   // PartyName is unique
                {
                    throw new DuplicateNameException("There is already a party named \"" + name + "\".");
                }
            }
        }

        public void Delete(int partyId)
        {
            using (var connection = Open())
            using (var command = new SqlCommand("DELETE FROM dbo.Parties WHERE PartyId = @Id", connection))
            {
                command.Parameters.Add("@Id", SqlDbType.Int).Value = partyId;
                // An id that does not exist deletes nothing and raises no error.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Blank text is stored as NULL rather than an empty string; other text is trimmed and cut
        /// to maxLength.
        /// </summary>
        private static object TextOrNull(string text, int maxLength)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return DBNull.Value;
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SqlConnection Open()
        {
            var connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
