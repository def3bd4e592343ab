using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using static LearningTools.Constants;

namespace LearningTools.Watchdog
{

    public abstract class WatchdogHelper
    {

        /// <summary>
        /// start Watchdog process with the current-process-id as argument
        /// </summary>
        public static void StartWatchdog(System.Action logWatchdogDisabled, System.Action logWatchdogRecovery)
        {
            var lastOsExitCode = GetLastExitCode(0);
            if (lastOsExitCode == LearningToolsExit.DisableWatchdog)
            {
                // OneNote died with watchdog disabling exit code, which we don't want to recover from. 
                logWatchdogDisabled();
                return;
            }

            if (lastOsExitCode == LearningToolsExit.RestartOnenote)
            {
                // OneNote died with watchdog exit code, which we do want to recover from. 
                logWatchdogRecovery();
            }

            // Written before the watchdog starts, so the stored code reads OsDied from here on
            // until something overwrites it. A stored DisableWatchdog already returned above.
            SetExitCode(LearningToolsExit.OsDied);
            if (LearningToolsInstallationPath != null)
            {
                var watchdogPath = System.IO.Path.Combine(LearningToolsInstallationPath, "LearningTools.WatchDog.exe");
                if (File.Exists(watchdogPath))
                {
                    try
                    {
                        // The watchdog receives this process id as its only argument. Launch
                        // failures are swallowed so startup continues.
                        Process.Start(new ProcessStartInfo(watchdogPath, Process.GetCurrentProcess().Id.ToString()));
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

        }

        public static void SetExitCode(int exitCode)
        {
            var addinKey = GetAddinKey();
            try
            {
                if (addinKey != null)
                {
                    // Don't set error code if installer is running, so we don't get
                    // watchdog restart messages during OneNote update installation.
                    if (GetLastExitCode(0) == LearningToolsExit.DisableWatchdog)
                    {
                        return;
                    }

                    addinKey.SetValue("ExitCode", exitCode);
                }
            }
            catch (Exception)
            {
                // Ignore, we tried.  Maybe log.  Maybe ping.  Don't bother the user
            }
        }

        public static int GetLastExitCode(int defaultExitCode)
        {
            var exitCode = defaultExitCode;

            var addinKey = GetAddinKey();
            if (addinKey != null)
            {
                try
                {
                    var exitCodeString = addinKey.GetValue("ExitCode");
                    if (exitCodeString != null)
                    {
                        // A stored value that does not parse yields 0, not defaultExitCode,
                        // because TryParse sets its out argument to 0 on failure.
                        int.TryParse(exitCodeString.ToString(), out exitCode);

                    }
                }
                catch (Exception)
                {
                    // Ignore, we tried.  Maybe log.  Maybe ping.  Don't bother the user
                }

            }
            return exitCode;
        }

        private static RegistryKey GetAddinKey()
        {
            try
            {
                // 32-bit OneNote on 64-bit Windows keeps its add-in settings under Wow6432Node.
                // The "x86" match is exact and case-sensitive.
                var subkey = OneNoteBitness == "x86" && Environment.Is64BitOperatingSystem
                    ? "Wow6432Node\\"
                    : string.Empty;
                var key = $@"SOFTWARE\{subkey}Microsoft\Office\OneNote\Addins\LearningTools.OneNoteLearningTools";
                // Opened writable so SetExitCode can store values. A missing key is created, so
                // null comes back only when opening or creating throws.
                var addinKey = Registry.CurrentUser.OpenSubKey(key, true);
                if (addinKey == null)
                {
                    return Registry.CurrentUser.CreateSubKey(key);
                }
                else
                {
                    return addinKey;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
