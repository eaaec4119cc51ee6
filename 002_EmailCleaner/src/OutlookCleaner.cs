/*
 * Gives Outlook's sent, junk and trash mail the same counting, sizing and cleaning interface as
 * the file-based cleaner. It passes each call on to one shared mailbox service, reached through a
 * lazily built singleton. CheckStatus and Dispose switch the service's silent mode on and off
 * around use.
 */
using EmailCleaner;

namespace OutlookCleaner
{
    /// <summary>
    /// Cleaner for Outlook, over the service that reaches Outlook's mailbox.
    /// </summary>
    internal class OutlookCleaner : IEmlCleaner
    {
        private static readonly object s_SyncLock = new object();
        private static OutlookCleaner _instance;

        public static OutlookCleaner Instance
        {
            get
            {
                lock (s_SyncLock)
                {
                    // The lock ensures that concurrent first callers still share the single
                    // instance and its single service.
                    return _instance ?? (_instance = new OutlookCleaner());
                }
            }
        }

        private readonly IOutlookCleaner _service = new OutlookMailbox();

        private OutlookCleaner()
        {
        }

        /// <summary>
        /// True when the service answers that Outlook is installed, without throwing.
        /// </summary>
        public bool IsInteropServiceWorking()
        {
            try
            {
                return _service.IsOutlookInstalled();
            }
            catch
            {
                // Every exception from the service, whatever its type, counts as "not working".
                return false;
            }
        }

        public void CheckStatus() => _service.SetSilentMode(true);

        /// <summary>
        /// PostBoxTypes is cast to OutlookPostBoxType by numeric value, so both enums must give
        /// each box the same number.
        /// </summary>
        private int Count(PostBoxTypes box) => _service.GetEmailsCount((OutlookPostBoxType)box);
        /// <summary>
        /// The service reports size as a double; the cast drops any fractional part.
        /// </summary>
        private long Size(PostBoxTypes box) => (long)_service.GetEmailsStorageSize((OutlookPostBoxType)box);

        public int GetSentMailsNumber() => Count(PostBoxTypes.SENT_BOX);
        public int GetSpamFolderNumber() => Count(PostBoxTypes.JUNK_BOX);
        public int GetDeletedObjectsNumber() => Count(PostBoxTypes.TRASH_BOX);
        public long GetSentMailsSpaceUsed() => Size(PostBoxTypes.SENT_BOX);
        public long GetSpamFolderSpaceUsed() => Size(PostBoxTypes.JUNK_BOX);
        public long GetDeletedObjectsSpaceUsed() => Size(PostBoxTypes.TRASH_BOX);

        public void CleanMails(bool sent, bool trash, bool spam)
        {
            if (sent) _service.CleanOutlookPostBox(OutlookPostBoxType.SENT_BOX);
            if (trash) _service.CleanOutlookPostBox(OutlookPostBoxType.TRASH_BOX);
            if (spam) _service.CleanOutlookPostBox(OutlookPostBoxType.JUNK_BOX);
        }

        public void Dispose() => _service.SetSilentMode(false);
    }
}
