/*
 * Starts one modelserver.exe process per ServeModel call and learns the port each one listens on
 * through a sync file the child writes. Each call creates a unique sync file name and deletes any
 * old file with that name. It then starts the exe in its own folder and polls the file once a
 * second until a port can be parsed. It returns "model@machine:port". Started processes are
 * tracked under a lock; when constructed with the kill flag, Dispose kills them and removes log
 * and sync files in the exe folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using Common.IO;
using Common.Utils;

namespace Common.MT
{
    public class Modelserver : IDisposable
    {
        public enum model_type
        {
            none,
            map,
            lm,
            tcm,
            pdic
        }
        /// <summary>
        /// Indexed by the model_type value, so the order must follow the enum: map maps to
        /// mappingtable, lm to mmkn, tcm to mmtcm, pdic to pdic.
        /// </summary>
        string[] serve_keyword = new string[]{"none", "mappingtable", "mmkn", "mmtcm", "pdic"};
        string m_exedir;
        object m_lock = new object();
        List<Process> m_procs = new List<Process>();
        string m_sExe = "modelserver.exe";
        string m_uniqname;
        bool m_kill;
        public Modelserver(string exedir, bool fKillAtDispose) 
            : this(exedir, fKillAtDispose, null)
        { }

        public Modelserver(string exedir, bool fKillAtDispose, string uniqname)
        {

            m_exedir = exedir;
            m_kill = fKillAtDispose;
            m_uniqname = uniqname;
        }

        /// <summary>
        /// Static and incremented with Interlocked, so sync file names stay distinct across
        /// instances and threads in one process.
        /// </summary>
        static int iUniqId = 0;
        #region IDisposable Members

        public void Dispose()
        {
            if (m_kill)
            {
                lock (m_lock)
                {
                    foreach (Process p in m_procs)
                    { 
                        // Kill failures, such as an already exited process, are ignored so the
                        // rest still get killed.
                        try { p.Kill(); } catch { }
                    }
                    m_procs.Clear();
                }

                // These patterns cover the modelserver logs and every sync file name GetSynFile
                // produces.
                string[] pats = new string[] { "modelserver_*.log", "*sync*txt" };
                foreach (string pat in pats)
                {
                    foreach (string fn in Directory.GetFiles(m_exedir, pat))
                    {
                        FileMisc.DeleteIgnoreError(fn);
                    }
                }
            }
        }
        #endregion
 
        string GetSynFile()
        {
            int iId = Interlocked.Increment(ref iUniqId);
            // With unique name "a", process id 1234 and counter 5 this gives "a_sync_1234_5.txt";
            // without a name it gives "sync_1234_5.txt".
            string fn = string.Format("{0}sync_{1}_{2}.txt", (string.IsNullOrEmpty(m_uniqname) ? "" : m_uniqname + "_"), Process.GetCurrentProcess().Id, iId);
            return Path.Combine(m_exedir, fn);
        }

        int SyncThruFile(string sSyncFile, string model)
        {
            int iRetry = 600;
            for (int j = 0; j < iRetry; j++)
            {
                try
                {
                    // Opening with FileShare.None fails while another handle holds the file. Any
                    // failure, including a missing file or an unparsable first line, waits one
                    // second and retries, for up to 600 attempts before throwing.
                    using (StreamReader rd = new StreamReader(new FileStream(sSyncFile, FileMode.Open, FileAccess.Read, FileShare.None)))
                    {
                        string line = rd.ReadLine();
                        int port = int.Parse(line);
                        return port;
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }
            throw new Exception(string.Format("Timedout trying to sync {0} with model {1}", sSyncFile, model));
        }
        public string ServeModel(model_type t, string full_model_name)
        {
            string fullExe = Path.Combine(m_exedir, m_sExe);
            if (!File.Exists(fullExe))
                throw new Exception(string.Format("{0} does not exist", fullExe));
            string sSyncFile = GetSynFile();
            // Removes any leftover file with this name so an old port is not read back.
            File.Delete(sSyncFile);
            using (DirectoryHold hold = new DirectoryHold(m_exedir))
            {
                string keyword = serve_keyword[(int)t];
                string args = string.Format("-z \"{0}\" serve {1} \"{2}\"", sSyncFile, keyword, full_model_name);
                Logger.WriteLine("{0} {1}", Path.GetFileName(m_sExe), args);
                Process proc = Process.Start(new ProcessStartInfo(fullExe, args) { WorkingDirectory = m_exedir, UseShellExecute = false });

                // Blocks until the child reports its port; the process is recorded in m_procs only
                // after this returns.
                int port = SyncThruFile(sSyncFile, full_model_name);

                string szserver = string.Format("{0}@{1}:{2}", Path.GetFileName(full_model_name), Environment.MachineName, port);
                lock (m_lock)
                {
                    m_procs.Add(proc);
                }
                Console.WriteLine("({0}) served by port {1}.", full_model_name, port);
                return szserver;
            }
        }
    }
}
