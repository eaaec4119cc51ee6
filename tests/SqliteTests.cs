/*
 * Drives the SQLite-backed index against a file database (false) and an in-memory one (true). It
 * checks that rows written by addIndex come back through the query helpers, that a file keeps its
 * rows over Close and Open until DiscardResults deletes it, that the queue overload rolls back
 * when its progress report fails, and that failures reach the ErrorHandler's writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AbLogger;
using SyviZa;
using SyviZa.DB;
using SyviZa.Indexer;
using Xunit;

namespace Tests
{
    public class SqliteTests
    {
        /// <summary>
        /// Ordering by path then fileName puts the /data directory row ahead of its two files,
        /// which the index checks on infos rely on.
        /// </summary>
        private const string All = "SELECT * FROM indextable ORDER BY path, fileName";

        private static List<MyContainer> Entries() => new List<MyContainer>
        {
            new MyContainer("/data", EntryType.DIRECTORY),
            new MyContainer("/data", "a.txt", EntryType.FILE),
            new MyContainer("/data", "b.txt", EntryType.FILE)
        };

        [Fact]
        public void FileDatabase_StoresEntriesAndAnswersItsQueries()
        {
            using (var dir = new TempFolder())
            {
                var file = Path.Combine(dir.Path, "index.db3");
                var db = new Sqlite(new ErrorHandler(new StringWriter()), false);
                db.OpenOrCreate(file);
                db.CreateTable();

                // The dictionary value becomes a directory row, the one getDrives later returns
                // and the second directory countDirectories counts.
                db.addIndex(new Dictionary<ulong, string> { { 1, "c" } });
                // The progress report after the commit needs a WPF Application, which Mono lacks.
                Assert.NotNull(Record.Exception(() => db.addIndex(Entries())));

                // Directory rows are listed by their path alone, file rows as path and filename
                // joined by a slash.
                Assert.Equal(new[] { "/data", "/data/a.txt", "/data/b.txt", "c" }, db.getStringList(All));
                var infos = db.getInfoList(All);
                Assert.Equal(new List<EntryType> { EntryType.DIRECTORY, EntryType.FILE, EntryType.FILE, EntryType.DIRECTORY }, infos.Select(i => i.EntryType).ToList());
                Assert.Equal("b.txt", infos[2].Filename);
                Assert.True(db.Exists("SELECT path FROM indextable WHERE fileName = 'a.txt'"));
                Assert.False(db.Exists("SELECT path FROM indextable WHERE fileName = 'zzz'"));
                Assert.Equal(new long[] { 2, 2, 4 }, new[] { db.countFiles(), db.countDirectories(), db.countAll() });
                Assert.Equal(new[] { "c" }, db.getDrives());
                db.Cleanup();

                db.Close();
                db.Open(file);
                Assert.Equal(4, db.countAll());
                db.DiscardResults();
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void AddIndexQueues_ReportsInsideItsTransaction_SoWithoutWpfNothingIsStored()
        {
            var db = new Sqlite(new ErrorHandler(new StringWriter()), true);
            db.OpenOrCreate(null);
            db.CreateTable();

            Assert.NotNull(Record.Exception(() =>
                db.addIndex(new Queue<string>(new[] { "/data" }), new Queue<string>(new[] { "a.txt" }))));

            // The exception thrown inside the transaction is expected to roll back the row it had
            // already inserted.
            Assert.Equal(0, db.countAll());
        }

        [Fact]
        public void MemoryDatabase_KeepsItsRowsOverCloseAndOpen()
        {
            var db = new Sqlite(new ErrorHandler(new StringWriter()), true);
            db.OpenOrCreate("ignored");
            db.CreateTable();
            // The exception is discarded; the rows are written before the failing progress report,
            // as the first test shows.
            Record.Exception(() => db.addIndex(Entries()));

            db.Close();
            db.Open("ignored");

            Assert.Equal(3, db.getInfoList(All).Count);
        }

        [Fact]
        public void Failures_AreLoggedAndThrownOrGiveMinusOne()
        {
            using (var dir = new TempFolder())
            {
                var log = new StringWriter();
                var db = new Sqlite(new ErrorHandler(log), false);

                Assert.Throws<FileNotFoundException>(() => db.Open(Path.Combine(dir.Path, "missing.db3")));
                // A file database rejects a null name, though the memory database in the queue
                // test accepts one.
                Assert.Throws<ArgumentNullException>(() => db.OpenOrCreate(null));
                db.OpenOrCreate(Path.Combine(dir.Path, "index.db3"));

                // No CreateTable call comes first, so queries hit a missing table: countAll is
                // expected to log and return -1, getStringList to log and throw.
                Assert.Equal(-1, db.countAll());
                Assert.ThrowsAny<Exception>(() => db.getStringList(All));
                Assert.Contains("ERROR", log.ToString());
            }
        }
    }
}
