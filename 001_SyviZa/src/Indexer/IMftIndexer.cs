/*
 * Contract for indexing one drive into an IDatabase; implementations are disposable.
 */
using SyviZa.DB;
using System;
namespace SyviZa.Indexer
{
    public interface IMftIndexer : IDisposable
    {
        bool CreateIndex(string drive, IDatabase database, GetIndexingStatus indexingStatus, int cacheSize, ref bool abort);
    }
}
