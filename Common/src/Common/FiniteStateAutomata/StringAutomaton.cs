using System;
using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// A transducer of a single path that reads one string and writes another, a character
    /// on each arc; the shorter string is padded with epsilons at its end.
    /// Both tapes share one alphabet of single characters.
    /// </summary>
    public class StringAutomaton : IAutomaton
    {
        private SimpleAlphabet m_alphabet;
        private List<ArrayState> m_states;

        /// <summary>
        /// Creates the transducer of input to output.
        /// </summary>
        public StringAutomaton(string input, string output)
        {
            m_alphabet = new SimpleAlphabet();
            m_states = new List<ArrayState>();

            // Example: "ab" to "xyz" gives length 3 and states 0..3; arc 0 is a:x, arc 1 is b:y,
            // arc 2 is epsilon:z.
            int length = Math.Max(input.Length, output.Length);
            for (int i = 0; i <= length; i++)
            {
                m_states.Add(new ArrayState(new StateId(i)));
            }
            for (int i = 0; i < length; i++)
            {
                // Both tapes encode into m_alphabet, so a character gets the same label on input
                // and output.
                m_states[i]._arcs.Add(new Arc()
                {
                    Input = i < input.Length ? m_alphabet.Encode(input[i].ToString()) : LabelId.Epsilon,
                    Output = i < output.Length ? m_alphabet.Encode(output[i].ToString()) : LabelId.Epsilon,
                    Weight = new Weight(0.0f),
                    Target = new StateId(i + 1)
                });
            }
            // Only the last state is final; two empty strings give a single final state that
            // accepts the empty string.
            m_states[length]._final = true;
        }

        #region IAutomaton Members

        public IAlphabet InputAlphabet
        {
            get { return m_alphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return m_alphabet; }
        }

        public StateId InitialState
        {
            get { return new StateId(0); }
        }

        public IState GetState(StateId sid)
        {
            // IDs outside 0..length throw from the list indexer.
            return m_states[sid.ID];
        }

        #endregion
    }
}
