using System.Text;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// Words as sequences of character symbols for the character-level decoders: a blank is the symbol "_".
    /// </summary>
    public static class RomanjiiUtils
    {
        /// <summary>The characters of s separated by single spaces, each white space character as "_".</summary>
        public static string InsertSpacesBetweenCharacters(string s)
        {
            // Symbols are separated by single spaces with none leading or trailing, so "ab c"
            // becomes "a b _ c"; an empty string gives "".
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(char.IsWhiteSpace(c) ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>The ids of the character symbols of s in v.</summary>
        public static int[] CharacterTokenize(string s, IVocab v)
        {
            return InsertSpacesBetweenCharacters(s).TokenizeToArray(v);
        }

        /// <summary>The output of the derivation joined into a word, "_" back to a space.</summary>
        public static string RecoverStringFromCharacterDerivation(Derivation d, IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            foreach (int i in d.Output())
                sb.Append(v[i] == "_" ? " " : v[i]);
            return sb.ToString();
        }
    }
}
