using System;
using System.Diagnostics;
using System.IO;

namespace Common.Utils
{
    /// <summary>
    /// Runs other programs and makes temporary files.
    /// </summary>
    public static class Shell
    {
        /// <summary>
        /// Runs the program with the arguments and waits for it; returns its exit code. Like Windows, a
        /// program named without a folder is looked for first beside this program, then on the PATH.
        /// </summary>
        public static int Run(string sExe, string sArgs)
        {
            string sBeside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sExe);
            ProcessStartInfo psi = new ProcessStartInfo(File.Exists(sBeside) ? sBeside : sExe, sArgs);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static string GetTempFile()
        {
            return Path.GetTempFileName();
        }
    }
}
