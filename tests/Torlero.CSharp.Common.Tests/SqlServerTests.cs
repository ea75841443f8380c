/*
 * Runs integration tests of SqlSyncHelper against a Python TDS server, which a class fixture
 * launches once on a free loopback port and shares through its connection string. Each test
 * creates its own tables through Scalar, which sends any SQL text through the SQL Server DbHelper.
 * It then calls ParameterUpdateSync or BulkCopy and reads the rows back. The server and its data
 * last for the whole class, so every test uses distinct table names to avoid clashing with tables
 * another test made.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Torlero.CSharp.Common.Database;
using Torlero.CSharp.Common.Helper;
using Torlero.CSharp.Common.Other;
using Xunit;
using DbType = Torlero.CSharp.Common.Other.Enum.DbType;

namespace Torlero.CSharp.Common.Tests
{
    /// <summary>
    /// Starts stubs/SqlServer/tds_server.py, the SQL Server stand-in, on a free port of 127.0.0.1.
    /// </summary>
    public sealed class TdsServerFixture : IDisposable
    {
        private readonly Process m_process;

        public TdsServerFixture()
        {
            // Binding port 0 lets the OS pick a free port, and stopping the listener at once
            // releases it so the Python script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until a parent holds a stubs directory, so
            // the script is found however deep the build output sits.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            }
            m_process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "SqlServer", "tds_server.py")}\" {port}") { UseShellExecute = false });
            // Polls until the script accepts a connection. Attempts 0 to 99 each sleep 100 ms
            // after failing, about ten seconds in all. A failure on attempt 100 fails the filter,
            // so the SocketException escapes and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
            ConnectionString = Constants.C_DbConnstringFormat.Replace("@Server", "127.0.0.1," + port)
                .Replace("@UserName", "sa").Replace("@Pwd", "pwd").Replace("@DB", "SyncDb");
        }

        public string ConnectionString { get; }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            m_process.Kill();
        }
    }

    /// <summary>
    /// xUnit builds one TdsServerFixture for this class and hands it to each test's fresh instance,
    /// so all tests share one server.
    /// </summary>
    public class SqlServerTests : IClassFixture<TdsServerFixture>
    {
        private readonly string m_conn;
        private readonly DbHelper m_db = DbHelperFactory.GetDb(DbType.SQLSERVER);

        public SqlServerTests(TdsServerFixture fixture)
        {
            m_conn = fixture.ConnectionString;
        }

        private object Scalar(string sql, params SqlParameter[] parameters)
        {
            return m_db.ExecuteScalar(m_conn, CommandType.Text, sql, parameters);
        }

        private void CreateTable(string table)
        {
            Scalar($"create table dbo.[{table}] (Id int IDENTITY(1,1) PRIMARY KEY, Code int, Name nvarchar(50))");
        }

        [Fact]
        public void ParameterUpdateSync_UpdatesTheRowMatchedOnItsKeys()
        {
            Scalar("create table dbo.[Photos] (Id int IDENTITY(1,1) PRIMARY KEY, Code int, Name nvarchar(50), Photo image, Thumb image)");
            Scalar("insert into dbo.[Photos] (Code, Name, Thumb) values (@Code, @Name, @Thumb)",
                new SqlParameter("@Code", 7), new SqlParameter("@Name", "old"), new SqlParameter("@Thumb", new byte[] { 9 }));
            Scalar("insert into dbo.[Photos] (Code, Name) values (8, N'other')");

            var dt = new DataTable();
            dt.Columns.Add("Code", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Photo", typeof(byte[]));
            dt.Columns.Add("Thumb", typeof(byte[]));
            // The row keys on Code 7. Name carries a non-ASCII character to check the nvarchar
            // round trip, Photo gets bytes where the table holds NULL, and Thumb gets DBNull where
            // the table holds {9}.
            dt.Rows.Add(7, "新", new byte[] { 1, 2, 3 }, DBNull.Value);
            var columns = new Dictionary<string, string> { { "Name", "nvarchar" }, { "Photo", "image" }, { "Thumb", "image" } };

            SqlSyncHelper.ParameterUpdateSync(m_conn, "Photos", dt.Rows[0], new[] { "Code" }, columns);

            Assert.Equal("新", Scalar("select Name from dbo.[Photos] where Code = 7"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Scalar("select Photo from dbo.[Photos] where Code = @Code", new SqlParameter("@Code", 7)));
            Assert.Equal(DBNull.Value, Scalar("select Thumb from dbo.[Photos] where Code = 7"));
            // The row with Code 8 keeps its name, so only the row matched on the key columns is
            // written.
            Assert.Equal("other", Scalar("select Name from dbo.[Photos] where Code = 8"));
        }

        [Fact]
        public void ParameterUpdateSync_RetriesWithoutTheIdentityColumn()
        {
            CreateTable("Ident");
            Scalar("insert into dbo.[Ident] (Code, Name) values (1, N'a')");
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Code", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Rows.Add(99, 1, "b");

            // The dictionary lists the identity column Id, which SQL Server refuses to update, yet
            // Name is still expected to be written.
            SqlSyncHelper.ParameterUpdateSync(m_conn, "Ident", dt.Rows[0], new[] { "Code" }, new Dictionary<string, string> { { "Id", "int" }, { "Name", "nvarchar" } });

            Assert.Equal("b", Scalar("select Name from dbo.[Ident] where Code = 1"));
            // Id stays 1 although the DataRow holds 99, so the identity value is left out of the
            // write that succeeded.
            Assert.Equal(1, Scalar("select Id from dbo.[Ident] where Code = 1"));
            // Any other failure reaches the caller.
            Assert.Throws<SqlException>(() => SqlSyncHelper.ParameterUpdateSync(m_conn, "Missing", dt.Rows[0], new[] { "Code" }, new Dictionary<string, string> { { "Name", "nvarchar" } }));
        }

        /// <summary>
        /// The columns run Name, Id, Code, unlike the table's Id, Code, Name, so a copy that mapped
        /// by position would put values in the wrong columns.
        /// </summary>
        private static DataTable Rows(params object[][] rows)
        {
            var dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Code", typeof(int));
            foreach (var row in rows)
            {
                dt.Rows.Add(row);
            }
            return dt;
        }

        [Fact]
        public void BulkCopy_MapsColumnsByNameWithoutIdentityValues()
        {
            CreateTable("Bulk");
            // With false the Id values 50 and 60 are dropped, and the table numbers the rows 1 and
            // 2 itself.
            SqlSyncHelper.BulkCopy(m_conn, Rows(new object[] { "x", 50, 1 }, new object[] { "y", 60, 2 }), "Bulk", false);

            Assert.Equal(2, Scalar("select count(*) from dbo.[Bulk]"));
            Assert.Equal("y", Scalar("select Name from dbo.[Bulk] where Code = 2"));
            Assert.Equal(2, Scalar("select Id from dbo.[Bulk] where Code = 2"));
            Assert.ThrowsAny<Exception>(() => SqlSyncHelper.BulkCopy(m_conn, Rows(new object[] { "z", 70, 3 }), "Missing", false));
        }

        [Fact]
        public void BulkCopy_KeepsIdentityValuesAndSwitchesIdentityInsertOff()
        {
            Scalar("create table dbo.[KeepA] (Id int IDENTITY(1,1) PRIMARY KEY, Code int, Name nvarchar(50), Photo image)");
            CreateTable("KeepB");
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Code", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Photo", typeof(byte[]));
            dt.Rows.Add(41, 1, "x", new byte[] { 1, 2, 3 });

            SqlSyncHelper.BulkCopy(m_conn, dt, "KeepA", true);

            Assert.Equal("x", Scalar("select Name from dbo.[KeepA] where Id = 41"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Scalar("select Photo from dbo.[KeepA] where Id = 41"));
            // IDENTITY_INSERT is off again, so another table may switch it on.
            Scalar("set identity_insert dbo.[KeepB] on");
            // The pooled session still has it on for KeepB: BulkCopy switches it off and copies.
            dt.Rows[0]["Id"] = 42;
            // A new Id avoids clashing with row 41's key, and DBNull checks that a NULL image
            // copies as NULL.
            dt.Rows[0]["Photo"] = DBNull.Value;
            // SQL Server lets a session have IDENTITY_INSERT on for just one table at a time, so
            // this copy into KeepA can only succeed once the setting for KeepB is cleared.
            SqlSyncHelper.BulkCopy(m_conn, dt, "KeepA", true);
            Assert.Equal("x", Scalar("select Name from dbo.[KeepA] where Id = 42"));
            Assert.Equal(DBNull.Value, Scalar("select Photo from dbo.[KeepA] where Id = 42"));
        }
    }
}
