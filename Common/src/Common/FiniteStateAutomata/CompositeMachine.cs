using System.Collections.Generic;
using System.Linq;

using Common.Collections;


namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// This class is used to combine several IAutomaton 'core' machines.
    /// </summary>
    public class CompositeMachine : IAutomaton
    {
        private IAlphabet _inputAlpha;
        private IAlphabet _outputAlpha;

        private StateId _initState;

        /// <summary>
        /// Extra arcs of wrapped states, keyed by composite id. Wrappers are rebuilt on each
        /// GetState, so their arcs cannot live on the state.
        /// </summary>
        private Common.Collections.AutoInitDict<int, List<Arc>> _extraTransitions =
            new AutoInitDict<int, List<Arc>>(delegate(int id) { return new List<Arc>(); });
        /// <summary>
        /// Arcs added to every final state of a sub-machine, keyed by machine id.
        /// </summary>
        private Common.Collections.AutoInitDict<int, List<Arc>> _extraFinalTransitions =
            new AutoInitDict<int, List<Arc>>(delegate(int id) { return new List<Arc>(); });

        private List<Pair<IAutomaton, bool>> _subMachines = new List<Pair<IAutomaton, bool>>();
        /// <summary>
        /// Own and wrapped states share one id space, and an id is always its index in this list.
        /// </summary>
        private List<object> _states = new List<object>(); // ArrayState or PairClass<int,StateId>
        /// <summary>
        /// (machine id, sub-machine state id) to composite id, so a wrapped state gets only one id
        /// however often it is reached.
        /// </summary>
        private Dictionary<Pair<int, int>, int> _machineStateCache = new Dictionary<Pair<int, int>, int>();


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="input">Alphabet of the resulting machine's input</param>
        /// <param name="output">Alphabet of the resulting machine's output</param>
        public CompositeMachine(IAlphabet input, IAlphabet output)
        {
            _inputAlpha = input;
            _outputAlpha = output;
        }

        /// <summary>
        /// Adds a new state into this machine.
        /// </summary>
        /// <param name="final">Specifies, whether this state should be final.</param>
        /// <param name="finalWeight">Supplies weight for case, when the state is final.</param>
        /// <returns>Id of the new state.</returns>
        public StateId AddState(bool final, Weight finalWeight)
        {
            // Ids come from the shared count, so own and wrapped states interleave in creation
            // order.
            int id = _states.Count;

            StateId sid = new StateId(id);
            ArrayState state = new ArrayState(sid);
            state._final = final;
            state._weight = finalWeight;

            _states.Add(state);

            return sid;
        }

        /// <summary>
        /// Adds value of other machine into this composite.
        /// </summary>
        /// <param name="machine">Machine to be added.</param>
        /// <param name="finalStatesRemainFinal">Controls, whether final states of passed machine will remain final in this composite.</param>
        /// <returns>An integer, to identify the other machine in calls to GetStateId and AddFinalArcs.</returns>
        public int AddMachine(IAutomaton machine, bool finalStatesRemainFinal)
        {
            // The stored flag is what StateWrapper.Final later reads.
            _subMachines.Add(new Pair<IAutomaton, bool>(new MapInputOutputAutomaton(machine, _inputAlpha, _outputAlpha), finalStatesRemainFinal));
            return _subMachines.Count - 1;
        }

        /// <summary>
        /// Returns id of 'composite' state that corresponds to the state sid of added automaton.
        /// </summary>
        /// <param name="machineId">Id of machine, as returned by AddMachine.</param>
        /// <param name="sid">State in the added automaton.</param>
        /// <returns>Id of corresponding state in the composite.</returns>
        public StateId GetStateId(int machineId, StateId sid)
        {
            Pair<int, int> key = new Pair<int, int>(machineId, sid.ID);
            int id;
            if (!_machineStateCache.TryGetValue(key, out id))
            {
                // Ids are assigned on first request, so enumerating wrapped arcs can grow _states
                // while the machine is traversed.
                id = _states.Count;
                _machineStateCache[key] = id;
                _states.Add(new Pair<int, StateId>(machineId, sid));
            }
            return new StateId(id);
        }


        /// <summary>
        /// Sets an initial state of the composite.
        /// </summary>
        public void SetInitialState(StateId sid)
        {
            _initState = sid;
        }

        /// <summary>
        /// Adds a transition to the composite.
        /// </summary>
        public void AddArc(StateId from, LabelId input, LabelId output, Weight w, StateId to)
        {
            Arc arc = new Arc();
            arc.Input = input;
            arc.Output = output;
            arc.Weight = w;
            arc.Target = to;

            // from must be an id already given out by AddState or GetStateId, or the index throws.
            object obj = _states[from.ID];
            if (obj is ArrayState)
            {
                (obj as ArrayState)._arcs.Add(arc);
            }
            else
            {
                _extraTransitions[from.ID].Add(arc);
            }
        }

        /// <summary>
        /// Adds transition, that is processed when a final state of added machine is reached.
        /// </summary>
        public void AddFinalArcs(int machineId, LabelId input, LabelId output, Weight w, StateId sid)
        {
            Arc a = new Arc();
            a.Input = input;
            a.Output = output;
            a.Weight = w;
            a.Target = sid;
            // Applies to every final state of the sub-machine, even when its final states do not
            // remain final.
            _extraFinalTransitions[machineId].Add(a);
        }

        #region IAutomaton implementation

        public IAlphabet InputAlphabet
        {
            get
            {
                return _inputAlpha;
            }
        }

        public IAlphabet OutputAlphabet
        {
            get
            {
                return _outputAlpha;
            }
        }

        public StateId InitialState
        {
            get
            {
                return _initState;
            }
        }

        public IState GetState(StateId sid)
        {
            object obj = _states[sid.ID];
            if (obj is ArrayState)
            {
                return obj as ArrayState;
            }
            else
            {
                Pair<int, StateId> tmp = (Pair<int, StateId>)obj;
                StateWrapper result = new StateWrapper();
                result._parent = this;
                result._machineid = tmp.First;
                result._machine = _subMachines[tmp.First].First;
                result._remainFinal = _subMachines[tmp.First].Second;
                result._sid = sid;
                result._origState = _subMachines[tmp.First].First.GetState(tmp.Second);
                result._addedArcs = _extraTransitions[sid.ID];
                result._finalArcs = _extraFinalTransitions[tmp.First];

                return result;
            }
        }

        #endregion

        /// <summary>
        /// Wraps a state from added machine to a state for this composite.
        /// </summary>
        class StateWrapper : IState
        {
            internal CompositeMachine _parent;
            internal IAutomaton _machine;
            internal StateId _sid;
            internal IState _origState;
            internal int _machineid;

            internal List<Arc> _addedArcs;
            internal List<Arc> _finalArcs;

            internal bool _remainFinal;

            #region IState implementation

            public StateId Id
            {
                get
                {
                    return _sid;
                }
            }

            public IEnumerable<Common.FiniteStateAutomata.Arc> Arcs
            {
                get
                {
                    // Lazy: each enumeration re-encodes the labels between the sub-machine's and
                    // the composite's alphabets and maps targets through GetStateId.
                    IEnumerable<Common.FiniteStateAutomata.Arc> result = _origState
                        .Arcs.Select(delegate(Arc a)
                        {
                            return new Arc
                            {
                                Input = Operations.Reencode
                                    (_parent.InputAlphabet, a.Input, _machine.InputAlphabet),
                                Output = Operations.Reencode
                                    (_parent.OutputAlphabet, a.Output, _machine.OutputAlphabet),
                                Weight = a.Weight,
                                Target = _parent.GetStateId(_machineid, a.Target)
                            };
                        });
                    if (_addedArcs != null)
                    {
                        result = result.Concat(_addedArcs);
                    }
                    // This uses the sub-machine's own finality, not Final below, so the arcs
                    // appear even when the state is not final in the composite.
                    if (_origState.Final && _finalArcs != null)
                    {
                        result = result.Concat(_finalArcs);
                    }

                    return result;
                }
            }

            public bool Final
            {
                get
                {
                    return (_remainFinal && _origState.Final);
                }
            }

            public Common.FiniteStateAutomata.Weight FinalWeight
            {
                get
                {
                    // Returned even when Final is false; it matters only when Final is true.
                    return _origState.FinalWeight;
                }
            }

            #endregion
        }
    }
}
