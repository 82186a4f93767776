/*
 * Reads two reports through SqlClient, each on its own connection that is opened and closed per
 * call, and maps each result row into a plain row object. CarsByPaymentDay lists cars grouped by
 * their instalment day. DriversAndCurrentCars lists every lease that covers today, with the
 * driver's name and the car's description assembled in SQL. Null text columns come back as null
 * through the shared Text helper.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace OBLEBEX.Data
{
    internal sealed class PaymentDayRow
    {
        public int PaymentDay { get; set; }
        public int CarId { get; set; }
        public string PlateNo { get; set; }
        public string Year { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string FinancedBy { get; set; }
        /// <summary>
        /// Null when the database has no instalment amount.
        /// </summary>
        public decimal? InstalmentAmount { get; set; }
        public string FinanceAccountNumber { get; set; }
        /// <summary>
        /// A null Active column is read as true.
        /// </summary>
        public bool Active { get; set; }
    }

    internal sealed class DriverCarRow
    {
        public string DriverName { get; set; }
        public int DriverId { get; set; }
        public string Car { get; set; }
        public decimal LeaseAmount { get; set; }
        public int LeaseId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    // Read-only reports: the cars by the day each one's finance instalment is charged, and the
    // drivers with the car each is driving now. Nothing here writes.
    internal sealed class ReportsRepository : IReportsRepository
    {
        private readonly string connectionString;

        public ReportsRepository(string connectionString)
        {
            // The constructor fails at once on a blank connection string instead of waiting for
            // the first query to fail.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("A connection string is required.", "connectionString");
            this.connectionString = connectionString;
        }

        public List<PaymentDayRow> CarsByPaymentDay()
        {
            var rows = new List<PaymentDayRow>();
            // The day must be from 1 to 31, so cars with no day or an out-of-range day are left
            // out. The list is sorted by day, then by CarId.
            const string sql = @"
SELECT PaymentDate, CarId, PlateNo, [Year], Make, Model, FinancedBy, InstalmentAmount, FinanceAccountNumber, Active
FROM dbo.Cars
WHERE PaymentDate BETWEEN 1 AND 31
ORDER BY PaymentDate, CarId";
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(new PaymentDayRow
                    {
                        PaymentDay = Convert.ToInt32(reader.GetValue(0)),
                        CarId = reader.GetInt32(1),
                        PlateNo = Text(reader, 2),
                        Year = Text(reader, 3),
                        Make = Text(reader, 4),
                        Model = Text(reader, 5),
                        FinancedBy = Text(reader, 6),
                        InstalmentAmount = reader.IsDBNull(7) ? (decimal?)null : reader.GetDecimal(7),
                        FinanceAccountNumber = Text(reader, 8),
                        Active = reader.IsDBNull(9) || reader.GetBoolean(9)
                    });
            }
            return rows;
        }

        public List<DriverCarRow> DriversAndCurrentCars()
        {
            var rows = new List<DriverCarRow>();
            // A lease counts as current when today's date falls between its start and end dates,
            // both included. A driver with two such leases appears twice, ordered by start date.
            // Blank name or car parts become empty strings, and the outer spaces are trimmed.
            string sql = @"
SELECT
    LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))) AS DriverName,
    d.DriverId,
    LTRIM(RTRIM(ISNULL(c.PlateNo, '') + '  ' + ISNULL(c.[Year], '') + ' ' + ISNULL(c.Make, '') + ' ' + ISNULL(c.Model, ''))) AS Car,
    l.LeaseRate,
    l.LeaseId,
    l.StartDate,
    l.EndDate
FROM dbo.Leasing l
JOIN dbo.Drivers d ON d.DriverId = l.DriverId
JOIN dbo.Cars c ON c.CarId = l.CarId
WHERE l.StartDate <= CAST(GETDATE() AS date) AND l.EndDate >= CAST(GETDATE() AS date)
ORDER BY DriverName, l.StartDate";
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(new DriverCarRow
                    {
                        DriverName = Text(reader, 0),
                        DriverId = reader.GetInt32(1),
                        Car = Text(reader, 2),
                        LeaseAmount = reader.GetDecimal(3),
                        LeaseId = reader.GetInt32(4),
                        StartDate = reader.GetDateTime(5),
                        EndDate = reader.GetDateTime(6)
                    });
            }
            return rows;
        }

        /// <summary>
        /// Gives null for a database null; any other value becomes its string form.
        /// </summary>
        private static string Text(SqlDataReader reader, int index)
        {
            return reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index));
        }
    }
}
