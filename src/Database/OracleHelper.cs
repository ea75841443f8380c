/*
 * Holds one shared DbHelper built on the OracleClient provider factory. The private constructor
 * leaves Instance() as the only way to reach it.
 */
using System.Data.OracleClient;

namespace Torlero.CSharp.Common.Database
{
    /// <summary>
    /// Oracle through System.Data.OracleClient.
    /// </summary>
    public class OracleHelper : DbHelper
    {
        private static readonly OracleHelper s_instance = new OracleHelper();

        private OracleHelper()
            : base(OracleClientFactory.Instance)
        {
        }

        public static OracleHelper Instance()
        {
            return s_instance;
        }
    }
}
