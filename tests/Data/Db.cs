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
