using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using LearningTools.Watchdog;
using static LearningTools.Constants;

namespace LearningToolsWatchdog
{

    /// <summary>
    /// waits for process exit with code other than 0
    /// If exists name of process remaining with the same name pops error 
    /// </summary>
    public class LearningToolsWatchdog
    {
        /// <summary>
        /// service notification message box option (MB_SERVICE_NOTIFICATION_NT3X)
        /// </summary>
        private const MessageBoxOptions ServiceNotificationNt3x = (MessageBoxOptions)0x40000;

        /// <summary>
        /// main entry method
        /// </summary>
        public static void Main(string[] args)
        {
            // Exactly one argument, the id of the process to watch. Anything else, an unparsable
            // id or 0 exits silently.
            if (args.Count() != 1)
            {
                return;
            }

            var processid = 0;
            if (!int.TryParse(args[0], out processid))
            {
                return;
            }
            if (processid == 0)
            {
                return;
            }

            try
            {
                // If the process is already gone, this throws and the watchdog quits without
                // checking the exit code.
                var process = Process.GetProcessById(processid);
                // Mono's WaitForExit returns at once for a process it did not start: poll until it ends
                while (!process.HasExited) Thread.Sleep(250);
                process.WaitForExit();
            }
            catch
            {
                return;
            }

            // Only a nonzero last exit code goes on; 0 is used when none is stored.
            if (WatchdogHelper.GetLastExitCode(0) != 0)
            {
                new Thread(() =>
                {
                    // OneNote ids taken before the wait and compared after it. Before {10, 20} and
                    // after {30} share nothing, so only a restarted instance is running and
                    // nothing is shown.
                    var currentList = Process.GetProcessesByName("OneNote")?.Select(p => p.Id);

                    // Give OneNote chance to restart if it exited gracefully
                    Thread.Sleep(15000);
                    var onenoteList = Process.GetProcessesByName("OneNote")?.Select(p => p.Id);
                    if (onenoteList == null || onenoteList.Count() == 0)
                    {
                        // No OneNote running.  Exit without any messages.
                        return;
                    }

                    if (onenoteList.Intersect(currentList).Count() == 0)
                    {
                        // Only new OneNote instances.  Exit without any messages.
                        return;
                    }

                    // OneNote instances from before are still running.  Show shutdown/restart box.
                    var result = MessageBox.Show("We encountered a problem with the Learning Tools addin.\nClick Yes to restart OneNote or No to safely close OneNote. \nCancelling ignores the error, but will require a reboot to properly reopen OneNote.", "Learning Tools for OneNote Error", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, ServiceNotificationNt3x);
                    // Yes and No both close OneNote and the other watchdogs; only Yes restarts it.
                    // Cancel changes nothing.
                    if (result == DialogResult.Yes || result == DialogResult.No)
                    {
                        WatchdogHelper.SetExitCode(LearningToolsExit.RestartOnenote);

                        // Deferred query: it runs when the kill loop enumerates it, after OneNote
                        // is killed, and it leaves out this process.
                        var watchdogIds = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)
                                                 .Select(p => p.Id)
                                                 .Where(id => id != Process.GetCurrentProcess().Id);
                        // Kill OneNote
                        foreach (var id in onenoteList)
                        {
                            try
                            {
                                Process.GetProcessById(id).Kill();
                            } catch
                            {
                                // ignored
                            }
                        }

                        // Kill watchdog
                        foreach (var id in watchdogIds)
                        {
                            try
                            {
                                Process.GetProcessById(id).Kill();
                            } catch
                            {
                                // ignored
                            }

                        }

                        // Restart Onenote
                        if (result == DialogResult.Yes)
                        {
                            foreach (var id in onenoteList)
                            {
                                try
                                {
                                    // One restart attempt per killed OneNote instance
                                    Process.Start(Path.Combine(OneNoteInstallationPath, "ONENOTE.EXE"));

                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                    }
                }).Start();
            }
        }
    }
}
