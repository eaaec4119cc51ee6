using System;

namespace EmailCleaner
{
    /// <summary>
    /// Counts, sizes and empties the sent, spam and trash folders of one email client.
    /// </summary>
    internal interface IEmlCleaner : IDisposable
    {
        /// <summary>
        /// Finds the client's folders afresh.
        /// </summary>
        void CheckStatus();
        int GetSentMailsNumber();
        int GetSpamFolderNumber();
        int GetDeletedObjectsNumber();
        /// <summary>
        /// Sizes are in bytes.
        /// </summary>
        long GetSentMailsSpaceUsed();
        long GetSpamFolderSpaceUsed();
        long GetDeletedObjectsSpaceUsed();
        void CleanMails(bool sent, bool trash, bool spam);
    }
}
