/*
 * Gives business classes one open database connection and two helpers on it. The connection is
 * made at construction from the "KeeperCare" connection string. CreateCommand builds a command
 * with one named parameter, and GetValue runs such a command for a single value. Subclasses pass
 * their SQL text and one value, and the value travels as a parameter, not as SQL text.
 */
using System.Configuration;
using System.Data.Common;

namespace PRIDALIN.KeeperCare.Business
{
    /// <summary>
    /// Opens the "KeeperCare" connection of the program's .config file, through the provider that the
    /// entry names, so a bad connection string fails construction.
    /// </summary>
    public abstract class BusBase
    {
        /// <summary>
        /// Opened by the constructor and not closed by this class; every command a subclass makes
        /// runs on it.
        /// </summary>
        protected readonly DbConnection connection;

        protected BusBase()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["KeeperCare"];
            connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
        }

        protected DbCommand CreateCommand(string sql, string parameterName, object value)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = parameterName;
            parameter.Value = value;
            command.Parameters.Add(parameter);
            return command;
        }

        protected object GetValue(string sql, string parameterName, object value)
        {
            using (DbCommand command = CreateCommand(sql, parameterName, value))
            {
                // ExecuteScalar returns null when the query finds no row, so a missing row reaches
                // callers as null.
                return command.ExecuteScalar();
            }
        }
    }
}
