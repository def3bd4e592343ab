/*
 * Wraps an automaton so that, in a state that has an arc with input Other, arcs are hidden when
 * they go to the same target as that Other arc and their input equals their output re-encoded into
 * the input alphabet. The Other arc would cover such arcs. States, final flags, weights and
 * alphabets pass through unchanged. Each GetState call builds a fresh wrapper, and its arcs are
 * filtered again each time Arcs is read.
 */
using System.Collections.Generic;
using System.Linq;

using Common.FiniteStateAutomata;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Removes other arcs that are subsumed by other arcs
    /// </summary>
    public class NormalizeOtherAutomaton : IAutomaton
    {
        private IAutomaton _orig;

        private class StateWrapper : IState
        {
            internal IState _orig;
            internal IAlphabet _input;
            internal IAlphabet _output;

            #region IState Members

            public StateId Id
            {
                get { return _orig.Id; }
            }

            public IEnumerable<Arc> Arcs
            {
                get 
                {
                    if (_orig.Arcs.Any(a => a.Input.ID == LabelId.Other.ID))
                    {
                        // Only the first Other arc's target is used, so when a state has several
                        // Other arcs, the later ones do not drive the filtering.
                        StateId otherTarget = _orig.Arcs.First(a => a.Input.ID == LabelId.Other.ID).Target;
                        // Example: from arcs Other→5, a:a→5, b:c→5 and a:a→7, only a:a→5 is
                        // dropped; b:c differs from its output and a:a→7 has another target.
                        return _orig.Arcs.Where(a =>
                            a.Target.ID != otherTarget.ID ||
                            a.Input.ID == LabelId.Other.ID ||
                            !(a.Input.ID == Operations.Reencode(_input, a.Output, _output).ID));
                    }
                    else
                    {
                        return _orig.Arcs;
                    }
                }
            }

            public bool Final
            {
                get { return _orig.Final; }
            }

            public Weight FinalWeight
            {
                get { return _orig.FinalWeight; }
            }

            #endregion
        }

        #region IAutomaton Members

        public IAlphabet InputAlphabet
        {
            get { return _orig.InputAlphabet; }
        }

        public IAlphabet OutputAlphabet
        {
            get { return _orig.OutputAlphabet; }
        }

        public StateId InitialState
        {
            get { return _orig.InitialState; }
        }

        public IState GetState(StateId sid)
        {
            return new StateWrapper()
            {
                _orig = this._orig.GetState(sid),
                _input = this._orig.InputAlphabet,
                _output = this._orig.OutputAlphabet
            };
        }
        #endregion
    }
}
