/*
 * Reads and writes rows of dbo.LeaseInsurance, each linking a certificate file's path to a lease,
 * car and driver. Every method opens its own connection and disposes of it before returning, so
 * calls share nothing but the connection string. Available tells callers whether the table exists
 * before they use the other methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    #region  Certificates of insurance kept with a lease

    /// <summary>
    /// Add does not send AddedOn, so its value is only known once the row is read back.
    /// </summary>
    internal sealed class InsuranceCertificate
    {
        public int InsuranceId { get; set; }
        public int LeaseId { get; set; }
        public int CarId { get; set; }
        public int DriverId { get; set; }
        public string FilePath { get; set; }
        public string OriginalName { get; set; }
        public DateTime AddedOn { get; set; }
    }

    internal sealed class LeaseInsurance : ILeaseInsurance
    {
        private readonly string connectionString;
        public LeaseInsurance(string connectionString) { this.connectionString = connectionString; }

        /// <summary>
        /// Returns an opened connection; the caller must dispose of it.
        /// </summary>
        private SqlConnection Open()
        { var c = new SqlConnection(connectionString); c.Open(); return c; }

        public bool Available()
        {
            // OBJECT_ID with type 'U' is null unless a user table of that name exists; the CASE
            // always yields an int, so the cast holds.
            using (SqlConnection c = Open())
            using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.LeaseInsurance', 'U') IS NULL THEN 0 ELSE 1 END", c))
                return (int)cmd.ExecuteScalar() == 1;
        }

        private const string Columns = "SELECT InsuranceId, LeaseId, CarId, DriverId, FilePath, OriginalName, AddedOn FROM dbo.LeaseInsurance ";

        public List<InsuranceCertificate> ForLease(int leaseId)
        {
            // Oldest id first.
            return Read(Columns + "WHERE LeaseId = @Id ORDER BY InsuranceId",
                c => c.Parameters.Add("@Id", SqlDbType.Int).Value = leaseId);
        }

        public List<InsuranceCertificate> ForDriverAndCar(int driverId, int carId)
        {
            // Newest first; certificates added at the same moment are ordered by higher id first.
            return Read(Columns + "WHERE DriverId = @DriverId AND CarId = @CarId ORDER BY AddedOn DESC, InsuranceId DESC",
                c => { c.Parameters.Add("@DriverId", SqlDbType.Int).Value = driverId;
                       c.Parameters.Add("@CarId", SqlDbType.Int).Value = carId; });
        }

        /// <summary>
        /// Ordinals follow the column order in Columns, so the two must change together.
        /// OriginalName is the only column read with a null check.
        /// </summary>
        private List<InsuranceCertificate> Read(string sql, Action<SqlCommand> parameters)
        {
            var rows = new List<InsuranceCertificate>();
            using (SqlConnection c = Open())
            using (var cmd = new SqlCommand(sql, c))
            {
                parameters(cmd);
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add(new InsuranceCertificate
                        {
                            InsuranceId = r.GetInt32(0), LeaseId = r.GetInt32(1), CarId = r.GetInt32(2), DriverId = r.GetInt32(3),
                            FilePath = r.GetString(4), OriginalName = r.IsDBNull(5) ? null : r.GetString(5), AddedOn = r.GetDateTime(6)
                        });
            }
            return rows;
        }

        public int Add(InsuranceCertificate certificate)
        {
            using (SqlConnection c = Open())
            using (var sql = new SqlCommand(
                "INSERT INTO dbo.LeaseInsurance (LeaseId, CarId, DriverId, FilePath, OriginalName) " +
                "VALUES (@LeaseId, @CarId, @DriverId, @FilePath, @OriginalName); SELECT CAST(SCOPE_IDENTITY() AS int);", c))
            {
                sql.Parameters.Add("@LeaseId", SqlDbType.Int).Value = certificate.LeaseId;
                sql.Parameters.Add("@CarId", SqlDbType.Int).Value = certificate.CarId;
                sql.Parameters.Add("@DriverId", SqlDbType.Int).Value = certificate.DriverId;
                sql.Parameters.Add("@FilePath", SqlDbType.NVarChar, 400).Value = certificate.FilePath;
                // A null name is sent as DBNull, since a null parameter value would not be sent as
                // SQL NULL.
                sql.Parameters.Add("@OriginalName", SqlDbType.NVarChar, 260).Value = (object)certificate.OriginalName ?? DBNull.Value;
                // SCOPE_IDENTITY in the same batch gives the id of this insert, cast to int in SQL
                // so the unboxing cast holds.
                return (int)sql.ExecuteScalar();
            }
        }

        /// <summary>
        /// Deletes the row only; the certificate file is left where it is. An unknown id deletes
        /// nothing and raises no error.
        /// </summary>
        public void Remove(int insuranceId)
        {
            using (SqlConnection c = Open())
            using (var sql = new SqlCommand("DELETE FROM dbo.LeaseInsurance WHERE InsuranceId = @Id", c))
            { sql.Parameters.Add("@Id", SqlDbType.Int).Value = insuranceId; sql.ExecuteNonQuery(); }
        }
    }

    #endregion
}
