/*
 * Plans how to sync model files into a versioned folder and keeps a history file of which build
 * produced each model. SystemId names a model set by lower-cased source, target and domain and
 * gets its Date from the archive folder. Each SdChange compares one ModelFile with the copy
 * already in the version folder and picks none, add, edit or delete. WriteSDFile turns a set of
 * changes into copy and sd commands, and WriteModelHistory merges the same changes into the
 * existing history lines and writes the result to a local file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.MT
{
    /// <summary>
    /// Compare orders ids only by Date, ignoring case, so ids with equal dates compare as equal
    /// whatever their languages.
    /// </summary>
    public class SystemId : System.Collections.Generic.IComparer<SystemId>
    {
        public string Source { get; private set; }
        public string Target { get; private set; }
        public string Domain { get; private set; }
        public string Date { get; private set; }
        public string Branch;
        public string Build;
        protected string archive_date_folder;

        /// <summary>
        /// All three parts are lower-cased, so ids that differ only in case produce the same name
        /// strings.
        /// </summary>
        public SystemId(string x, string y, string domain)
        {
            this.Source = x.ToLower();
            this.Target = y.ToLower();
            this.Domain = domain.ToLower();
        }

        public int Compare(SystemId id1, SystemId id2)
        {
            return string.Compare(id1.Date, id2.Date, true);
        }

        /// <summary>
        /// Setting the folder lower-cases it and sets Date to its last path segment, so
        /// "X:\arch\build7" gives the Date "build7".
        /// </summary>
        public string ArchiveDateFolder
        {
            get
            {
                return archive_date_folder;
            }
            set
            {
                archive_date_folder = value.ToLower();
                this.Date = Path.GetFileName(archive_date_folder);
            }
        }

        /// <summary>
        /// Example: source "EN", target "DE", domain "General" gives "en_de_general".
        /// </summary>
        public string x_y_domain
        {
            get
            {
                return string.Format("{0}_{1}_{2}", this.Source, this.Target, this.Domain);
            }
        }

        public string mapping
        {
            get
            {
                return "mappingtables";
            }
        }

        public string truecase
        {
            get
            {
                return "truecase";
            }
        }

        public string x_y
        {
            get
            {
                return string.Format("{0}_{1}", this.Source, this.Target);
            }
        }

        public string y
        {
            get
            {
                return this.Target;
            }
        }
    }

    /// <summary>
    /// Represents change needed to sd clientspec
    /// </summary>
    public class SdChange
    {
        public enum sd_action { none, add, edit, delete };
        public sd_action action;
        public string from_file;
        public string to_file;
        public ModelFile modelFile;

        /// <summary>
        /// from_file is the model's current location; to_file is its unique name inside
        /// sgVersionPath, except for deletes where both name the same file.
        /// </summary>
        public SdChange(string sgVersionPath, ModelFile m, sd_action default_act)
        {
            modelFile = m;
            action = default_act;
            from_file = System.IO.Path.Combine(m.InFolder, m.Basename);
            if (default_act == sd_action.delete)
            {
                to_file = from_file;
                return;
            }
            to_file = System.IO.Path.Combine(sgVersionPath, m.SGUniqName);
            // If a copy already exists, the action is set by content: identical files need no
            // action and others become edits, replacing the default.
            if (System.IO.File.Exists(to_file) == true)
            {
                ModelFile test_model = new ModelFile(m.SysId, to_file);
                action = m.FileIdentical(test_model) ? sd_action.none : sd_action.edit;
            }
        }

        /// <summary>
        /// Return to_file in form suitable for sd add or sd edit command 
        /// </summary>
        public string command_path
        {
            get
            {
                // For a rooted path, drops everything before the first backslash from index 2 on,
                // so "C:\depot\x" becomes "\depot\x" and a UNC path loses its server name.
                int i = 0;
                if (System.IO.Path.IsPathRooted(to_file))
                {
                    i = to_file.IndexOf('\\', 2);
                }
                return to_file.Substring(i);
            }
        }

        /// <summary>
        /// Write results to outfile; return number of lines written.
        /// </summary>
        public static int WriteSDFile(IEnumerable<SdChange> E, string outfile)
        {
            // n is incremented once per change with an action, whether that change writes one line
            // or two.
            int n = 0;

            using(StreamWriter sw = new StreamWriter(outfile))
            {
                foreach(SdChange sd in E)
                {
                    if(sd.action== sd_action.none)
                        continue;
                    n++;
                    // An add copies first so the file exists before the add command, while an edit
                    // issues the edit command before copying over the file.
                    if (sd.action == sd_action.add)
                    {
                        sw.WriteLine("copy {0} {1}", sd.from_file, sd.to_file);
                        sw.WriteLine("sd add {0}", sd.command_path);
                    }
                    else if (sd.action == sd_action.edit)
                    {
                        sw.WriteLine("sd edit {0}", sd.command_path);
                        sw.WriteLine("copy {0} {1}", sd.from_file, sd.to_file);
                    }
                    else
                    {
                        sw.WriteLine("sd delete {0}", sd.command_path);
                    }
                }
            }

            return n;
        }

        /// <summary>
        /// Write model_history file.
        /// If fWriteAll==false, only update info on changed files, otherwise write complete history
        /// </summary>
        public static int WriteModelHistory(
            IEnumerable<SdChange> E, 
            bool fWriteAll, 
            string sgModelHistoryFile,
            string localModelHistoryFile)
        {
            List<string> modHist = new List<string>();

            // Dictionary key: unique name, 
            // Dictionary value: Item 1: offset in modHist of entry for this unique name
            // Dictionary value: Item 2: entry in modHist

            Dictionary<string, Tuple<int, string>> d = new Dictionary<string, Tuple<int, string>>();

            if (File.Exists(sgModelHistoryFile))
            {
                int i = 0;
                foreach (string line in File.ReadAllLines(sgModelHistoryFile))
                {
                    modHist.Add(line);
                    // The key is the first field before a space or tab; a repeated first field
                    // makes Add throw.
                    string[] segs = line.Split(new char[] { ' ', '\t' });
                    d.Add(segs[0], new Tuple<int, string>(i, line));
                    i++;
                }
            }

            foreach (SdChange sd in E)
            {
                // Unchanged files are rewritten only when fWriteAll is true, refreshing their
                // branch, build and date.
                if (sd.action == sd_action.none && fWriteAll==false)
                    continue;

                ModelFile model = sd.modelFile;

                SystemId sysId = model.SysId;

                // Model History file format:
                // SG unique name padded to 40 columns, then tab-delimited fields: branch build date

                string modHistLine = string.Format("{0,-40}\t{1}\t{2}\t{3}",
                        model.SGUniqName,
                        sysId.Branch,
                        sysId.Build,
                        sysId.Date);

                // Adding a name already in the history throws, since an add means the file was not
                // yet in the version folder.
                if(sd.action==sd_action.add)
                {
                    if(d.TryGetValue(model.SGUniqName, out _))
                    {
                        throw new Exception("program bug 1");
                    }

                    modHist.Add(modHistLine);
                }
                else if(sd.action==sd_action.edit || sd.action==sd_action.none)
                {
                    // With an existing history the name must already be there; with none loaded,
                    // the line is appended instead.
                    if(d.Count>0)
                    {
                        if (!d.TryGetValue(model.SGUniqName, out Tuple<int, string> t))
                        {
                            throw new Exception("program bug 2");
                        }

                        modHist[t.Item1] = modHistLine;
                    }
                    else
                    {
                        modHist.Add(modHistLine);
                    }
                }
                else if (sd.action == sd_action.delete)
                {
                    // Deletion blanks the line rather than removing it so other offsets stay
                    // valid; with no history loaded, a delete changes nothing.
                    if (d.Count > 0)
                    {
                        if (!d.TryGetValue(model.SGUniqName, out Tuple<int, string> t))
                        {
                            throw new Exception("program bug 3");
                        }
                        modHist[t.Item1] = String.Empty;
                    }
                }

            }

            // replace file with new, updated version

            int n = 0;

            // Empty strings are skipped, so deleted entries and any blank lines in the old history
            // are left out, and the return value counts only the lines written.
            using (StreamWriter sw = new StreamWriter(localModelHistoryFile))
            {
                foreach (string line in modHist)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        sw.WriteLine(line);
                        n++;
                    }
                }
            }
            return n;
        }
    }

}
