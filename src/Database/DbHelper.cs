using System.Data;
using System.Data.Common;

namespace Torlero.CSharp.Common.Database
{
    /// <summary>
    /// Runs commands through the ADO.NET provider factory that each database's helper hands in.
    /// </summary>
    public abstract class DbHelper
    {
        private readonly DbProviderFactory m_factory;

        protected DbHelper(DbProviderFactory factory)
        {
            m_factory = factory;
        }

        /// <summary>
        /// Opens a connection, runs the command and gives the first column of the first row, or
        /// null when there is no row.
        /// </summary>
        public object ExecuteScalar(string connectionString, CommandType cmdType, string cmdText, params DbParameter[] parameters)
        {
            using (DbConnection connection = m_factory.CreateConnection())
            using (DbCommand command = connection.CreateCommand())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                command.CommandType = cmdType;
                command.CommandText = cmdText;
                command.Parameters.AddRange(parameters);
                try
                {
                    return command.ExecuteScalar();
                }
                finally
                {
                    // Frees the parameters, so that a caller can pass them again in a retry.
                    command.Parameters.Clear();
                }
            }
        }
    }
}
