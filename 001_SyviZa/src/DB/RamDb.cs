/*
 * Keeps an in-memory index of file and directory entries in a sorted dictionary, keyed by the
 * lowercased path joined to the lowercased file name. All three addIndex overloads turn their
 * input into Info records and pass each one through AddInfo. AddInfo skips keys that are already
 * present and raises a progress event at randomly spaced counts. Query and count members throw
 * NotSupportedException, so the entries are reached only through FsInfos, with Synclock as its
 * lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyviZa.EventArgs;
using SyviZa.Indexer;

namespace SyviZa.DB
{
	internal class RamDb : IDatabase
	{
		public event Action<CreatingDatabaseEventArgs> NumberOfFilesScannedChanged;

		public void InvokeNumberOfFilesScannedChanged(CreatingDatabaseEventArgs e)
		{
			NumberOfFilesScannedChanged?.Invoke(e);
		}

		private int _fileEntriesCount;
		/// <summary>
		/// Seeded from the millisecond part of the clock, so the spacing of progress events differs
		/// between runs.
		/// </summary>
		private readonly Random _random = new Random(DateTime.Now.Millisecond);
		private const int INITIAL_CAPACITY = 500000;
		private readonly object _synclock = new object();

		/// <summary>
		/// Directories use an empty file name, so their key is the path alone. CreateTable replaces
		/// the dictionary and Close sets it to null.
		/// </summary>
		private IDictionary<string, Info> _fsInfos;
		public object Synclock => _synclock;
		public IDictionary<string, Info> FsInfos => _fsInfos;

		public RamDb()
		{
			_fileEntriesCount = 0;
			// OpenOrCreate ignores its file argument, so the empty string only fills the
			// parameter.
			OpenOrCreate("");
		}

		public void Open(string dbFile)
		{
			// Rebuilds only after Close has nulled the dictionary; an open table keeps its
			// entries.
			if (_fsInfos == null)
			{
				CreateTable();
			}
		}

		public void OpenOrCreate(string dbFile, string[] drives = null)
		{
			// Always starts a fresh, empty table and discards any existing entries.
			CreateTable();
		}

		public void CreateTable()
		{
			lock (_synclock)
			{
				_fsInfos = new SortedDictionary<string, Info>();
				_fileEntriesCount = 0;
			}
		}

		/// <summary>
		/// The keys are ignored; each value becomes a directory entry.
		/// </summary>
		public void addIndex(Dictionary<ulong, string> entries)
		{
			lock (_synclock)
			{
				foreach (var info in entries.Values.Select(path => new Info
				{
					EntryType = EntryType.DIRECTORY,
					Path = path.ToLowerInvariant(),
					Filename = ""
				}))
				{
					AddInfo(info);
				}
			}
		}

		/// <summary>
		/// The queues are consumed in step, pairing the i-th path with the i-th file name. The
		/// count comes from paths, so fileNames must hold at least as many items, or Dequeue throws
		/// InvalidOperationException.
		/// </summary>
		public void addIndex(Queue<string> paths, Queue<string> fileNames)
		{
			int number = paths.Count;
			string lastpath = "";
			for (int i = 0; i < number; i++)
			{
				var info = new Info
				{
					EntryType = EntryType.FILE,
					Path = paths.Dequeue().ToLowerInvariant(),
					Filename = fileNames.Dequeue().ToLowerInvariant()
				};
				AddInfo(info);
				lastpath = info.Path;
			}

			// Publishes the final count even for empty queues, with an empty path.
			PublishInfoNumberCount(_fsInfos.Count, lastpath);
		}

		public void addIndex(List<MyContainer> entries)
		{
			var path = "";
			lock (_synclock)
			{
				foreach (var myContainer in entries)
				{
					// A failing entry is skipped and the rest of the batch continues; for example,
					// a null Path makes ToLowerInvariant throw.
					try
					{
						switch (myContainer.EntryType)
						{
							case EntryType.FILE:
							{
								var info = new Info
								{
									EntryType = EntryType.FILE,
									Path = myContainer.Path.ToLowerInvariant(),
									Filename = myContainer.FileName.ToLowerInvariant()
								};

								// For files the reported progress text is the file name; for
								// directories it is the path.
								path = info.Filename;
								AddInfo(info);
								break;
							}
							case EntryType.DIRECTORY:
								var info1 = new Info
								{
									EntryType = EntryType.DIRECTORY,
									Path = myContainer.Path.ToLowerInvariant(),
									Filename = ""
								};
								AddInfo(info1);
								path = info1.Path;
								break;
							case EntryType.UNDEFINED:
								break;
						}
					}
					catch (Exception)
					{
						//ignored
					}
				}
			}

			PublishInfoNumberCount(_fsInfos.Count, path);
		}

		private void AddInfo(Info info)
		{
			// For example, "c:\temp\" plus "a.txt" gives the key "c:\temp\a.txt". A duplicate key
			// keeps the first Info.
			var path = info.Path + info.Filename;
			if (!_fsInfos.ContainsKey(path))
			{
				_fsInfos.Add(path, info);
			}

			// The first event fires at a multiple of a random value from 1 to 1499, and later ones
			// at multiples of values from 1500 to 4999. For example, with 700 and then 2100,
			// events fire at counts 700 and 2100.
			if (_nextValue <= 0)
				_nextValue = _random.Next(1, 1500);
			if (_fsInfos.Count % _nextValue == 0)
			{
				PublishInfoNumberCount(_fsInfos.Count, path);
				_nextValue = _random.Next(1500, 5000);
			}
		}

		private decimal _nextValue;

		private void PublishInfoNumberCount(int count, string currentPath)
		{
			var args = new CreatingDatabaseEventArgs(this, count, currentPath);
			InvokeNumberOfFilesScannedChanged(args);
		}

		public void Close()
		{
			lock (_synclock)
			{
				// After Close, Open rebuilds the table before addIndex or Clear can be used again.
				_fsInfos = null;
				_fileEntriesCount = 0;
			}
		}

		public bool Exists(string sqlCommand) => throw new NotSupportedException();

		public List<Info> getInfoList(string sqlCommand) => throw new NotSupportedException();

		public List<Info> getInfoList(string sqlCommand, string path) =>
			throw new NotSupportedException();

		public List<string> getStringList(string sqlCommand) => throw new NotSupportedException();

		public List<string> getStringList(string fileName, string pathToDir, bool subFolder) =>
			throw new NotSupportedException();

		public List<string> getStringList(string sqlCommand, string pathToDir) =>
			throw new NotSupportedException();

		public long countFiles() => throw new NotSupportedException();

		public long countDirectories() => throw new NotSupportedException();

		public long countAll() => throw new NotSupportedException();

		public List<string> getDrives() => throw new NotSupportedException();

		public void Clear()
		{
			lock (_synclock)
			{
				_fsInfos.Clear();
				_fileEntriesCount = 0;
			}
		}

		public List<string> GetStringList(string fileName, string pathToDir, bool subFolder) =>
			throw new NotSupportedException();

		/// <summary>
		/// Empties the dictionary but keeps it usable.
		/// </summary>
		public void DiscardResults() => Clear();
	}
}
