/*
 * Keeps a versioned SQLite file next to the executing assembly that holds the
 * TERMINAL_LAST_PAIDCHECK table, and offers generic select, insert and delete helpers that build
 * SQL from text the caller supplies. CreateDataBase must run first, as it sets the connection
 * string that each helper uses to open its own connection; it then creates the file or renames an
 * older versioned copy. GetDataAndDeleteFromTable pairs a select with a delete that keeps only the
 * returned row. Each helper logs a failure and returns normally, so callers get a possibly empty
 * DataTable or nothing rather than an exception.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using System.Reflection;

namespace ValnoLio
{
    using Log;

    public static class PayTableDatabaseProvider
    {
        const string CONNECTIONSTRING = "Data Source={0}; Version=3; FailIfMissing=True; Foreign Keys=True;";
        private static string _connectionString;

        public static void CreateDataBase(string filename, int version)
        {
            try
            {
                // With filename "paytable.db" and version 2 the path ends in "paytable_2.db". The
                // same path later becomes dbFile in DatabaseVersioning.
                string databasePathToCheck = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename.Replace(".", "_" + version + "."));
                _connectionString = string.Format(CONNECTIONSTRING, databasePathToCheck);

                DatabaseVersioning(filename, version);
            }
            catch (Exception ex)
            {
                Logger.Msg("PayTableDatabaseProvider.CreateDataBase", "Could not create Database: " + filename + " - " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        private static void DatabaseVersioning(string filename, int currentVer)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                var filteredListSrc = dirInfo.GetFiles(filename.Replace(".", "*."));
                var dbFile = System.IO.Path.Combine(dirInfo.FullName, filename.Replace(".", "_" + currentVer + "."));

                var srcVersion = 0;
                var srcFile = string.Empty;

                if ((filteredListSrc != null) && filteredListSrc.Any())
                {
                    srcFile = filteredListSrc.First().Name;
                    // For a match named "paytable_1.db" the start is 9 and the length is 10 - 9 =
                    // 1, which parses to version 1.
                    var srcStartPoint = srcFile.LastIndexOf("_") + 1;
                    var srcLength = srcFile.LastIndexOf(".") - srcStartPoint;
                    int.TryParse(srcFile.Substring(srcStartPoint, srcLength), out srcVersion);
                }

                //for clean database
                if (srcVersion < 1 && !File.Exists(dbFile))
                {
                    //to force the database to be really created
                    using (var con = new SQLiteConnection(_connectionString))
                    {
                        // This runs only when no usable older version was found and the current
                        // file is missing. The file is created before Open because the connection
                        // string sets FailIfMissing.
                        SQLiteConnection.CreateFile(dbFile);
                        con.Open();

                        // ID autoincrements, so inserts that leave out ID get increasing keys.
                        // Every other column except TimeStamp is VARCHAR text.
                        string cmdText = "CREATE TABLE TERMINAL_LAST_PAIDCHECK(ID INTEGER PRIMARY KEY AUTOINCREMENT,TerminalId VARCHAR(20), CheckId VARCHAR(20), ReceiptNo VARCHAR(20), PaymentDue VARCHAR(20), CurrencyCode VARCHAR(20), Text VARCHAR(20),TransactionType VARCHAR(20), TimeStamp Datetime)";
                        SQLiteCommand cmd1 = new SQLiteCommand(cmdText, con);
                        cmd1.ExecuteNonQuery();

                        con.Close();
                    }
                }

                // An older versioned file is renamed to the current name as it is, without any
                // schema change.
                if (!string.IsNullOrEmpty(srcFile) && !File.Exists(dbFile))
                {
                    File.Move(System.IO.Path.Combine(dirInfo.FullName, srcFile), dbFile);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// filter is appended as raw SQL after the table name, so it must be empty or a full clause
        /// such as "WHERE TerminalId='T1'". An empty filter deletes every row. The returned
        /// DataTable is always the new empty one.
        /// </summary>
        public static DataTable DeleteDataFromTable(string tableName, string filter)
        {
            DataTable dt = new DataTable();
            try
            {
                string cmdText = string.Format("DELETE FROM {0} {1}", tableName, filter);

                using (var con = new SQLiteConnection(_connectionString))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand(cmdText, con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Msg("PayTableDatabaseProvider.DeleteDataFromTable", ex.StackTrace);
            }

            return dt;
        }

        public static DataTable GetDataFromTable(string fields, string tableName, string filter, string order)
        {
            DataTable dt = new DataTable();
            try
            {
                // filter and order are raw text such as "WHERE TerminalId='T1'" and "ORDER BY ID
                // DESC", and either may be empty.
                string cmdText = string.Format("SELECT {0} FROM {1} {2} {3}", fields, tableName, filter, order);

                using (var con = new SQLiteConnection(_connectionString))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand(cmdText, con))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            dt.Load(reader);
                        }
                    }

                    con.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Msg("PayTableDatabaseProvider.GetDataFromTable", ex.StackTrace);
            }
            return dt;
        }

        public static DataTable GetDataAndDeleteFromTable(string fields, string tableName, string filter, string order, string pkColName)
        {
            DataTable dt = new DataTable();
            try
            {
                // Unlike GetDataFromTable, this format puts no space between filter and order, so
                // order must bring its own leading space, as in " ORDER BY ID DESC LIMIT 1".
                string cmdText = string.Format("SELECT {0} FROM {1} {2}{3}", fields, tableName, filter, order);

                using (var con = new SQLiteConnection(_connectionString))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand(cmdText, con))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            dt.Load(reader);
                        }
                    }

                    con.Close();
                }

                // Only when exactly one row comes back are the other rows matching filter deleted.
                // With filter "WHERE TerminalId='T1'", pkColName "ID" and a row whose ID is 7,
                // this runs "DELETE FROM TERMINAL_LAST_PAIDCHECK WHERE TerminalId='T1' AND ID<>7".
                // The key is written unquoted, which suits numeric keys, and filter must start
                // with WHERE for the added AND to parse. Zero or several rows leave the table
                // unchanged.
                if (dt.Rows.Count == 1)
                    DeleteDataFromTable(tableName, filter + " AND " + pkColName + "<>" + dt.Rows[0][pkColName].ToString());
            }
            catch (Exception ex)
            {
                Logger.Msg("PayTableDatabaseProvider.GetDataAndDeleteFromTable", ex.StackTrace);
            }
            return dt;
        }

        public static void InsertIntoTable(string tableName, string fields, string values)
        {
            try
            {
                using (var con = new SQLiteConnection(_connectionString))
                {
                    con.Open();
                    // values is literal SQL with no bound parameters, so text values must carry
                    // their own quotes, as in "'T1', 'C5'".
                    string cmdText = string.Format("INSERT INTO {0} ({1}) values ({2})", tableName, fields, values);
                    SQLiteCommand cmd = new SQLiteCommand(cmdText, con);
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Msg("PayTableDatabaseProvider.InsertIntoTable", ex.StackTrace);
            }
        }

    }
}
