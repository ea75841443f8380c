/*
 * Checks that DbHelperFactory maps each DbType to its helper and that the SQLite helper runs a
 * full create, insert and select round through ExecuteScalar. The select runs against a throwaway
 * database file. The alias picks the project's DbType over System.Data.DbType, which the
 * System.Data import also brings in.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using Torlero.CSharp.Common.Database;
using Xunit;
using DbType = Torlero.CSharp.Common.Other.Enum.DbType;

namespace Torlero.CSharp.Common.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void Factory_GivesEachDatabaseItsHelper()
        {
            Assert.IsType<SqlServerHelper>(DbHelperFactory.GetDb(DbType.SQLSERVER));
            Assert.IsType<OracleHelper>(DbHelperFactory.GetDb(DbType.ORACLE));
            Assert.IsType<SqliteHelper>(DbHelperFactory.GetDb(DbType.SQLITE));
            Assert.IsType<AccessHelper>(DbHelperFactory.GetDb(DbType.ACCESS));
            // An integer outside the enum gives null from the factory rather than an exception.
            Assert.Null(DbHelperFactory.GetDb((DbType)99));
        }

        [Fact]
        public void Sqlite_ExecuteScalarCreatesInsertsAndReadsBack()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            // Pooling=False lets each ExecuteScalar close the file fully, so File.Delete in
            // finally does not meet a connection still held by the pool.
            string conn = "Data Source=" + path + ";Pooling=False";
            DbHelper db = DbHelperFactory.GetDb(DbType.SQLITE);
            try
            {
                // The create and insert return no row, so their null results are ignored.
                db.ExecuteScalar(conn, CommandType.Text, "create table Item (Id integer primary key, Name text)");
                db.ExecuteScalar(conn, CommandType.Text, "insert into Item (Name) values (@Name)", new SqliteParameter("@Name", "项目"));
                Assert.Equal("项目", db.ExecuteScalar(conn, CommandType.Text, "select Name from Item where Id = 1"));
                Assert.Null(db.ExecuteScalar(conn, CommandType.Text, "select Name from Item where Id = 2"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
