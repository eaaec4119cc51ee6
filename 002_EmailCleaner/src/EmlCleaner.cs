/*
 * Counts, sizes and empties the sent, junk and trash mail of Thunderbird or Outlook Express /
 * Windows Mail by working on the store's files directly. The constructor calls CheckStatus, which
 * fills three lists of boxes; every later count, size and clean works on those lists as they were
 * at the last CheckStatus, and Dispose empties them. A box is either a folder of .eml files or a
 * single Thunderbird mbox file. Each operation checks which of the two it has and handles it
 * accordingly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AbLogger;

namespace EmailCleaner
{
    /// <summary>
    /// Cleaner over a client's mail store as files: Thunderbird's mbox files (Sent, Junk, Trash) in the
    /// account folders of each profile, or the .eml folders of Outlook Express / Windows Mail. Other
    /// clients have no folders.
    /// </summary>
    internal class EmlCleaner : IEmlCleaner
    {
        private readonly EmailClients _client;
        private List<string> _sentBoxes, _spamBoxes, _trashBoxes;

        public EmlCleaner(int emailClient)
        {
            // The int is cast unchecked, so a value outside EmailClients reaches FindBoxes as an
            // unknown client and gets empty box lists.
            _client = (EmailClients)emailClient;
            CheckStatus();
        }

        private static string WindowsMailStore => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows Mail", "Local Folders");

        /// <summary>
        /// Says, and logs, whether the Outlook Express / Windows Mail store is there.
        /// </summary>
        public static bool CheckOutlookExpressWrapperWorks(ErrorHandler logger)
        {
            var works = Directory.Exists(WindowsMailStore);
            logger?.LogInfo(EmailClients.OUTLOOK_EXPRESS + " installed : " + works);
            return works;
        }

        public void CheckStatus()
        {
            // Each call passes two names: the Thunderbird mbox file name first, then the Outlook
            // Express folder name. FindBoxes uses only the one that matches the client.
            _sentBoxes = FindBoxes("Sent", "Sent Items");
            _spamBoxes = FindBoxes("Junk", "Junk E-mail");
            _trashBoxes = FindBoxes("Trash", "Deleted Items");
        }

        private List<string> FindBoxes(string mboxName, string folderName)
        {
            switch (_client)
            {
                case EmailClients.THUNDERBIRD:
                    // Each account folder gives at most one box: the mbox file of that name, kept
                    // only if it exists. For example, two accounts with a Sent file and one
                    // without give two Sent boxes.
                    return ThunderbirdAccountFolders().Select(f => Path.Combine(f, mboxName)).Where(File.Exists).ToList();
                case EmailClients.OUTLOOK_EXPRESS:
                    var folder = Path.Combine(WindowsMailStore, folderName);
                    return Directory.Exists(folder) ? new List<string> { folder } : new List<string>();
                default:
                    // Any other client gets no boxes, so its counts and sizes are 0 and cleaning
                    // does nothing.
                    return new List<string>();
            }
        }

        /// <summary>
        /// The account folders under Mail and ImapMail of each profile listed in Profiles.ini.
        /// </summary>
        private static IEnumerable<string> ThunderbirdAccountFolders()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird");
            var ini = Path.Combine(root, "Profiles.ini");
            if (!File.Exists(ini)) return new string[0];

            var profiles = new List<string>();
            string path = null;
            var relative = false;
            // The extra "[" line acts as a section start after the last real line, so the final
            // section's path is added too.
            foreach (var line in File.ReadAllLines(ini).Select(l => l.Trim()).Concat(new[] { "[" }))
            {
                if (line.StartsWith("["))
                {
                    // A section with no Path= line, such as [General], adds nothing. IsRelative=1
                    // puts the path under the Thunderbird folder; any other value uses it as
                    // given.
                    if (path != null) profiles.Add(relative ? Path.Combine(root, path) : path);
                    path = null;
                    relative = false;
                }
                else if (line.StartsWith("Path=")) path = line.Substring(5);
                else if (line.StartsWith("IsRelative=")) relative = line.Substring(11) == "1";
            }

            // The result is each folder one level inside the Mail and ImapMail folders that exist.
            // It is read lazily, so the directory checks run only when FindBoxes enumerates it.
            return profiles.SelectMany(p => new[] { Path.Combine(p, "Mail"), Path.Combine(p, "ImapMail") })
                .Where(Directory.Exists).SelectMany(Directory.GetDirectories);
        }

        /// <summary>
        /// An mbox counts one mail per line starting with "From ". A body line quoted as "&gt;From"
        /// is therefore not counted.
        /// </summary>
        private static int Count(IEnumerable<string> boxes) => boxes.Sum(box => Directory.Exists(box)
            ? Directory.GetFiles(box, "*.eml").Length
            : File.ReadLines(box).Count(line => line.StartsWith("From ")));

        private static long Size(IEnumerable<string> boxes) => boxes.Sum(box => Directory.Exists(box)
            ? Directory.GetFiles(box, "*.eml").Sum(f => new FileInfo(f).Length)
            : new FileInfo(box).Length);

        private static void Clean(IEnumerable<string> boxes)
        {
            foreach (var box in boxes)
            {
                if (Directory.Exists(box))
                {
                    foreach (var file in Directory.GetFiles(box, "*.eml"))
                        File.Delete(file);
                }
                else if (File.Exists(box))
                {
                    // The mbox is truncated to zero bytes, not deleted, so the box file itself
                    // remains. Deleting the name with .msf appended is a no-op when nothing is
                    // there, but it throws if that name is a folder, and by then the mbox is
                    // already emptied.
                    File.WriteAllBytes(box, new byte[0]);
                    File.Delete(box + ".msf");
                }
            }
        }

        public int GetSentMailsNumber() => Count(_sentBoxes);
        public int GetSpamFolderNumber() => Count(_spamBoxes);
        public int GetDeletedObjectsNumber() => Count(_trashBoxes);
        public long GetSentMailsSpaceUsed() => Size(_sentBoxes);
        public long GetSpamFolderSpaceUsed() => Size(_spamBoxes);
        public long GetDeletedObjectsSpaceUsed() => Size(_trashBoxes);

        public void CleanMails(bool sent, bool trash, bool spam)
        {
            if (sent) Clean(_sentBoxes);
            if (trash) Clean(_trashBoxes);
            if (spam) Clean(_spamBoxes);
        }

        public void Dispose()
        {
            _sentBoxes.Clear();
            _spamBoxes.Clear();
            _trashBoxes.Clear();
        }
    }
}
