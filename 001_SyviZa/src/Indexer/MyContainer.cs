using System.IO;

namespace SyviZa.Indexer
{
    /// <summary>
    /// An entry found by the indexer: a folder (Path alone) or a file (its folder as Path and its name).
    /// </summary>
    public class MyContainer
    {
        public MyContainer(string path, EntryType entryType) : this(path, null, entryType)
        {
        }

        public MyContainer(string path, string fileName, EntryType entryType)
        {
            Path = path;
            FileName = fileName;
            EntryType = entryType;
        }

        public MyContainer(FileInfo file, EntryType entryType) : this(file.DirectoryName, file.Name, entryType)
        {
        }

        public string Path { get; }
        public string FileName { get; }
        public EntryType EntryType { get; }
    }
}
