/*
 * Tests MultipleSqLiteDbWrapper, which keeps one SQLite database per top folder of each drive,
 * plus one per drive root and one for the rest. It routes reads by path, counts across all
 * databases, deletes them all on discard, caps the number of top-folder databases and rejects
 * malformed drives and paths.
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
    public class MultipleSqLiteDbWrapperTests
    {
        private const string Files = "SELECT * FROM indextable WHERE filetype = 'f' ORDER BY fileName";

        /// <summary>
        /// Opens the databases under dir/dbs for the given drives and creates the table. Every test
        /// goes through this helper.
        /// </summary>
        private static MultipleSqLiteDbWrapper Open(TempFolder dir, params string[] drives)
        {
            var db = new MultipleSqLiteDbWrapper(new ErrorHandler(new StringWriter()), false);
            db.OpenOrCreate(Path.Combine(dir.Path, "dbs"), drives);
            db.CreateTable();
            return db;
        }

        // Under MONO_IOMAP the "\" in a database's name made from a Linux path turns into folders.
        private static int Databases(TempFolder dir) => Directory.GetFiles(dir.Path, "*.db3", SearchOption.AllDirectories).Length;

        [Fact]
        public void OneDatabasePerTopFolderAndDrive_EntriesQueriedAndCountedAcrossThem()
        {
            using (var dir = new TempFolder())
            {
                dir.File("drive/data/f.txt");
                dir.File("drive/docs/g.txt");
                var db = Open(dir, Path.Combine(dir.Path, "drive"));
                Assert.Equal(4, Databases(dir)); // rest, data, docs, drive root

                // Each Sqlite commits, then reports through WPF, which Mono lacks.
                Record.Exception(() => db.addIndex(new Dictionary<ulong, string> { { 1, @"c:\data" } }));
                // The folder path is given with a trailing backslash, but it is read back below as
                // c:\data\x without it.
                Record.Exception(() => db.addIndex(new Queue<string>(new[] { @"c:\data\x\", @"c:\data" }), new Queue<string>(new[] { "a.txt", "b.txt" })));

                Assert.Equal(new[] { "a.txt", "b.txt" }, db.getInfoList(Files, @"c:\data\x").Select(i => i.Filename));
                // A query by c:\data also finds the files of c:\data\x, so both paths resolve to
                // the same top-folder database.
                Assert.Equal(@"c:\data\x", db.getInfoList(Files, @"c:\data")[0].Path);
                Assert.Equal(new[] { "a.txt", "b.txt" }, db.getInfoList(Files).Select(i => i.Filename));
                Assert.Equal(3, db.getStringList("SELECT * FROM indextable", @"d:\").Count);
                Assert.True(db.Exists(Files, @"c:\"));
                // Two files, one folder (c:\data) and three entries in all, summed over every
                // database.
                Assert.Equal(new long[] { 2, 1, 3 }, new[] { db.countFiles(), db.countDirectories(), db.countAll() });

                db.Close();
                // After Close, DiscardResults must remove every database file.
                db.DiscardResults();
                Assert.Equal(0, Databases(dir));
            }
        }

        [Fact]
        public void AtMostHundredTopFolderDatabasesOverAllDrives()
        {
            using (var dir = new TempFolder())
            {
                foreach (var drive in new[] { "d1", "d2" })
                    for (var i = 0; i < 60; i++)
                        Directory.CreateDirectory(Path.Combine(dir.Path, drive, "f" + i));

                Open(dir, Path.Combine(dir.Path, "d1"), Path.Combine(dir.Path, "d2"));

                // The two drives have 120 top folders, but only 100 get databases. Adding one root
                // database per drive and the rest database gives 103.
                Assert.Equal(100 + 2 + 1, Databases(dir));
            }
        }

        [Fact]
        public void BadDrivesAndPaths_Throw()
        {
            using (var dir = new TempFolder())
            {
                Assert.Throws<ArgumentException>(() => Open(dir, null));
                var db = Open(dir);

                Assert.Throws<ArgumentNullException>(() => db.getInfoList(Files, ""));
                // A drive written without its backslash, a Linux path and a folder path with
                // forward slashes are each rejected with ArgumentException. An empty path gives
                // ArgumentNullException.
                Assert.Throws<ArgumentException>(() => db.getInfoList(Files, "c:"));
                Assert.Throws<ArgumentException>(() => db.getStringList(Files, "/tmp/x"));
                Assert.Throws<ArgumentException>(() => db.addIndex(new List<MyContainer> { new MyContainer("c:/x", EntryType.DIRECTORY) }));
            }
        }
    }
}
