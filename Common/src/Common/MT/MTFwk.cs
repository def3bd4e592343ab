/*
 * Base type for a translation model setup: it holds an engine type and several string-valued model
 * settings that subclasses fill through protected setters, and each subclass must turn them into a
 * command-line-style argument array through ToArgs, given a dictionary of new parameter values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Common.Collections;
using Common.Text;

namespace Common.MT
{
    public abstract class AModel
    {
        protected List<Tuple<string, string>> m_input_lines;
        public enum EngineType { treelet, phrasal, hiero };
        /// <summary>
        /// Whitespace characters shared as a static split set.
        /// </summary>
        public static char[] space = { ' ', '\t', '\r', '\n' };

        public EngineType Engine { get; protected set; }
        public String TCM { get; protected set; }

        public string Map1 { get; protected set; }

        public string Map2 { get; protected set; }

        public string MMPhrase { get; protected set; }

        public List<string> LMs { get; protected set; }

        public List<string> OtherModels { get; protected set; }

        public string SyntaxLM { get; protected set; }

        protected AModel()
        { }

        public abstract string[] ToArgs(Dictionary<string, string> new_param);
    }
}
