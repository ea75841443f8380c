/*
 * Writes data into SQL Server tables. ParameterUpdateSync builds a parameterized UPDATE for one
 * DataRow from a column-to-type map and a list of key columns. When the server rejects an update
 * of an identity column, it runs the update again without that column. BulkCopy writes a whole
 * DataTable with SqlBulkCopy, and when the server reports that another table already has
 * IDENTITY_INSERT on, it switches that table off and tries again. Both find recoverable errors by
 * matching Chinese message text, so recovery happens only when the server's messages contain those
 * phrases.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using Torlero.CSharp.Common.Database;
using Torlero.CSharp.Common.Other.Enum;
using DbType = Torlero.CSharp.Common.Other.Enum.DbType;

namespace Torlero.CSharp.Common.Helper
{
    public static class SqlSyncHelper
    {
        /// <summary>
        /// dr needs a column for every key and for every tableColumnType key. These names go into
        /// the SQL without brackets.
        /// </summary>
        public static void ParameterUpdateSync(string sqlconnstring, string tableName, DataRow dr, string[] keys, Dictionary<string, string> tableColumnType)
        {
            string sqlStr = string.Empty;

            string keyUpdate = string.Empty;
            // The dictionary's enumeration order sets the SET order. For {Name: nvarchar, Photo:
            // image}, keys ["Id"] and table "T", the statement is "update dbo.[T] set Name =
            // @Name,Photo = @Photo where Id = @Id".
            for (int i = 0; i < tableColumnType.Count; i++)
            {
                keyUpdate += string.Format("{0} = {1}", tableColumnType.ElementAt(i).Key, $"@{tableColumnType.ElementAt(i).Key}");
                if (i < tableColumnType.Count - 1)
                {
                    keyUpdate += ",";
                }
            }

            string keyWhere = string.Empty;
            // Keys are joined with " and ". An empty keys array leaves nothing after "where".
            for (int i = 0; i < keys.Length; i++)
            {
                keyWhere += string.Format("{0} = {1}", keys[i], $"@{keys[i]}");
                if (i < keys.Length - 1)
                {
                    keyWhere += " and ";
                }
            }
            string safeTableName = tableName == null ? tableName : tableName.Replace("]", "]]");
            sqlStr = $"update dbo.[{safeTableName}] set {keyUpdate} where {keyWhere}";

            List<SqlParameter> para = new List<SqlParameter>();
            // Key parameters come first, then one parameter per column, found at i - keys.Length.
            // With keys ["Id"] and columns {Name, Photo}, i = 0, 1 and 2 give @Id, @Name and
            // @Photo.
            for (int i = 0; i < keys.Length + tableColumnType.Count; i++)
            {
                if (i < keys.Length)
                {
                    para.Add(new SqlParameter($"@{keys[i]}", dr[keys[i]]));
                }
                else
                {
                    // Any type string containing "image" in any case takes this path. A DBNull
                    // cell converts to an empty string and gets a typed Image null, so the server
                    // receives a null of that type. Any other value is cast to byte[], and a value
                    // that is not a byte array throws here.
                    if (tableColumnType.ElementAt(i - keys.Length).Value.IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!string.IsNullOrEmpty(dr[tableColumnType.ElementAt(i - keys.Length).Key].ToString()))
                        {
                            para.Add(new SqlParameter($"@{tableColumnType.ElementAt(i - keys.Length).Key}", (byte[])dr[tableColumnType.ElementAt(i - keys.Length).Key]));
                        }
                        else
                        {
                            para.Add(new SqlParameter($"@{tableColumnType.ElementAt(i - keys.Length).Key}", System.Data.SqlDbType.Image) { Value = DBNull.Value });
                        }
                    }
                    else
                    {
                        para.Add(new SqlParameter($"@{tableColumnType.ElementAt(i - keys.Length).Key}", dr[tableColumnType.ElementAt(i - keys.Length).Key]));
                    }
                }
            }

            try
            {
                DbHelperFactory.GetDb(DbType.SQLSERVER).ExecuteScalar(sqlconnstring, CommandType.Text, sqlStr, para.ToArray());
            }
            catch (Exception ex)
            {
                /*忽略主键更新*/
                if (ex.Message.Contains("无法更新标识列"))
                {
                    // Takes the text between the first two single quotes of the message as the
                    // name of the identity column.
                    string colKey = ex.Message.Split('\'')[1];
                    List<string> listKeyValue = keyUpdate.Split(',').ToList();
                    List<string> listKeyValueNew = new List<string>();
                    // The scan runs over the untouched list and removes from the copy. For
                    // example, "Id = @Id" is split at '=' and trimmed to "Id" before it is
                    // compared with colKey.
                    for (int i = 0; i < listKeyValue.Count; i++)
                    {
                        listKeyValueNew.Add(listKeyValue[i]);
                    }
                    for (int i = 0; i < listKeyValue.Count; i++)
                    {
                        if (listKeyValue[i].Split('=').First().Trim() == colKey)
                        {
                            listKeyValueNew.RemoveAt(i);
                        }
                    }
                    keyUpdate = string.Empty;
                    for (int i = 0; i < listKeyValueNew.Count; i++)
                    {
                        keyUpdate += listKeyValueNew[i];
                        if (i != listKeyValueNew.Count - 1)
                        {
                            keyUpdate += ",";
                        }
                    }
                    sqlStr = $"update dbo.[{safeTableName}] set {keyUpdate} where {keyWhere}";/*忽略主键之后Sql语句*/

                    // The same parameter array is used again. The parameter of the removed column
                    // stays in it but the statement no longer refers to it. An error from this
                    // second attempt is not caught here.
                    DbHelperFactory.GetDb(DbType.SQLSERVER).ExecuteScalar(sqlconnstring, CommandType.Text, sqlStr, para.ToArray());/*忽略主键*/
                }
                else
                {
                    // Any other failure reaches the caller, so it does not take the row as updated.
                    throw;
                }
            }
        }

        /// <summary>
        /// With isIdentityInsert, KeepIdentity keeps the source identity values and columns map by
        /// position, because no mappings are added. Without it, each DataTable column maps to the
        /// destination column of the same name, so column order need not match.
        /// </summary>
        public static void BulkCopy(string sqlconnstring, DataTable dt, string tableName, bool isIdentityInsert)
        {
            while (true)
            {
                try
                {
                    if (isIdentityInsert)
                    {
                        using (var sqlBulkCopy = new SqlBulkCopy(sqlconnstring,
                            SqlBulkCopyOptions.KeepIdentity))
                        {
                            // Sending all rows in one batch means that an empty table gives a
                            // BatchSize of 0, which SqlBulkCopy also treats as a single batch. The
                            // timeout is 600 seconds.
                            sqlBulkCopy.BatchSize = dt.Rows.Count;
                            sqlBulkCopy.BulkCopyTimeout = 600;
                            sqlBulkCopy.DestinationTableName = $"dbo.[{tableName}]";
                            sqlBulkCopy.WriteToServer(dt);
                        }
                        string safeTableName = tableName == null ? tableName : tableName.Replace("]", "]]");
                        string sqlStr = $"set identity_insert dbo.[{safeTableName}] off";
                        DbHelperFactory.GetDb(DbType.SQLSERVER).ExecuteScalar(sqlconnstring, CommandType.Text, sqlStr);
                    }
                    else
                    {
                        using (var sqlBulkCopy = new SqlBulkCopy(sqlconnstring,
                           SqlBulkCopyOptions.Default))
                        {
                            sqlBulkCopy.BatchSize = dt.Rows.Count;
                            sqlBulkCopy.BulkCopyTimeout = 600;
                            sqlBulkCopy.DestinationTableName = $"dbo.[{tableName}]";
                            foreach (DataColumn dc in dt.Columns)
                            {
                                sqlBulkCopy.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                            }
                            sqlBulkCopy.WriteToServer(dt);
                        }
                    }
                }
                catch (Exception ex)
                {
                    /*
                        * 修复错误：“IDENTITY_INSERT 已经为 ON”。当另一个会话期间没有将其设置为 ON 时，无法执行 SET 操作。
                        * 例如每个会话只能有一个表将 IDENTITY_INSERT 属性设置为 ON。如果一个表的 IDENTITY_INSERT 属性已经为 ON，
                        * 则当另一个表执行 SET IDENTITY_INSERT ON 时，将返回 SQL Server 错误消息 8107。若要解决该错误消息，请在突出显
                        * 示的表上首先执行 SET IDENTITY_INSERT OFF 语句。
                        */
                    if (ex.Message.Contains("IDENTITY_INSERT 已经为 ON") && ex.Message.Contains("执行 SET 操作"))
                    {
                        // The first and second quoted names in the message become onStr and
                        // closeStr. Each is split on '.' so that only the last part is compared:
                        // "db.dbo.A" gives "A".
                        string onStr = ex.Message.Split('\'')[1];
                        string closeStr = ex.Message.Split('\'')[3];
                        string[] onArray = onStr.Split('.');
                        string[] closeArray = closeStr.Split('.');
                        // Only when the tables differ is the other table switched off and the copy
                        // retried. Any other error, or the same table, ends the loop and reaches
                        // the caller.
                        if (onArray[onArray.Length - 1] != closeArray[closeArray.Length - 1])
                        {
                            // Switches off the table named first in the message, with any ']'
                            // doubled. The continue then runs the whole copy again.
                            string sqlStr = $"set identity_insert dbo.[{onArray[onArray.Length - 1].Replace("]", "]]")}] off";
                            DbHelperFactory.GetDb(DbType.SQLSERVER).ExecuteScalar(sqlconnstring, CommandType.Text, sqlStr);

                            continue;
                        }
                    }
                    throw;
                }
                break;
            }
        }
    }
}
