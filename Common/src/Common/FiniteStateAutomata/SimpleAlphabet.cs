/*
 * Gives symbols dense integer label ids in first-seen order. Encode adds unknown symbols, Lookup
 * only finds existing ones, and GetSymbol maps an id back through the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.FiniteStateAutomata
{
    public class SimpleAlphabet : IAlphabet
    {
        private Dictionary<string, LabelId> m_dict = new Dictionary<string, LabelId>();
        private List<string> m_list = new List<string>();

        public IEnumerable<LabelId> Labels { get { return m_dict.Values; } }

        #region IAlphabet Members

        public string GetSymbol(LabelId lid)
        {
            // The epsilon id is answered before the bounds check, so it needs no entry in the
            // list.
            if (lid.ID == LabelId.Epsilon.ID) return "eps";

            int id = lid.ID;
            if (id < 0 || id >= m_list.Count)
            {
                throw new UnknownLabelIdException(id.ToString() + " out of bounds (" + m_list.Count.ToString() + ")");
            }
            return m_list[id];
        }

        public LabelId Encode(string symbol)
        {
            LabelId lid;
            if (m_dict.TryGetValue(symbol, out lid))
                return lid;
            // Ids come from the list size, so the first three new symbols get 0, 1 and 2, and the
            // list index stays equal to the id.
            lid.ID = m_list.Count;

            m_list.Add(symbol);
            m_dict[symbol] = lid;
            return lid;
        }

        public LabelId Lookup(string symbol)
        {
            LabelId lid;
            if (m_dict.TryGetValue(symbol, out lid)) return lid;
            throw new UnknownSymbolException();
        }

        #endregion
    }
}
