/*
 * A test fixture that rebuilds the test database for each test class that uses it. It also offers
 * Execute, which tests use to change rows and then put them back. Test parallelization is off, so
 * that no two classes rebuild or alter the file, or bind one port, at the same time.
 */
using System.Configuration;
using System.Data.Common;
using System.IO;
using Xunit;

// The tests share the database and the ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIDALIN.KeeperCare.Tests
{
    /// <summary>
    /// Builds the "KeeperCare" database of App.config afresh from KeeperCare.sql.
    /// </summary>
    public class KeeperCareDb
    {
        public KeeperCareDb()
        {
            // File.Delete is silent when the file is absent, so the first run works too. The
            // script then runs against an empty file, as long as the connection string points at
            // KeeperCare.db.
            File.Delete("KeeperCare.db");
            Execute(File.ReadAllText("KeeperCare.sql"), null);
        }

        public static void Execute(string sql, string value)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["KeeperCare"];
            using (DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection())
            {
                connection.ConnectionString = settings.ConnectionString;
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@value";
                parameter.Value = value;
                command.Parameters.Add(parameter);
                command.ExecuteNonQuery();
            }
        }
    }
}
