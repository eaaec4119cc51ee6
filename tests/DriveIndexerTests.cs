/*
 * Tests DriveIndexer.CreateIndex writing into a RamDb over small temporary folder trees. The tests
 * cover batching, skipping symbolic links, carrying on past folders it can't read, stopping early
 * on abort, and how faults and bad arguments surface. Each test builds its own TempFolder and
 * disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SyviZa;
using SyviZa.DB;
using SyviZa.Indexer;
using Xunit;

namespace Tests
{
    // Runs under MONO_IOMAP=all, as the README's test command sets it: DriveIndexer appends "\".
    public class DriveIndexerTests
    {
        [Fact]
        public void CreateIndex_WritesEveryFolderAndFileInBatches_AndSkipsReparsePoints()
        {
            using (var tree = new TempFolder())
            {
                tree.File("a/f1.txt");
                tree.File("a/f2.txt");
                tree.File("b/c/f3.txt");
                tree.File("top.txt");
                // The symbolic link points at folder a, so indexing it would duplicate a's files.
                // The asserts below require that it is skipped.
                Process.Start("ln", $"-s {tree.Path}/a {tree.Path}/link").WaitForExit();
                var db = new RamDb();
                var batches = new List<long>();
                db.NumberOfFilesScannedChanged += e => batches.Add(e.NumberOfFilesScanned);
                var abort = false;

                // With a batch size of 2, the four folders and four files arrive as several
                // progress events. At least three are expected.
                new DriveIndexer().CreateIndex(tree.Path, ref abort, null, db, 2);

                var entries = db.FsInfos.Values.ToList();
                Assert.Equal(4, entries.Count(i => i.EntryType == EntryType.DIRECTORY)); // root, a, b, b/c; not link
                Assert.Equal(new[] { "f1.txt", "f2.txt", "f3.txt", "top.txt" },
                    entries.Where(i => i.EntryType == EntryType.FILE).Select(i => i.Filename).OrderBy(n => n));
                Assert.DoesNotContain(entries, i => i.Path.Contains("link"));
                Assert.True(batches.Count >= 3);
            }
        }

        [Fact]
        public void CreateIndex_UnreadableSubfolder_IsReportedAndItsSiblingsStillIndexed()
        {
            using (var tree = new TempFolder())
            {
                var names = new[] { "a", "b", "c", "d" };
                foreach (var name in names)
                    tree.File(name + "/f.txt");
                // Under MONO_IOMAP, "loop\a" is read as "loop/a", and the link "loop" points to itself,
                // so these folders' attributes can't be read. With four of them, a good folder is
                // listed after one in nearly any order.
                Process.Start("ln", $"-s loop {tree.Path}/loop").WaitForExit();
                // Creates folders whose names include a backslash inside the folder that holds the
                // self-pointing link.
                Process.Start("mkdir", string.Join(" ", names.Select(n => $"{tree.Path}/loop\\\\{n}"))).WaitForExit();
                var statuses = new List<Status>();
                var db = new RamDb();
                var abort = false;

                new DriveIndexer().CreateIndex(tree.Path, ref abort, (s, m) => statuses.Add(s), db, 1000);
                // Runs through sh so the glob expands. It removes the looping link and those
                // folders before the asserts, so TempFolder's cleanup never meets them, even when
                // an assert fails.
                Process.Start("sh", $"-c \"rm -rf {tree.Path}/loop*\"").WaitForExit();

                // Every sibling's f.txt must be indexed even though the loop folders fail. The
                // folder names a to d identify them.
                Assert.Equal(names.ToList(),
                    db.FsInfos.Values.Where(i => i.Filename == "f.txt").Select(i => System.IO.Path.GetFileName(i.Path)).OrderBy(n => n).ToList());
                Assert.Contains(Status.DRIVESCAN_ERROR, statuses);
            }
        }

        [Fact]
        public void CreateIndex_Abort_StopsBeforeSubfoldersAndKeepsWhatWasCollected()
        {
            using (var tree = new TempFolder())
            {
                tree.File("top.txt");
                tree.File("sub/inner.txt");
                var db = new RamDb();
                // Abort is already set before the call. Only the root folder entry (Filename "")
                // and its own file are expected; sub and inner.txt are skipped.
                var abort = true;

                new DriveIndexer().CreateIndex(tree.Path, ref abort, null, db, 1000);

                Assert.Equal(new[] { "", "top.txt" }, db.FsInfos.Values.Select(i => i.Filename).OrderBy(n => n));
            }
        }

        [Fact]
        public void CreateIndex_Faults_ReportIndexingFaultAndThrow()
        {
            using (var tree = new TempFolder())
            {
                var statuses = new List<Status>();
                var abort = false;
                var closedDb = new RamDb();
                closedDb.Close();

                // A path containing a NUL character, and a closed database, each report
                // DRIVESCAN_INDEXING_FAULT once and then throw ApplicationException.
                Assert.Throws<ApplicationException>(() =>
                    new DriveIndexer().CreateIndex(tree.Path + "\0bad", ref abort, (s, m) => statuses.Add(s), new RamDb(), 10));
                Assert.Throws<ApplicationException>(() =>
                    new DriveIndexer().CreateIndex(tree.Path, ref abort, (s, m) => statuses.Add(s), closedDb, 10));
                Assert.Equal(new List<Status> { Status.DRIVESCAN_INDEXING_FAULT, Status.DRIVESCAN_INDEXING_FAULT }, statuses);

                // A null path, a null database or an empty path throw these argument exceptions
                // directly, rather than the ApplicationException used for faults during indexing.
                Assert.Throws<ArgumentNullException>(() => new DriveIndexer().CreateIndex(null, ref abort, null, new RamDb(), 10));
                Assert.Throws<ArgumentNullException>(() => new DriveIndexer().CreateIndex(tree.Path, ref abort, null, null, 10));
                Assert.Throws<ArgumentException>(() => new DriveIndexer().CreateIndex("", ref abort, null, new RamDb(), 10));
            }
        }
    }
}
