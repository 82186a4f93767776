/*
 * Lists the active cars whose IdotInspectionExpiry date is before a given day, each with the name
 * of the driver now leasing it. Expired opens one connection, first checks that the column exists,
 * then runs a single query and maps each row into an ExpiredInspection. The rows come back oldest
 * expiry first, then by plate.
 */
namespace OBLEBEX.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;

    /// <summary>
    /// One car whose IDOT inspection has run out, and the driver on it.
    /// </summary>
    internal sealed class ExpiredInspection
    {
        /// <summary>
        /// Never null: a car with no plate number gives an empty string.
        /// </summary>
        public string Plate
        {
            get; set;
        }

        /// <summary>
        /// Year, make and model joined by single spaces and trimmed at the ends; a missing middle
        /// part leaves a double space, so Year 2018, no Make and Model Camry gives "2018  Camry".
        /// </summary>
        public string Car
        {
            get; set;
        }

        public DateTime Expired
        {
            get; set;
        }

        /// <summary>
        /// The driver with a lease on the car, or <c>null</c> when none.
        /// </summary>
        public string Driver
        {
            // Null both when no lease on the car has started yet and when the latest started lease
            // ended before today; an earlier lease that is still open does not count.
            get; set;
        }
    }

    /// <summary>
    /// Reads the inspection dates kept on Cars.
    /// </summary>
    internal sealed class InspectionRepository : IInspectionRepository
    {
        private readonly string connectionString;

        public InspectionRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The active cars with an inspection past its date.
        ///
        /// Before IdotInspectionExpiry is read the column is looked for: a
        /// database without it gives an empty list rather than an exception.
        /// A car with no date at all is not in this list.
        /// </summary>
        public List<ExpiredInspection> Expired(DateTime today)
        {
            List<ExpiredInspection> found = new List<ExpiredInspection>();

            using (SqlConnection connection = new SqlConnection(this.connectionString))
            {
                connection.Open();

                string check = "SELECT CASE WHEN COL_LENGTH('dbo.Cars', 'IdotInspectionExpiry') IS NULL THEN 0 ELSE 1 END";
                using (SqlCommand command = new SqlCommand(check, connection))
                {
                    // COL_LENGTH is NULL for a missing column, so the CASE yields an int 0 or 1
                    // and the cast cannot fail.
                    if ((int)command.ExecuteScalar() == 0)
                    {
                        return found;
                    }
                }

                // The driver is the one on the car's most recent lease that has
                // started, as long as that lease has not ended.
                const string sql =
                    "SELECT ISNULL(c.PlateNo, ''), "
                    + "LTRIM(RTRIM(ISNULL(c.[Year], '') + ' ' + ISNULL(c.Make, '') + ' ' + ISNULL(c.Model, ''))), "
                    + "c.IdotInspectionExpiry, "
                    + "CASE WHEN x.LeaseId IS NOT NULL AND (x.EndDate IS NULL OR x.EndDate >= @Today) "
                    + "     THEN LTRIM(RTRIM(ISNULL(d.FirstName, '') + ' ' + ISNULL(d.LastName, ''))) END "
                    + "FROM dbo.Cars c "
                    + "OUTER APPLY (SELECT TOP 1 l.LeaseId, l.EndDate, l.DriverId FROM dbo.Leasing l WHERE l.CarId = c.CarId "
                    + "  AND l.StartDate <= @Today "
                    + "  ORDER BY l.StartDate DESC, l.LeaseId DESC) x "
                    + "LEFT JOIN dbo.Drivers d ON d.DriverId = x.DriverId "
                    + "WHERE ISNULL(c.Active, 1) = 1 AND c.IdotInspectionExpiry < @Today "
                    + "ORDER BY c.IdotInspectionExpiry, c.PlateNo";

                // A NULL Active counts as active, and a car whose expiry is NULL fails the
                // comparison and is left out.
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    // The comparison is strictly before today, so a car expiring on 1 March is not
                    // listed on 1 March but is on 2 March.
                    command.Parameters.Add("@Today", System.Data.SqlDbType.Date).Value = today.Date;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Columns 0 and 1 are wrapped in ISNULL and cannot be NULL; column 3
                            // is NULL whenever the CASE has no match.
                            found.Add(new ExpiredInspection
                            {
                                Plate = reader.GetString(0),
                                Car = reader.GetString(1),
                                Expired = reader.GetDateTime(2),
                                Driver = reader.IsDBNull(3) ? null : reader.GetString(3)
                            });
                        }
                    }
                }
            }

            return found;
        }
    }
}
