using System.Data.SqlClient;
using OBLEBEX.Data;

namespace OBLEBEX.Tests.Data
{
    /// <summary>
    /// The tests of the repositories run on the database that App.config names (stubs/start-database.sh
    /// starts one). Each test class empties the tables it works on first; classes run one at a time.
    /// </summary>
    internal static class Db
    {
        public static DataStore Store() { return DataStore.FromAppConfig(); }

        public static void Clear(params string[] tables)
        {
            using (var c = new SqlConnection(TableRepository.AppConfigConnectionString()))
            {
                c.Open();
                foreach (string t in tables)
                    using (var cmd = new SqlCommand("DELETE FROM dbo." + t, c)) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Adds a car through the program's own table repository.</summary>
        public static int Car(string plate, bool? active = true)
        {
            return Store().Table(Tables.Cars).Add(new System.Collections.Generic.Dictionary<string, object>
                { { "Make", "Toyota" }, { "Model", "Camry" }, { "PlateNo", plate }, { "Active", active } });
        }

        public static int Driver(string first, string last)
        {
            return Store().Table(Tables.Drivers).Add(new System.Collections.Generic.Dictionary<string, object>
                { { "FirstName", first }, { "LastName", last }, { "Active", true }, { "DateAdded", System.DateTime.Today } });
        }

        public static int Lease(int car, int driver, System.DateTime start, System.DateTime end, decimal rate = 350m)
        {
            return Store().Leases.Add(new Lease { CarId = car, DriverId = driver, StartDate = start, EndDate = end, LeaseRate = rate });
        }

        /// <summary>Every table the repositories write, emptied.</summary>
        public static void ClearAll()
        {
            Clear("AccidentFiles", "Accidents", "LeaseInsurance", "InvoiceAdjustments", "Invoices", "Tolls", "TollCredits",
                  "AccountEntries", "SubCategories", "Categories", "Parties", "Tickets", "Repairs", "Leasing", "LeasingArchive",
                  "Cars", "Drivers", "Company", "CompanySettings");
        }

        public static object Scalar(string sql)
        {
            using (var c = new SqlConnection(TableRepository.AppConfigConnectionString()))
            using (var cmd = new SqlCommand(sql, c))
            {
                c.Open();
                return cmd.ExecuteScalar();
            }
        }
    }
}
