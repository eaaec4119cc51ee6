/*
 * Tests EmailCleanerWrapper against mail stores that the constructor lays out in a temporary home
 * for Thunderbird, Windows Mail and Outlook. It points the XDG variables there before any call.
 * The wrapper is one shared instance across all tests, while each test gets fresh files. The tests
 * check counts and sizes per client and box, cleaning, logged errors, and how the wrapper treats a
 * running process named OUTLOOK.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AbLogger;
using EmailCleaner;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Mail stores of the three clients in a temp folder, which ApplicationData ($XDG_CONFIG_HOME)
    /// and LocalApplicationData ($XDG_DATA_HOME) point at under Mono.
    /// </summary>
    public class EmailCleanerWrapperTests : IDisposable
    {
        private readonly TempFolder _home = new TempFolder();
        private readonly StringWriter _log = new StringWriter();
        private readonly ErrorHandler _logger;
        private Process _outlook;
        /// <summary>
        /// Relative prefixes under _home for each client's store; _home.File creates the folders
        /// they need.
        /// </summary>
        private const string Tb = "roaming/Thunderbird/";
        private const string WinMail = "local/Microsoft/Windows Mail/Local Folders/";
        private const string Outlook = "local/Microsoft/Outlook/";

        private static EmailCleanerWrapper Wrapper => EmailCleanerWrapper.Instance;

        /// <summary>
        /// Each mail starts with a "From - " line, and its body line starts with "&gt;From", which
        /// the counter ignores. So Mbox(2) counts as exactly two mails.
        /// </summary>
        private static string Mbox(int mails) => string.Concat(Enumerable.Range(0, mails)
            .Select(i => $"From - Mon Jan  1 00:00:0{i} 2024\nSubject: {i}\n\n>From here on, body\n\n"));

        public EmailCleanerWrapperTests()
        {
            _logger = new ErrorHandler(_log);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home.Path, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home.Path, "local"));
            // The [General] section has no Path, so it adds no profile. Profile0 is relative to
            // the Thunderbird folder, and Profile1 is an absolute path under _home/other.
            _home.File(Tb + "Profiles.ini", "[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=default\nIsRelative=1\n" +
                "Path=Profiles/p.default\n\n[Profile1]\nName=other\nIsRelative=0\nPath=" + Path.Combine(_home.Path, "other") + "\n");
            // Thunderbird Sent mail sits in three accounts across both profiles: 2 + 1 + 1 = 4
            // mails.
            _home.File(Tb + "Profiles/p.default/Mail/Local Folders/Sent", Mbox(2));
            // An empty summary file beside Sent; cleaning Sent must delete it.
            _home.File(Tb + "Profiles/p.default/Mail/Local Folders/Sent.msf");
            _home.File(Tb + "Profiles/p.default/Mail/Local Folders/Junk", Mbox(1));
            _home.File(Tb + "Profiles/p.default/Mail/Local Folders/Trash", Mbox(3));
            _home.File(Tb + "Profiles/p.default/ImapMail/imap.example.org/Sent", Mbox(1));
            _home.File("other/Mail/pop.example.org/Sent", Mbox(1));
            _home.File(WinMail + "Sent Items/1.eml", "abc");
            _home.File(WinMail + "Junk E-mail/1.eml", "abcd");
            // Two empty .eml files: they count as 2 mails with a size of 0 bytes.
            _home.File(WinMail + "Deleted Items/1.eml");
            _home.File(WinMail + "Deleted Items/2.eml");
            // These message files are 5 and 2 bytes, for 7 bytes in Sent Items. Deleted Items is
            // never created, so Outlook's trash counts 0.
            _home.File(Outlook + "Sent Items/1.msg", "12345");
            _home.File(Outlook + "Sent Items/2.msg", "12");
            _home.File(Outlook + "Junk E-mail/1.msg");
        }

        public void Dispose()
        {
            if (_outlook != null && !_outlook.HasExited) _outlook.Kill();
            _home.Dispose();
        }

        private int Count(EmailClients client, PostBoxTypes box) => Wrapper.GetCleanableEntriesCount(client, box, _logger);

        /// <summary>Starts a copy of sleep under the name OUTLOOK.</summary>
        private void StartOutlook()
        {
            var exe = Path.Combine(_home.Path, "OUTLOOK");
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x " + exe).WaitForExit();
            // WaitForExit(300) returning false means the process was still running after 300 ms.
            _outlook = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            Assert.True(_outlook.WaitForExit(300) == false);
        }

        [Fact]
        public void GetCleanableEntriesCount_CountsTheMailsOfEachClientAndFolder()
        {
            Assert.Equal(new[] { 4, 1, 3 }, new[] { PostBoxTypes.SENT_BOX, PostBoxTypes.JUNK_BOX, PostBoxTypes.TRASH_BOX }
                .Select(box => Count(EmailClients.THUNDERBIRD, box)));
            // WINDOWS_MAIL is expected to read the same Local Folders store as OUTLOOK_EXPRESS:
            // Sent 1, Junk 1, Deleted Items 2.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { PostBoxTypes.SENT_BOX, PostBoxTypes.JUNK_BOX, PostBoxTypes.TRASH_BOX }
                .Select(box => Count(EmailClients.WINDOWS_MAIL, box)));
            Assert.Equal(new[] { 2, 1, 0 }, new[] { PostBoxTypes.SENT_BOX, PostBoxTypes.JUNK_BOX, PostBoxTypes.TRASH_BOX }
                .Select(box => Count(EmailClients.OUTLOOK, box)));
            // A NONE box, a NONE client and LIVEMAIL must each give 0 rather than throw.
            Assert.Equal(0, Count(EmailClients.THUNDERBIRD, PostBoxTypes.NONE));
            Assert.Equal(0, Count(EmailClients.NONE, PostBoxTypes.SENT_BOX));
            Assert.Equal(0, Count(EmailClients.LIVEMAIL, PostBoxTypes.SENT_BOX));
        }

        [Fact]
        public void GetCleanableEntriesCount_IsZeroWhenNotInstalled_ForOutlookExpressWhileOutlookRuns_AndOnErrors()
        {
            File.Delete(Path.Combine(_home.Path, Tb + "Profiles.ini"));
            Directory.Delete(Path.Combine(_home.Path, Outlook), true);
            Assert.Equal(0, Count(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX));
            Assert.Equal(0, Count(EmailClients.OUTLOOK, PostBoxTypes.SENT_BOX));
            Assert.Contains("THUNDERBIRD installed : False", _log.ToString());

            // While a process named OUTLOOK runs, the Outlook Express count must be 0. Once that
            // process has ended, the single Sent mail is counted again.
            StartOutlook();
            Assert.Equal(0, Count(EmailClients.OUTLOOK_EXPRESS, PostBoxTypes.SENT_BOX));
            _outlook.Kill();
            _outlook.WaitForExit();
            Assert.Equal(1, Count(EmailClients.OUTLOOK_EXPRESS, PostBoxTypes.SENT_BOX));

            // A NUL inside an absolute profile path makes the Thunderbird lookup fail. The wrapper
            // must log the failure and return 0 for both count and size.
            _home.File(Tb + "Profiles.ini", "[Profile0]\nIsRelative=0\nPath=bad\0path\n");
            Assert.Equal(0, Count(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX));
            Assert.Equal(0, Wrapper.GetCleanableEntriesSize(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX, _logger));
            Assert.Contains("Error checking for emails: THUNDERBIRD , SENT_BOX", _log.ToString());
        }

        [Fact]
        public void GetCleanableEntriesSize_GivesTheBytesOfEachClientsFolder()
        {
            // Sizes of the three Sent mbox files, one with two mails and two with one. The text is
            // ASCII, so characters equal bytes.
            Assert.Equal(Mbox(2).Length + Mbox(1).Length * 2,
                Wrapper.GetCleanableEntriesSize(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX, _logger));
            Assert.Equal(4, Wrapper.GetCleanableEntriesSize(EmailClients.OUTLOOK_EXPRESS, PostBoxTypes.JUNK_BOX, _logger));
            Assert.Equal(7, Wrapper.GetCleanableEntriesSize(EmailClients.OUTLOOK, PostBoxTypes.SENT_BOX, _logger));
            Assert.Equal(0, Wrapper.GetCleanableEntriesSize(EmailClients.OUTLOOK, PostBoxTypes.NONE, _logger));
            Assert.Equal(0, Wrapper.GetCleanableEntriesSize(EmailClients.LIVEMAIL, PostBoxTypes.SENT_BOX, _logger));
        }

        [Fact]
        public void CleanEntries_EmptiesTheChosenFolder_AndTheTrashAgainWhenItWasJustCleaned()
        {
            var sent = Path.Combine(_home.Path, Tb + "Profiles/p.default/Mail/Local Folders/Sent");
            Count(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX);
            // Cleaning Thunderbird Sent truncates the mbox to zero bytes and removes Sent.msf, but
            // leaves Trash at 3.
            Wrapper.CleanEntries(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX, _logger);
            Assert.Equal(0, Count(EmailClients.THUNDERBIRD, PostBoxTypes.SENT_BOX));
            Assert.Equal(0, new FileInfo(sent).Length);
            Assert.False(File.Exists(sent + ".msf"));
            Assert.Equal(3, Count(EmailClients.THUNDERBIRD, PostBoxTypes.TRASH_BOX));

            Count(EmailClients.OUTLOOK_EXPRESS, PostBoxTypes.SENT_BOX);
            // After Trash is cleaned and a new 3.eml is added, only Junk is cleaned. Trash is
            // still expected at 0, so the wrapper must clean the trash again when it was cleaned
            // just before.
            Wrapper.CleanEntries(EmailClients.OUTLOOK_EXPRESS, PostBoxTypes.TRASH_BOX, _logger);
            _home.File(WinMail + "Deleted Items/3.eml");
            Wrapper.CleanEntries(EmailClients.OUTLOOK_EXPRESS, PostBoxTypes.JUNK_BOX, _logger);
            Assert.Equal(new[] { 1, 0, 0 }, new[] { PostBoxTypes.SENT_BOX, PostBoxTypes.JUNK_BOX, PostBoxTypes.TRASH_BOX }
                .Select(box => Count(EmailClients.OUTLOOK_EXPRESS, box)));

            // A folder named Junk.msf makes the summary delete fail, and the wrapper logs the
            // error instead of throwing.
            Directory.CreateDirectory(Path.Combine(_home.Path, Tb + "Profiles/p.default/Mail/Local Folders/Junk.msf"));
            Wrapper.CleanEntries(EmailClients.THUNDERBIRD, PostBoxTypes.JUNK_BOX, _logger);
            Assert.Contains("Error deleting emails: THUNDERBIRD , JUNK_BOX", _log.ToString());

            // Cleaning Outlook's Sent Items deletes both messages but leaves Junk's single
            // message.
            Wrapper.CleanEntries(EmailClients.OUTLOOK, PostBoxTypes.SENT_BOX, _logger);
            Assert.Equal(new[] { 0, 1 }, new[] { PostBoxTypes.SENT_BOX, PostBoxTypes.JUNK_BOX }.Select(box => Count(EmailClients.OUTLOOK, box)));
        }

        [Fact]
        public void Dispose_EndsOutlookOnceItWasUsed()
        {
            StartOutlook();
            Count(EmailClients.OUTLOOK, PostBoxTypes.SENT_BOX);

            // Disposing the wrapper must end the OUTLOOK process within 2 s, because Outlook was
            // used through the count above.
            Wrapper.Dispose();

            Assert.True(_outlook.WaitForExit(2000));
        }

        [Fact]
        public void OutlookIsClosedTenSecondsAfterItsLastCall()
        {
            // The second call comes about 5 s after the first. Outlook should then close about 10
            // s later, around 15 s in: it is still running at about 13 s and gone by about 21 s.
            StartOutlook();
            Wrapper.GetCleanableEntriesSize(EmailClients.OUTLOOK, PostBoxTypes.SENT_BOX, _logger);
            Assert.False(_outlook.WaitForExit(5000));
            Wrapper.GetCleanableEntriesSize(EmailClients.OUTLOOK, PostBoxTypes.SENT_BOX, _logger);

            // Closes queued before the second call find Outlook busy; the second call's closes it.
            Assert.False(_outlook.WaitForExit(8000));
            Assert.True(_outlook.WaitForExit(8000));
        }
    }
}
