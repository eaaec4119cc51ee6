/*
 * Splits one logical file index across several SQLite-backed databases. OpenOrCreate makes one
 * .db3 file for each drive root and for each of its top-level folders, up to a combined limit,
 * plus a rest database for everything else. Entries are routed by a postfix built from the drive
 * letter and first folder of their path, so each entry is written to a single database. A query on
 * a path whose folder has its own database touches only that one, while other queries fan out to
 * all databases and concatenate the results. OpenOrCreate must run before indexing, since routing
 * falls back to the rest database it sets, and progress events from each database are summed into
 * one event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using SyviZa.EventArgs;
using SyviZa.Indexer;
using AbLogger;

namespace SyviZa.DB
{
    internal class MultipleSqLiteDbWrapper : IDatabase
    {
        private readonly bool _useMemoryDatabase;
        private readonly bool _doNotSaveDirectories;
        /// <summary>
        /// Receives every entry whose top-level folder has no database of its own; OpenOrCreate
        /// sets it and registers it in both maps like any other database.
        /// </summary>
        private IDatabase _restDatabase;
        /// <summary>
        /// Appended to every routing postfix; the rest database's key "_restdb_" lacks it, so no
        /// path can ever be routed to that key.
        /// </summary>
        private const string POSTFIX_END = "-_-_";
        private readonly ErrorHandler _logger;
        private readonly object _syncLock = new object();
        private const string DB3_FILE_POSTFIX = ".db3";

        /// <summary>
        /// maximale Pfadlänge: https://msdn.microsoft.com/de-de/library/windows/desktop/aa365247(v=vs.85).aspx#maxpath
        /// </summary>
        private const int MAX_PATH_LENGTH = 260;

        /// <summary>
        /// Maps the lowercased full db3 file path to its database, so each database appears once here.
        /// </summary>
        private readonly IDictionary<string, IDatabase> _dbFilePathToDbObjectMapping = new Dictionary<string, IDatabase>();
        /// <summary>
        /// Routing map from a lowercased postfix such as "c__program files-_-_" to that folder's
        /// database; a second database with an already present postfix is not added here.
        /// </summary>
        private readonly IDictionary<string, IDatabase> _dbFileNamePostfixToDbObjectMapping = new Dictionary<string, IDatabase>();
        /// <summary>
        /// Holds the last file count reported by each database, so the summed progress can be
        /// recomputed on every event.
        /// </summary>
        private readonly IDictionary<IDatabase, long> _filesScannedCountMapping = new Dictionary<IDatabase, long>();

        public MultipleSqLiteDbWrapper(ErrorHandler logger, bool useMemoryDatabase,
            bool doNotSaveDirectories = false)
        {
            _logger = logger;
            _useMemoryDatabase = useMemoryDatabase;
            _doNotSaveDirectories = doNotSaveDirectories;
        }

        /// <summary>
        /// Lets every routed database discard its results, then forgets all databases and counts;
        /// _restDatabase itself is not reset here.
        /// </summary>
        public void DiscardResults()
        {
            foreach (var keyValuePair in _dbFileNamePostfixToDbObjectMapping)
                keyValuePair.Value.DiscardResults();

            _dbFilePathToDbObjectMapping.Clear();
            _dbFileNamePostfixToDbObjectMapping.Clear();
            _filesScannedCountMapping.Clear();
        }

        public object Synclock => _syncLock;

        public IDictionary<string, Info> FsInfos
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Ignores dbFile and reopens each known database at the lowercased full path it was
        /// registered under.
        /// </summary>
        public void Open(string dbFile)
        {
            if (_dbFilePathToDbObjectMapping != null)
                foreach (var keyValuePair in _dbFilePathToDbObjectMapping)
                    keyValuePair.Value.Open(keyValuePair.Key);
        }

        /// <summary>
        /// dbFile names a folder, not a file: it is created if missing, otherwise emptied of .db3
        /// files, and every database file is placed inside it.
        /// </summary>
        public void OpenOrCreate(string dbFile, string[] drives = null)
        {
            if (drives == null) throw new ArgumentException("Parameter must no be null", nameof(drives));

            //create an db file per drive
            var baseDirPath = new FileInfo(dbFile).FullName;
            if (!Directory.Exists(baseDirPath))
                Directory.CreateDirectory(baseDirPath);
            else
                CleanDbPathFromDb3Files(baseDirPath);

            //This database files are for all not scanned directories
            var restPostFix = "_restdb_";
            // The rest database is opened before the per-folder ones so entries outside them
            // always have a target.
            var restDbFilename = GetDbFileName(baseDirPath, restPostFix);
            var restDatabase = GetDatabaseObject(restDbFilename, restPostFix);
            restDatabase.OpenOrCreate(restDbFilename);
            _restDatabase = restDatabase;
            
            // The counter is shared across all drives, so at most 100 top-level folders get their
            // own database in total; the break only leaves the inner loop, so each drive's root
            // database is still created.
            var i = 0;
            foreach (var drive in drives)
            {
                // A bare drive letter such as "D" becomes "D:\"; longer values are used as given.
                var root = drive.Length == 1 ? drive + ":\\" : drive;
                foreach (var subDir in Directory.GetDirectories(root))
                {
                    if (i++ >= 100)
                        break; //For test case TEST FAST is better than TEST COMPLETE
                    var postFix = GetPostfix(subDir);
                    var dbFileName = GetDbFileName(baseDirPath, postFix);
                    // A folder whose database file name would reach 260 characters gets no
                    // database, so its entries fall to the rest database.
                    if (dbFileName.Length < MAX_PATH_LENGTH)
                        GetDatabaseObject(dbFileName, postFix).OpenOrCreate(dbFileName);
                }
                // The root database catches entries directly under the drive root: "C:\" gives the
                // postfix "C__-_-_", matching what GeneratePostfixFromPath returns for "c:\".
                var rootPostFix = GetPostfix(root);
                var rootDbFileName = GetDbFileName(baseDirPath, rootPostFix);
                if (rootDbFileName.Length < MAX_PATH_LENGTH)
                {
                    GetDatabaseObject(rootDbFileName, rootPostFix).OpenOrCreate(rootDbFileName);
                }
            }
        }

        /// <summary>
        /// Deletes leftover .db3 files; a file that cannot be deleted, or a folder that cannot be
        /// listed, is skipped without error.
        /// </summary>
        private void CleanDbPathFromDb3Files(string basePath)
        {
            try
            {
                foreach (var dbFile in Directory.GetFiles(basePath, "*" + DB3_FILE_POSTFIX))
                {
                    try
                    {
                        File.Delete(dbFile);
                    }
                    catch { /* ignore that */ }
                }
            }
            catch (Exception) {/*ok, to prevent "Netzwerkpfad kann nicht gefunden werden" we will ignore this Exception*/}            
        }

        /// <summary>
        /// Builds &lt;folder&gt;\&lt;postfix&gt;.db3 and, while such a file already exists (for
        /// example one that could not be deleted), retries with the current millisecond appended to
        /// the postfix, sleeping 9 ms before each new name.
        /// </summary>
        private string GetDbFileName(string baseDirName, string postfix)
        {
            postfix = RemoveInvalidFileNameCharacters(postfix);
            string dbFileName;
            var name = postfix;
            do
            {
                dbFileName = Path.Combine(baseDirName, name + DB3_FILE_POSTFIX);
                Thread.Sleep(9);
                name = postfix + DateTime.Now.Millisecond;
            } while (File.Exists(dbFileName));

            return dbFileName;
        }

        /// <summary>
        /// Spaces and every character forbidden in file names become underscores, so "C__Program
        /// Files-_-_" becomes "C__Program_Files-_-_"; only the file name changes, the routing key
        /// keeps its space.
        /// </summary>
        private string RemoveInvalidFileNameCharacters(string fileName)
        {
            fileName = fileName.Replace(" ", "_");
            var invalidCharacters = new string(Path.GetInvalidFileNameChars());
            foreach (var c in invalidCharacters)
                if (fileName.Contains(c))
                    fileName = fileName.Replace(c, '_');
            return fileName;
        }

        /// <summary>
        /// Because "=" and ";" are used in our ConnectionStrings, we have to remove theses characters
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static string GetPostfix(string str)
        {
            // Example: "C:\Program Files" gives "C__Program Files-_-_".
            return ReplacePathCharacters(str) + POSTFIX_END;
        }

        /// <summary>
        /// Registers the database under the lowercased postfix and under the lowercased full file
        /// path and returns it; a key already present in either map keeps pointing at its earlier
        /// database.
        /// </summary>
        private IDatabase GetDatabaseObject(string dbFilePath, string dbNamePostFix)
        {
            dbNamePostFix = dbNamePostFix.ToLowerInvariant(); //must be case-insensitive

            // The path map holds file paths, not postfixes, so this lookup finds nothing and every
            // call creates a new database.
            var db = _dbFilePathToDbObjectMapping.ContainsKey(dbNamePostFix)
                ? _dbFilePathToDbObjectMapping[dbNamePostFix]
                : CreateNewDatabase();

            string fileName;
            try
            {
                // Lowercased so path keys match regardless of case; an over-long path is rethrown
                // with the offending path in the message.
                fileName = new FileInfo(dbFilePath).FullName.ToLowerInvariant();
            }
            catch (PathTooLongException ex)
            {
                throw new PathTooLongException("Path is too long: " + dbFilePath, ex);
            }


            if (!_dbFileNamePostfixToDbObjectMapping.ContainsKey(dbNamePostFix))
                _dbFileNamePostfixToDbObjectMapping.Add(dbNamePostFix, db);

            if (!_dbFilePathToDbObjectMapping.ContainsKey(fileName))
                _dbFilePathToDbObjectMapping.Add(fileName, db);

            return db;
        }

        /// <summary>
        /// Routes a directory path to its top-level folder's database, or to the rest database when
        /// that folder has none.
        /// </summary>
        private IDatabase GetDatabaseForDirectoryPath(string path)
        {
            var postfix = GeneratePostfixFromPath(path);

            if (!_dbFileNamePostfixToDbObjectMapping.ContainsKey(postfix))
                return _restDatabase;

            return _dbFileNamePostfixToDbObjectMapping[postfix];
        }

        /// <summary>
        /// Accepts only drive-letter paths of the form X:\...; anything else, such as a UNC path,
        /// throws ArgumentException.
        /// </summary>
        private static string GeneratePostfixFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Parameter must no be null or empty", nameof(path));
            if (path.Length < 3)
                throw new ArgumentException("Parameter '" + path + "' must have at least three characters", nameof(path));
            if (path[1] != ':')
                throw new ArgumentException("Parameter '" + path + "' must contain ':' at [1]", nameof(path));
            if (path[2] != '\\')
                throw new ArgumentException("Parameter '" + path + "' must contain '\\' at [2]", nameof(path));

            path = path.ToLowerInvariant();

            // The trailing backslash guarantees a cut point for a path naming a top-level folder
            // itself, such as "c:\windows".
            if (!path.EndsWith("\\"))
                path += "\\";
            
            path = path.Replace("/", "\\");
            
            // Cuts at the first backslash after the drive root to keep drive plus first folder:
            // "C:\Program Files\App" becomes "c:\program files\app\", the backslash at 16 yields
            // "c:\program files" and the postfix "c__program files-_-_"; for "C:\" no backslash
            // follows index 3, so "c:\" is kept and gives "c__-_-_".
            var index = path.IndexOf("\\", 3, StringComparison.Ordinal);
            return GetPostfix(path.Substring(0, index > 3 ? index : 3));
        }

        public void CreateTable()
        {
            foreach (var keyValuePair in _dbFilePathToDbObjectMapping) keyValuePair.Value.CreateTable();
        }

        /// <summary>
        /// Each dictionary value is indexed as a directory path; the keys are dropped.
        /// </summary>
        public void addIndex(Dictionary<ulong, string> entries)
        {
            var values = (from keyValuePair in entries
                          select keyValuePair.Value)
                            .Select(path => new MyContainer(path, EntryType.DIRECTORY)).ToList();
            addIndex(values);
        }

        /// <summary>
        /// Pairs the queues element by element, each file name with the next path, which is
        /// normalized before routing; paths must hold at least as many items as fileNames or
        /// Dequeue throws InvalidOperationException.
        /// </summary>
        public void addIndex(Queue<string> paths, Queue<string> fileNames)
        {
            var myContainers = new List<MyContainer>();
            while (fileNames.Count > 0)
            {
                var fileName = fileNames.Dequeue();
                var container = new MyContainer(DriveScanner.NormalizeDirectoryPath(paths.Dequeue()), fileName, EntryType.FILE);
                myContainers.Add(container);
            }
            addIndex(myContainers);
        }

        /// <summary>
        /// Groups entries by target database so each database gets one addIndex call with its
        /// entries in original order; a path not in X:\ form throws during grouping, before any
        /// database is written.
        /// </summary>
        public void addIndex(List<MyContainer> entries)
        {
            var virtualIndexDatabases = new Dictionary<IDatabase, List<MyContainer>>();

            foreach (var container in entries)
            {
                var db = GetDatabaseForDirectoryPath(container.Path);


                if (!virtualIndexDatabases.ContainsKey(db))
                    virtualIndexDatabases.Add(db, new List<MyContainer>());
                virtualIndexDatabases[db].Add(container);
            }

            foreach (var keyValuePair in virtualIndexDatabases)
                keyValuePair.Key.addIndex(keyValuePair.Value);
        }

        public void Close()
        {
            foreach (var pair in _dbFilePathToDbObjectMapping)
                pair.Value.Close();
        }

        /// <summary>
        /// Returns true as soon as one database answers true; later databases are not asked.
        /// </summary>
        public bool Exists(string sqlCommand, string queryDirectoryFullPath)
        {
            return GetDatabasesFromPathName(queryDirectoryFullPath).Any(db => db.Exists(sqlCommand));
        }

        /// <summary>
        /// A path whose top-level folder has its own database is queried only there. Otherwise
        /// every database is queried.
        /// </summary>
        private IEnumerable<IDatabase> GetDatabasesFromPathName(string queryDirectoryFullPath)
        {
            if (string.IsNullOrEmpty(queryDirectoryFullPath)) throw new ArgumentNullException(nameof(queryDirectoryFullPath), "Parameter is null or empty");

            var postfix = GeneratePostfixFromPath(queryDirectoryFullPath);

            if (_dbFileNamePostfixToDbObjectMapping.ContainsKey(postfix))
                return new List<IDatabase> { _dbFileNamePostfixToDbObjectMapping[postfix] };

            // The rest database is part of this collection, so it is searched along with the
            // per-folder ones.
            return _dbFilePathToDbObjectMapping.Values;
        }

        private static string ReplacePathCharacters(string str)
        {
            return str.Replace("=", "_").Replace(";", "_").Replace("\\", "_").Replace(":", "_").Replace("$", "_").Replace("/", "\\");
        }

        /// <summary>
        /// Concatenates each selected database's results in enumeration order, without removing
        /// duplicates.
        /// </summary>
        public List<Info> getInfoList(string sqlCommand, string queryDirectoryFullPath)
        {
            var databases = GetDatabasesFromPathName(queryDirectoryFullPath);

            var result = new List<Info>();
            foreach (var db in databases)
            {
                result.AddRange(db.getInfoList(sqlCommand));
            }

            return result;
        }

        /// <summary>
        /// Unlike getInfoList, an empty command is rejected before any database is queried.
        /// </summary>
        public List<string> getStringList(string sqlCommand, string queryDirectoryFullPath)
        {
            if (string.IsNullOrEmpty(sqlCommand))
                throw new ArgumentNullException(nameof(sqlCommand), "Parameter is null or empty");

            var databases = GetDatabasesFromPathName(queryDirectoryFullPath);

            var result = new List<string>();
            foreach (var db in databases)
            {
                result.AddRange(db.getStringList(sqlCommand));
            }

            return result;
        }

        /// <summary>
        /// The counts here and below are sums over every registered database.
        /// </summary>
        public long countFiles()
        {
            return _dbFilePathToDbObjectMapping.Sum(keyValuePair => keyValuePair.Value.countFiles());
        }

        public long countDirectories()
        {
            return _dbFilePathToDbObjectMapping.Sum(keyValuePair => keyValuePair.Value.countDirectories());
        }

        public long countAll()
        {
            return _dbFilePathToDbObjectMapping.Sum(keyValuePair => keyValuePair.Value.countAll());
        }

        /// <summary>
        /// Builds the union of all routed databases' drives in first-seen order, skipping
        /// duplicates.
        /// </summary>
        public List<string> getDrives()
        {
            var drives = new List<string>();
            foreach (var dbObject in _dbFileNamePostfixToDbObjectMapping)
            {
                foreach (var drv in dbObject.Value.getDrives())
                {
                    if (!drives.Contains(drv))
                        drives.Add(drv);
                }
            }

            return drives;
        }

        public event Action<CreatingDatabaseEventArgs> NumberOfFilesScannedChanged;

        /// <summary>
        /// Empties each routed database but keeps it registered, unlike DiscardResults.
        /// </summary>
        public void Clear()
        {
            foreach (var keyValuePair in _dbFileNamePostfixToDbObjectMapping)
            {
                keyValuePair.Value.Clear();
            }
        }

        public List<string> GetStringList(string fileName, string pathToDir, bool subFolder)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each database shares the wrapper's memory and directory settings and reports its
        /// progress through the wrapper.
        /// </summary>
        private IDatabase CreateNewDatabase()
        {
            IDatabase db = new Sqlite(_logger, _useMemoryDatabase, _doNotSaveDirectories);
            db.NumberOfFilesScannedChanged += PublishNumberOfFilesChanged;
            return db;
        }

        /// <summary>
        /// Keeps the latest count per sending database and republishes the total with this wrapper
        /// as sender: A reporting 100 and B 50 gives 150; A then reporting 120 gives 170, not 270.
        /// </summary>
        private void PublishNumberOfFilesChanged(CreatingDatabaseEventArgs args)
        {
            if (!_filesScannedCountMapping.ContainsKey(args.Sender))
                _filesScannedCountMapping.Add(args.Sender, 0);
            _filesScannedCountMapping[args.Sender] = args.NumberOfFilesScanned;
            var sum = _filesScannedCountMapping.Sum(keyValuePair => keyValuePair.Value);

            var newArgs = new CreatingDatabaseEventArgs(this, sum, args.PathCurrentlyScanned);
            InvokeNumberOfFilesScannedChanged(newArgs);
        }

        public void InvokeNumberOfFilesScannedChanged(CreatingDatabaseEventArgs e)
        {
            NumberOfFilesScannedChanged?.Invoke(e);
        }

        public bool Exists(string sqlCommand)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Queries every registered database and concatenates the results into one list.
        /// </summary>
        public List<Info> getInfoList(string sqlCommand)
        {
            return _dbFilePathToDbObjectMapping.Values.SelectMany(db => db.getInfoList(sqlCommand)).ToList();
        }

        public List<string> getStringList(string sqlCommand)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards to the two-argument overload, which selects databases by the path.
        /// </summary>
        public List<string> getStringList(string sqlCommand, string pathToDir, bool subfolder = false)
        {
            return getStringList(sqlCommand, pathToDir);
        }
    }
}
