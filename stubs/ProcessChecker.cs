// Stand-in for NorlaDex's process helper, which can't be had: finds, closes and kills the mail
// clients' processes through System.Diagnostics.Process.
using System.Diagnostics;
using System.Linq;

namespace NorlaDex
{
    public enum KnownProcess
    {
        OUTLOOK,
        OUTLOOK_EXPRESS
    }

    public static class ProcessChecker
    {
        private static Process[] Processes(KnownProcess process) =>
            (process == KnownProcess.OUTLOOK ? new[] { "OUTLOOK" } : new[] { "msimn", "WinMail" })
            .SelectMany(Process.GetProcessesByName).ToArray();

        public static bool IsActive(KnownProcess process) => Processes(process).Length > 0;

        /// <summary>
        /// Asks each process to close its main window.
        /// </summary>
        public static void ExitProcess(KnownProcess process)
        {
            foreach (var p in Processes(process))
                p.CloseMainWindow();
        }

        public static void KillProcess(KnownProcess process)
        {
            foreach (var p in Processes(process))
                p.Kill();
        }
    }
}
