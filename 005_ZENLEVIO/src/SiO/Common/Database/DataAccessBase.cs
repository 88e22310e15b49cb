using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Reflection;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// Runs commands on the connection string named in the program's &lt;connectionStrings&gt;, through
    /// the provider its providerName registers with DbProviderFactories. Callers hand in SqlParameters:
    /// they are copied into the provider's parameters, and output values are copied back after the call.
    /// </summary>
    public class DataAccessBase : IDisposable
    {
        private readonly DbProviderFactory factory;
        private readonly DbConnection connection;

        /// <summary>
        /// Opens the connection named connectionName; an entry without providerName is SQL Server's.
        /// </summary>
        public DataAccessBase(string connectionName)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionName];
            factory = DbProviderFactories.GetFactory(string.IsNullOrEmpty(settings.ProviderName) ? "System.Data.SqlClient" : settings.ProviderName);
            connection = factory.CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
        }

        public static SqlParameter MakeOutputParameter(string name, SqlDbType type)
        {
            return new SqlParameter(name, type) { Direction = ParameterDirection.Output };
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return Execute(commandType, commandText, parameters, cmd => cmd.ExecuteNonQuery());
        }

        public DataTable ExecuteDataTable(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return Execute(commandType, commandText, parameters, cmd =>
            {
                DataTable table = new DataTable();
                using (DbDataAdapter adapter = factory.CreateDataAdapter())
                {
                    adapter.SelectCommand = cmd;
                    adapter.Fill(table);
                }
                return table;
            });
        }

        /// <summary>
        /// The first row of the first result, or null when there is none.
        /// </summary>
        public DataRow ExecuteDataRow(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            DataTable table = ExecuteDataTable(commandType, commandText, parameters);
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        private T Execute<T>(CommandType commandType, string commandText, SqlParameter[] parameters, Func<DbCommand, T> run)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandType = commandType;
                // T-SQL may quote a name in brackets, as in "[name]".
                cmd.CommandText = commandText.Trim('[', ']');
                T result;
                try
                {
                    if (commandType == CommandType.StoredProcedure)
                        DeriveParameters(cmd);
                    foreach (SqlParameter p in parameters)
                    {
                        DbParameter dp = Find(cmd, p.ParameterName);
                        if (dp == null)
                        {
                            dp = cmd.CreateParameter();
                            dp.ParameterName = p.ParameterName;
                            cmd.Parameters.Add(dp);
                        }
                        dp.Direction = p.Direction;
                        dp.Value = p.Value ?? DBNull.Value;
                    }
                    result = run(cmd);
                }
                catch (DbException ex)
                {
                    throw new DatabaseException(ex, cmd);
                }
                foreach (SqlParameter p in parameters)
                    if (p.Direction != ParameterDirection.Input)
                        p.Value = Find(cmd, p.ParameterName).Value;
                return result;
            }
        }

        /// <summary>
        /// Fills cmd with the procedure's own parameter list, all NULL, so a parameter the caller
        /// leaves out is sent as NULL (a provider may refuse a call that misses one).
        /// </summary>
        private void DeriveParameters(DbCommand cmd)
        {
            using (DbCommandBuilder builder = factory.CreateCommandBuilder())
            {
                // Quoted in the provider's manner: "Update" is a reserved word in MariaDB.
                cmd.CommandText = builder.QuoteIdentifier(cmd.CommandText);
                try
                {
                    builder.GetType().GetMethod("DeriveParameters", new[] { cmd.GetType() }).Invoke(null, new object[] { cmd });
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
            foreach (DbParameter p in cmd.Parameters)
                p.Value = DBNull.Value;
        }

        /// <summary>
        /// Names match without regard to case or a leading '@'.
        /// </summary>
        private static DbParameter Find(DbCommand cmd, string name)
        {
            foreach (DbParameter p in cmd.Parameters)
                if (string.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
