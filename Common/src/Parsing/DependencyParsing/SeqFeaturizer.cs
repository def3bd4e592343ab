/*
 * Produces hashed features for one arc of a dependency tree, paired with the label being
 * considered for it. GenerateFeatures takes the label at pos from the output view and the head
 * from input, which is the parse. It combines these with PreppedSentence values and hands each
 * feature id to a consumer such as DotProductConsumer, which sums the matching weights. Each id is
 * a linear mix of label, template and up to three values, with fixed multipliers, masked to the
 * low bits. Positions at or below 0, or past the last token, emit only a ROOT or LAST feature.
 */
using System;
using System.Linq;

namespace Common.DependencyParsing.DependencyLabeling
{
    public class DepLabelFeatures : ISequenceFeaturizer<PreppedSentence, int, int>
    {
        /// <summary>
        /// Each template's ordinal enters every id it produces, so inserting or reordering values
        /// changes the ids and makes stored weights meaningless.
        /// </summary>
        public enum T
        {
            ROOT, LAST,
            HeadWord, HeadPre2, HeadPre3, HeadSuf2, HeadSuf3, HeadPOS,
            ModWord, ModPre2, ModPre3, ModSuf2, ModSuf3, ModPOS,
            HeadModSharePre2, HeadModSharePre3, HeadModShareSuf2, HeadModShareSuf3,
            AttLeft, AttRight,
            FirstWord, LastWord,
            LeftWord, LeftPre2, LeftPre3, LeftSuf2, LeftSuf3, LeftPOS,
            RightWord, RightPre2, RightPre3, RightSuf2, RightSuf3, RightPOS,
            SibSharePos,
            BetweenPOS, BetweenDifferentHead, BetweenNonProj,
            ModModCount, FirstMod, LastMod, LeftClosestMod, RightClosestMod,
            HeadModWord,
            HeadModPre2, HeadModPre3, HeadModSuf2, HeadModSuf3, HeadModPOS,
        }

        /// <summary>
        /// Fixed multipliers for mixing the parts of an id. Int arithmetic wraps in the default
        /// unchecked context, and changing any multiplier changes every id.
        /// </summary>
        const int P1 = 6079;
        const int P2 = 36954241;
        const int P3 = 1306531647;
        const int P4 = 1011351809;
        const int P5 = 1909446335;
        const int P6 = -1772330623;

        private int _bits,
            _contextWidth,
            _mask;
        public DepLabelFeatures(int bits, int contextWidth)
        {
            _bits = bits;
            // Example: bits 18 gives mask 0x3FFFF, so ids range over 0 to 262143. Different
            // combinations can collide after masking and then share a weight.
            _mask = (1 << bits) - 1;
            _contextWidth = contextWidth;
        }

        public int Bits { get { return _bits; } }
        public int ContextWidth { get { return _contextWidth; } }

        public int Fid(int label, T template) { return _mask & (P1 * label + P2 * (int)template); }
        public int Fid(int label, T template, int a) { return _mask & (P1 * label + P2 * (int)template + P3 * a); }
        public int Fid(int label, T template, int a, int b) { return _mask & (P1 * label + P2 * (int)template + P3 * a + P4 * b); }
        public int Fid(int label, T template, int a, int b, int c) { return _mask & (P1 * label + P2 * (int)template + P3 * a + P4 * b + P5 * c); }

        public void GenerateFeatures(PreppedSentence sent,
            int[] input,
            IOutputView<int> output,
            int pos,
            IFeatureConsumer ifc)
        {
            // With ArrayOutputView, a position outside the array reads as label 0.
            var lab = output[pos];
            if (pos <= 0)
            {
                ifc.AddBinaryFeature(Fid(lab, T.ROOT));
                return;
            }
            if (pos >= input.Length)
            {
                ifc.AddBinaryFeature(Fid(lab, T.LAST));
                return;
            }

            // par must be a valid position; a head of -1 here would index the arrays out of range.
            var par = input[pos];

            #region language independent features

            #region head/mod word features
            ifc.AddBinaryFeature(Fid(lab, T.HeadWord, sent.Word[par]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadPre2, sent.Pre2[par]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadPre3, sent.Pre3[par]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadSuf2, sent.Suf2[par]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadSuf3, sent.Suf3[par]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadPOS, sent.POS[par]));
            ifc.AddBinaryFeature(Fid(lab, T.ModWord, sent.Word[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.ModPre2, sent.Pre2[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.ModPre3, sent.Pre3[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.ModSuf2, sent.Suf2[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.ModSuf3, sent.Suf3[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.ModPOS, sent.POS[pos]));
            #endregion

            #region word pair features
            ifc.AddBinaryFeature(Fid(lab, T.HeadModPre2, sent.Pre2[par],
                                                        sent.Pre2[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadModPre3, sent.Pre3[par],
                                                        sent.Pre3[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadModSuf2, sent.Suf2[par],
                                                        sent.Suf2[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadModSuf3, sent.Suf3[par],
                                                        sent.Suf3[pos]));
            ifc.AddBinaryFeature(Fid(lab, T.HeadModPOS, sent.POS[par],
                                                        sent.POS[pos]));
            // These fire whenever the hashes are equal, including when two different strings share
            // a hash.
            if (sent.Pre2[par] == sent.Pre2[pos])
                ifc.AddBinaryFeature(Fid(lab, T.HeadModSharePre2));
            if (sent.Pre3[par] == sent.Pre3[pos])
                ifc.AddBinaryFeature(Fid(lab, T.HeadModSharePre3));
            if (sent.Suf2[par] == sent.Suf2[pos])
                ifc.AddBinaryFeature(Fid(lab, T.HeadModShareSuf2));
            if (sent.Suf3[par] == sent.Suf3[pos])
                ifc.AddBinaryFeature(Fid(lab, T.HeadModShareSuf3));

            if (par < pos)// attaches right
                ifc.AddBinaryFeature(Fid(lab, T.AttRight));
            else//attaches left
                ifc.AddBinaryFeature(Fid(lab, T.AttLeft));
            #endregion

            #region positional features
            if (pos == 1)
                ifc.AddBinaryFeature(Fid(lab, T.FirstWord));
            // The last slot of input is the last token, because slot 0 is the root.
            if (pos == input.Length - 1)
                ifc.AddBinaryFeature(Fid(lab, T.LastWord));

            // Nearest siblings of pos under the same head, or -1 when there is none on that side.
            int
                left = sent.LeftSibling[pos],
                right = sent.RightSibling[pos];
            bool shareSiblingPOS = false;
            if (left != -1)
            {
                ifc.AddBinaryFeature(Fid(lab, T.LeftWord, sent.Word[left]));
                ifc.AddBinaryFeature(Fid(lab, T.LeftPre2, sent.Pre2[left]));
                ifc.AddBinaryFeature(Fid(lab, T.LeftPre3, sent.Pre3[left]));
                ifc.AddBinaryFeature(Fid(lab, T.LeftSuf2, sent.Suf2[left]));
                ifc.AddBinaryFeature(Fid(lab, T.LeftSuf3, sent.Suf3[left]));
                ifc.AddBinaryFeature(Fid(lab, T.LeftPOS, sent.POS[left]));
                if (sent.POS[left] == sent.POS[pos])
                    shareSiblingPOS = true;
            }
            if (right != -1)
            {
                ifc.AddBinaryFeature(Fid(lab, T.RightWord, sent.Word[right]));
                ifc.AddBinaryFeature(Fid(lab, T.RightPre2, sent.Pre2[right]));
                ifc.AddBinaryFeature(Fid(lab, T.RightPre3, sent.Pre3[right]));
                ifc.AddBinaryFeature(Fid(lab, T.RightSuf2, sent.Suf2[right]));
                ifc.AddBinaryFeature(Fid(lab, T.RightSuf3, sent.Suf3[right]));
                ifc.AddBinaryFeature(Fid(lab, T.RightPOS, sent.POS[right]));
                if (sent.POS[right] == sent.POS[pos])
                    shareSiblingPOS = true;
            }
            if (shareSiblingPOS)
                ifc.AddBinaryFeature(Fid(lab, T.SibSharePos));

            int
                minId = Math.Min(par, pos),
                maxId = Math.Max(par, pos);
            // Each word strictly between head and modifier adds its POS, adds a feature if its
            // head is not par, and adds BetweenNonProj if walking up its heads never reaches par.
            // Example: with par 1, pos 4, input[2] = 3 and input[3] = 1, the walk 2, 3, 1 reaches
            // par, so only BetweenPOS and BetweenDifferentHead fire for i = 2.
            for (int i = minId + 1; i < maxId; i++)
            {
                ifc.AddBinaryFeature(Fid(lab, T.BetweenPOS, sent.POS[i]));
                if (input[i] != par)
                    ifc.AddBinaryFeature(Fid(lab, T.BetweenDifferentHead));
                bool nonProj = false;
                // The walk ends at the root's -1, so it assumes the heads form a tree; a cycle
                // that skips par would never end.
                for (int j = i; !nonProj && j != -1; j = input[j])
                    if (j == par) nonProj = true;
                if (!nonProj)
                    ifc.AddBinaryFeature(Fid(lab, T.BetweenNonProj));
            }
            #endregion

            #region local configuration features
            // Number of dependents that pos itself has.
            ifc.AddBinaryFeature(Fid(lab, T.ModModCount, sent.ModCount[pos]));
            if (left == -1)
                ifc.AddBinaryFeature(Fid(lab, T.FirstMod));
            if (right == -1)
                ifc.AddBinaryFeature(Fid(lab, T.LastMod));
            // pos is left of its head with no sibling between it and the head, meaning the right
            // sibling is absent or lies past par.
            if (pos < par)
                if (right == -1 || right > par)
                    ifc.AddBinaryFeature(Fid(lab, T.LeftClosestMod));
            // The mirror case: pos is right of its head, and the left sibling is absent or lies
            // before par.
            if (pos > par)
                if (left == -1 || left < par)
                    ifc.AddBinaryFeature(Fid(lab, T.RightClosestMod));
            #endregion

            #endregion
        }
    }
}
