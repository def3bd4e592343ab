using System;

namespace Common.Text
{
    /// <summary>
    /// A two-way map between strings and dense integer ids (WIDs).
    /// </summary>
    public interface IVocab
    {
        /// <summary>Gets or sets the id returned for strings that are not in a locked vocab.</summary>
        int Unk { get; set; }

        /// <summary>Returns the id of s, or Unk when s is not in the vocab.</summary>
        int Lookup(string s);

        /// <summary>Checks whether s is in the vocab.</summary>
        bool IsInVocab(string s);

        /// <summary>Returns the id of s, adding s when it is new and the vocab is not locked.</summary>
        int Encode(string s);

        /// <summary>Stops the vocab from growing.</summary>
        void Lock();

        /// <summary>Lets the vocab grow again.</summary>
        void Unlock();

        /// <summary>Whether the vocab is locked.</summary>
        bool Locked { get; }

        /// <summary>Removes every entry.</summary>
        void Clear();

        /// <summary>The string of id i.</summary>
        string this[int i] { get; }

        /// <summary>The id of s (encoding it).</summary>
        int this[string s] { get; }

        /// <summary>Number of entries.</summary>
        int VocabSize { get; }
    }
}
