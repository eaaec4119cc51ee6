// Stand-in for Outlook, which IOutlookCleaner reaches through COM on Windows and which can't run
// here: a mailbox of message files in the folders "Sent Items", "Junk E-mail" and "Deleted Items"
// under LocalApplicationData\Microsoft\Outlook. Compiled into EmailCleaner, as IOutlookCleaner is internal.
using System;
using System.IO;
using System.Linq;
using EmailCleaner;

namespace OutlookCleaner
{
    internal class OutlookMailbox : IOutlookCleaner
    {
        private static readonly string[] Folders = { "Sent Items", "Junk E-mail", "Deleted Items" };
        private bool _silentMode;

        private static string Root => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");

        private static FileInfo[] Messages(OutlookPostBoxType postBox)
        {
            if (postBox == OutlookPostBoxType.NONE) return new FileInfo[0];
            var folder = new DirectoryInfo(Path.Combine(Root, Folders[(int)postBox]));
            return folder.Exists ? folder.GetFiles() : new FileInfo[0];
        }

        public bool IsOutlookInstalled() => Directory.Exists(Root);

        public int GetEmailsCount(OutlookPostBoxType postBox) => Messages(postBox).Length;

        public double GetEmailsStorageSize(OutlookPostBoxType postBox) => Messages(postBox).Sum(m => m.Length);

        public void CleanOutlookPostBox(OutlookPostBoxType postBox)
        {
            foreach (var message in Messages(postBox))
                message.Delete();
        }

        public void SetSilentMode(bool silentModeTurnedOn) => _silentMode = silentModeTurnedOn;
    }
}
