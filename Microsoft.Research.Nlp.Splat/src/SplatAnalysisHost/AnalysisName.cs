using System;
using System.Linq;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Names an analysis from the general to the particular: its kind ("Tokens"), then the
    /// scheme it follows ("PennTreebank3"), then the implementation ("regexes").
    /// A request may leave the later parts out.
    /// </summary>
    public class AnalysisName : IComparable<AnalysisName>
    {
        private readonly string[] m_parts;

        public AnalysisName(params string[] parts)
        {
            m_parts = parts;
        }

        /// <summary>
        /// True when this name answers a request for n: n's parts are the first parts of this name.
        /// </summary>
        public bool IsInstantiationOf(AnalysisName n)
        {
            // A request with more parts than this name never matches. A request with no parts
            // matches every name.
            if (n.m_parts.Length > m_parts.Length) return false;
            for (int i = 0; i < n.m_parts.Length; i++)
            {
                // The comparison is ordinal and case-sensitive, so "tokens" does not match
                // "Tokens".
                if (!string.Equals(m_parts[i], n.m_parts[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        public int CompareTo(AnalysisName other)
        {
            for (int i = 0; i < m_parts.Length && i < other.m_parts.Length; i++)
            {
                int c = string.CompareOrdinal(m_parts[i], other.m_parts[i]);
                if (c != 0) return c;
            }
            // A name sorts before its own extensions, e.g. "Tokens" < "Tokens/PennTreebank3" <
            // "Tokens/PennTreebank3/regexes".
            return m_parts.Length.CompareTo(other.m_parts.Length);
        }

        public override string ToString()
        {
            // Example: "Tokens/PennTreebank3".
            return string.Join("/", m_parts);
        }
    }
}
