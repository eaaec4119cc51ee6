using SyviZa.DB;

namespace SyviZa.EventArgs
{
    /// <summary>
    /// Progress of a database while the index is written: the running total and the path last written.
    /// </summary>
    public class CreatingDatabaseEventArgs
    {
        public CreatingDatabaseEventArgs(IDatabase sender, long numberOfFilesScanned, string pathCurrentlyScanned)
        {
            Sender = sender;
            NumberOfFilesScanned = numberOfFilesScanned;
            PathCurrentlyScanned = pathCurrentlyScanned;
        }

        public IDatabase Sender { get; }
        public long NumberOfFilesScanned { get; }
        public string PathCurrentlyScanned { get; }
    }
}
