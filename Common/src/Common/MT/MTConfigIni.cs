/*
 * Reads an INI-style model configuration into a table keyed by alias keyword, then records which
 * servers serve each alias. Each line is trimmed, and blank lines and lines starting with ';' are
 * skipped. The headers [Models] and [Virtual_Model_Types_Definition] switch between the two
 * parsing modes, and any other bracketed header turns both off. The server section looks aliases
 * up while it reads, so it must come after the [Models] lines it refers to. Unknown aliases are
 * logged one by one, and the constructor throws only after the whole file has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Common.Utils;
using Common.IO;

namespace Common.MT
{
    public class MTConfigIni
    {
        public class ModelInfo
        {
            public string filename;
            public Modelserver.model_type model_type;
            /// <summary>
            /// Filled from the server section; one alias may gain several server names, and a
            /// repeated server line adds the same name again.
            /// </summary>
            public List<string> server_name = new List<string>();
            public ModelInfo(string name, Modelserver.model_type type)
            {
                model_type = type;
                filename = name;
            }
        }
        /// <summary>
        /// Keyed by the trimmed alias from the left side of a [Models] assignment; a repeated alias
        /// makes Add throw.
        /// </summary>
        public Dictionary<string, ModelInfo> ModelsDefined = new Dictionary<string, ModelInfo>();

        public MTConfigIni(string iniFile)
        {
            bool fErr = false;
            using (StreamReader stm = new StreamReader(iniFile))
            {
                bool fModelSection = false;
                bool fServersSection = false;
                string szLine;
                ModelInfo modelInfo = null;
                while ((szLine = stm.ReadLine()) != null)
                {
                    string line = szLine.Trim();
                    if (line.Length == 0)
                        continue;
                    if (line[0] == ';')
                    {
                        continue;
                    }
                    // Headers are matched exactly and case-sensitively against the trimmed line.
                    if (line == "[Models]")
                    {
                        fModelSection = true;
                        fServersSection = false;
                        continue;
                    }
                    else if (line == "[Virtual_Model_Types_Definition]")
                    {
                        fServersSection = true;
                        fModelSection = false;
                        continue;
                    }
                    else if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        if (fServersSection)
                        {
                            fServersSection = false;
                        }
                        if (fModelSection)
                        {
                            fModelSection = false;
                        }
                    }
                    
                    if (fModelSection)
                    {
                        Match m = DecoderArgs.rAssignment.Match(line);
                        if (m.Success)
                        {
                            string keyword = m.Groups[1].Value.Trim();
                            // The value needs at least eight comma-separated fields or the
                            // indexing below throws. The fields are not trimmed, so
                            // "a,b,c,lm,e,f,g,x.lm" gives type "lm" and file "x.lm", while " lm"
                            // would not match.
                            string[] Args = m.Groups[2].Value.Trim().Split(',');
                            string sType = Args[3];
                            string modelName = Args[7];
                            Modelserver.model_type t = Modelserver.model_type.none;
                            // An unrecognised type string leaves the model as none but still
                            // registers it.
                            if (sType == "phrases" || sType == "mappingtable")
                                t = Modelserver.model_type.map;
                            else if (sType == "lm")
                                t = Modelserver.model_type.lm;
                            else if (sType == "truecase")
                                t = Modelserver.model_type.tcm;
                            modelInfo = new ModelInfo(modelName, t);
                            ModelsDefined.Add(keyword, modelInfo);

                        }
                    }
                    else if (fServersSection)
                    {
                        Match m = DecoderArgs.rAssignment.Match(line);
                        if (m.Success)
                        {
                            // The server name is used as captured, without trimming.
                            string server_name = m.Groups[1].Value;
                            string models_served = m.Groups[2].Value;
                            string[] a = models_served.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);

                            foreach(string kword in a)
                            {
                                if (string.IsNullOrEmpty(kword.Trim()))
                                    continue;
                                ModelInfo model;
                                if (!ModelsDefined.TryGetValue(kword.Trim(), out model))
                                {
                                    // The error is only flagged here so that every undefined alias
                                    // gets logged before the exception.
                                    fErr = true;
                                    Logger.WriteLine("Alias {0} served by {1} not defined", kword.Trim(), server_name);
                                }
                                else
                                    model.server_name.Add(server_name);
                            }
                        }
                    }
                }
            }
            if(fErr)
                throw new Exception("");
        }
    }
}
