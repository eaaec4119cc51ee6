/*
 * Exercises the in-memory index: entries added through its three addIndex overloads, the progress
 * totals it raises, and how Clear, DiscardResults, Close and Open leave FsInfos.
 */
using System.Collections.Generic;
using System.Linq;
using SyviZa;
using SyviZa.DB;
using SyviZa.Indexer;
using Xunit;

namespace Tests
{
    public class RamDbTests
    {
        [Fact]
        public void AddIndex_AllShapes_KeepFirstEntryPerLowercasedKey_SortedWithRunningTotals()
        {
            var db = new RamDb();
            var totals = new List<long>();
            db.NumberOfFilesScannedChanged += e => totals.Add(e.NumberOfFilesScanned);

            db.addIndex(new Dictionary<ulong, string> { { 1, @"C:\Data" }, { 2, @"c:\bin" } });
            // Keys join path and filename with no separator, so the second pair lowercases to
            // c:\dataa.txt again and only the first, with Filename a.txt, should stay.
            db.addIndex(new Queue<string>(new[] { @"C:\Data", @"c:\data" }), new Queue<string>(new[] { "A.txt", "a.TXT" }));
            // The UNDEFINED entry is expected to be left out, and c:\data\ is a key apart from
            // c:\data, so two new keys take the total from 3 to 5.
            db.addIndex(new List<MyContainer>
            {
                new MyContainer(@"c:\data", "b.txt", EntryType.FILE),
                new MyContainer(@"c:\data\", EntryType.DIRECTORY),
                new MyContainer(@"c:\x", "u", EntryType.UNDEFINED)
            });

            Assert.Equal(new[] { @"c:\bin", @"c:\data", @"c:\data\", @"c:\dataa.txt", @"c:\datab.txt" }, db.FsInfos.Keys);
            Assert.Equal(EntryType.DIRECTORY, db.FsInfos[@"c:\data"].EntryType);
            Assert.Equal("a.txt", db.FsInfos[@"c:\dataa.txt"].Filename);
            Assert.Contains(3L, totals); // after the queue batch; a random earlier report may come too
            Assert.Equal(5L, totals.Last());
        }

        [Fact]
        public void ClearDiscardAndClose_EmptyTheIndex()
        {
            var db = new RamDb();
            db.addIndex(new Dictionary<ulong, string> { { 1, "c:\\a" } });
            db.Clear();
            Assert.Empty(db.FsInfos);

            db.addIndex(new Dictionary<ulong, string> { { 1, "c:\\a" } });
            db.DiscardResults();
            Assert.Empty(db.FsInfos);

            // After Close, FsInfos is expected to be null rather than empty, and Open with an
            // empty name to start a new empty one.
            db.Close();
            Assert.Null(db.FsInfos);
            db.Open("");
            Assert.Empty(db.FsInfos);
        }
    }
}
