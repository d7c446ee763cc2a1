using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Linq;
using Mono.Data.Sqlite;
using ValnoLio.Log;

namespace CyreNor
{
	/// <summary>
	/// Same file-naming and versioning as DatabaseProvider, with its own connection string and two
	/// tables. The query methods log their failures and return an empty DataTable instead of
	/// throwing.
	/// </summary>
	public static class PayTableDatabaseProvider
	{
		private const string CONNECTIONSTRING = "Data Source={0}; Version=3; FailIfMissing=True; Foreign Keys=True;";

		private static string _connectionString;

		/// <summary>
		/// SQLite kutuphanesi ile veritabani dosyasi olusturur
		/// </summary>
		public static void CreateDataBase(string filename, int version)
		{
			try
			{
				// "PayTable.db" with version 2 gives "PayTable_2.db" in the assembly folder.
				string sFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename.Replace(".", "_" + version.ToString() + "."));
				_connectionString = string.Format(CONNECTIONSTRING, sFilename);

				DatabaseVersioning(filename, version);
			}
			catch (Exception e)
			{
				// Failures are only logged, as a warning.
				Logger.Warn("PayTableDatabaseProvider.CreateDataBase", "Could not create Database: " + filename + " - " + e.Message + Environment.NewLine + e.StackTrace);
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
				var dbFileNames = ApplicationFolder.GetFiles(filename.Replace(".", "*."));
				string dbFile = Path.Combine(ApplicationFolder.FullName, filename.Replace(".", "_" + currentVer.ToString() + "."));

				int fileVer = 0;
				string currentDBFile = string.Empty;
				if (dbFileNames != null && dbFileNames.Any())
				{
					currentDBFile = dbFileNames.First().Name;
					int startIndex = currentDBFile.LastIndexOf("_") + 1;
					int length = currentDBFile.LastIndexOf(".") - startIndex;
					int.TryParse(currentDBFile.Substring(startIndex, length), out fileVer);
				}

				//_ den sonra dosyadaki versiyon yazan kisim
				if (fileVer < 1 && !File.Exists(dbFile)) //versiyon yok veya eski
				{
					using (var db = new SqliteConnection(_connectionString))
					{
						SqliteConnection.CreateFile(dbFile);

						db.Open();
						// One command text holds both CREATE TABLE statements, so both tables are
						// made by the single ExecuteNonQuery.
						SqliteCommand command = new SqliteCommand("CREATE TABLE TERMINAL_LAST_PAIDCHECK" +
																					"(ID INTEGER PRIMARY KEY AUTOINCREMENT," +
																					"TerminalId VARCHAR(20), " +
																					"CheckId VARCHAR(20), " +
																					"SalesPoint VARCHAR(20), " +
                                                                                    "TableNo INTEGER, " +//for latest while paytable
                                                                                    "ReceiptNo VARCHAR(20), " +
                                                                                    "PaymentDue VARCHAR(20), " +
																					"CurrencyCode VARCHAR(20), " +
																					"Text VARCHAR(20)," +
                                                                                    "TransactionType VARCHAR(20), " +
																					"TimeStamp Datetime); " +
																					"CREATE TABLE TERMINAL_SALESPOINT" +
																					"(ID INTEGER PRIMARY KEY AUTOINCREMENT," +
																					"TerminalId VARCHAR(20)," +
																					"SalesPoint VARCHAR(20), " +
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
				throw ex;
			}
		}

		/// <summary>
		/// tablodaki veriyi siler
		/// </summary>
		/// <param name="filter">Where ve Order by dahil</param>
		public static DataTable DeleteDataFromTable(string tableName, string filter)
		{
			DataTable data = new DataTable();
			try
			{
				// ("TERMINAL_SALESPOINT", "WHERE TerminalId='1'") gives "DELETE FROM
				// TERMINAL_SALESPOINT WHERE TerminalId='1'".
				string deleteQuery = string.Format("DELETE FROM {0} {1}", tableName, filter);

				using (var db = new SqliteConnection(_connectionString))
				{
					db.Open();
					using (SqliteCommand cmd = new SqliteCommand(deleteQuery, db))
					{
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (Exception e)
			{
				Logger.Warn("PayTableDatabaseProvider.DeleteDataFromTable", e.Message + Environment.NewLine + e.StackTrace);
			}

			return data;
		}

		/// <summary>
		/// SQLite dan tablodaki veriyi datatable olarak döndürür
		/// </summary>
		/// <param name="fields">CheckId,SalesPoint,Text gibi</param>
		/// <param name="filter">Where ve Order by dahil</param>
		/// <param name="tableName">TERMINAL_LAST_PAIDCHECK tablosu gibi</param>
		public static DataTable GetDataFromTable(string fields, string tableName, string filter, string order)
		{
			DataTable data = new DataTable();

			try
			{
				// filter and order are joined with no space between them, so order carries its
				// own: "WHERE TerminalId='1'" and " ORDER BY ID DESC".
				string selectQuery = string.Format("SELECT {0} FROM {1} {2}{3}", fields, tableName, filter, order);

				using (var db = new SqliteConnection(_connectionString))
				{
					db.Open();
					using (SqliteCommand cmd = new SqliteCommand(selectQuery, db))
					{
						using (SqliteDataReader reader = cmd.ExecuteReader())
						{
							data.Load(reader);
						}
					}
					db.Close();
				}
			}
			catch (Exception e)
			{
				Logger.Warn("PayTableDatabaseProvider.GetDataFromTable", e.Message + Environment.NewLine + e.StackTrace);
			}
			return data;
		}

		/// <summary>
		/// SQLite dan tablodaki veriyi datatable olarak döndürür ve tablodan siler
		/// </summary>
		/// <param name="fields">CheckId,SalesPoint,Text gibi</param>
		/// <param name="filter">Where ve Order by dahil</param>
		/// <param name="tableName">TERMINAL_LAST_PAIDCHECK tablosu gibi</param>
		public static DataTable GetDataAndDeleteFromTable(string fields, string tableName, string filter, string order, string pkColName)
		{
			DataTable data = new DataTable();
			try
			{
				string selectQuery = string.Format("SELECT {0} FROM {1} {2}{3}", fields, tableName, filter, order);

				using (var db = new SqliteConnection(_connectionString))
				{
					db.Open();
					using (SqliteCommand cmd = new SqliteCommand(selectQuery, db))
					{
						using (SqliteDataReader reader = cmd.ExecuteReader())
						{
							data.Load(reader);
						}
					}
					db.Close();
				}
				//sadece 1 row donduyse sil
				if (data.Rows.Count == 1)
				{
					// The filter must be a non-empty WHERE clause for " AND " to follow. pkColName
					// must be among fields, or the lookup throws and is logged. With ID 7 this
					// runs "... WHERE TerminalId='1' AND ID<>7". The key goes in unquoted, as a
					// numeric key like ID needs.
					DeleteDataFromTable(tableName, filter + " AND " + pkColName + "<>" + data.Rows[0][pkColName].ToString());
				}
			}
			catch (Exception e)
			{
				Logger.Warn("PayTableDatabaseProvider.GetDataAndDeleteFromTable", e.Message + Environment.NewLine + e.StackTrace);
			}

			return data;
		}

		/// <summary>
		/// SQLite dan tabloya data ya da datalar ekler
		/// </summary>
		/// <param name="fields">CheckId,SalesPoint,Text gibi</param>
		/// <param name="tableName">TERMINAL_LAST_PAIDCHECK tablosu gibi</param>
		/// <param name="values">'32646466','TEST','TEST' gibi</param>
		public static void InsertIntoTable(string tableName, string fields, string values)
		{
			try
			{
				using (var db = new SqliteConnection(_connectionString))
				{
					db.Open();
					new SqliteCommand(string.Format("INSERT INTO {0} ({1}) values ({2})", tableName, fields, values), db).ExecuteNonQuery();
					db.Close();
				}
			}
			catch (Exception e)
			{
				Logger.Warn("PayTableDatabaseProvider.InsertIntoTable", e.Message + Environment.NewLine + e.StackTrace);
			}
		}
	}
}
