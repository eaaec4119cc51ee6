/*
 * Builds a file-system index in memory and splits an index across several per-folder databases.
 * InMemoryDatabase stores Info entries in a sorted dictionary keyed by path plus file name. It
 * raises progress events at randomly chosen entry counts while entries are added.
 * CompositeDatabase, on OpenOrCreate, creates a main database and one database per source root and
 * per immediate subdirectory, up to 100 subdirectories in all. It then routes each added container
 * to the database named after the first folder of its path, or to the main database, and sums its
 * children's progress into one event. ByteTransform XORs a byte array in place with a stream
 * derived from a key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using SyviZa;
using SyviZa.DB;
using SyviZa.EventArgs;
using SyviZa.Indexer;
using AbLogger;
#pragma warning disable RCS1018 // Add default access modifier.

/// <summary>
/// Only building, clearing and closing work here; every query member of IDatabase throws
/// NotSupportedException.
/// </summary>
internal sealed class InMemoryDatabase : IDatabase
{
    /// <summary>
    /// Seeded from the current millisecond, so only 1000 distinct seeds are possible; it is used
    /// only to pick progress intervals.
    /// </summary>
    private readonly Random _random = new Random(DateTime.Now.Millisecond);

    private int _count;
    /// <summary>
    /// Guards replacement and clearing of _fsInfos and the dictionary and container-list addIndex
    /// overloads; the queue overload adds entries without taking it.
    /// </summary>
    private readonly object _syncLock = new object();
    /// <summary>
    /// Null after Close, so any add, Clear or DiscardResults throws NullReferenceException until
    /// Open or OpenOrCreate creates a new table.
    /// </summary>
    private IDictionary<string, Info> _fsInfos;

    public InMemoryDatabase()
    {
        _count = 0;
        // The path argument is ignored by OpenOrCreate, so the table exists as soon as the object
        // is constructed.
        OpenOrCreate(string.Empty, null);
    }

    /// <summary>
    /// Number of entries between progress events; it is zero until the first AddEntry, which picks
    /// 1 to 1499, and later picks are 1500 to 4999.
    /// </summary>
    private decimal _notifyInterval;

    private Action<CreatingDatabaseEventArgs> _numberOfFilesScannedChanged;

    /// <summary>
    /// The compare-exchange loops retry until no other thread swapped the delegate between the read
    /// and the write, so concurrent subscriptions are not lost and no lock is needed.
    /// </summary>
    public event Action<CreatingDatabaseEventArgs> NumberOfFilesScannedChanged
    {
        add
        {
            var initialValue = _numberOfFilesScannedChanged;
            Action<CreatingDatabaseEventArgs> newValue, comparand;
            do
            {
                comparand = initialValue;
                newValue = (Action<CreatingDatabaseEventArgs>)Delegate.Combine(comparand, value);
                // Returns the value found before the exchange; the write took place only when that
                // equals comparand, otherwise the loop recombines against the newer value.
                initialValue = Interlocked.CompareExchange(ref _numberOfFilesScannedChanged, newValue, comparand);
            }
            while (initialValue != comparand);
        }
        remove
        {
            var initialValue = _numberOfFilesScannedChanged;
            Action<CreatingDatabaseEventArgs> newValue, comparand;
            do
            {
                comparand = initialValue;
                newValue = (Action<CreatingDatabaseEventArgs>)Delegate.Remove(comparand, value);
                initialValue = Interlocked.CompareExchange(ref _numberOfFilesScannedChanged, newValue, comparand);
            }
            while (initialValue != comparand);
        }
    }
#pragma warning disable RCS1231 // Make parameter ref read-only. Reason: Event handler with EventArgs as parameter.
    /// <summary>
    /// The field is read once, so a handler removed on another thread cannot turn this into a call
    /// on null.
    /// </summary>
    public void RaiseNumberOfFilesScannedChanged(CreatingDatabaseEventArgs e) => _numberOfFilesScannedChanged?.Invoke(e);
#pragma warning restore RCS1231 // Make parameter ref read-only.

    public object Synclock => _syncLock;
    public IDictionary<string, Info> FsInfos => _fsInfos;
    /// <summary>
    /// The path is ignored; existing entries are kept and a table is created only after Close has
    /// set it to null.
    /// </summary>
    public void Open(string path)
    {
        if (_fsInfos == null)
        {
            CreateTable();
        }
    }

    /// <summary>
    /// Both arguments are ignored and the table is always replaced with an empty one, dropping
    /// earlier entries.
    /// </summary>
    public void OpenOrCreate(string path, string[] sources = null) => CreateTable();

    public void CreateTable()
    {
        lock (_syncLock)
        {
            _fsInfos = new SortedDictionary<string, Info>();
            _count = 0;
        }
    }

    /// <summary>
    /// Keys are ignored; each value becomes a lowercase directory entry with an empty file name.
    /// </summary>
    public void addIndex(Dictionary<ulong, string> directories)
    {
        lock (_syncLock)
        {
            foreach (var info in directories.Values.Select(CreateDirectoryInfo))
            {
                AddEntry(info);
            }
        }
    }

    /// <summary>
    /// Consumes paths.Count pairs from both queues; if fileNames is shorter, Dequeue throws
    /// InvalidOperationException after the earlier pairs were already added.
    /// </summary>
    public void addIndex(Queue<string> paths, Queue<string> fileNames)
    {
        var total = paths.Count;
        var lastPath = string.Empty;
        for (var i = 0; i < total; i++)
        {
            var info = new Info
            {
                EntryType = EntryType.FILE,
                Path = paths.Dequeue().ToLowerInvariant(),
                Filename = fileNames.Dequeue().ToLowerInvariant()
            };
            AddEntry(info);
            lastPath = info.Path;
        }

        // One closing event reports the final count and the last path, or an empty string when the
        // queues were empty.
        RaiseProgress(_fsInfos.Count, lastPath);
    }

    /// <summary>
    /// An exception from one container, such as a null path or file name, is discarded and the loop
    /// continues; UNDEFINED containers add nothing.
    /// </summary>
    public void addIndex(List<MyContainer> containers)
    {
        var lastScanned = string.Empty;
        lock (_syncLock)
        {
            foreach (var container in containers)
            {
                try
                {
                    switch (container.EntryType)
                    {
                        case EntryType.FILE:
                            {
                                var fileInfo = new Info
                                {
                                    EntryType = EntryType.FILE,
                                    Path = container.Path.ToLowerInvariant(),
                                    Filename = container.FileName.ToLowerInvariant()
                                };
                                // Progress for files reports the file name, while for directories
                                // it reports the path.
                                lastScanned = fileInfo.Filename;
                                AddEntry(fileInfo);
                                break;
                            }

                        case EntryType.DIRECTORY:
                            {
                                var directoryInfo = new Info
                                {
                                    EntryType = EntryType.DIRECTORY,
                                    Path = container.Path.ToLowerInvariant(),
                                    Filename = string.Empty
                                };
                                AddEntry(directoryInfo);
                                lastScanned = directoryInfo.Path;
                                break;
                            }

                        case EntryType.UNDEFINED:
                            {

                                break;
                            }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Raised after the lock is released, so handlers run without holding _syncLock.
        RaiseProgress(_fsInfos.Count, lastScanned);
    }

    /// <summary>
    /// The key joins path and file name with no separator, so "c:\a" plus "b.txt" gives
    /// "c:\ab.txt"; a repeated key keeps the first entry and ignores the new one.
    /// </summary>
    private void AddEntry(Info info)
    {
        var key = info.Path + info.Filename;
        if (!_fsInfos.ContainsKey(key))
        {
            _fsInfos.Add(key, info);
        }

        // Random.Next excludes its upper bound, so this yields 1 to 1499.
        if (_notifyInterval <= 0m)
        {
            _notifyInterval = _random.Next(1, 1500);
        }

        // The test is for a multiple of the count, not a distance: after an event at 1000 with a
        // new interval of 2000, the next event comes at 2000, not 3000.
        if (_fsInfos.Count % _notifyInterval == 0m)
        {
            RaiseProgress(_fsInfos.Count, key);
            _notifyInterval = _random.Next(1500, 5000);
        }
    }

    private void RaiseProgress(int count, string path)
    {
        var args = new CreatingDatabaseEventArgs(this, count, path);
        RaiseNumberOfFilesScannedChanged(args);
    }

    /// <summary>
    /// After this FsInfos returns null until the table is recreated.
    /// </summary>
    public void Close()
    {
        lock (_syncLock)
        {
            _fsInfos = null;
            _count = 0;
        }
    }

    public bool Exists(string path) => throw new NotSupportedException();

    public List<Info> getInfoList(string folderName) => throw new NotSupportedException();

    public List<Info> getInfoList(string folderName, string drive) => throw new NotSupportedException();

    public List<string> getStringList(string folderName) => throw new NotSupportedException();

    public List<string> getStringList(string folderName, string drive, bool filter) => throw new NotSupportedException();

    public List<string> SearchNames(string name, string drive) => throw new NotSupportedException();

    public long countFiles() => throw new NotSupportedException();

    public long countDirectories() => throw new NotSupportedException();

    public long countAll() => throw new NotSupportedException();

    public List<string> getDrives() => throw new NotSupportedException();

    /// <summary>
    /// Keeps the same dictionary instance and only empties it.
    /// </summary>
    public void Clear()
    {
        lock (_syncLock)
        {
            _fsInfos.Clear();
            _count = 0;
        }
    }

    public List<string> SearchNamesFiltered(string name, string drive, bool filter) => throw new NotSupportedException();

    public void DiscardResults() => Clear();

    private static Info CreateDirectoryInfo(string path) => new Info
    {
        EntryType = EntryType.DIRECTORY,
        Path = path.ToLowerInvariant(),
        Filename = string.Empty
    };
}

/// <summary>
/// Modifies data in place and returns the same array; key must have at least three bytes because
/// indexes 0, 1 and 2 are read.
/// </summary>
internal static class ByteTransform
{
    public static byte[] ApplyKeystream(byte[] key, byte[] data)
    {
        var keyByte = key[1];
        var length = data.Length;
        // Operator precedence makes this (length + 11) ^ (keyByte + 7) truncated to a byte; for
        // length 5 and keyByte 1 it is 16 ^ 8 = 24.
        var previous = (byte)(length + 11 ^ keyByte + 7);
        // key[0] is the low byte and key[2] the second byte of the seed, plus previous shifted
        // left by three.
        var state = ((uint)key[0] | ((uint)key[2] << 8)) + ((uint)previous << 3);
        ushort stream = 0;
        for (var i = 0; i < length; i++)
        {
            // State advances as a 32-bit linear congruential step, wrapping on overflow, once per
            // two bytes; for stream 0xABCD the even byte uses 0xCD and the following odd byte uses
            // 0xAB.
            if ((i & 1) == 0)
            {
                state = (state * 214013u) + 2531011u;
                stream = (ushort)(state >> 16);
            }

            var streamByte = (byte)stream;
            stream >>= 8;
            var current = data[i];
            data[i] = (byte)(current ^ keyByte ^ ((byte)(previous + 3)) ^ streamByte);
            // Holds the input byte from before the XOR, so each byte's mask depends on the
            // original value of the byte before it.
            previous = current;
        }

        return data;
    }
}

/// <summary>
/// Forwards calls to child databases kept in two maps; only the grouping, counting and listing
/// members have their own logic.
/// </summary>
internal sealed class CompositeDatabase : IDatabase
{
    private readonly ErrorHandler _errorHandler;
    private readonly bool _databaseFlag;
    private readonly bool _inMemory;
    /// <summary>
    /// Keyed by lowercase full file path; Open, Close, CreateTable and the counts walk this map,
    /// while Clear, DiscardResults and getDrives walk _databasesByName.
    /// </summary>
    private readonly IDictionary<string, IDatabase> _databasesByFile = new Dictionary<string, IDatabase>();
    private readonly object _syncLock = new object();
    /// <summary>
    /// Keyed by the lowercase database name; GetDatabaseForPath and GetDatabasesFor look children
    /// up here.
    /// </summary>
    private readonly IDictionary<string, IDatabase> _databasesByName = new Dictionary<string, IDatabase>();
    private IDatabase _mainDatabase;
    /// <summary>
    /// Latest count reported by each child, summed to raise the combined progress event.
    /// </summary>
    private readonly IDictionary<IDatabase, long> _scannedCounts = new Dictionary<IDatabase, long>();

    public CompositeDatabase(ErrorHandler errorHandler, bool databaseFlag, bool inMemory = false)
    {
        _errorHandler = errorHandler;
        _databaseFlag = databaseFlag;
        _inMemory = inMemory;
    }

    /// <summary>
    /// _mainDatabase is not reset, so routing afterwards falls back to it for every path.
    /// </summary>
    public void DiscardResults()
    {
        foreach (var entry in _databasesByName)
        {
            entry.Value.DiscardResults();
        }

        _databasesByFile.Clear();
        _databasesByName.Clear();
        _scannedCounts.Clear();
    }

    public object Synclock => _syncLock;
    public IDictionary<string, Info> FsInfos => throw new NotSupportedException();

    /// <summary>
    /// The path argument is ignored; each child reopens the file it was registered under.
    /// </summary>
    public void Open(string path)
    {
        foreach (var entry in _databasesByFile)
        {
            entry.Value.Open(entry.Key);
        }
    }

    /// <summary>
    /// path is used as a directory: it is created when missing, otherwise matching files in it are
    /// deleted before the main database is created.
    /// </summary>
    public void OpenOrCreate(string path, string[] sources = null)
    {
        if (sources == null)
        {
            throw new ArgumentException(StringTable.bf(1425712369), StringTable.bf(1425712337));
        }

        var fileInfo = new System.IO.FileInfo(path);
        var directory = fileInfo.FullName;
        if (!System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }
        else
        {
            DeleteDatabaseFiles(directory);
        }

        var mainFile = GetUniqueDatabaseFile(directory, StringTable.bf(1425712324));
        var mainDatabase = RegisterDatabase(mainFile, StringTable.bf(1425712324));
        mainDatabase.OpenOrCreate(mainFile, null);
        _mainDatabase = mainDatabase;
        //non the less, max 100 sources will be cut off!
        var count = 0;
        // count is shared across all sources, so once 100 subdirectory databases exist, later
        // sources get none, yet every source root still gets its own database.
        foreach (var source in sources)
        {
            // A one-character source gets a suffix appended; GetDirectories lists immediate
            // subdirectories only and any error it throws propagates.
            var root = source.Length == 1 ? source + StringTable.bf(1425712309) : source;
            foreach (var subDirectory in System.IO.Directory.GetDirectories(root))
            {
                if (count++ >= 100)
                {
                    break;
                }

                var name = GetDatabaseName(subDirectory);

                var file = GetUniqueDatabaseFile(directory, name);
                // Database files whose full path reaches 260 characters are skipped without error.
                if (file.Length < 260)
                {
                    var database = RegisterDatabase(file, name);
                    database.OpenOrCreate(file, null);
                }
            }

            var rootName = GetDatabaseName(root);
            var rootFile = GetUniqueDatabaseFile(directory, rootName);
            if (rootFile.Length < 260)
            {
                var rootDatabase = RegisterDatabase(rootFile, rootName);
                rootDatabase.OpenOrCreate(rootFile, null);
            }
        }
    }

    /// <summary>
    /// Errors from listing or from deleting any single file are swallowed so setup continues.
    /// </summary>
    private void DeleteDatabaseFiles(string directory)
    {
        try
        {
            foreach (var file in System.IO.Directory.GetFiles(directory, StringTable.bf(1425712316)))
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The first candidate is the plain name; while that file exists, the current millisecond (0 to
    /// 999) is appended and the check repeats. The 9 ms sleep makes successive attempts see a
    /// different millisecond value.
    /// </summary>
    private string GetUniqueDatabaseFile(string directory, string name)
    {
        name = SanitizeFileName(name);
        string file;
        var candidate = name;
        do
        {
            file = System.IO.Path.Combine(directory, candidate + StringTable.bf(1425712288));
            Thread.Sleep(9);
            candidate = name + DateTime.Now.Millisecond;
        }
        while (System.IO.File.Exists(file));

        return file;
    }

    private string SanitizeFileName(string name)
    {
        // Spaces become underscores first, then every character that Path reports as invalid in a
        // file name.
        name = name.Replace(' ', '_');
        var invalidChars = System.IO.Path.GetInvalidFileNameChars();
        foreach (var invalidChar in invalidChars)
        {
            if (name.Contains(invalidChar))
            {
                name = name.Replace(invalidChar, '_');
            }
        }

        return name;
    }

    private static string GetDatabaseName(string path) => EscapePath(path) + StringTable.bf(1425712277);

    /// <summary>
    /// A database found under this name in _databasesByFile is reused, otherwise a new one is
    /// created; for each map, the first registration of a key wins.
    /// </summary>
    private IDatabase RegisterDatabase(string file, string name)
    {
        name = name.ToLowerInvariant();
        var database = _databasesByFile.ContainsKey(name) ? _databasesByFile[name] : CreateDatabase();
        string fullName;
        try
        {
            var fileInfo = new System.IO.FileInfo(file);
            fullName = fileInfo.FullName.ToLowerInvariant();
        }
        catch (PathTooLongException exception)
        {
            // Rethrows with the file name added to the message so the too-long path can be
            // identified.
            throw new PathTooLongException(StringTable.bf(1425712286) + file, exception);
        }

        if (!_databasesByName.ContainsKey(name))
        {
            _databasesByName.Add(name, database);
        }

        if (!_databasesByFile.ContainsKey(fullName))
        {
            _databasesByFile.Add(fullName, database);
        }

        return database;
    }

    private IDatabase GetDatabaseForPath(string path)
    {
        var name = GetDatabaseNameForPath(path);
        var database = _databasesByName.ContainsKey(name) ? _databasesByName[name] : _mainDatabase;
        return database;
    }

    /// <summary>
    /// Requires a drive-rooted path with ':' at index 1 and '\' at index 2, otherwise throws
    /// ArgumentException.
    /// </summary>
    private static string GetDatabaseNameForPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException(StringTable.bf(1425712241), StringTable.bf(1425712216));
        }

        if (path.Length < 3)
        {
            throw new ArgumentException(StringTable.bf(1425712205) + path + StringTable.bf(1425712191), StringTable.bf(1425712216));
        }

        if (path[1] != ':')
        {
            throw new ArgumentException(StringTable.bf(1425712205) + path + StringTable.bf(1425712131), StringTable.bf(1425712216));
        }

        if (path[2] != '\\')
        {
            throw new ArgumentException(StringTable.bf(1425712205) + path + StringTable.bf(1425712611), StringTable.bf(1425712216));
        }

        path = path.ToLowerInvariant();

        if (!path.EndsWith(StringTable.bf(1425712579)))
        {
            path += StringTable.bf(1425712579);
        }

        path = path.Replace('/', '\\');

        // The name is built from the text before the first separator after index 3, for example
        // the first 8 characters when it sits at index 8, and from the first three characters when
        // it sits at index 3 or is not found.
        var separatorIndex = path.IndexOf(StringTable.bf(1425712579), 3);
        var name = path.Substring(0, separatorIndex > 3 ? separatorIndex : 3);
        name = GetDatabaseName(name);
        return name;
    }

    public void CreateTable()
    {
        foreach (var entry in _databasesByFile)
        {
            entry.Value.CreateTable();
        }
    }

    /// <summary>
    /// Each value becomes a DIRECTORY container; keys are ignored.
    /// </summary>
    public void addIndex(Dictionary<ulong, string> directories)
    {
        IEnumerable<string> paths = directories.Select(o => o.Value);

        var containers = paths.Select(path => new MyContainer(path, EntryType.DIRECTORY)).ToList();
        addIndex(containers);
    }

    /// <summary>
    /// Runs while fileNames has items, so paths must hold at least as many; extra paths stay in
    /// their queue.
    /// </summary>
    public void addIndex(Queue<string> paths, Queue<string> fileNames)
    {
        var containers = new List<MyContainer>();
        while (fileNames.Count > 0)
        {
            var fileName = fileNames.Dequeue();
            var path = paths.Dequeue();
            var container = new MyContainer(path, fileName, EntryType.FILE);
            containers.Add(container);
        }

        addIndex(containers);
    }

    /// <summary>
    ///     Dem Index-Builder Werte für den index übergeben
    ///     Hauptroutine, die die Datensätze(Index) befüllt
    /// </summary>
    public void addIndex(List<MyContainer> containers)
    {
        // Every container is routed before any child receives data, so an invalid path anywhere
        // throws ArgumentException and nothing is added; each child then gets one batch call.
        IDictionary<IDatabase, List<MyContainer>> groups = new Dictionary<IDatabase, List<MyContainer>>();
        //nach incdb unterteilen
        string path;
        IDatabase database;
        foreach (var container in containers)
        {
            path = container.Path;
            database = GetDatabaseForPath(path);
            if (!groups.ContainsKey(database))
            {
                groups.Add(database, new List<MyContainer>());
            }

            groups[database].Add(container); //liste der inckda befüllen
        }

        IDatabase target;
        List<MyContainer> items;
        foreach (var group in groups)
        {
            target = group.Key;
            items = group.Value;
            target.addIndex(items);
        }
    }

    public void Close()
    {
        foreach (var entry in _databasesByFile)
        {
            entry.Value.Close();
        }
    }

    /// <summary>
    ///     Prüft ob folderName in inckda also einer datenbank vorhanden ist
    /// </summary>
    public bool ExistsIn(string folderName, string drive)
    {
        // If the drive maps to a named database only that one is checked, otherwise every
        // file-registered database is checked.
        var databases = GetDatabasesFor(drive);

        return databases.Any(database => database.Exists(folderName));
    }

    /// <summary>
    /// Null or empty paths throw ArgumentNullException and malformed ones throw ArgumentException;
    /// the fallback returns the live Values collection of _databasesByFile.
    /// </summary>
    private IEnumerable<IDatabase> GetDatabasesFor(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(StringTable.bf(1425712587), StringTable.bf(1425712558));
        }

        var name = GetDatabaseNameForPath(path);

        if (_databasesByName.ContainsKey(name))
        {
            var databases = new List<IDatabase> {_databasesByName[name]};
            return databases;
        }

        return _databasesByFile.Values;
    }

    private static string EscapePath(string path) => path.Replace('=', '_')
            .Replace(';', '_')
            .Replace('\\', '_')
            .Replace(':', '_')
            .Replace('$', '_')
            .Replace('/', '\\');

    /// <summary>
    /// Results from the chosen databases are concatenated with no deduplication.
    /// </summary>
    public List<Info> getInfoList(string folderName, string drive)
    {
        var databases = GetDatabasesFor(drive);
        var result = new List<Info>();
        foreach (var database in databases)
        {
            result.AddRange(database.getInfoList(folderName));
        }

        return result;
    }


    public List<string> GetStringListAcrossDatabases(string folderName, string drive)
    {
        if (string.IsNullOrEmpty(folderName))
        {
            throw new ArgumentNullException(StringTable.bf(1425712521), StringTable.bf(1425712558));
        }

        var databases = GetDatabasesFor(drive);
        var result = new List<string>();
        foreach (var database in databases)
        {
            result.AddRange(database.getStringList(folderName));
        }

        return result;
    }

    public long countFiles()
    {
        return _databasesByFile.Sum(entry => entry.Value.countFiles());
    }

    public long countDirectories()
    {
        return _databasesByFile.Sum(entry => entry.Value.countDirectories());
    }

    public long countAll()
    {
        return _databasesByFile.Sum(entry => entry.Value.countAll());
    }

    /// <summary>
    /// Merges the drive lists of all named databases, keeping first-seen order and dropping
    /// repeats.
    /// </summary>
    public List<string> getDrives()
    {
        var list = new List<string>();
        List<string> list2;
        foreach (var entry in _databasesByName)
        {
            list2 = entry.Value.getDrives();

            foreach (var info in list2.Where(info => !list.Contains(info)))
            {
                list.Add(info);
            }
        }

        return list;
    }

    /// <summary>
    /// A plain field-like event, unlike the compare-exchange accessors in InMemoryDatabase.
    /// </summary>
    public event Action<CreatingDatabaseEventArgs> NumberOfFilesScannedChanged;

    public void Clear()
    {
        foreach (var database in _databasesByName.Values)
        {
            database.Clear();
        }
    }

    public List<string> SearchStringList(string folderName, string drive, bool filter) => throw new NotSupportedException();

    /// <summary>
    /// Each new child passes along the stored handler and flags. Its progress handler stores that
    /// child's latest count and raises the sum, for example 3000 from one child and 1500 from
    /// another giving 4500 with the reporting child's path. _scannedCounts is updated without a
    /// lock on whichever thread raises the event.
    /// </summary>
    private IDatabase CreateDatabase()
    {
        IDatabase database = new v(_errorHandler, _databaseFlag, _inMemory);
        database.NumberOfFilesScannedChanged += args =>
        {
            if (!_scannedCounts.ContainsKey(args.Sender))
            {
                _scannedCounts.Add(args.Sender, 0);
            }

            _scannedCounts[args.Sender] = args.NumberOfFilesScanned;
            var total = _scannedCounts.Sum(o => o.Value);
            var totalArgs = new CreatingDatabaseEventArgs(this, total, args.PathCurrentlyScanned);
            RaiseNumberOfFilesScanned(totalArgs);
        };
        return database;
    }

    public void RaiseNumberOfFilesScanned(CreatingDatabaseEventArgs e) => NumberOfFilesScannedChanged?.Invoke(e);

    public bool Exists(string path) => throw new NotSupportedException();

    /// <summary>
    ///     Greift auf die Suche in den Datenbanken zu und gibt die EIntäge zurück, falls sie vorhanden sind.
    ///     Konvertiert selber in die Enumeration Ls.Info
    /// </summary>
    /// <param name="folderName"></param>
    public List<Info> getInfoList(string folderName) => _databasesByFile.Values.SelectMany(database => database.getInfoList(folderName)).ToList();

    /// <summary>
    /// Only the overload that also takes a drive is supported; it routes to
    /// GetStringListAcrossDatabases.
    /// </summary>
    public List<string> getStringList(string folderName) => throw new NotSupportedException();

    /// <summary>
    /// filter is ignored; results come from the databases selected for drive.
    /// </summary>
    public List<string> getStringList(string folderName, string drive, bool filter = false) => GetStringListAcrossDatabases(folderName, drive);
}
