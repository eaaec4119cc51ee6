/*
 * Keeps one shared instance that sends count, size and clean requests for a mail client's sent,
 * junk or trash folder to a cleaner for that client. Cleaners are created on first use and cached
 * under the client's integer value. Each Outlook or Outlook Express call stores a timestamp under
 * lock(this) and queues a pool task. That task sleeps 10 seconds and closes the client's process
 * only if no later call came in, so a burst of calls keeps the client open until about 10 seconds
 * after the last one. When the trash is cleaned, the time is kept per client, and a sent or junk
 * clean within 10 seconds then cleans the trash again.
 */
using System;
using System.Collections.Generic;
using AbLogger;
using OutlookCleaner;
using System.Windows.Forms;
using System.Threading;
using NorlaDex;

namespace EmailCleaner
{
    /// <summary>
    /// email clients
    /// </summary>
    public enum EmailClients
    {
        /// <summary>
        /// Values are cast to int for cleaner keys and for the EmlCleaner constructor, so
        /// THUNDERBIRD maps to 0.
        /// </summary>
        OUTLOOK = 1,
        OUTLOOK_EXPRESS = 2,
        /// <summary>
        /// WINDOWS_MAIL has the same value, 2, so it compares equal to OUTLOOK_EXPRESS and shares
        /// its cleaner, timestamps and close scheduling.
        /// </summary>
        WINDOWS_MAIL = OUTLOOK_EXPRESS,
        THUNDERBIRD = 0,
        LIVEMAIL = 3,
        NONE = 4
    }
    public enum PostBoxTypes
    {
        SENT_BOX,
        JUNK_BOX,
        TRASH_BOX,
        /// <summary>
        /// NONE makes count and size return zero, and makes CleanEntries call CleanMails with all
        /// three flags false.
        /// </summary>
        NONE
    }
    public class EmailCleanerWrapper : IDisposable
    {
        #region Public properties
        private static readonly Object s_SyncLock = new Object();
        private static EmailCleanerWrapper _instance = null;
        public static EmailCleanerWrapper Instance
        {
            get
            {
                lock (s_SyncLock)
                {
                    // The instance is created inside the lock, so callers racing on first access
                    // all get the same instance.
                    return _instance ?? (_instance = new EmailCleanerWrapper());
                }
            }
        }
        /// <summary>
        /// Holds the time of the last trash clean per client, which CleanEntries reads to decide
        /// whether a sent or junk clean also cleans the trash; it is guarded by locking the
        /// dictionary itself.
        /// </summary>
        private readonly IDictionary<EmailClients, DateTime> _trashBoxCleanedDate =
            new Dictionary<EmailClients, DateTime>();
        /// <summary>
        /// Keyed by (int)EmailClients and guarded by locking itself in GetCleaner.
        /// </summary>
        private readonly IDictionary<int, IEmlCleaner> _cleanerDict = new Dictionary<int, IEmlCleaner>();
        #endregion
        /// <summary>
        /// Dispose closes Outlook only when this flag is set.
        /// </summary>
        private bool _outlookScannedOrCleaned;
        /// <summary>
        /// A start value far in the past means the first delayed check sees a large gap.
        /// </summary>
        private DateTime _lastOutlookCleanerCall = new DateTime(1971, 1, 1);
        private DateTime _lastWinmailCleanerCall = new DateTime(1971, 1, 1);
        /// <summary>
        /// The constructor is private, so callers get the object only through Instance.
        /// </summary>
        private EmailCleanerWrapper()
        {
        }

        /// <summary>
        /// returns the number of emails of the specified postbox.
        /// </summary>
        /// <seealso cref="PostBoxTypes" />
        public int GetCleanableEntriesCount(EmailClients emailClient, PostBoxTypes postBoxType,
                                                   ErrorHandler logger)
        {
            // The try also covers the install check, so any exception here is logged and 0 is
            // returned.
            try
            {
                if (emailClient == EmailClients.OUTLOOK)
                {
                    lock (this)
                    {
                        _lastOutlookCleanerCall = DateTime.Now;
                        _outlookScannedOrCleaned = true;
                    }
                    // The close is queued even when the install check below then returns 0.
                    ScheduleCloseOutlook();
                }
                if (emailClient == EmailClients.OUTLOOK_EXPRESS)
                {
                    lock (this)
                    {
                        _lastWinmailCleanerCall = DateTime.Now;
                    }
                    ScheduleCloseWinmail();
                }
                if (!IsEmailClientInstalled(emailClient, logger)) return 0;
                IEmlCleaner cleaner = GetCleaner((int)emailClient);
                // CheckStatus runs before every folder query.
                cleaner.CheckStatus();
                switch (postBoxType)
                {
                    case PostBoxTypes.JUNK_BOX:
                        return cleaner.GetSpamFolderNumber();
                    case PostBoxTypes.NONE:
                        return 0;
                    case PostBoxTypes.SENT_BOX:
                        return cleaner.GetSentMailsNumber();
                    case PostBoxTypes.TRASH_BOX:
                        return cleaner.GetDeletedObjectsNumber();
                        
                }
            }
            catch (Exception ex)
            {
               // The logger may be null; the error is swallowed and the method falls through to
               // return 0.
               if (logger != null) logger.LogException("Error checking for emails: " + emailClient + " , " + postBoxType + " : ", ex);
            }
            return 0;
        }

        /// <summary>
        /// Total amount of memory(in Bytes) occupied by emails in specified folder
        /// </summary>
        public long GetCleanableEntriesSize(EmailClients emailClient, PostBoxTypes postBoxType, ErrorHandler logger)
        {
            if (emailClient == EmailClients.OUTLOOK)
            {
                lock (this)
                {
                    _lastOutlookCleanerCall = DateTime.Now;
                    _outlookScannedOrCleaned = true;
                }
                ScheduleCloseOutlook();
            }
            else if (emailClient == EmailClients.OUTLOOK_EXPRESS)
            {
                lock (this)
                {
                    _lastWinmailCleanerCall = DateTime.Now;
                }
                ScheduleCloseWinmail();
            }
            // Unlike in the count method, this check sits outside the try, so an exception it
            // throws reaches the caller instead of being logged.
            if (!IsEmailClientInstalled(emailClient, logger)) return 0L;
            try
            {
                IEmlCleaner cleaner = GetCleaner((int)emailClient);
                cleaner.CheckStatus();
                switch (postBoxType)
                {
                    case PostBoxTypes.JUNK_BOX:
                        return cleaner.GetSpamFolderSpaceUsed();
                    case PostBoxTypes.NONE:
                        return 0L;
                    case PostBoxTypes.SENT_BOX:
                        return cleaner.GetSentMailsSpaceUsed();
                    case PostBoxTypes.TRASH_BOX:
                        return cleaner.GetDeletedObjectsSpaceUsed();

                }
            }
            catch (Exception ex)
            {
                if (logger != null) logger.LogException("Error checking for emails: " + emailClient + " , " + postBoxType + " : ", ex);
            }
            return 0L;
        }

        /// <summary>
        /// Every call queues its own task, and only a task that wakes more than 9 seconds after the
        /// latest call closes Outlook. Example: calls at t=0 and t=5; the first task wakes at 10,
        /// sees a gap of 5 and skips; the second wakes at 15, sees a gap of 10 and closes. Because
        /// the threshold of 9 is below the 10-second sleep, the task from the latest call passes
        /// the check.
        /// </summary>
        private void ScheduleCloseOutlook()
        {
            ThreadPool.QueueUserWorkItem(c =>
                                         {
                                             try
                                             {
                                                 Thread.Sleep(10000);
                                                 // The close runs while holding lock(this), so a call
                                                 // that stamps a new time waits until the close
                                                 // finishes; all exceptions are swallowed.
                                                 lock (this)
                                                 {
                                                     if ((DateTime.Now - _lastOutlookCleanerCall).TotalSeconds > 9)
                                                         TryCloseOutlook();
                                                 }
                                             }
                                             catch (Exception)
                                             {
                                             }
                                         });
        }

        /// <summary>
        /// Same delayed-close rule as for Outlook, using the Outlook Express timestamp and process.
        /// </summary>
        private void ScheduleCloseWinmail()
        {
            ThreadPool.QueueUserWorkItem(c =>
            {
                try
                {
                    Thread.Sleep(10000);
                    lock (this)
                    {
                        if ((DateTime.Now - _lastWinmailCleanerCall).TotalSeconds > 9)
                            TryCloseWinmail();
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        private IEmlCleaner GetCleaner(int emailClient)
        {
            lock (_cleanerDict)
            {
                if (!_cleanerDict.ContainsKey(emailClient))
                {
                    // Outlook uses the shared OutlookCleaner singleton, and every other value gets
                    // its own EmlCleaner built from the integer; later calls reuse the cached
                    // object.
                    if (emailClient == (int)EmailClients.OUTLOOK)
                        _cleanerDict.Add(emailClient, OutlookCleaner.OutlookCleaner.Instance);
                    else
                        _cleanerDict.Add(emailClient, new EmlCleaner(emailClient));
                }
                return _cleanerDict[emailClient];
            }
        }

        /// <summary>
        /// removes emails of the specified type from specified client
        /// </summary>
        /// <seealso cref="EmailClients"/>
        /// <seealso cref="PostBoxTypes"/>
        public void CleanEntries(EmailClients emailClient, PostBoxTypes postBoxType, ErrorHandler logger)
        {
            try
            {
                // No install check is made before cleaning.
                IEmlCleaner emlCleaner = GetCleaner((int)emailClient);
                // SENT, JUNK and TRASH each set exactly one flag.
                bool cleanSent = (postBoxType == PostBoxTypes.SENT_BOX);
                bool cleanSpams = (postBoxType == PostBoxTypes.JUNK_BOX);
                bool cleanTrash = (postBoxType == PostBoxTypes.TRASH_BOX);
                 // Stamping before the clean makes a close task queued by an earlier call find a
                 // recent time and skip.
                 switch (emailClient)
                {
                    case EmailClients.OUTLOOK:
                        lock (this)
                        {
                            _lastOutlookCleanerCall = DateTime.Now;
                            _outlookScannedOrCleaned = true;
                        }
                        break;
                    case EmailClients.OUTLOOK_EXPRESS:
                        lock (this)
                        {
                            _lastWinmailCleanerCall = DateTime.Now;
                        }
                        break;
                }
                emlCleaner.CleanMails(cleanSent, cleanTrash, cleanSpams);

                #region Handle Outlook and OutlookExpress Trash Box
                // If this client's trash was cleaned 10 seconds ago or less, a trash-only clean is
                // repeated. Example: trash cleaned at t=0 and junk at t=4 runs the junk clean and
                // then a trash clean, while junk at t=12 runs no extra clean.
                if (!cleanTrash)
                {
                    lock (_trashBoxCleanedDate)
                    {
                        if (_trashBoxCleanedDate.ContainsKey(emailClient))
                        {
                            var timeSpan = DateTime.Now - _trashBoxCleanedDate[emailClient];
                            if (timeSpan.TotalSeconds <= 10)
                            {
                                emlCleaner.CleanMails(false, true, false);
                            }
                        }
                    }
                }
                // Records or refreshes this client's trash-clean time for the check above.
                if (cleanTrash)
                {
                    lock (_trashBoxCleanedDate)
                    {
                        if (_trashBoxCleanedDate.ContainsKey(emailClient))
                        {
                            _trashBoxCleanedDate[emailClient] = DateTime.Now;
                        }
                        else
                        {
                            _trashBoxCleanedDate.Add(emailClient, DateTime.Now);
                        }
                    }
                }
                #endregion

                // Stamping again after the clean makes the 10-second delay count from the end of
                // the clean, not from its start.
                switch (emailClient)
                {
                    case EmailClients.OUTLOOK:
                        lock (this)
                        {
                            _lastOutlookCleanerCall = DateTime.Now;
                        }
                        ScheduleCloseOutlook();
                        break;

                    case EmailClients.OUTLOOK_EXPRESS:
                        lock (this)
                        {
                            _lastWinmailCleanerCall = DateTime.Now;
                        }
                        ScheduleCloseWinmail();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, or dropped if there is no logger, and never rethrown.
                if (logger != null)
                    logger.LogException("Error deleting emails: " + emailClient + " , " + postBoxType + " : ", ex);
            }

        }

        #region IDisposable Implementation
        /// <summary>
        /// releases all resources
        /// </summary>
        public void Dispose()
        {
            // Disposes every cached cleaner, including the shared Outlook singleton, then clears
            // the cache so GetCleaner would fill it again.
            foreach (var pair in _cleanerDict)
                pair.Value.Dispose();
            _cleanerDict.Clear();
            // Only Outlook is closed here; the Outlook Express process is left alone.
            if (_outlookScannedOrCleaned)
                TryCloseOutlook();
        }
        private static void TryCloseOutlook()
        {
            try
            {
                // Any exception while closing is swallowed.
                CloseProcesses(KnownProcess.OUTLOOK);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Makes up to five ExitProcess attempts 100 ms apart and stops once the process is
        /// inactive. If it is still active, it then makes up to five KillProcess attempts, for a
        /// worst case of about one second of sleeps.
        /// </summary>
        private static void CloseProcesses(KnownProcess process)
        {
            for (var i = 1; i <= 5; i++)
            {
                if (!ProcessChecker.IsActive(process)) break;
                ProcessChecker.ExitProcess(process);
                Thread.Sleep(100);
            }
            if (!ProcessChecker.IsActive(process)) return;
            for (var i = 1; i <= 5; i++)
            {
                if (!ProcessChecker.IsActive(process)) return;
                ProcessChecker.KillProcess(process);
                Thread.Sleep(100);
            }
        }
        private static void TryCloseWinmail()
        {
            try
            {
                // Outlook Express and Windows Mail share this process identifier.
                CloseProcesses(KnownProcess.OUTLOOK_EXPRESS);

            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// returns true if any of the client existed
        /// </summary>
        static private bool IsEmailClientInstalled(EmailClients emailClient, ErrorHandler logger)
        {
            if (logger != null) logger.LogInfo("Checking for Email Client installation : " + emailClient);
            // The roaming application-data path is used only by the Thunderbird case.
            string appFolderPath = Environment.GetFolderPath(
                                            Environment.SpecialFolder.ApplicationData);
            switch (emailClient)
            {
                // LIVEMAIL and NONE are always reported as not installed.
                case EmailClients.LIVEMAIL:
                    if (logger != null) logger.LogInfo(emailClient + " installed : false");
                    return false;
                case EmailClients.NONE:
                    if (logger != null) logger.LogInfo(emailClient + " installed : false");
                    return false;
                case EmailClients.OUTLOOK:
                    // For Outlook, availability is whatever the interop check reports.
                    return OutlookCleaner.OutlookCleaner.Instance.IsInteropServiceWorking();
                case EmailClients.OUTLOOK_EXPRESS:
                    // Outlook Express is reported absent while an Outlook process is running.
                    if (ProcessChecker.IsActive(KnownProcess.OUTLOOK))
                        return false;
                    return EmlCleaner.CheckOutlookExpressWrapperWorks(logger);
                case EmailClients.THUNDERBIRD:
                    // Thunderbird counts as installed when Thunderbird\Profiles.ini exists under
                    // application data; the file is checked once for the log and once for the
                    // result.
                    string profilePath = System.IO.Path.Combine(appFolderPath, @"Thunderbird\Profiles.ini");
                    if (logger != null)
                        logger.LogInfo(emailClient + " installed : " + System.IO.File.Exists(profilePath));
                    return System.IO.File.Exists(profilePath);
                default:
                    // Any other integer cast to EmailClients is reported as not installed.
                    return false;
            }
        }
    }
}
