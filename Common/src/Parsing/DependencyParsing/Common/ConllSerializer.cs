/*
 * Reads and writes dependency-annotated sentences as tab-separated lines, one token per line, with
 * a blank line after each sentence. SentencesFromConllStream calls SentenceFromConllLines again
 * and again on one shared enumerator, so each call starts where the previous one stopped. Reading
 * stops once a call returns a null sentence. Parent and label arrays hold a placeholder in slot 0
 * for the root, so slot i belongs to the i-th token read, which the Sentence stores at index i -
 * 1. ConllLinesFromSentence reverses this mapping when writing.
 */
using System;
using System.Collections.Generic;

namespace Common.DependencyParsing
{
    public static class ConllSerializer
    {
        /// <summary>
        /// Column order of a line; COUNT is the number of columns and sizes the output array.
        /// </summary>
        public enum Fields
        {
            ID,
            Form,
            Lemma,
            CoarsePosTag,
            PosTag,
            Feats,
            Head,
            DepRel,
            PHead,
            PDepRel,
            COUNT,
        }

        public static IEnumerable<Tuple<Sentence, int[], string[]>> SentencesFromConllStream(
            IEnumerable<string> e)
        {
            var en = e.GetEnumerator();
            Tuple<Sentence, int[], string[]> ret;
            // Item1 is null only when the enumerator ran out before any token line was read, which
            // ends the sequence.
            while ((ret = SentenceFromConllLines(en)).Item1 != null)
                yield return ret;
        }

        public static Tuple<Sentence, int[], string[]> SentenceFromConllLines(
            IEnumerator<string> e)
        {
            Sentence s = null;
            List<int> parents = null;
            List<string> labels = null;
            while (e.MoveNext())
            {
                var l = e.Current;
                // Blank lines before the first token are skipped, and a blank line after tokens
                // ends the sentence without being kept.
                if (string.IsNullOrEmpty(l))
                {
                    if (s == null)
                        continue;
                    break;
                }

                if (s == null)
                {
                    s = new Sentence();
                    // Slot 0 holds head -1 and label "x" as the root entry, so parents and labels
                    // are always one longer than the sentence.
                    parents = new List<int> { -1 };
                    labels = new List<string> { "x" };
                }

                var t = TokenFromConllLine(l);
                s.Add(t.Item1);
                parents.Add(t.Item2);
                labels.Add(t.Item3);
            }
            // When no token line was read, all three items come back null.
            return Tuple.Create(s,
                parents == null ? null : parents.ToArray(),
                labels == null ? null : labels.ToArray());
        }

        public static Tuple<Sentence.Token, int, string> TokenFromConllLine(string line)
        {
            // Only the ID, Form, Lemma, PosTag, Head and DepRel columns are used. A line with
            // fewer than eight columns, or a non-integer ID or head, throws.
            var tok = line.Split('\t');
            return Tuple.Create(new Sentence.Token
            {
                Index = int.Parse(tok[(int)Fields.ID]),
                Word = tok[(int)Fields.Form],
                Lemma = tok[(int)Fields.Lemma],
                PartOfSpeech = tok[(int)Fields.PosTag]
            },
                int.Parse(tok[(int)Fields.Head]),
                tok[(int)Fields.DepRel]);
        }

        public static IEnumerable<string> ConllLinesFromSentence(Sentence s, int[] parents,
            string[] labels = null)
        {
            // Starts at 1 to skip the root slot, so parents.Length - 1 lines are written before
            // the closing blank line.
            for (int i = 1; i < parents.Length; i++)
            {
                yield return ConllLineFromToken(s[i - 1], parents[i],
                    labels != null ? labels[i] : null);
            }
            yield return "";
        }

        public static string ConllLineFromToken(Sentence.Token token, int parent, string label=null)
        {
            // Columns that are not set stay "_"; Lemma is among them even though the reader parses
            // it.
            var fields = new string[(int)Fields.COUNT];
            for (int i = 0; i < (int)Fields.COUNT; i++) fields[i] = "_";
            fields[(int)Fields.ID] = token.Index.ToString();
            fields[(int)Fields.Form] = token.Word;
            fields[(int)Fields.PosTag] = token.PartOfSpeech;
            fields[(int)Fields.Head] = parent.ToString();
            if (label != null)
                fields[(int)Fields.DepRel] = label;
            return string.Join("\t", fields);
        }
    }
}
