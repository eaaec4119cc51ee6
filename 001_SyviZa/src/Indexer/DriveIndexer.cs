/*
 * Walks a directory tree depth first and writes each directory and file as a container into the
 * given database in batches. CreateIndex sets the batch list and size, runs the recursive GetIndex
 * from the drive, then writes whatever remains, turning any failure into a reported fault and an
 * ApplicationException. GetIndex writes the batch once it has reached the cache size on entering a
 * directory, reports the current directory roughly once a second, skips reparse points, and
 * reports unreadable directories while continuing with the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyviZa.DB;

namespace SyviZa.Indexer
{
    //Create an indexfile of all Files and Direcotry of the given drive
    internal class DriveIndexer
    {
        private DateTime _time;

        private List<MyContainer> _containers;
        private int _filesCacheSize = 50000;
        private IDatabase _database;

        /// <summary>
        /// abort is read through ref before each subdirectory, so changing the caller's variable
        /// stops the walk; entries gathered until then are still written by the final flush.
        /// </summary>
        internal void CreateIndex(string drive, ref bool abort, GetIndexingStatus getStatus, IDatabase db, int cacheSize)
        {
            if (drive == null || db == null)
                throw new ArgumentNullException();

            if (drive.Length <= 0)
                throw new ArgumentException();

            _database = db;
            _filesCacheSize = cacheSize;

            _containers = new List<MyContainer>();

            // The argument checks above stay outside this try, so they reach the caller unchanged.
            try
            {
                GetIndex(drive, ref abort, getStatus);

                if (_containers.Count > 0)
                {
                    _database.addIndex(_containers);
                    _containers.Clear();
                    // Forces a collection and waits for finalizers after each write, so the
                    // released containers are reclaimed before scanning continues.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception)
            {
                // Any failure, including one from the database write, is reported and replaced by
                // an ApplicationException with a fixed message.
                getStatus?.Invoke(Status.DRIVESCAN_INDEXING_FAULT, "Index can´t be created! Probably the path is wrong!");

                throw new ApplicationException("DriveIndexer: Index can´t be created! Probably the path is wrong!");
            }
        }

        private void GetIndex(string path, ref bool abort, GetIndexingStatus getStatus)
        {
            if (_containers == null)
                _containers = new List<MyContainer>();

            // Checked once per directory, so a large folder can overshoot: with a cache of 50000
            // and 49999 queued, a folder of 3000 files leaves 52999 until the next directory
            // writes them.
            if (_containers.Count >= _filesCacheSize)
            {
                _database.addIndex(_containers);
                _containers.Clear();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // Appending a backslash turns a bare drive such as "C:" into its root "C:\".
            path += "\\";

            try
            {
                // Create a reference to the current directory.
                var di = new DirectoryInfo(path);

                // A default DateTime has Kind Unspecified while DateTime.Now is Local, so the
                // first call only starts the timer; _time is kept across CreateIndex calls on the
                // same instance.
                if (_time.Kind == DateTimeKind.Unspecified)
                    _time = DateTime.Now;
                else
                {
                    if ((DateTime.Now - _time).TotalSeconds > 1)
                    {
                        getStatus?.Invoke(Status.DRIVESCAN_SCANNING, di.FullName);

                        _time = DateTime.Now;
                    }
                }

                // Reparse points such as junctions and symbolic links are neither recorded nor
                // entered.
                if ((di.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                {
                    _containers.Add(new MyContainer(di.FullName, EntryType.DIRECTORY));

                    try
                    {
                        // If listing files fails partway, files already added stay queued, the
                        // error is reported, and subdirectories are still walked.
                        foreach (var fi in di.GetFiles())
                            _containers.Add(new MyContainer(fi, EntryType.FILE));
                    }
                    catch (Exception)
                    {
                        getStatus?.Invoke(Status.DRIVESCAN_ERROR, di.FullName);
                    }

                    try
                    {
                        foreach (var subDirectory in di.GetDirectories())
                        {
                            if (abort)
                                return;

                            // A failed subdirectory is reported and its siblings are still walked;
                            // failures inside it arrive here as the ApplicationException thrown by
                            // its outer catch.
                            try
                            {
                                GetIndex(subDirectory.FullName, ref abort, getStatus);
                            }
                            catch (ApplicationException)
                            {
                                getStatus?.Invoke(Status.DRIVESCAN_ERROR, subDirectory.FullName);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        getStatus?.Invoke(Status.DRIVESCAN_ERROR, di.FullName);
                    }
                }
            }
            catch (Exception)
            {
                // Any other failure for this directory, such as building its DirectoryInfo,
                // reaches the caller as an ApplicationException.
                throw new ApplicationException();
            }
        }
    }
}
