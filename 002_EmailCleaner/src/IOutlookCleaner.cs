/*
 * Declares Outlook folder kinds and a contract for checking installation, counting, sizing,
 * cleaning folders and switching silent mode.
 */
namespace EmailCleaner
{
    internal enum OutlookPostBoxType
    {
        SENT_BOX, JUNK_BOX, TRASH_BOX, NONE
    }
    internal interface IOutlookCleaner
    {
        bool IsOutlookInstalled();
        int GetEmailsCount(OutlookPostBoxType postBox);
        double GetEmailsStorageSize(OutlookPostBoxType postBox);
        void CleanOutlookPostBox(OutlookPostBoxType postBox);
        void SetSilentMode(bool silentModeTurnedOn);
    }
}
