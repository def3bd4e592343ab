using System;
using System.Collections.Generic;

namespace Common.Text
{
    /// <summary>
    /// Dictionary backed vocabulary. Ids are given out in the order strings are first encoded.
    /// The default vocab starts with the unknown, sentence begin and sentence end symbols.
    /// </summary>
    public class Vocab : IVocab
    {
        public const string UnkSymbol = "<UNK>";
        public const string BeginSymbol = "<s>";
        public const string EndSymbol = "</s>";

        private Dictionary<string, int> m_ids;
        private List<string> m_strings;
        private bool m_bLocked;
        /// <summary>
        /// -1 means no unknown id. Lookup and a locked Encode then return -1.
        /// </summary>
        private int m_iUnk = -1;

        public Vocab()
            : this(true)
        {
        }

        /// <param name="bAddSpecialSymbols">When true, the unknown, begin and end symbols are ids 0, 1, 2.</param>
        public Vocab(bool bAddSpecialSymbols)
            : this(bAddSpecialSymbols, 0)
        {
        }

        public Vocab(bool bAddSpecialSymbols, int cItems)
        {
            m_ids = new Dictionary<string, int>(cItems);
            m_strings = new List<string>(cItems);
            if (bAddSpecialSymbols)
            {
                // Ids follow the order of Encode calls, so these three calls fix ids 0, 1 and 2.
                m_iUnk = Encode(UnkSymbol);
                Encode(BeginSymbol);
                Encode(EndSymbol);
            }
        }

        /// <summary>A copy of v, locked if v is.</summary>
        public Vocab(Vocab v)
        {
            m_ids = new Dictionary<string, int>(v.m_ids);
            m_strings = new List<string>(v.m_strings);
            m_iUnk = v.m_iUnk;
            m_bLocked = v.m_bLocked;
        }

        public int Unk
        {
            get { return m_iUnk; }
            set { m_iUnk = value; }
        }

        public int Lookup(string s)
        {
            int i;
            // A null string maps to the unknown id instead of throwing.
            if (s != null && m_ids.TryGetValue(s, out i))
                return i;
            return m_iUnk;
        }

        public bool IsInVocab(string s)
        {
            return s != null && m_ids.ContainsKey(s);
        }

        public int Encode(string s)
        {
            int i;
            // Unlike Lookup, a null string throws here from the dictionary.
            if (m_ids.TryGetValue(s, out i))
                return i;
            // A locked vocab adds nothing and answers the unknown id.
            if (m_bLocked)
                return m_iUnk;
            // The new id is the next index, which keeps m_strings[id] equal to the string.
            i = m_strings.Count;
            m_strings.Add(s);
            m_ids.Add(s, i);
            return i;
        }

        public void Lock()
        {
            m_bLocked = true;
        }

        public void Unlock()
        {
            m_bLocked = false;
        }

        public bool Locked
        {
            get { return m_bLocked; }
        }

        /// <summary>
        /// Unk and the lock state are kept.
        /// </summary>
        public void Clear()
        {
            m_ids.Clear();
            m_strings.Clear();
        }

        /// <summary>Reads a vocab file in place of the entries: one string a line, its id the line's number from 0.</summary>
        public void Read(string sFile)
        {
            Clear();
            foreach (string s in System.IO.File.ReadLines(sFile))
                this[s] = m_strings.Count;
        }

        /// <summary>Writes the strings one a line in the order of their ids, as Read reads them.</summary>
        public void Write(string sFile)
        {
            // Null gaps are written as empty lines so each line's number stays its id.
            System.IO.File.WriteAllLines(sFile, m_strings.ConvertAll(s => s ?? ""));
        }

        public string this[int i]
        {
            get
            {
                if (i < 0 || i >= m_strings.Count)
                    return i == m_iUnk || m_iUnk < 0 ? UnkSymbol : m_strings[m_iUnk];
                return m_strings[i];
            }
        }

        /// <summary>The id of s (encoding it); setting it gives s that id.</summary>
        public int this[string s]
        {
            get { return Encode(s); }
            set
            {
                // Any id s had before is overwritten, and its old slot keeps s. Setting id 5 on a
                // vocab of 3 fills ids 3 and 4 with null.
                m_ids[s] = value;
                while (m_strings.Count <= value)
                    m_strings.Add(null);
                m_strings[value] = s;
            }
        }

        /// <summary>
        /// The count includes null gaps.
        /// </summary>
        public int VocabSize
        {
            get { return m_strings.Count; }
        }

        public int Count
        {
            get { return m_strings.Count; }
        }

        /// <summary>Writes the strings in the order of their ids.</summary>
        public void SaveBinary(Common.IO.SerializationBuffer sb)
        {
            // Count comes first. Nulls are written as empty strings, so they load back as ""
            // entries.
            sb.WriteInt(m_strings.Count);
            foreach (string s in m_strings)
                sb.WriteString(s ?? "");
        }

        /// <summary>Reads strings written by SaveBinary, each with the id it had.</summary>
        public void LoadBinary(Common.IO.SerializationBuffer sb)
        {
            // The vocab is not cleared first. Loaded ids overwrite existing slots.
            int c = sb.ReadInt();
            for (int i = 0; i < c; i++)
                this[sb.ReadString()] = i;
        }

        public override string ToString()
        {
            return String.Format("Vocab ({0} entries{1})", m_strings.Count, m_bLocked ? ", locked" : "");
        }
    }
}
