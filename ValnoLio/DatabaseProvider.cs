/*
 * Keeps a versioned SQLite file next to the executing assembly that holds one OptionalData row per
 * RRN, and lets callers insert, read and delete that row by RRN, ECR id and terminal id.
 * CreateDataBase must run first: it stores the connection string that every other method uses to
 * open a fresh connection, then DatabaseVersioning either creates the file with its table or
 * renames an older versioned file to the current name. Each data method opens and disposes its own
 * connection, so no connection is shared between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using System.Reflection;

namespace ValnoLio
{
    using Log;

    public static class DatabaseProvider
    {
        /// <summary>
        /// FailIfMissing=True makes Open throw when the file is absent, which is why
        /// DatabaseVersioning creates the file before its first Open.
        /// </summary>
        const string CONNECTIONSTRING = "Data Source={0}; Version=3; FailIfMissing=True; Foreign Keys=True;";
        private static string _connectionString;

        /// <summary>
        /// Every '.' in filename is replaced by '_' plus the version plus '.', so "data.db" with
        /// version 3 becomes "data_3.db" in the assembly directory. Exceptions from the versioning
        /// step are logged and not passed on, and _connectionString stays set even if the file was
        /// not made.
        /// </summary>
        public static void CreateDataBase(string filename, int version)
        {
            try
            {
                string databasePathToCheck = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename.Replace(".", "_" + version + "."));
                _connectionString = string.Format(CONNECTIONSTRING, databasePathToCheck);

                DatabaseVersioning(filename, version);
            }
            catch (Exception ex)
            {
                Logger.Msg("DatabaseProvider.CreateDataBase", "Could not create Database: " + filename + " - " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        private static void DatabaseVersioning(string filename, int currentVer)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // The pattern "data*.db" matches each versioned copy such as "data_2.db", and also
                // an unversioned "data.db".
                var filteredListSrc = dirInfo.GetFiles(filename.Replace(".", "*."));
                var dbFile = System.IO.Path.Combine(dirInfo.FullName, filename.Replace(".", "_" + currentVer + "."));

                var srcVersion = 0;
                var srcFile = string.Empty;

                if ((filteredListSrc != null) && filteredListSrc.Any())
                {
                    srcFile = filteredListSrc.First().Name;
                    // For "data_2.db" the start is 5 and the length is 6 - 5 = 1, which gives "2".
                    // For "data.db" there is no '_', so the start is 0, "data" fails to parse and
                    // srcVersion stays 0.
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
                        // This branch runs only when the first matched file yields no version of 1
                        // or more and the current file is missing. The empty file must exist
                        // before Open because of FailIfMissing.
                        SQLiteConnection.CreateFile(dbFile);
                        con.Open();

                        // RRN is the primary key, so at most one row can exist per RRN, whatever
                        // its EcrId or TerminalId.
                        string cmdText = "CREATE TABLE OptionalData (RRN VARCHAR(20) PRIMARY KEY, EcrId VARCHAR(20), TerminalId VARCHAR(20), OptionalData VARCHAR(1024), TimeStamp Datetime)";
                        SQLiteCommand cmd1 = new SQLiteCommand(cmdText, con);
                        cmd1.ExecuteNonQuery();

                        con.Close();
                    }
                }

                // A found file is renamed to the current version's name with no change to its
                // schema. If the branch above has just created dbFile, or the found file already
                // is dbFile, nothing is moved.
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
        /// The timestamp is stored as local-time text. InsertIntoTable has no catch, so inserting
        /// an RRN that is already present raises the primary key error to the caller.
        /// </summary>
        public static void AddNewOptionalData(string RRN, string ecrId, string terminalId, string transactionData)
        {
            string fields = "RRN, EcrId, TerminalId, OptionalData, TimeStamp";
            string values = "@RRN, @EcrId, @TerminalId, @OptionalData, @TimeStamp";
            InsertIntoTable("OptionalData", fields, values,
                new SQLiteParameter("@RRN", RRN),
                new SQLiteParameter("@EcrId", ecrId),
                new SQLiteParameter("@TerminalId", terminalId),
                new SQLiteParameter("@OptionalData", transactionData),
                new SQLiteParameter("@TimeStamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        }

        public static void DeleteOptionalData(string RRN, string ecrId, string terminalId)
        {
            try
            {
                using (var con = new SQLiteConnection(_connectionString))
                {
                    con.Open();

                    // SQLite matches column names without regard to case, so ECRID and TerminalID
                    // refer to the EcrId and TerminalId columns.
                    string cmdText = "DELETE FROM OptionalData WHERE RRN = @RRN AND ECRID = @EcrId AND TerminalID = @TerminalId";
                    using (var cmd = new SQLiteCommand(cmdText, con))
                    {
                        cmd.Parameters.AddWithValue("@RRN", RRN);
                        cmd.Parameters.AddWithValue("@EcrId", ecrId);
                        cmd.Parameters.AddWithValue("@TerminalId", terminalId);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns an empty string when no row matches. If several rows were read the last would
        /// win, though the RRN key allows at most one. A NULL column reads as DBNull, whose
        /// ToString is empty.
        /// </summary>
        public static string GetOptionalData(string origRRN, string ecrId, string terminalId)
        {
            string optionalData = string.Empty;
            using (var con = new SQLiteConnection(_connectionString))
            {
                con.Open();

                string cmdText = "SELECT OptionalData FROM OptionalData WHERE RRN = @RRN AND ECRID = @EcrId AND TerminalID = @TerminalId";
                using (var cmd = new SQLiteCommand(cmdText, con))
                {
                    cmd.Parameters.AddWithValue("@RRN", origRRN);
                    cmd.Parameters.AddWithValue("@EcrId", ecrId);
                    cmd.Parameters.AddWithValue("@TerminalId", terminalId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            optionalData = reader["OptionalData"].ToString();
                        }
                    }
                }
            }
            return optionalData;
        }

        static void InsertIntoTable(string tableName, string fields, string values, params SQLiteParameter[] parameters)
        {
            using (var con = new SQLiteConnection(_connectionString))
            {
                con.Open();
                // tableName, fields and values go in as raw text; values holds the parameter names
                // that the supplied SQLiteParameter objects bind.
                string cmdText = string.Format("INSERT INTO {0} ({1}) values ({2})", tableName, fields, values);
                SQLiteCommand cmd = new SQLiteCommand(cmdText, con);
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
                con.Close();
            }
        }
    }
}
