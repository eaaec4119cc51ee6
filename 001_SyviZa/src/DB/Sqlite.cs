/*
 * Stores file and directory entries in a SQLite table named indextable, held either in a file or
 * in an in-memory database, and runs SQL queries from callers against it. OpenOrCreate or Open
 * sets up the shared connection, and CreateTable drops and rebuilds the table with its indexes.
 * The addIndex overloads insert each batch in one transaction and report progress on the WPF
 * dispatcher. In file mode each query opens its own connection and tries up to three times. In
 * memory mode the shared connection is reused, because the data lives only as long as that
 * connection does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using SyviZa.EventArgs;
using SyviZa.Indexer;
using AbLogger;
using ZetaLongPaths;

namespace SyviZa.DB
{
	/// <summary>
	/// Provides convinient tools to deal with the database access.
	/// </summary>
	internal class Sqlite : IDatabase
	{
		/// <summary>
		/// A SQLite data source naming an in-memory database that belongs to its own connection.
		/// </summary>
		private const string MemDbString = ":memory:";
		/// <summary>
		/// Set as DefaultTimeout on every connection this class opens.
		/// </summary>
		private const int ConnectionDefaultTimeout = 1000;
		private string _dbFile;
		private SQLiteConnection _connection;
		private readonly bool _useMemDb;
		/// <summary>
		/// Running total of file entries across batches, used only for progress reports.
		/// </summary>
		private int _fileEntriesCount;
		/// <summary>
		/// When set, the dictionary addIndex overload stores nothing.
		/// </summary>
		private readonly bool _doNotSaveDirectories;
		public event Action<CreatingDatabaseEventArgs> NumberOfFilesScannedChanged;
		private readonly Random _random = new Random(DateTime.Now.Millisecond);
		private readonly object _synclock = new object();

		public void InvokeNumberOfFilesScannedChanged(CreatingDatabaseEventArgs e)
		{
			NumberOfFilesScannedChanged?.Invoke(e);
		}

		private void PublishInfoNumberCount(int count, string path)
		{
			var args = new CreatingDatabaseEventArgs(this, count, path);
			// Raises the event synchronously on the WPF application's dispatcher thread, so
			// Application.Current must exist; a count of zero publishes nothing.
			if (count > 0)
				Application.Current.Dispatcher.Invoke(() => { InvokeNumberOfFilesScannedChanged(args); });
		}

		public object Synclock => _synclock;
		public IDictionary<string, Info> FsInfos => throw new NotSupportedException();

		private readonly AbLogger.ErrorHandler _logger;

		public Sqlite(ErrorHandler logger, bool useMemoryDatabase, bool doNotSaveDirectories = false)
		{
			_useMemDb = useMemoryDatabase;
			_fileEntriesCount = 0;
			_doNotSaveDirectories = doNotSaveDirectories;
			_logger = logger;
		}

		public void DiscardResults()
		{
			// An in-memory database exists only while its connection lives, so closing it
			// discards the data.
			if (_useMemDb)
			{
				_connection?.Close();
				_connection = null;
				return;
			}

			if (string.IsNullOrEmpty(_dbFile)) return;
			// For a file database, the connection is closed and the file deleted; each step logs
			// its own failure, so a failed close does not prevent the delete.
			if (File.Exists(_dbFile))
			{
				try
				{
					_connection?.Close();
				}
				catch (Exception e)
				{
					_logger?.LogException(e);
				}

				try
				{
					if (!string.IsNullOrWhiteSpace(_dbFile))
						File.Delete(_dbFile);
				}
				catch (Exception exception)
				{
					_logger?.LogException(exception);
				}
			}
		}

		/// <summary>
		/// Opens a database from a file. Throws a SQLiteException in case of error.
		/// </summary>
		/// <param name="db">SQLite database file.</param>
		public void Open(string db)
		{
			if (db is null)
				throw new ArgumentNullException();
			try
			{
				// In memory mode the file need not exist, and ":memory:" replaces it as the data
				// source.
				if (!File.Exists(db) && !_useMemDb)
					throw new FileNotFoundException(db);

				_dbFile = _useMemDb ? MemDbString : db;
				try
				{
					// In memory mode an existing connection is kept whatever its state, because a
					// new one would open an empty database. In file mode a connection that is not
					// open is replaced.
					if (_useMemDb)
					{
						if (_connection is null)
							_connection = CreateAndOpenConnection();
					}
					else
					{
						if (_connection is null)
							_connection = CreateAndOpenConnection();
						else if (_connection.State != ConnectionState.Open)
							_connection = CreateAndOpenConnection();
					}
				}
				catch (Exception e)
				{
					_logger.LogException(e);
					// Inner failures are wrapped as SQLiteException, then logged again by the
					// outer catch and rethrown.
					throw new SQLiteException("Error", e);
				}
			}
			catch (Exception exception)
			{
				_logger.LogException(exception);
				throw;
			}
		}

		private SQLiteConnection CreateAndOpenConnection()
		{
			var connectionString = @"Data Source=" + _dbFile;
			// Up to three attempts, 100 ms apart; the third failure is wrapped with the connection
			// string in its message.
			for (int i = 1; i <= 3; i++)
			{
				try
				{
					var connection = new SQLiteConnection(connectionString) {DefaultTimeout = ConnectionDefaultTimeout};
					connection.Open();
					return connection;
				}
				catch (Exception e)
				{
					if (i < 3)
					{
						Thread.Sleep(100);
						continue;
					}

					throw new Exception($"Exception while creating connection. Connection string: '{connectionString}'.",
						e);
				}
			}

			throw new Exception($"Exception while creating connection. Connection string: '{connectionString}'.");
		}

		/// <summary>
		/// Opens a database from a file.
		/// Is file not exists, creates one.
		/// Throws a SQLiteException in case of error.
		/// </summary>
		/// <param name="db">SQLite database file.</param>
		public void OpenOrCreate(string db, string[] drives = null)
		{
			// In memory mode db may be null; File.Exists then returns false, and _useMemDb keeps
			// the branch from creating a file.
			if (db is null && !_useMemDb)
				throw new ArgumentNullException();

			try
			{
				if (File.Exists(db) || _useMemDb)
				{
					_dbFile = db;
				}
				else
				{
					// Creates an empty file and closes its handle at once, so SQLite can open it.
					File.Create(db).Close();
					_dbFile = db;
				}
			}
			catch (Exception e)
			{
				var info = new IOException("File not exists and can´t be created", e);
				_logger.LogException(e);
				_logger.LogException(info);
				throw info;
			}

			var connectionString = @"Data Source=" + (_useMemDb ? MemDbString : _dbFile);
			try
			{
				// CreateTable, the inserts, the counts, Exists and getDrives use this shared
				// connection, and in memory mode the queries use it too.
				_connection = new SQLiteConnection(connectionString) {DefaultTimeout = ConnectionDefaultTimeout};
				_connection.Open();
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				throw new SQLiteException("Error initialing Database '" + connectionString + "': ", e);
			}
		}


		/// <summary>
		/// The parameter names must match those that GetInsertCommand(MyContainer) adds.
		/// </summary>
		private const string _insertCommand = "INSERT INTO indextable (path, fileName, filetype) VALUES(@path,@fileName,@handleTypeChar)";

		private readonly StringBuilder sb = new StringBuilder("INSERT INTO indextable (path, fileName, filetype) ");

		/// <summary>
		/// Creates a new table to store the file information.
		/// Throws a SQLiteException in case of error.
		/// </summary>
		public void CreateTable()
		{
			try
			{
				// Dropping the table first means CreateTable always produces an empty table.
				var dropCommand = "DROP TABLE IF EXISTS indextable";
				using (SQLiteCommand cmd = _connection.CreateCommand())
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = dropCommand;
					cmd.ExecuteScalar();
				}

				var commandText = "PRAGMA case_sensitive_like = OFF;" +
				                  "CREATE TABLE IF NOT EXISTS ";

				var sb = new StringBuilder(commandText);

				sb.Append("indextable");
				// A null path or filetype makes the insert fail, while fileName may be null, as
				// directory rows store none.
				sb.Append(
					"([path] TEXT NOT NULL ON CONFLICT FAIL, [fileName] VARCHAR2(255), [filetype] CHAR(1) NOT NULL ON CONFLICT FAIL);");
				sb.Append("CREATE INDEX IDX_indextable_path ON indextable(path collate nocase);");
				sb.Append("CREATE INDEX IDX_indextable_fileName ON indextable(fileName collate nocase);");
				sb.Append("CREATE INDEX IDX_indextable_filetype ON indextable(filetype collate nocase);");

				commandText = sb.ToString();

				// Creates the filetable.
				using (SQLiteCommand cmd = _connection.CreateCommand())
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = commandText;
					cmd.ExecuteScalar();
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				throw new SQLiteException("Error", e);
			}
		}

		/// <summary>
		/// The statements lack IF NOT EXISTS, so they succeed only when these indexes do not exist
		/// yet; CreateTable already creates them.
		/// </summary>
		public void CreateDBIndex()
		{
			var sb = new StringBuilder();

			sb.Append("CREATE INDEX IDX_indextable_path ON indextable(path collate nocase);");
			sb.Append("CREATE INDEX IDX_indextable_fileName ON indextable(fileName collate nocase);");
			sb.Append("CREATE INDEX IDX_indextable_filetype ON indextable(filetype collate nocase);");

			var commandText = sb.ToString();

			using (SQLiteCommand cmd = _connection.CreateCommand())
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = commandText;
				cmd.ExecuteScalar();
			}
		}


		/// <summary>
		/// Closes the database file without dispose the database.
		/// </summary>
		public void Close()
		{
			// An in-memory connection stays open because closing it would lose the data;
			// DiscardResults closes it instead.
			if (_connection != null && !_useMemDb)
			{
				_connection.Close();
				_connection = null;
			}
		}


		/// <summary>
		/// Recreates the database to reclaim all space. 
		/// </summary>
		public void Cleanup()
		{
			try
			{
				// VACUUM rebuilds the database to reclaim unused space.
				using (var cmd = new SQLiteCommand("Vacuum", _connection))
				{
					cmd.ExecuteScalar();
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				throw new SQLiteException("Error", e);
			}
		}

		/// <summary>
		/// Executes a SQLite command and returns the matching entries.
		/// </summary>
		/// <param name="command">SQLite command.</param>
		public List<Info> getInfoList(string command)
		{
			// Up to three attempts, 50 ms apart; the last failure is logged and rethrown with the
			// command as its message.
			int loop = 1;
			var max = 3;
			while (loop <= max)
			{
				SQLiteConnection conn = null;
				try
				{
					var list = new List<Info>();
					if (_useMemDb)
					{
						conn = _connection;
					}
					else
					{
						conn = CreateAndOpenConnection();
					}

					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandType = CommandType.Text;
						cmd.CommandText = command;

						using (SQLiteDataReader reader = cmd.ExecuteReader())
							while (reader.Read())
							{
								var info = new Info();
								var fileType = (string) reader["filetype"];
								// A filetype of "d" means a directory, and any other value,
								// including "u", means a file. The file name is read only for
								// files.
								info.EntryType = fileType == "d" ? EntryType.DIRECTORY : EntryType.FILE;
								info.Path = (string) reader["path"];
								if (info.EntryType == EntryType.FILE)
									info.Filename = (string) reader["fileName"];
								list.Add(info);
							}
					}

					// Per-query connections are closed on success, while the shared in-memory
					// connection stays open.
					if (!_useMemDb)
					{
						conn.Close();
						conn = null;
					}

					return list;
				}
				catch (Exception e)
				{
					if (!_useMemDb)
						conn?.Close();
					if (loop < max)
					{
						Thread.Sleep(50);
						loop++;
						continue;
					}

					_logger.LogException(e);
					throw new Exception(command ?? "empty command", e);
				}
			}

			throw new Exception(command + " Using MemDb: " + _useMemDb + " Connection: " + _connection.ConnectionString);
		}

		public List<Info> getInfoList(string sqlCommand, string path)
		{
			// The path argument is ignored.
			return getInfoList(sqlCommand);
		}


		public List<string> getStringList(string command, string pathToDir)
		{
			// The pathToDir argument is ignored.
			return getStringList(command);
		}

		/// <summary>
		/// Searches the database for the content of a string and returns the result in a string collection or throws a SQLiteException.
		/// </summary>
		/// <param name="command">The search string to execute in the database.</param>
		/// <returns>List with all search results as string.</returns>
		public List<string> getStringList(string command)
		{
			const int max = 3;
			for (var loop = 1; loop <= max; loop++)
			{
				SQLiteConnection conn = null;
				try
				{
					var list = new List<string>();

					if (_useMemDb)
					{
						conn = _connection;
					}
					else
					{
						conn = CreateAndOpenConnection();
					}

					using (SQLiteCommand cmd = conn.CreateCommand())
					{
						cmd.CommandType = CommandType.Text;
						cmd.CommandText = command;

						using (SQLiteDataReader reader = ExecuteReader(cmd))
						{
							while (reader.Read())
							{
								var fileType = (string) reader["filetype"];
								var path = (string) reader["path"];
								// Directories yield the path alone and other rows yield the path
								// combined with the file name; for example, "c:\temp" and "a.txt"
								// give "c:\temp\a.txt".
								if (fileType == "d")
									list.Add(path);
								else
								{
									var fileName = (string) reader["fileName"];
									list.Add(ZlpPathHelper.Combine(path, fileName));
								}
							}
						}
					}

					if (!_useMemDb)
					{
						conn.Close();
						conn = null;
					}

					return list;
				}
				catch (Exception e)
				{
					if (!_useMemDb)
						conn?.Close();
					// Wait sleeps 100 ms between the three attempts.
					if (loop < max)
					{
						Wait();
						continue;
					}

					_logger.LogException(e);
					throw new SQLiteException("Database operation failed", e);
				}
			}

			var exception = new SQLiteException("Database operation failed");
			_logger.LogException(exception);
			throw exception;
		}

		public List<string> getStringList(string fileName, string pathToDir, bool subFolder)
		{
			// fileName is passed on as the SQL command text, and subFolder has no effect.
			return getStringList(fileName, pathToDir);
		}

		private void Wait()
		{
			Thread.Sleep(100);
		}

		private SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
		{
			return cmd.ExecuteReader();
		}

		/// <summary>
		/// Checks if a certain file exists in the database and throws a SQLiteException if an error occurs.
		/// </summary>
		/// <param name="command">SQLite query statement to find strings.</param>
		/// <returns></returns>
		public bool Exists(string command)
		{
			try
			{
				using SQLiteCommand cmd = _connection.CreateCommand();
				cmd.CommandType = CommandType.Text;

				cmd.CommandText = command;
				// ExecuteScalar returns null when the query yields no rows, so any returned row
				// counts as found.
				var scalar = cmd.ExecuteScalar();
				if (scalar != null)
				{
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				throw new SQLiteException("Database operation failed", e);
			}
		}

		public void addIndex(Dictionary<ulong, string> entries)
		{
			// Batches are serialized by locking the instance itself, not Synclock.
			lock (this)
			{
				// Directories are then neither stored nor reported.
				if (_doNotSaveDirectories)
					return;

				if (entries.Count == 0) return;

				try
				{
					// Each batch commits as a whole; an exception disposes the transaction
					// uncommitted, rolling the batch back.
					using (SQLiteTransaction trans = _connection.BeginTransaction())
					{
						foreach (var pair in entries)
							using (SQLiteCommand cmd = GetInsertCommand(pair))
								cmd.ExecuteScalar();

						trans.Commit();
					}
				}
				catch (Exception e)
				{
					_logger.LogException(e);
					throw new SQLiteException("Error", e);
				}
			}
		}

		public void addIndex(Queue<string> pathes, Queue<string> fileNames)
		{
			lock (this)
			{
				if (pathes.Count == 0 && fileNames.Count == 0) return;
				try
				{
					string path = "";
					// The loop count comes from fileNames, and each pass dequeues one path and one
					// file name.
					int number = fileNames.Count;

					using (SQLiteTransaction trans = _connection.BeginTransaction())
					{
						// Since i = 0 is a multiple of anything, the first row always publishes.
						// Each event then picks a new spacing; for example, with 2000 and then
						// 3000, events fire at i = 0, 2000 and 3000.
						int rndValue = _random.Next(1, 1500);
						for (int i = 0; i < number; i++)
						{
							string p = pathes.Dequeue();
							path = p;
							string file = fileNames.Dequeue();

							using (SQLiteCommand cmd = GetInsertCommand(p, file))
							{
								cmd.ExecuteScalar();
								if (i % rndValue == 0)
								{
									PublishInfoNumberCount(_fileEntriesCount + i, path);
									rndValue = _random.Next(1500, 5000);
								}
							}
						}

						trans.Commit();
					}

					// The total advances only after the commit, so a failed batch leaves it
					// unchanged.
					_fileEntriesCount += number;
					PublishInfoNumberCount(_fileEntriesCount, path);
				}
				catch (Exception e)
				{
					_logger.LogException(e);
					throw new SQLiteException("Error", e);
				}
			}
		}

		private SQLiteCommand GetInsertCommand(string path, string fileName)
		{
			var sb = new StringBuilder("INSERT INTO indextable (path, fileName, filetype) ");

			sb.Append("VALUES(");
			sb.Append("@path");
			sb.Append(",");
			sb.Append("@fileName");
			sb.Append(",'");
			sb.Append("f");
			sb.Append("')");

			var commandText = sb.ToString();

			var cmd = _connection.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = commandText;
			cmd.Parameters.Add(new SQLiteParameter("@path", path));
			cmd.Parameters.Add(new SQLiteParameter("@fileName", fileName));

			return cmd;
		}

		private SQLiteCommand GetInsertCommand(KeyValuePair<ulong, string> pair)
		{
			// Directory rows store only the path and "d", so fileName stays null; the dictionary
			// key is not used.
			var sb = new StringBuilder("INSERT INTO indextable (path, filetype) ");

			sb.Append("VALUES(");
			sb.Append("@path");
			sb.Append(",'");
			sb.Append("d");
			sb.Append("')");

			var commandText = sb.ToString();

			var cmd = _connection.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = commandText;
			cmd.Parameters.Add(new SQLiteParameter("@path", pair.Value));

			return cmd;
		}

		public long countAll()
		{
			try
			{
				using (SQLiteCommand cmd = _connection.CreateCommand())
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "SELECT count(*) from indextable";
					// Returns -1 on any error instead of throwing.
					return (long) cmd.ExecuteScalar();
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				return -1;
			}
		}

		public long countFiles()
		{
			try
			{
				using (SQLiteCommand cmd = _connection.CreateCommand())
				{
					cmd.CommandType = CommandType.Text;
					// With case_sensitive_like off, LIKE 'f' also matches "F".
					cmd.CommandText = "SELECT count(*) from indextable where filetype like 'f'";
					return (long) cmd.ExecuteScalar();
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				return -1;
			}
		}

		public long countDirectories()
		{
			try
			{
				using (SQLiteCommand cmd = _connection.CreateCommand())
				{
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "SELECT count(*) from indextable where filetype like 'd'";
					return (long) cmd.ExecuteScalar();
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				return -1;
			}
		}

		public List<string> getDrives()
		{
			try
			{
				using (SQLiteCommand cmd = _connection.CreateCommand())
				{
					cmd.CommandType = CommandType.Text;
					// The "_" wildcard matches exactly one character, so only one-character paths
					// such as "c" are returned; "c:" does not match.
					cmd.CommandText = "SELECT path FROM indextable where path like '_'";
					using SQLiteDataReader reader = cmd.ExecuteReader();
					var list = new List<string>();
					while (reader.Read())
					{
						var drive = (string) reader["path"];
						list.Add(drive);
					}

					return list;
				}
			}
			catch (Exception e)
			{
				_logger.LogException(e);
				throw new SQLiteException("Database operation failed", e);
			}
		}

		/// <summary>
		/// Nothing is held in memory; DiscardResults handles the stored data.
		/// </summary>
		public void Clear()
		{
			// not needed for the database
		}


		public void addIndex(List<MyContainer> entries)
		{
			lock (this)
			{
				if (entries.Count == 0) return;

				var path = "";
				try
				{
					using (SQLiteTransaction trans = _connection.BeginTransaction())
					{
						foreach (var entry in entries)
						{
							using (var cmd = GetInsertCommand(entry))
								cmd.ExecuteScalar();

							path = entry.Path;
						}

						trans.Commit();
					}

					// Only file entries advance the total; directory and undefined entries are
					// inserted but not counted.
					var files = entries.Where(element => element.EntryType == EntryType.FILE).Count();
					try
					{
						_fileEntriesCount += files;
					}
					catch (Exception e)
					{
						_logger.LogException(e);
					}

					PublishInfoNumberCount(_fileEntriesCount, path);
				}
				catch (Exception e)
				{
					_logger.LogException(e);
					throw new SQLiteException("Creation of index failed", e);
				}
			}
		}

		private SQLiteCommand GetInsertCommand(MyContainer entry)
		{
			char fileType;
			switch (entry.EntryType)
			{
				case EntryType.FILE:
					fileType = 'f';
					break;
				case EntryType.DIRECTORY:
					fileType = 'd';
					break;
				default:
					// Undefined entries are stored as "u", which getInfoList reads back as files.
					fileType = 'u';
					break;
			}

			var cmd = _connection.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = _insertCommand;
			cmd.Parameters.Add(new SQLiteParameter("@path", entry.Path));
			cmd.Parameters.Add(new SQLiteParameter("@fileName", entry.FileName));
			cmd.Parameters.Add(new SQLiteParameter("@handleTypeChar", fileType.ToString()));

			return cmd;
		}

		public static string EscapeCharacters(string s)
		{
			// Doubles single quotes and turns "[" into "[[]"; for example, "a'b[1]" becomes
			// "a''b[[]1]". Null input returns null.
			return s?.Replace("'", "''").Replace("[", "[[]");
		}
	}
}
