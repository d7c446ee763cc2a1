/*
 * Keeps a versioned SQLite file next to the executing assembly that stores optional data per
 * transaction, keyed by RRN. CreateDataBase must run first: it builds the shared connection string
 * and then lets DatabaseVersioning create or rename the file. The add, delete and get methods each
 * open their own short-lived connection from that string, and the add path goes through
 * InsertIntoTable with bound parameters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using Mono.Data.Sqlite;
using ValnoLio.Log;

namespace CyreNor
{
    public static class DatabaseProvider
    {
        /// <summary>
        /// FailIfMissing=True makes Open throw when the file does not exist, so the file has to be
        /// created explicitly before the first connection is opened.
        /// </summary>
        private const string CONNECTIONSTRING = "Data Source={0}; Version=3; FailIfMissing=True; Foreign Keys=True;";

        /// <summary>
        /// Stays null until CreateDataBase sets it, and every connection in this class is built
        /// from it.
        /// </summary>
        private static string _connectionString;

        /// <summary>
        /// SQLite kutuphanesi ile veritabani dosyasi olusturur
        /// </summary>
        public static void CreateDataBase(string filename, int version)
        {
            try
            {
                // Replace affects every dot in the name, so "data.db" with version 3 becomes
                // "data_3.db", and "a.b.db" would become "a_3.b_3.db".
                string sFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename.Replace(".", "_" + version.ToString() + "."));
                _connectionString = string.Format(CONNECTIONSTRING, sFilename);

                // Called after the connection string is set because DatabaseVersioning opens a
                // connection with it when creating the table. Any exception from here is logged
                // and swallowed, and the connection string keeps its new value.
                DatabaseVersioning(filename, version);
            }
            catch (Exception e)
            {
                Logger.Msg("DatabaseProvider.CreateDataBase", "Could not create Database: " + filename + " - " + e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// Eski versionlari halletmek icin
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="currentVer"></param>
        private static void DatabaseVersioning(string filename, int currentVer)
        {
            try
            {
                DirectoryInfo ApplicationFolder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // Matches every file that starts with the base name and has the same extension,
                // e.g. "data*.db", including names with other version numbers or with none.
                var dbFileNames = ApplicationFolder.GetFiles(filename.Replace(".", "*."));
                string dbFile = Path.Combine(ApplicationFolder.FullName, filename.Replace(".", "_" + currentVer.ToString() + "."));

                int fileVer = 0;
                string currentDBFile = string.Empty;
                if (dbFileNames != null && dbFileNames.Any())
                {
                    // Only the first match is examined, whatever order GetFiles returns.
                    currentDBFile = dbFileNames.First().Name;
                    // For "data_2.db", startIndex is 5 and length is 1, so "2" is parsed. For
                    // "data.db" there is no underscore, so startIndex is 0, the substring is
                    // "data", TryParse fails and fileVer stays 0.
                    int startIndex = currentDBFile.LastIndexOf("_") + 1;
                    int length = currentDBFile.LastIndexOf(".") - startIndex;
                    int.TryParse(currentDBFile.Substring(startIndex, length), out fileVer);
                }

                //_ den sonra dosyadaki versiyon yazan kisim
                if (fileVer < 1 && !File.Exists(dbFile)) //versiyon yok veya eski
                {
                    using (var db = new SqliteConnection(_connectionString))
                    {
                        // Required before Open because the connection string uses FailIfMissing.
                        SqliteConnection.CreateFile(dbFile);

                        db.Open();
                        // RRN is the primary key, so a second insert with the same RRN is rejected
                        // by SQLite.
                        SqliteCommand command = new SqliteCommand("CREATE TABLE OptionalData " +
                                                                  "(RRN VARCHAR(20) PRIMARY KEY, " +
                                                                  "EcrId VARCHAR(20), " +
                                                                  "TerminalId VARCHAR(20), " +
                                                                  "OptionalData VARCHAR(1024), " +
                                                                  "TimeStamp Datetime)",
                                                                  db);
                        command.ExecuteNonQuery();
                        db.Close();
                    }
                }

                //Dosya onceden var ve rename gerekiyor ise
                if (!string.IsNullOrEmpty(currentDBFile) && !File.Exists(dbFile))
                {
                    //daha sonra rename et ki yeni veya degismis versiyonda zaten yeni file isminle gelirse patlamasin
                    //current dbfilename devam
                    File.Move(Path.Combine(ApplicationFolder.FullName, currentDBFile), dbFile);
                }
            }
            catch (Exception ex)
            {
                // Rethrows to CreateDataBase, which logs the failure.
                throw ex;
            }
        }

        /// <summary>
        /// Null arguments are stored as empty strings. The timestamp is local time written as text
        /// in "yyyy-MM-dd HH:mm:ss" form. InsertIntoTable catches nothing, so a duplicate RRN or a
        /// missing database throws to the caller.
        /// </summary>
        public static void AddNewOptionalData(string RRN, string ecrId, string terminalId, string transactionData)
        {
            string fields = "RRN, EcrId, TerminalId, OptionalData, TimeStamp";
            string values = "@RRN, @EcrId, @TerminalId, @OptionalData, @TimeStamp";
            InsertIntoTable("OptionalData", fields, values,
                new SqliteParameter("@RRN", RRN ?? string.Empty),
                new SqliteParameter("@EcrId", ecrId ?? string.Empty),
                new SqliteParameter("@TerminalId", terminalId ?? string.Empty),
                new SqliteParameter("@OptionalData", transactionData ?? string.Empty),
                new SqliteParameter("@TimeStamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        }

        /// <summary>
        /// With isPreAuth, the row is matched by RRN alone. Otherwise, EcrId and TerminalId must
        /// match too. Null keys become empty strings, and any exception is silently ignored.
        /// </summary>
        public static void DeleteOptionalData(string RRN, string ecrId, string terminalId, bool isPreAuth = false)
        {
            //Delete from optionaldata where rrn,terminalid,ecrid
            try
            {
                string deleteQuery = string.Empty;

                using (var db = new SqliteConnection(_connectionString))
                {
                    db.Open();
                    // Only the parameters referenced by the chosen query are added.
                    if (isPreAuth)
                    {
                        deleteQuery = "DELETE FROM OptionalData WHERE RRN = @RRN";
                    }
                    else
                    {
                        deleteQuery = "DELETE FROM OptionalData WHERE RRN = @RRN AND ECRID = @EcrId AND TerminalID = @TerminalId";
                    }

                    using (SqliteCommand cmd = new SqliteCommand(deleteQuery, db))
                    {
                        cmd.Parameters.Add(new SqliteParameter("@RRN", RRN ?? string.Empty));
                        if (!isPreAuth)
                        {
                            cmd.Parameters.Add(new SqliteParameter("@EcrId", ecrId ?? string.Empty));
                            cmd.Parameters.Add(new SqliteParameter("@TerminalId", terminalId ?? string.Empty));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an empty string when no row matches. Unlike the delete method, exceptions from
        /// opening or querying reach the caller.
        /// </summary>
        public static string GetOptionalData(string origRRN, string ecrId, string terminalId, bool isPreAuth = false)
        {
            string optionalRow = string.Empty;
            string selectQuery = string.Empty;
            using (var db = new SqliteConnection(_connectionString))
            {
                db.Open();
                if (isPreAuth)
                {
                    selectQuery = "SELECT OptionalData FROM OptionalData WHERE RRN = @RRN";
                }
                else
                {
                    selectQuery = "SELECT OptionalData FROM OptionalData WHERE RRN = @RRN AND ECRID = @EcrId AND TerminalID = @TerminalId";
                }
                using (SqliteCommand cmd = new SqliteCommand(selectQuery, db))
                {
                    cmd.Parameters.Add(new SqliteParameter("@RRN", origRRN ?? string.Empty));
                    if (!isPreAuth)
                    {
                        cmd.Parameters.Add(new SqliteParameter("@EcrId", ecrId ?? string.Empty));
                        cmd.Parameters.Add(new SqliteParameter("@TerminalId", terminalId ?? string.Empty));
                    }
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        // RRN is the primary key, so at most one row can match. The loop would
                        // keep the last row's value.
                        while (reader.Read())
                        {
                            optionalRow = reader["OptionalData"].ToString();
                        }
                    }
                }
            }
            return optionalRow;
        }

        /// <summary>
        /// Only the table name, column list and placeholder list are formatted into the SQL text,
        /// while the actual values are bound through the parameters.
        /// </summary>
        private static void InsertIntoTable(string tableName, string fields, string values, params SqliteParameter[] parameters)
        {
            using (var db = new SqliteConnection(_connectionString))
            {
                db.Open();
                using (SqliteCommand cmd = new SqliteCommand(string.Format("INSERT INTO {0} ({1}) values ({2})", tableName, fields, values), db))
                {
                    foreach (SqliteParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                    cmd.ExecuteNonQuery();
                }
                db.Close();
            }
        }
    }
}
