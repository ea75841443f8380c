/*
 * Holds one shared DbHelper built on the OLE DB provider factory. The private constructor leaves
 * Instance() as the only way to reach it.
 */
using System.Data.OleDb;

namespace Torlero.CSharp.Common.Database
{
    /// <summary>
    /// Access (OLE DB) through System.Data.OleDb.
    /// </summary>
    public class AccessHelper : DbHelper
    {
        private static readonly AccessHelper s_instance = new AccessHelper();

        private AccessHelper()
            : base(OleDbFactory.Instance)
        {
        }

        public static AccessHelper Instance()
        {
            return s_instance;
        }
    }
}
