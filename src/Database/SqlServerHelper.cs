/*
 * Holds one shared DbHelper built on the SqlClient provider factory. The private constructor
 * leaves Instance() as the only way to reach it, so every caller shares it.
 */
using System.Data.SqlClient;

namespace Torlero.CSharp.Common.Database
{
    /// <summary>
    /// SQL Server through System.Data.SqlClient.
    /// </summary>
    public class SqlServerHelper : DbHelper
    {
        private static readonly SqlServerHelper s_instance = new SqlServerHelper();

        private SqlServerHelper()
            : base(SqlClientFactory.Instance)
        {
        }

        public static SqlServerHelper Instance()
        {
            return s_instance;
        }
    }
}
