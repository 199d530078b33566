using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SQLite;

namespace ZenviFen.DataAccess
{
    public static class Sqlite
    {
        /// <summary>
        /// Names the four statement kinds; the lower-case members take the default values 0 to 3 in
        /// declaration order.
        /// </summary>
        public enum QueryTypes
        {
            read,
            insert,
            update,
            delete
        }

        /// <summary>
        /// Reads every sqlite_master entry of type 'table' and returns the names in reader order. A
        /// database with no tables gives an empty list rather than null, and command failures
        /// propagate to the caller.
        /// </summary>
        public static List<string> GetTables(SQLiteConnection dbConnection)
        {
            List<string> tableList = new List<string>();
            String sqlCmd = String.Empty;

            try
            {
                sqlCmd = "SELECT name FROM sqlite_master WHERE type='table'";
                using (var cmd = new SQLiteCommand(sqlCmd, dbConnection))
                {
                    using SQLiteDataReader reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            tableList.Add(reader.GetString(0));
                        }
                    }
                }
            }
            catch (Exception ex) { throw ex; }

            return tableList;
        }

        public static bool ColumnExists(String table, String colName, SQLiteConnection dbConnection)
        {
            bool exists = false;
            if (dbConnection.State == System.Data.ConnectionState.Open)
            {
                using var cmd = dbConnection.CreateCommand();
                cmd.CommandText = string.Format("PRAGMA table_info({0})", table);
                using var reader = cmd.ExecuteReader();
                int nameIndex = reader.GetOrdinal("Name");

                while (reader.Read())
                {
                    // Equals here is an ordinal, case-sensitive comparison, so "ID" does not match
                    // "Id". The loop keeps reading after a match, so duplicate names have no
                    // further effect.
                    if (reader.GetString(nameIndex).Equals(colName))
                        exists = true;
                }
            }

            return exists;
        }

        /// <summary>
        /// Builds "Create Table name (col type ,col type )" from the dictionary, with each key a
        /// column name and each value its type and constraint text, in the dictionary's enumeration
        /// order. For example, Users with {Id: "INTEGER PRIMARY KEY", Name: "TEXT"} gives "Create
        /// Table Users (Id INTEGER PRIMARY KEY ,Name TEXT )".
        /// </summary>
        public static void CreateTable(string table_name, Dictionary<string, string> columns, SQLiteConnection dbConnection)
        {
            string sql_columns = string.Empty;
            string sql_cols = "Create Table " + table_name;

            if (columns.Count > 0)
            {
                sql_columns = " (";
                foreach (var x in columns)
                {
                    sql_columns += x.Key + " " + x.Value + " ,";
                }
                // Only the trailing comma is removed, so the space written before it stays, which
                // is why the example ends in "TEXT )".
                sql_columns = sql_columns.TrimEnd(",".ToCharArray());
                sql_columns += ")";
            }

            // An empty dictionary still produces a parenthesised list, giving "Create Table name
            // ()".
            if (sql_columns == String.Empty)
            {
                sql_columns = " ()";
            }

            String sqlCmd = String.Empty;
            try
            {
                sqlCmd = sql_cols + sql_columns;
                using (SQLiteCommand sqlCmdQue = new SQLiteCommand(sqlCmd, dbConnection))
                {
                    sqlCmdQue.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as the table already existing, is rethrown as a base Exception
                // whose message carries the table name and the provider's message.
                throw new Exception("Error creating table: " + table_name + ": " + ex.Message);
            }
         

        }

        /// <summary>
        /// Runs "Alter Table t add column c type". The result is true on success and false is never
        /// returned, because every failure is rethrown with the column and table named in the
        /// message.
        /// </summary>
        public static bool AddColumn(string table_name, string column, string type, SQLiteConnection dbConnection)
        {
            bool bRet = false;

            String sqlCmd = "Alter Table " + table_name + " add column " + column + " " + type;
            try
            {
                using (SQLiteCommand sqlCmdQue = new SQLiteCommand(sqlCmd, dbConnection))
                {
                    sqlCmdQue.ExecuteNonQuery();
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding column: " + column + " to table " + table_name + ": " + ex.Message);
            }

            return bRet;

        }
        /// <summary>
        /// Appends " default " and value as raw SQL text, so a text default must carry its own
        /// quotes. For example, type TEXT with value "'none'" gives "... add column c TEXT default
        /// 'none'", while value "0" gives a numeric default.
        /// </summary>
        public static bool AddColumn(string table_name, string column, string type, string value, SQLiteConnection dbConnection)
        {
            bool bRet = false;
            string defaultValue = string.Empty;

            String sqlCmd = "Alter Table " + table_name + " add column " + column + " " + type + " default " + value;
            try
            {
                using (SQLiteCommand sqlCmdQue = new SQLiteCommand(sqlCmd, dbConnection))
                {
                    sqlCmdQue.ExecuteNonQuery();
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                throw new Exception("Error adding column: " + column + " to table " + table_name + ": " + ex.Message);
            }

            return bRet;

        }

        /// <summary>
        /// Drops the named table and returns true, or rethrows a wrapped exception; without IF
        /// EXISTS, a table that is not there also ends in that exception.
        /// </summary>
        public static bool DropTable(string table_name, SQLiteConnection dbConnection)
        {
            bool bRet = false;

            String sqlCmd = "Drop Table " + table_name;
            try
            {
                using (SQLiteCommand sqlCmdQue = new SQLiteCommand(sqlCmd, dbConnection))
                {
                    sqlCmdQue.ExecuteNonQuery();
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                throw new Exception("Error dropping table: " + table_name + ": " + ex.Message);
            }

            return bRet;

        }

        /// <summary>
        /// Upserts the rows of sqlTable.TableData through a data adapter. The joined ReadSQL select
        /// fills a local table, and each source row either overwrites the row with the same primary
        /// key or is added as a new row. Update then writes only the changed rows and returns its
        /// count. The result stays -1 when TableData has no primary key, and an empty ReadSQL
        /// throws.
        /// </summary>
        public static int InsertOrUpdateTable(SqlTableObject sqlTable, SQLiteConnection dbConnection)
        {
            int rowsAffected = -1;

            string sqlCmd = String.Empty;
            if (sqlTable.ReadSQL.Count > 0)
            {
                foreach (string s in sqlTable.ReadSQL)
                {
                    sqlCmd += s + " ";
                }

                try
                {
                    System.Data.DataTable dt = new System.Data.DataTable();
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(sqlCmd, dbConnection))
                    {
                        // Building the command builder over the adapter is what lets da.Update
                        // generate INSERT and UPDATE statements from the select text. The select
                        // therefore has to return the table's key column.
                        SQLiteCommandBuilder sqliteCmdBuilder = new SQLiteCommandBuilder(da);
                        // Rows loaded by Fill start as Unchanged, so Update later sends only the
                        // rows changed or added by the loop below.
                        da.AcceptChangesDuringFill = true;
                        da.Fill(dt);

                        // Primary-key columns of TableData are matched by name in the filled
                        // table. A key column missing from the select gives index -1, which the
                        // column indexer rejects with an exception.
                        DataColumn[] keys = new System.Data.DataColumn[sqlTable.TableData.PrimaryKey.Length];
                        int i = 0;
                        foreach (DataColumn col in sqlTable.TableData.PrimaryKey)
                        {
                            keys[i] = dt.Columns[(dt.Columns.IndexOf(col.ColumnName))];
                            i++;
                        }
                        dt.PrimaryKey = keys;

                        if (keys.Count() > 0)
                        {
                            foreach (System.Data.DataRow dr in sqlTable.TableData.Rows)
                            {
                                // Key values are taken in the same order as dt.PrimaryKey, which
                                // Find requires. For example, with key (Id) and a source row whose
                                // Id is 7, Find receives [7].
                                object[] pkey = keys.Select(k => dr[k.ColumnName]).ToArray();
                                System.Data.DataRow existingRow = dt.Rows.Find(pkey);
                                if (existingRow != null)
                                {
                                    // ItemArray copies values by position, so the select's columns
                                    // must line up in order and count with TableData's columns.
                                    existingRow.ItemArray = dr.ItemArray;
                                }
                                else
                                {
                                    System.Data.DataRow newRow = dt.NewRow();
                                    newRow.ItemArray = dr.ItemArray;
                                    dt.Rows.Add(newRow);
                                }
                            }

                            // Update issues one statement per added or modified row and returns
                            // how many rows were written.
                            rowsAffected = da.Update(dt);

                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                throw new Exception("ReadSQL is not defined!");
            }

            return rowsAffected;
        }

        /// <summary>
        /// Joins ReadSQL and loads the reader into TableData. Load adds to whatever the table
        /// already holds, so repeated reads on one object accumulate rows unless a primary key lets
        /// Load merge them. The result is true, or a wrapped exception is thrown.
        /// </summary>
        public static bool Read(SqlTableObject sqlTable, SQLiteConnection dbConnection)
        {
            bool bRet = false;
            String sqlCmd = String.Empty;

            try
            {
                foreach (string s in sqlTable.ReadSQL)
                {
                    sqlCmd += s + " ";
                }

                using (SQLiteCommand cmd = new SQLiteCommand(sqlCmd, dbConnection))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {

                        sqlTable.TableData.Load(reader);
                        bRet = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading table: " + ex.Message);
            }
            return bRet;
        }
        /// <summary>
        /// Shared runner for Insert, Update and Delete. Blank or whitespace-only text throws, and
        /// otherwise the provider's affected-row count is returned.
        /// </summary>
        private static int ExecuteNonQuery(string sql, SQLiteConnection dbConnection)
        {
            string sqlCmd = String.Empty;
            int result = -1;

            if (sql.Trim() != string.Empty)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(sql, dbConnection))
                    {
                        result = cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                throw new Exception("SQL is not defined");
            }

            return result;
        }
        /// <summary>
        /// Joins the InsertSQL fragments with a trailing space each, so ["INSERT INTO t(a)",
        /// "VALUES (1)"] becomes "INSERT INTO t(a) VALUES (1) ". A list whose fragments are all
        /// blank throws before anything runs.
        /// </summary>
        public static int Insert(SqlTableObject sqlTable, SQLiteConnection dbConnection)
        {
            string sqlCmd = String.Empty;
            int result = -1;

            if (string.Concat(sqlTable.InsertSQL).Trim() != string.Empty)
            {
                try
                {
                    foreach (string s in sqlTable.InsertSQL)
                    {
                        sqlCmd = sqlCmd + s + " ";
                    }

                    result = ExecuteNonQuery(sqlCmd, dbConnection);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                throw new Exception("InserteSQL is not defined");
            }
            return result;
        }
        public static int Update(SqlTableObject sqlTable, SQLiteConnection dbConnection)
        {
            string sqlCmd = String.Empty;
            int result = -1;
            if (string.Concat(sqlTable.UpdateSQL).Trim() != string.Empty)
            {
                try
                {
                    foreach (string s in sqlTable.UpdateSQL)
                    {
                        sqlCmd = sqlCmd + s + " ";
                    }

                    result = ExecuteNonQuery(sqlCmd, dbConnection);
                }
                catch (Exception ex)
                {
                    // Attaches the joined statement to the exception's Data under "sqlcmd", so a
                    // handler can read the exact text that failed.
                    ex.Data.Add("sqlcmd", sqlCmd);
                    throw ex;
                }
            }
            else
            {
                throw new Exception("UpdateSQL is not defined");
            }

            return result;
        }
        /// <summary>
        /// Same joining and blank check as Insert, but over DeleteSQL; the result is the provider's
        /// affected-row count.
        /// </summary>
        public static int Delete(SqlTableObject sqlTable, SQLiteConnection dbConnection)
        {
            string sqlCmd = String.Empty;
            int result = -1;
            if (string.Concat(sqlTable.DeleteSQL).Trim() != string.Empty)
            {
                try
                {
                    foreach (string s in sqlTable.DeleteSQL)
                    {
                        sqlCmd = sqlCmd + s + " ";
                    }

                    result = ExecuteNonQuery(sqlCmd, dbConnection);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                throw new Exception("DeleteSQL is not defined");
            }

            return result;
        }

    }

    /// <summary>
    /// Carries one list of statement fragments per operation plus a DataTable. The constructor
    /// makes all five non-null so the static methods can enumerate them directly.
    /// </summary>
    public class SqlTableObject
    {
        public SqlTableObject()
        {
            this.ReadSQL = new System.Collections.Generic.List<string>();
            this.UpdateSQL = new System.Collections.Generic.List<string>();
            this.InsertSQL = new System.Collections.Generic.List<string>();
            this.DeleteSQL = new System.Collections.Generic.List<string>();

            this.TableData = new System.Data.DataTable();
        }

        public System.Collections.Generic.List<string> ReadSQL { get; set; }
        public System.Collections.Generic.List<string> InsertSQL { get; set; }
        public System.Collections.Generic.List<string> UpdateSQL { get; set; }
        public System.Collections.Generic.List<string> DeleteSQL { get; set; }

        public System.Data.DataTable TableData { get; set; }

    }

    /// <summary>
    /// An immutable pair ordered by EnterpriseId first and then by AdGuid with ordinal comparison.
    /// For example, (b, 1) sorts before (a, 2), and (a, 5) before (b, 5). Compare ignores its own
    /// instance, and a null argument throws.
    /// </summary>
    public class GuidIdLink : IComparable<GuidIdLink>
    {
        public GuidIdLink(string guid, long id)
        {
            AdGuid = guid;
            EnterpriseId = id;
        }

        public string AdGuid { get; }
        public long EnterpriseId { get; }
        public int Compare(GuidIdLink x, GuidIdLink y)
        {
            var r = x.EnterpriseId.CompareTo(y.EnterpriseId);
            if (r != 0) return r;
            return string.CompareOrdinal(x.AdGuid, y.AdGuid);
        }

        public int CompareTo(GuidIdLink other)
        {
            return Compare(this, other);
        }
    }

    /// <summary>
    /// An immutable pair ordered by AdGuid and then by Uid, both ordinal and so case-sensitive,
    /// which puts "A" (65) before "a" (97).
    /// </summary>
    public class GuidUidLink : IComparable<GuidUidLink>
    {
        public GuidUidLink(string guid, string uid)
        {
            AdGuid = guid;
            Uid = uid;
        }

        public string AdGuid { get; }
        public string Uid { get; }

        public int Compare(GuidUidLink x, GuidUidLink y)
        {
            var r = string.CompareOrdinal(x.AdGuid, y.AdGuid);
            if (r != 0) return r;

            return string.CompareOrdinal(x.Uid, y.Uid);
        }

        public int CompareTo(GuidUidLink other)
        {
            return Compare(this, other);
        }
    }
}
