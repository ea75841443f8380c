/*
 * Holds one shared DbHelper built on the Microsoft.Data.Sqlite provider factory. The private
 * constructor leaves Instance() as the only way to reach it.
 */
using Microsoft.Data.Sqlite;

namespace Torlero.CSharp.Common.Database
{
    /// <summary>
    /// SQLite through Microsoft.Data.Sqlite.
    /// </summary>
    public class SqliteHelper : DbHelper
    {
        private static readonly SqliteHelper s_instance = new SqliteHelper();

        private SqliteHelper()
            : base(SqliteFactory.Instance)
        {
        }

        public static SqliteHelper Instance()
        {
            return s_instance;
        }
    }
}
