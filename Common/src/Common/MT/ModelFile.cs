/*
 * Gathers the model files of machine translation systems in a release tree, decides which belong
 * in a deployment package and under which folder, and builds add and delete SdChange actions
 * against a target path. FindAllSystems scans folders named like source_target_domain, picks one
 * archive-date folder per system and reads branch and build from train.log. FindModelFiles lists
 * the projectconfig and the final folder, keeping the files that the constructor's rules include
 * or that the ini names. CheckInAllSystems merges all systems by SGUniqName and fails on
 * conflicting copies. It then queues adds in sorted order and deletes for files under the target
 * path that no system provides.
 */
using Common.IO;
using Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Schema;

namespace Common.MT
{
    /// <summary>
    /// Also serves as its own IComparer: the parameterless instance is passed to Sort and orders
    /// files by SGUniqName ignoring case.
    /// </summary>
    public class ModelFile : IComparer<ModelFile>
    {
        /// <summary>
        /// A basename ending in any of these is included; "gold.txt" has no leading dot, so any
        /// name ending in it matches.
        /// </summary>
        static string[] suffix = new string[] { ".manifest", ".lambdas.cmn", ".filters", "gold.txt", ".snt", ".lrm", ".mmdic" };
        static string[] substring = new string[] { ".unbreak.", "engkoo", "rules." };
        /// <summary>
        /// Applied to every train.log line; group 1 becomes the branch and group 2 the build.
        /// </summary>
        static Regex re = new Regex(@"\\\\buildstore\.example\\Builds\\Builds\\torvetor\\(\S+)\\official\\(\S+)\\retail\\amd64", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static readonly string pkgSGpath = @"\\modelstore.example\searchgold\deploy\builds\data\machinetranslation";
        public static readonly string ModelHistory = "ModelHistory.txt";
        /// <summary>
        /// Collapses whitespace runs so ini lines differing only in spacing compare equal.
        /// </summary>
        Regex re_space = new Regex(@"\s+", RegexOptions.Compiled);
        public ModelFile() { }
        /// <summary>
        /// Folder plus basename; the key used to merge files across systems and to index the
        /// SdChange map.
        /// </summary>
        public string SGUniqName
        {
            get { return Path.Combine(sgLocation, Basename); }
        }

        public SystemId SysId;
        public string InFolder;
        public string Basename;
        public bool IsIni;
        /// <summary>
        /// Captured once at construction; FileIdentical compares these values and does not read the
        /// files again.
        /// </summary>
        protected long Filesize;
        protected string sgLocation;
        /// <summary>
        /// Decides whether FindModelFiles keeps the file; set by the constructor's rules, forced
        /// for the projectconfig, and set for files the ini names.
        /// </summary>
        protected bool bIncluded;

        public ModelFile(SystemId id, string fullname)
        {
            SysId = id;
            // The whole path is lowercased first, so Basename, InFolder and SGUniqName are all
            // lowercase, and the size is read through the lowercased path.
            fullname = fullname.ToLower();
            Basename = Path.GetFileName(fullname);
            InFolder = Path.GetDirectoryName(fullname);
            Filesize = new FileInfo(fullname).Length;

            // For source eng, target deu and domain general these are
            // "eng.deu.general.decoder.config" and "eng.deu.general.noninteractive.cmn".
            string ini1 = string.Format("{0}.{1}.{2}.decoder.config", id.Source, id.Target, id.Domain);
            string ini2 = string.Format("{0}.{1}.{2}.noninteractive.cmn", id.Source, id.Target, id.Domain);
            IsIni = Basename == ini1 || Basename == ini2;
            if (IsIni)
                bIncluded = true;

            // The default folder is x_y. The checks below override it in order (mapping or
            // phrases, then .mmtcm64, then .target) and return early, since those files are always
            // included.
            sgLocation = id.x_y;
            if (Basename.Contains("mapping") || Basename.Contains("phrases"))
            {
                sgLocation = id.mapping;
                bIncluded = true;
                return;
            }
            if (Path.GetExtension(Basename) == ".mmtcm64")
            {
                sgLocation = id.truecase;
                bIncluded = true;
                return;
            }

            if (Basename.Contains(".target"))
            {
                sgLocation = id.y;
                bIncluded = true;
                return;
            }

            // Any remaining file is included only by suffix or substring, unless the ini later
            // names it.
            if (!bIncluded)
            {
                for (int i = 0; i < suffix.Length; i++)
                {
                    if (Basename.EndsWith(suffix[i]))
                    {
                        bIncluded = true;
                        break;
                    }
                }
            }
            if (!bIncluded)
            {
                for (int i = 0; i < substring.Length; i++)
                {
                    if (Basename.Contains(substring[i]))
                    {
                        bIncluded = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Equality rules, in order: two .filters files always match. Two .lambdas.cmn files are
        /// compared by their trimmed non-comment, non-blank lines in order. Any other pair with
        /// equal size matches without reading the content. Two inis of different size are compared
        /// line by line after collapsing whitespace. Everything else differs.
        /// </summary>
        public bool FileIdentical(ModelFile other)
        {
            if (Basename.EndsWith(".filters") && other.Basename.EndsWith(".filters"))
            {
                return true; //ok overwrite
            }

            if (Basename.EndsWith(".lambdas.cmn") && other.Basename.EndsWith(".lambdas.cmn"))
            {
                List<string> LinesInE = new List<string>(); ;
                string[] LinesF = File.ReadAllLines(Path.Combine(InFolder, Basename));
                foreach (string line in LinesF)
                {
                    string tline = line.Trim();
                    if (tline.StartsWith("//") || tline.Length == 0)
                        continue;
                    LinesInE.Add(tline);
                }
                string[] LinesG = File.ReadAllLines(Path.Combine(other.InFolder, other.Basename));
                int i = 0;
                foreach (string line in LinesG)
                {
                    string tline = line.Trim();
                    if (tline.StartsWith("//") || tline.Length == 0)
                        continue;

                    // If this file has lines A,B and the other has A,B,C, then at C i is 2, which
                    // is not below the count, so the result is false. If the other has only A, the
                    // loop ends with i at 1 and the check below returns false.
                    if (i >= LinesInE.Count || tline != LinesInE[i])
                        return false;
                    i++;
                }
                if (i != LinesInE.Count) //i.e. first file has more valid lines than the new file.
                    return false;
                return true;
            }
            // Equal size is accepted as identical; the content is not compared.
            bool bSameSize = this.Filesize == other.Filesize;
            if (bSameSize)
                return true;
            if (IsIni && other.IsIni)
            {
                string[] LinesInE = File.ReadAllLines(Path.Combine(InFolder, Basename));
                string[] LinesF = File.ReadAllLines(Path.Combine(other.InFolder, other.Basename));
                // Line counts must match even though whitespace inside lines is ignored.
                if (LinesInE.Length != LinesF.Length)
                    return false;
                for (int i = 0; i < LinesInE.Length; i++)
                {
                    string lineE = re_space.Replace(LinesInE[i], " ").Trim();
                    string lineF = re_space.Replace(LinesF[i], " ").Trim();
                    if (lineE == lineF)
                        continue;
                    // A line containing locate_load on either side is skipped, whatever its value.
                    if(lineE.Contains("locate_load") || lineF.Contains("locate_load"))
                        continue; //URL updated from pkg-sg
                    return false;
                }
                return true;
            }
            return false; //file size differs.
        }

        public int Compare(ModelFile F1, ModelFile F2)
        {
            return string.Compare(F1.SGUniqName, F2.SGUniqName, true);
        }

        /// <summary>
        /// For each system, returns its ini and an engine type. Type starts as phrasal, and each
        /// file containing "mapping" or "rules" overwrites it, so the last such file in enumeration
        /// order decides. FindModelFiles throws when no ini exists, so ini is set for every
        /// returned entry.
        /// </summary>
        public static List<Tuple<AModel.EngineType, ModelFile>> FindAllIni(IEnumerable<SystemId> E)
        {
            List<Tuple<AModel.EngineType, ModelFile>> a = new List<Tuple<AModel.EngineType, ModelFile>>();
            foreach (SystemId sys in E)
            {
                AModel.EngineType type = AModel.EngineType.phrasal;
                ModelFile ini = null;
                foreach (ModelFile F in FindModelFiles(sys))
                {
                    if (F.IsIni)
                        ini = F;
                    if (F.Basename.Contains("mapping"))
                        type = AModel.EngineType.treelet;
                    else if (F.Basename.Contains("rules"))
                        type = AModel.EngineType.hiero;
                }
                Tuple<AModel.EngineType, ModelFile> ky = new Tuple<AModel.EngineType, ModelFile>(type, ini);
                a.Add(ky);
            }
            return a;
        }

        /// <summary>
        /// Keyed by lowercased basename; the result keeps only files whose bIncluded flag ends up
        /// true.
        /// </summary>
        static List<ModelFile> FindModelFiles(SystemId sysId)
        {
            Dictionary<string, ModelFile> all = new Dictionary<string, ModelFile>();

            string projconfig = Path.Combine(Path.Combine(sysId.ArchiveDateFolder, "configs"), string.Format("{0}-{1}-{2}.projectconfig", sysId.Source, sysId.Target, sysId.Domain));
            if (!File.Exists(projconfig))
                throw new Exception(string.Format("{0} not exist", projconfig));
            // The projectconfig lives in the configs folder beside final, and it is always
            // included.
            ModelFile F = new ModelFile(sysId, projconfig);
            F.bIncluded = true;
            all.Add(F.Basename, F);
            string ini = null;

            string final = Path.Combine(sysId.ArchiveDateFolder, "final");
            foreach (string fn in Directory.GetFiles(final, "*"))
            {
                F = new ModelFile(sysId, fn);
                // Add throws if a basename repeats, such as two names in final that differ only in
                // case, or a file in final named like the projectconfig.
                all.Add(F.Basename, F);
                // If both ini forms exist, the one enumerated last is used.
                if (F.IsIni)
                    ini = Path.Combine(F.InFolder, F.Basename);
            }
            if (string.IsNullOrEmpty(ini))
                throw new Exception(string.Format("{0} does not have a noninteractive.cmn nor decoder.config", final));

            // Every whitespace-separated token of the ini that exactly equals a known lowercase
            // basename marks that file as included; tokens are not lowercased.
            foreach (string line in File.ReadAllLines(ini))
            {
                foreach (string kword in line.Split(AModel.space, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (all.TryGetValue(kword, out F))
                        F.bIncluded = true;
                }
            }

            List<ModelFile> finalAll = new List<ModelFile>();
            foreach (ModelFile F2 in all.Values)
            {
                if (F2.bIncluded)
                    finalAll.Add(F2);
            }
            return finalAll;
        }

        /// <summary>
        /// Returns (branch, build); both stay "N/A" without a train.log or a matching line, and the
        /// last matching line wins.
        /// </summary>
        public static Tuple<string, string> FindBuildNumber(string ArchiveDateFolder)
        {
            string train_log = Path.Combine(ArchiveDateFolder, "train.log");
            string branch = "N/A";
            string build = "N/A";
            if (File.Exists(train_log))
            {
                foreach (string line in File.ReadAllLines(train_log))
                {
                    Match m = re.Match(line);
                    if (m.Success)
                    {
                        branch = m.Groups[1].Value;
                        build = m.Groups[2].Value;
                    }
                }
            }
            return new Tuple<string, string>(branch, build);

        }

        /// <summary>
        /// In release mode the pair folders sit under release\version with archive folders directly
        /// inside; otherwise they sit under release with archive folders inside vCurrent.
        /// </summary>
        public static List<SystemId> FindAllSystems(bool bRelease, string version, string release)
        {
            bool fErr = false;
            List<SystemId> AllSystems = new List<SystemId>();
            string tlw_folder = bRelease ? Path.Combine(release, version) : release;
            foreach (string SourceTarget_Folder in Directory.GetDirectories(tlw_folder, "???_???_*"))
            {
                string temp = Path.GetFileName(SourceTarget_Folder);
                string[] a = temp.Split('_');
                // "eng_deu_general" splits into three parts and is kept; "eng_deu_my_domain" gives
                // four and is skipped.
                if (a.Length != 3 || a[0].Length != 3 || a[1].Length != 3)
                    continue;
                SystemId id = new SystemId(a[0], a[1], a[2]);
                if (id.Domain != "general" && id.Domain != "travel" && id.Domain != "tech")
                    continue;
                if (id.Source == "mww" || id.Target == "mww")
                    continue;
                string Folder = bRelease ? SourceTarget_Folder : Path.Combine(SourceTarget_Folder, "vCurrent");
                string[] ArchiveDateFolders = Directory.GetDirectories(Folder);
                // With several archive folders the name sorting last is used after logging; with
                // none, the system is skipped.
                if (ArchiveDateFolders.Length != 1)
                {
                    string szerr = string.Format("There should be only one folder under {0}", Folder);
                    Logger.WriteLine(szerr);
                    List<string> dirs = new List<string>(ArchiveDateFolders);
                    if (dirs.Count == 0)
                        continue;
                    dirs.Sort();
                    ArchiveDateFolders[0] = dirs[dirs.Count - 1];
                }
                id.ArchiveDateFolder = ArchiveDateFolders[0];
                Tuple<string, string> branch_build = FindBuildNumber(id.ArchiveDateFolder);
                id.Branch = branch_build.Item1;
                id.Build = branch_build.Item2;
                AllSystems.Add(id);
            }
            if (fErr)
                throw new Exception("");
            Logger.WriteLine("{0} systems in {1}", AllSystems.Count, tlw_folder);
            return AllSystems;
        }

        /// <summary>
        /// Returns SdChange actions keyed by SGUniqName for adds, or by folder\file for deletes;
        /// throws after logging if any shared file conflicts.
        /// </summary>
        public static Dictionary<string, SdChange> CheckInAllSystems(List<SystemId> AllSystems, string vpath)
        {
            List<string> ListError = new List<string>();
            Dictionary<string, ModelFile> FilesInAllSystem = new Dictionary<string, ModelFile>();
            foreach (SystemId aSystem in AllSystems)
            {
                foreach (ModelFile F in FindModelFiles(aSystem))
                {
                    string uniqname = F.SGUniqName;
                    ModelFile existF;
                    // The first system that supplies a name becomes the reference; later copies
                    // are only checked against it.
                    if (FilesInAllSystem.TryGetValue(uniqname, out existF))
                    {
                        if (!F.FileIdentical(existF))
                        {
                            string xx = string.Format("{0} different sizes in{1}\t{2}{1}\t{3}",
                                F.Basename, Environment.NewLine, F.InFolder, existF.InFolder);
                            ListError.Add(xx);
                        }
                    }
                    else
                    {
                        FilesInAllSystem.Add(uniqname, F);
                    }
                }
            }
            if (ListError.Count > 0)
            {
                foreach (string E in ListError)
                {
                    Logger.WriteLine(E);
                }
                throw new Exception("Fatal: Please fix the errors.");
            }

            Logger.WriteLine("{0} systems ({1} uniq files)", AllSystems.Count, FilesInAllSystem.Count);
            Dictionary <string, SdChange> all = new Dictionary<string, SdChange>();

            List<ModelFile> _fs = new List<ModelFile>();
            foreach (ModelFile F in FilesInAllSystem.Values)
                _fs.Add(F);
            // Sorting makes the adds, and their log lines, follow SGUniqName order.
            _fs.Sort(new ModelFile());

            int iChange = 0;
            foreach(ModelFile F in _fs)
            {
                // Although created as an add, the action can come back as none; only other actions
                // are logged and counted.
                SdChange sdCh = new SdChange(vpath, F, SdChange.sd_action.add);
                all.Add(F.SGUniqName, sdCh);
                if (sdCh.action != SdChange.sd_action.none)
                {
                    iChange++;
                    Logger.WriteLine("{0,-10} {1}...", sdCh.action + "ing", F.SGUniqName);
                }
            }

            //delete the removed files
            foreach (string d1 in Directory.GetDirectories(vpath))
            {
                if (string.Compare(Path.GetFileName(d1), "config", true) == 0)
                    continue;
                foreach (string fn in Directory.GetFiles(d1, "*.*"))
                {
                    string pn1 = Path.GetFileName(Path.GetDirectoryName(fn));
                    string fn1 = Path.GetFileName(fn);
                    string key = Path.Combine(pn1, fn1).ToLower();
                    ModelFile F;
                    if (!FilesInAllSystem.TryGetValue(key, out F))
                    {
                        // The folder name fills all three SystemId parts; only a ModelFile for the
                        // path is needed to build the delete.
                        SystemId sys = new SystemId(pn1, pn1, pn1);
                        F = new ModelFile(sys, fn); //no need to ToLower b/c all in pkg-sg are lower cases
                        SdChange sdCh = new SdChange(vpath, F, SdChange.sd_action.delete);
                        all.Add(key, sdCh);
                        Logger.WriteLine("{0,-10} {1}...", "Deleting", key);
                        iChange++;
                    }
                }
            }

            Logger.WriteLine("{0} sd-changes to be made.", iChange);
            return all;
        }
    }
}
