using System;
using System.Linq;
using Common.Text;

namespace Common.Text {
    /// <summary>
    /// Vocab in which a WID is the number itself. It is always locked and reserves only the two
    /// special tokens.
    /// </summary>
    public class NumberVocab : IVocab {
        public NumberVocab() { }

        public void Clear()
        { }

        /// <summary>
        /// Checks to see if a WID is a factoid WID
        /// </summary>
        public bool IsFactoid(int WID) {
            return false;
        }

        public void AddFactoids() { }

        /// <summary>
        /// Gets or sets the Unknown WID
        /// </summary>
        public int Unk {
            get { return 0; }
            // Unk is fixed at 0 and cannot be reassigned.
            set { throw new Exception("can't set unk here"); }
        }

        /// <summary>
        /// Returns the WID of the string s.
        /// </summary>
        public int Lookup(string s) {
            // Reserved tokens: "<UNK>" is 0 and "<s>" is 1.
            switch (s) {
                case "<UNK>":
                    return 0;
                case "<s>":
                    return 1;
                default:
                    break;
            }

            // Any other string must parse as an int, so "42" gives 42. Null, non-numeric or
            // out-of-range text throws.
            return int.Parse(s);
        }

        /// <summary>
        /// checks to see if a string is in the vocab
        /// </summary>
        public bool IsInVocab(string s) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Encodes a string into a WID.
        /// </summary>
        public int Encode(string s) {
            return Lookup(s);
        }

        public void Lock()
        { }

        public void Unlock() {
            throw new Exception("This vocab cannot be unlocked.");
        }

        /// <summary>
        /// Report whether vocab is locked
        /// </summary>
        public bool Locked { get { return true; } }

        /// <summary>
        /// Returns string associated with vocab id i.
        /// </summary>
        public string this[int i] {
            get {
                // The reverse mapping is plain digits, so 0 yields "0", not "<UNK>".
                return i.ToString();
            }
        }

        /// <summary>
        /// Returns the WID of the string s.
        /// </summary>
        public int this[string s] { get { return Lookup(s); } }

        /// <summary>
        /// Returns number of entries in the vocab
        /// </summary>

        public int VocabSize {
            get {
                // Counts only the two reserved tokens, even though Lookup accepts any integer.
                return 2;
            }
        }
    }
}
