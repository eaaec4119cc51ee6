using System;
using System.IO;
using AbLogger;
using EmailCleaner;
using SyviZa;
using SyviZa.DB;
using SyviZa.Indexer;

namespace Example
{
    /// <summary>
    /// Indexes the folder named on the command line into a RamDb and prints each entry and the total,
    /// then the count and size of each mail client's sent, junk and trash folders.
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

            var logger = new ErrorHandler(TextWriter.Null);
            using (var cleaner = EmailCleanerWrapper.Instance)
            {
                foreach (var client in new[] { EmailClients.THUNDERBIRD, EmailClients.OUTLOOK_EXPRESS, EmailClients.OUTLOOK })
                    foreach (var box in new[] { PostBoxTypes.SENT_BOX, PostBoxTypes.JUNK_BOX, PostBoxTypes.TRASH_BOX })
                        Console.WriteLine(client + " " + box + ": " + cleaner.GetCleanableEntriesCount(client, box, logger) +
                                          " mails, " + cleaner.GetCleanableEntriesSize(client, box, logger) + " bytes");
            }
        }
    }
}
