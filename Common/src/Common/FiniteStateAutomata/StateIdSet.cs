using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Common.Utils;


namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Represents an (ordered) set of state ids
    /// </summary>
	public class StateIdSet
	{
        /// <summary>
        /// Always sorted ascending by ID. Find, Equals and GetHashCode all depend on this order.
        /// </summary>
        private List<StateId> m_list;

        /// <summary>
        /// Create an empty state id set
        /// </summary>
        public StateIdSet()
        {
            m_list = new List<StateId>();
        }

        /// <summary>
        /// Create a state id set with a certain state id
        /// </summary>
        public StateIdSet(StateId sid)
        {
            m_list = new List<StateId>();
            m_list.Add(sid);
        }

        /// <summary>
        /// Create a state id set with a collection of state ids
        /// the collection will be sorted.
        /// </summary>
        /// <param name="sids"></param>
        public StateIdSet(IEnumerable<StateId> sids)
        {
            // Distinct keeps first occurrences in sequence, so the sort survives. Duplicates are
            // removed as StateId's own equality sees them.
            m_list = new List<StateId>(sids.OrderBy(sid => sid.ID).Distinct());
        }

        /// <summary>
        /// Add a new state id to the set
        /// </summary>
        /// <param name="sid"></param>
        public void Add(StateId sid)
        {
            bool found;
            // When the ID is absent, Find returns the insertion point, so Insert keeps the order.
            // For example, adding 5 to {1, 4, 9} inserts at index 2. Adding an ID already present
            // does nothing.
            int index = Find(sid, out found);
            if (found) return;
            m_list.Insert(index, sid);
        }

        /// <summary>
        /// Retrieve the number of state ids stored
        /// </summary>
        public int Count { get { return m_list.Count; } }

        /// <summary>
        /// return true iff this set contains a certain state id
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public bool Contains(StateId sid)
        {
            bool found;
            Find(sid, out found);
            return found;
        }

        /// <summary>
        /// Finds the index of a certain state id 
        /// The return value points to where it would have been in the index
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        protected int Find(StateId sid, out bool found)
        {
            int first = 0, last = m_list.Count;
            while (first < last)
            {
                int mid = first + (last-first)/2;
                StateId mide = m_list[mid];

                // A negative value means sid sorts before mid, so the upper half is discarded.
                int sign = sid.ID - mide.ID;
                if (sign == 0) 
                {
                    found = true;
                    return mid;
                }

                if (sign < 0) 
                    last = mid;
                else 
                    first = mid + 1;
            }
            found = false; //first = last & list[first] < key
            return first;
        }

        /// <summary>
        /// Retrieve all states as an enumerable
        /// </summary>
        public IEnumerable<StateId> States
        {
            get { return m_list; }
        }

        /// <summary>
        /// Folds the IDs in sorted order, so equal sets hash equally. For example, {2, 5} gives
        /// (0*37+2)*37+5 = 79. Overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            // http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode
            // note that the current stateIdSet is sorted.
            return m_list.Aggregate(0, (int hash, StateId sid) => hash * 37 + sid.ID);
        }

        /// <summary>
        /// Check if two state sets are equal by verifying if all stateids are equal
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Also returns false for null.
            if (!(obj is StateIdSet))
                return false;
            StateIdSet other = (StateIdSet)obj;
            if (Count != other.Count) return false;
            // A pairwise comparison by ID is enough because both lists are sorted.
            for (int i = 0; i < this.Count; i++)
            {
                if (m_list[i].ID != other.m_list[i].ID)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Pretty print
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "{" + m_list.Select(sid=> sid.ID.ToString()).Join(", ") + "}";
        }
	}
}
