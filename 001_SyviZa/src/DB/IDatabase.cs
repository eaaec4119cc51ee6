/*
 * Declares the storage contract for an index of file and directory entries. It covers opening or
 * creating a database file, bulk insertion in three input shapes, queries driven by SQL text,
 * counts, drive listing and clearing. Synclock gives callers one shared object to lock around
 * multi-step access.
 */
using System.Collections.Generic;

namespace SyviZa.DB
{
    public interface IDatabase
    {
        object Synclock { get; }
        IDictionary<string, Info> FsInfos { get; }
        void Open(string dbFile);
        void OpenOrCreate(string dbFile, string[] drives = null);
        void CreateTable();
        void addIndex(Dictionary<ulong, string> entries);
        void addIndex(Queue<string> pathes, Queue<string> fileNames);
        void addIndex(List<Indexer.MyContainer> entries);
        void Close();
        bool Exists(string sqlCommand);
        List<Info> getInfoList(string sqlCommand);
        List<Info> getInfoList(string sqlCommand, string path);
        List<string> getStringList(string sqlCommand);
        List<string> getStringList(string fileName, string pathToDir, bool subFolder = false);
        long countFiles();
        long countDirectories();
        long countAll();
        List<string> getDrives();
        event System.Action<EventArgs.CreatingDatabaseEventArgs> NumberOfFilesScannedChanged;
        void Clear();
        void DiscardResults();
    }
}
