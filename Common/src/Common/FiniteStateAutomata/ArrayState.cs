/*
 * Holds one automaton state in public fields that IState exposes read-only; the internal
 * constructor starts it non-final, with no arcs and a final weight of 0.0.
 */
using System;
using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    public class ArrayState : IState
    {
        internal ArrayState(StateId id)
        {
            _id = id;
            _arcs = new List<Arc>();
            _final = false;
            _weight = new Weight(0.0f);
        }

        #region IState Members

        public StateId Id
        {
            get { return _id; }
        }

        public IEnumerable<Arc> Arcs
        {
            get { return _arcs; }
        }

        public bool Final
        {
            get { return _final; }
        }

        public Weight FinalWeight
        {
            get { return _weight; }
        }

        #endregion

        /// <summary>
        /// The properties hand back these fields directly, so later edits to them show through at
        /// once.
        /// </summary>
        public StateId _id;
        public List<Arc> _arcs;
        public Boolean _final;
        public Weight _weight;

    }
}
