using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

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
            // BaseDirectory comes before every PATH folder, so a copy beside this program wins
            // over one on the PATH.
            string sFound = new[] { AppDomain.CurrentDomain.BaseDirectory }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                .Select(sDir => Path.Combine(sDir, sExe)).FirstOrDefault(File.Exists);
            // When no folder holds the file, sExe is passed on unchanged.
            ProcessStartInfo psi = new ProcessStartInfo(sFound ?? sExe, sArgs);
            // The process is started directly rather than through the shell, so this waits on the
            // program itself.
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
