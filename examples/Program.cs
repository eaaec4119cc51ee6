using System;
using System.IO;
using SyviZa;
using SyviZa.DB;
using SyviZa.Indexer;

namespace Example
{
    /// <summary>
    /// Indexes the folder named on the command line into a RamDb and prints each entry and the total.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var db = new RamDb();
            var abort = false;
            new DriveIndexer().CreateIndex(Path.GetFullPath(args.Length > 0 ? args[0] : "."), ref abort,
                (status, message) => Console.WriteLine(status + ": " + message), db, 1000);
            foreach (var info in db.FsInfos.Values)
                Console.WriteLine((info.EntryType == EntryType.DIRECTORY ? "[dir]  " : "[file] ") + info.Path + " " + info.Filename);
            Console.WriteLine("Total: " + db.FsInfos.Count);
        }
    }
}
