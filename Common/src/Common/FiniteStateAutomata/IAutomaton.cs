using System;
using System.IO;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Finite state automaton.
    /// </summary>
    public interface IAutomaton
    {
        /// <summary>
        /// An alphabet active on transitions' inputs.
        /// </summary>
        IAlphabet InputAlphabet { get; }

        /// <summary>
        /// An alphabet active on transition's outputs.
        /// </summary>
        IAlphabet OutputAlphabet { get; }

        /// <summary>
        /// Returns the identification of an initial state.
        /// </summary>
        StateId InitialState { get; }

        /// <summary>
        /// Returns a state with the specified identification.
        /// </summary>
        /// <param name='sid'>
        /// Identifier of state that should be returned.
        /// </param>
        /// <returns>State with specified id.</returns>
        IState GetState(StateId sid);
    }

    /// <summary>
    /// Identifier of an automaton state.
    /// </summary>
    public struct StateId
    {
        /// <summary>
        /// Identifying integer.
        /// </summary>
        public int ID;

        /// <summary>
        /// Creates a new StateId with specified state identifier.
        /// </summary>
        public StateId(int id)
        {
            // default(StateId) also has ID 0, so an unset StateId refers to the state with id 0.
            ID = id;
        }

        /// <summary>
        /// Returns string description of this state id.
        /// </summary>
        public override string ToString()
        {
            // For example, id 3 prints "[3]".
            return string.Format("[{0}]", ID);
        }
    }

    /// <summary>
    /// An identifier of an input or output label.
    /// </summary>
    public struct LabelId
    {
        /// <summary>
        /// An identifying integer.
        /// </summary>
        public int ID;

        /// <summary>
        /// Creates new label identifier with values specified.
        /// </summary>
        public LabelId(int id)
        {
            ID = id;
        }

        /// <summary>
        /// ID of epsilon symbol.
        /// </summary>
        public static LabelId Epsilon
        {
            // The special labels use negative IDs: Epsilon -1, Other -2, DifferentOther -3. Any
            // ordinary label with one of these IDs would compare equal to the special label.
            get { return new LabelId(-1); }
        }

        /// <summary>
        /// ID of 'other' symbol.
        /// </summary>
        public static LabelId Other
        {
            get { return new LabelId(-2); }
        }

        /// <summary>
        /// ID of different 'other' symbol.
        /// </summary>
        public static LabelId DifferentOther
        {
            get { return new LabelId(-3); }
        }


        /// <summary>
        /// Comparator.
        /// </summary>
        public static bool operator ==(LabelId l1, LabelId l2)
        {
            // Equality compares only the ID, so labels from different alphabets that share an ID
            // are equal.
            return l1.ID == l2.ID;
        }

        /// <summary>
        /// Comparator.
        /// </summary>
        public static bool operator !=(LabelId l1, LabelId l2)
        {
            return l1.ID != l2.ID;
        }

        /// <summary>
        /// Tests if the object is equal to this one.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Any object that is not a boxed LabelId, including null, is never equal.
            if (!(obj is LabelId))
            {
                return false;
            }
            else
            {
                return this == (LabelId)obj;
            }
        }

        /// <summary>
        /// Returns hash code for this LabelId.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash is the ID itself, which keeps it consistent with ==. For example, Other
            // hashes to -2.
            return ID;
        }

        /// <summary>
        /// Prints this transition label id.
        /// </summary>
        public override string ToString()
        {
            // For example, Other prints "<-2>".
            return string.Format("<{0}>", ID);
        }

        /// <summary>
        /// Prints this transition label id using a more folded notation.
        /// </summary>
        /// <param name="a">Alphabet which transition label belongs to.</param>		
        public string ToString(IAlphabet a)
        {
            // The symbol text comes from the given alphabet, so the alphabet must be the one this
            // label was issued by.
            return string.Format("<{0}>", a.GetSymbol(this));
        }
    }

    /// <summary>
    /// Weight on a transition.
    /// </summary>
    public struct Weight
    {
        /// <summary>
        /// Floating-point weight on an automaton transition.
        /// </summary>
        public float Value;

        /// <summary>
        /// Creates new transition weight with a specified value.
        /// </summary>
        /// <param name="value">Value to initialize this transition weight to.</param>
        public Weight(float value)
        {
            Value = value;
        }

        /// <summary>
        /// Converts this weight to simple string.
        /// </summary>
        public override string ToString()
        {
            // float.ToString() uses the current culture, so the decimal separator can differ
            // between machines.
            return Value.ToString();
        }
    }

    /// <summary>
    /// Representation of a transducer transition (arc).
    /// </summary>
    public struct Arc
    {
        /// <summary>
        /// ID of target state of this arc.
        /// </summary>
        public StateId Target;

        /// <summary>
        /// Weight of this transition.
        /// </summary>
        public Weight Weight;

        /// <summary>
        /// ID of input label of this transition.
        /// </summary>
        public LabelId Input;

        /// <summary>
        /// ID of output label of this transition.
        /// </summary>
        public LabelId Output;

        /// <summary>
        /// Basic transducer arc -> string representation function.
        /// </summary>
        public override string ToString()
        {
            // For example, the CopyTransducer loop prints "--<-2>/<-2>-->[0] w=0".
            return string.Format("--{0}/{1}-->{2} w={3}", Input, Output, Target, Weight);
        }
    }

    /// <summary>
    /// Exception thrown when symbol requested from alphabet isn't there.
    /// </summary>
    public class UnknownSymbolException : Exception
    {
        /// <summary>
        /// Parameterless constructor for generic exception.
        /// </summary>
        public UnknownSymbolException()
        {
        }

        /// <summary>
        /// Constructor taking message.
        /// </summary>
        /// <param name="message">Message.</param>
        public UnknownSymbolException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when identifier requested from alphabet isn't there.
    /// </summary>
    public class UnknownLabelIdException : Exception
    {
        /// <summary>
        /// Parameterless constructor.
        /// </summary>
        public UnknownLabelIdException()
        {
        }

        /// <summary>
        /// Constructor with messaging.
        /// </summary>
        /// <param name="message">Message.</param>
        public UnknownLabelIdException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Exception denoting that parsed XML file doesn't have format of auto/fst file.
    /// </summary>
    public class InvalidTransducerFileFormatException : IOException
    {
        /// <summary>
        /// Parameterless constructor.
        /// </summary>
        public InvalidTransducerFileFormatException()
        {
        }
    }
}
