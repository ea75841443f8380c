/*
 * Returns the helper that the matching database class's Instance() method gives for a DbType, so
 * callers get a DbHelper without naming the concrete class. Any value not listed in the switch
 * yields null.
 */
using Torlero.CSharp.Common.Other.Enum;

namespace Torlero.CSharp.Common.Database
{
    public class DbHelperFactory
    {
        public static DbHelper GetDb(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.SQLSERVER:
                    return SqlServerHelper.Instance();
                case DbType.ORACLE:
                    return OracleHelper.Instance();
                case DbType.SQLITE:
                    return SqliteHelper.Instance();
                case DbType.ACCESS:
                    return AccessHelper.Instance();
                default:
                    return null;
            }
        }
    }
}
