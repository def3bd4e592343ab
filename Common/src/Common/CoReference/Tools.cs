namespace Common.CoReference
{
    using System.Collections.Generic;
    using Common.Parsing;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Helpers for pronoun and noun-phrase coreference: parse-tree navigation, token offsets,
    /// gender, number, animacy and person agreement, and span containment tests.
    /// </summary>
    public static class tools
    {
        /// <summary>
        /// Returns one list of lexemes per tree, in tree order. GetString indexes a single
        /// sentence's list by sentence-relative offset.
        /// </summary>
        public static List<List<string>> GetTokens(List<ParseTree> PTs)
        {
            var tokens = new List<List<string>>();
            List<string> curTokens;
            foreach(var pt in PTs)
            {
                curTokens = new List<string>();
                foreach (var term in pt.Terminals)
                    curTokens.Add(term.Lex);
                tokens.Add(curTokens);
            }
            
            return tokens;
        }

        /// <summary>
        /// Checks whether the parse tree node is a posessive pronoun or not
        /// </summary>
        /// <param name="np">Parse tree node</param>
        /// <returns>whether the <paramref name="np"/> is a posessive pronoun or not</returns>
        public static bool IsPossessive(ParseTree.Nonterminal np)
        {
            // "PRP$" marks a possessive pronoun. A final "POS" child marks a possessive NP ending
            // in the possessive marker.
            if (np.Label == "PRP$")
                return true;

            // Last() throws on a node with no children, so np must have at least one child.
            if (np.Children.Last().Label == "POS")
                return true;

            return false;
        }

        /// <summary>
        /// Check wheather the NP is a apposition:
        /// np is an apposition if the np constitute a 
        /// noun phrase followed by a comma follwed by another
        /// noun phrase
        /// </summary>
        /// <param name="np">a parse tree correspond to a noun phrase</param>
        /// <returns>Whether np is apposition or not</returns>
        public static bool IsApposition(ParseTree.Nonterminal np)
        {
            // Any child other than an NP or a comma rejects the phrase. An NP child headed by a
            // number ("CD") also rejects it, because it falls through to the comma test. It passes
            // only with exactly two counted NPs and at least one comma, so "A, B, C" fails.
            int npCount = 0;
            bool commaSeen = false;

            foreach (ParseTree.Node node in np.Children)
            {
                // a noun phrase whose head is not a number
                if (node.Label == "NP" &&
                    tools.GetHead(node).Label != "CD")
                    npCount++;

                // anything other than a noun phrase or a comma
                else if (node.Label != ",")
                    return false;
 
                // a comma
                else if (node.Label == ",")
                    commaSeen = true;
            }

            // appositions must contains two noun phrase and a comma
            if (npCount == 2 && commaSeen)
                return true;

            return false;
        }

        /// <summary>
        /// Checks if the noun phrase is subject of a sentence. 
        /// For example in "he eats chichen", "he" is in subject position.
        /// </summary>
        /// <param name="np">noun phrase</param>
        /// <param name="pt">parse tree</param>
        /// <returns>true if the npr is in subject position. false otherwise</returns>
        public static bool IsSubject(ParseTree.Nonterminal np, ParseTree pt)
        {
            // Only the immediate parent counts. An NP under a VP is not a subject, and the root,
            // which has no parent, never is.
            var parent = tools.GetParent(np, pt);
            if (parent == null)
                return false;

            if (parent.Label == "S")
                return true;

            return false;
        }

        /// <summary>
        /// Finds the parent node of a given node <paramref name="np"/> 
        /// in the parse tree <paramref name="pt"/>
        /// </summary>
        /// <param name="np">Parse tree node</param>
        /// <param name="pt">parse tree</param>
        /// <returns></returns>
        public static ParseTree.Nonterminal GetParent(ParseTree.Nonterminal np, ParseTree pt)
        {
            // Linear scan over every nonterminal on each call. Returns the first one listing np
            // among its children, or null when np is the root or not in pt.
            foreach (var node in pt.Nonterminals)
            {
                if (node.Children.Contains(np))
                    return node;
            }

            return null;
        }

        /// <summary>
        /// Finds the head of a parse tree node
        /// </summary>
        /// <param name="n">a parse tree node</param>
        /// <returns></returns>
        public static ParseTree.Terminal GetHead(ParseTree.Node n)
        {
            // The type test is exact, so a terminal is returned as-is and recursion stops there.
            if (typeof(ParseTree.Terminal) == n.GetType())
                return (ParseTree.Terminal)n;

            int offset = ((ParseTree.Nonterminal)n).HeadPosition;
            ParseTree.Node headNode = ((ParseTree.Nonterminal)n).Children[offset];
            // When the head child is the possessive marker, the child before it is taken instead,
            // so "John 's" is headed by "John".
            if (headNode.Label == "POS" && ((ParseTree.Nonterminal)n).Children.Count >= 2)
                headNode = ((ParseTree.Nonterminal)n).Children[offset - 1];

            if (typeof(ParseTree.Nonterminal) == headNode.GetType())
                return GetHead((ParseTree.Nonterminal)headNode);
            
            return (ParseTree.Terminal)headNode;
        }

        /// <summary>
        /// Gets the position of a given node in terms of token level
        /// instead of phrase level
        /// </summary>
        /// <param name="n">current parse tree node</param>
        /// <param name="PT">parse tree</param>
        /// <param name="curSentOffset">number of tokens in the previous sentences</param>
        /// <returns></returns>
        public static int GetOffset(ParseTree.Node n, ParseTree PT, int curSentOffset)
        {
            // Gives a document-level token index. Example: 12 tokens in earlier sentences and the
            // node starting at sentence token 2 gives 14. The -1 for "not found" is returned
            // without curSentOffset added.
            var firstTerm = GetFirstTerminal(n);
            var allTerms = PT.Terminals.ToList();

            for (int i = 0; i < allTerms.Count; i++)
            {
                if (allTerms[i] == firstTerm)
                    return i + curSentOffset;
            }

            return -1;
        }

        /// <summary>
        /// Finds the left most child node of a parse tree node
        /// </summary>
        /// <param name="n">Parse tree node</param>
        /// <returns>The left most child of a parse tree node</returns>
        public static ParseTree.Terminal GetFirstTerminal(ParseTree.Node n)
        {
            if (typeof(ParseTree.Terminal) == n.GetType())
                return (ParseTree.Terminal)n;

            // Follows leftmost children, so every nonterminal on that path must have at least one
            // child.
            return tools.GetFirstTerminal(((ParseTree.Nonterminal)n).Children[0]);
        }

        /// <summary>
        /// Counts the terminals under n. A terminal counts as 1.
        /// </summary>
        public static int GetLength(ParseTree.Node n)
        {
            int length = 0;

            if (typeof(ParseTree.Terminal) == n.GetType())
                return 1;

            foreach (var child in ((ParseTree.Nonterminal)n).Children)
                length += GetLength(child);


            return length;
        }

        /// <summary>
        /// Sets the gender and animaticity value for complext noun phrase.
        /// For example, when the head of the compex noun phrase is NNP, we can set
        /// the animaticity to be animate and gender based on the gender 
        /// lexicon statistics.
        /// </summary>
        /// <param name="np">Noun phrase that is potentially a complext noun phrase</param>
        /// <param name="firstNameGenderLex"></param>
        /// <param name="femLex"></param>
        /// <param name="mascLex"></param>
        /// <param name="titleLex"></param>
        public static void ProcessComplexName(
                                NP np,
                                Dictionary<string, Gender> firstNameGenderLex,
                                HashSet<string> femLex,
                                HashSet<string> mascLex,
                                HashSet<string> titleLex)
        {
            // Single-child NPs are never treated as complex names.
            if (np.node.Children.Count <= 1)
                return;

            var firstNames = new List<string>();
            var titles = new List<string>();

            string pt;
            foreach (var child in np.node.Children)
            {
                // A common noun or a conjunction anywhere aborts the whole method. Nothing has
                // been written to np yet, so np stays unchanged.
                if (child.Label == "NN" || child.Label == "NNS" || child.Label == "CC")
                    return;

                if (child.Label == "NNP")
                {
                    pt = tools.GetHead(child).Lex;
                    // Company suffixes are neither names nor titles. Title lookup uses the
                    // lowercased form, while the original casing is kept in the lists.
                    if (pt.ToLowerInvariant() != "corp." && pt.ToLowerInvariant() != "inc.")
                        if (!titleLex.Contains(pt.ToLowerInvariant()))
                            firstNames.Add(pt);
                        else
                            titles.Add(pt);
                }

                else if (child.Label == "NP" &&
                         ((ParseTree.Nonterminal)child).Children.Last().Label == "NNP")
                {
                    // Nested NPs ending in a proper noun are scanned one level down with the same
                    // rules.
                    foreach (var grandChild in ((ParseTree.Nonterminal)child).Children)
                    {
                        if (grandChild.Label == "NN" || grandChild.Label == "NNS" || grandChild.Label == "CC")
                            return;

                        if (grandChild.Label == "NNP")
                        {
                            pt = tools.GetHead(grandChild).Lex;
                            if (pt.ToLowerInvariant() != "corp." && pt.ToLowerInvariant() != "inc.")
                                if (!titleLex.Contains(pt.ToLowerInvariant()))
                                    firstNames.Add(pt);
                                else
                                    titles.Add(pt);
                        }
                    }
                }
            }

            // np.names and np.titles are assigned only when at least one name was found.
            if (firstNames.Count == 0)
                return;

            np.names = firstNames;
            np.titles = titles;

            // Titles take precedence over first names. The first matching title decides, and for a
            // single title the female lexicon is checked before the male one.
            Gender thisNP_Gdr;
            // Figure out the gender of the current_NP.
            foreach (var txt in titles)
            {
                if (femLex.Contains(txt.ToLowerInvariant()))
                {
                    np.Gdr = Gender.f;
                    np.Anim = Animate.anim;
                    return;
                }

                if (mascLex.Contains(txt.ToLowerInvariant()))
                {
                    np.Gdr = Gender.m;
                    np.Anim = Animate.anim;
                    return;
                }
            }

            foreach (var txt in firstNames)
            {
                // Lexicon keys are expected in lowercase. The first name found in the lexicon sets
                // the gender.
                if (firstNameGenderLex.TryGetValue(txt.ToLowerInvariant(), out thisNP_Gdr))
                {
                    np.Gdr = thisNP_Gdr;
                    np.Anim = Animate.anim;
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the string value of a noun phrase
        /// </summary>
        /// <param name="np">Noun phrase</param>
        /// <param name="tokens">All the tokens in the current sentence</param>
        /// <param name="curSentOffset">The number of tokens in the previous sentece</param>
        /// <returns>The string value of the noun phrase</returns>
        public static string GetString(NP np, List<string> tokens, int curSentOffset)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < np.Length; i++)
            {
                // Turns the document offset into an index within this sentence. Example: offset
                // 14, curSentOffset 12, Length 2 reads tokens[2] and tokens[3]. The NP must lie
                // within the sentence.
                int curOffset = np.offset + i - curSentOffset;
                sb.Append(tokens[curOffset]);
                sb.Append(" ");
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Sets the animacity and gender of the current position
        /// to its next mentions
        /// </summary>
        /// <param name="MentionSet">The list of potential candidate noun phrases.
        /// Where the first element of the list is the first mention of a reference.</param>
        public static void SetFeatures(List<NP> MentionSet)
        {
            // Every mention's animacy and known gender is copied onto all the others. Animacy is
            // only ever raised to anim, and a gender of none is never propagated. With conflicting
            // genders, later passes overwrite earlier ones, so the result depends on list order.
            for (int i = 0; i < MentionSet.Count; i++)
            {
                var firstNP = MentionSet[i];

                for (int j = 0; j < MentionSet.Count; j++)
                {
                    if (i == j)
                        continue;

                    var secondNP = MentionSet[j];
                    if (firstNP.Anim == Animate.anim)
                        secondNP.Anim = Animate.anim;

                    if (firstNP.Gdr == Gender.m)
                        secondNP.Gdr = Gender.m;

                    if (firstNP.Gdr == Gender.f)
                        secondNP.Gdr = Gender.f;
                }
            }
        }

        public static bool Agree( NP np1,
                           NP np2,
                           List<NP> NPs,
                           Dictionary<int, List<NP>> NP2MentionSet)
        {
            // Two non-pronouns fall back to the head and name matching rules. If either one is a
            // pronoun, the feature checks below apply, chosen by np1's number.
            if (!np1.isPro && !np2.isPro)
            {
                if (!tools.NPToNPMatch(NPs, np1, np2, NP2MentionSet))
                    return false;
            }
            else
            {
                // In these checks Gender.none and Animate.no act as "unknown" and match anything.
                // Person must always match exactly. Gender is checked only when np1 is singular.
                if (np1.Nbr == Number.sg)
                {
                    // if the number of both pronouns are different and
                    // the number information of the second is not missing, return false
                    if (np2.Nbr != Number.sg && np2.Nbr != Number.none)
                        return false;

                    // when we have gender information
                    if (np1.Gdr != np2.Gdr && np1.Gdr != Gender.none && np2.Gdr != Gender.none)
                        return false;

                    // when we have animaticity information:
                    if (np1.Anim != np2.Anim && np1.Anim != Animate.no && np2.Anim != Animate.no)
                        return false;

                    // when we have Person information
                    if (np1.Prs != np2.Prs)
                        return false;
                }
                else if (np1.Nbr == Number.pl)
                {
                    // if the number of both pronouns are different and
                    // the number information of the second is not missing, return false
                    if (np2.Nbr != Number.pl && np2.Nbr != Number.none)
                        return false;

                    // when we have animaticity information:
                    if (np1.Anim != np2.Anim && np1.Anim != Animate.no && np2.Anim != Animate.no)
                        return false;

                    // when we have Person information
                    if (np1.Prs != np2.Prs)
                        return false;
                }

                else if (np1.Nbr == Number.none)
                {
                    // when we have animaticity information:
                    if (np1.Anim != np2.Anim && np1.Anim != Animate.no && np2.Anim != Animate.no)
                        return false;

                    // when we have Person information
                    if (np1.Prs != np2.Prs)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if all the pronouns associated with a given noun phrase are compatible
        /// </summary>
        /// <param name="np">The current candidate noun phrase</param>
        /// <param name="MentionSet">The mention set where the noun phrase belongs to
        /// </param>
        /// <param name="NPs">All the parsed noun phrases in the current document</param>
        /// <param name="NP2MentionSet">A map that maps a noun phrase to a mention set</param>
        /// <returns>if the noun phrase match with all pronouns in current mention set</returns>
        public static bool Agree(NP np,
                            List<NP> MentionSet,
                            List<NP> NPs,
                            Dictionary<int, List<NP>> NP2MentionSet)
        {
            // np must agree with every member of the set. Each member must also agree with every
            // mention already linked to np's own set, so joining two sets needs agreement across
            // them.
            foreach (var n in MentionSet)
            {
                if (!tools.Agree(np, n, NPs, NP2MentionSet))
                    return false;

                if (NP2MentionSet.ContainsKey(np.id))
                    foreach (var x in NP2MentionSet[np.id])
                        if (!tools.Agree(n, x, NPs, NP2MentionSet))
                            return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if 2 noun phrases are compatible for co-reference resolution
        /// </summary>
        /// <param name="NPs">All the parsed noun phrases</param>
        /// <param name="curNP">The noun phrase in question</param>
        /// <param name="candidate">The antecedent that we are checking</param>
        /// <param name="NP2MentionSet">A map that maps a noun phrase to a mention set</param>
        /// <returns></returns>
        public static bool NPToNPMatch(
                                    List<NP> NPs,
                                    NP curNP,
                                    NP candidate,
                                    Dictionary<int, List<NP>> NP2MentionSet)
        {
            // A candidate that overlaps any mention already in either set is rejected.
            if (NP2MentionSet.ContainsKey(curNP.id))
                foreach (var np in NP2MentionSet[curNP.id])
                    // no give overlap name in the mention set
                    if (tools.Inclusion(candidate, np))
                        return false;

            if (NP2MentionSet.ContainsKey(candidate.id))
                foreach (var np in NP2MentionSet[candidate.id])
                    // no give overlap name in the mention set
                    if (tools.Inclusion(curNP, np))
                        return false;

            // if they have the same head or the candidate is the same name as the current NP.
            if (tools.SameHead(curNP, candidate) && (!curNP.isCoord && !candidate.isCoord)||
                tools.NameAgree(candidate, curNP))
            {
                //exclude if the current NP is a pronoun or the candidate is a pronoun
                if (curNP.isPro || candidate.isPro)
                    return false;

                // exclude if the curNP is within the candidate NP or the candidate is inside the current NP
                if (tools.Inclusion(curNP, candidate))
                    return false;

                // exclude if the curNP and the candidate are children of the same complex NP
                if (tools.InComplexNP(curNP, candidate, NPs))
                    return false;
            }
            else
                return false;

            return true;
        }

        /// <summary>
        /// Checks if two noun phrases share the same head words and agree in gender
        /// </summary>
        /// <param name="np1">Noun phrase</param>
        /// <param name="np2">candidate noun phrase</param>
        /// <returns>if the two noun phrase share the same head words</returns>
        public static bool SameHead(NP np1, NP np2)
        {
            // The lexeme comparison is case-sensitive. Since the lexemes must already be equal,
            // checking np1 for bracket tokens covers np2 as well.
            if (np1.head.Lex == np2.head.Lex &&
                np1.head.Label != "POS" &&
                np1.head.Lex != "-RSB-" &&
                 np1.head.Lex != "-LSB-" &&
                tools.GenderAgree(np1, np2))
                return true;

            return false;
        }

        /// <summary>
        /// Checks if two noun phrases agree in gender
        /// </summary>
        /// <param name="np1">Noun phrase</param>
        /// <param name="np2">candidate noun phrase</param>
        /// <returns></returns>
        public static bool GenderAgree(NP np1, NP np2)
        {
            // when we have gender information for both original noun phrase and the antecedent
            if (np1.Gdr == np2.Gdr ||
                np1.Gdr == Gender.none || np2.Gdr == Gender.none)
                return true;

            return false;
        }

        /// <summary>
        /// True if any name in one NP matches any name in the other, ignoring case, provided the
        /// genders agree. Both names lists must be non-null.
        /// </summary>
        public static bool NameAgree(NP np1, NP np2)
        {
            if (np1.names.Count > 0 && np2.names.Count > 0)
            {
                foreach (var name1 in np1.names)
                {
                    foreach (var name2 in np2.names)
                    {
                        if (name1.ToLowerInvariant() == name2.ToLowerInvariant() &&
                            tools.GenderAgree(np1, np2))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a map between a noun phrase id and the noun phrase
        /// </summary>
        /// <param name="NPs">The noun phrases</param>
        /// <returns>A map from noun phrase ids to noun phrases</returns>
        public static Dictionary<int, NP> BuildIndex(List<NP> NPs)
        {
            var id2NPs = new Dictionary<int, NP>();
            // With duplicate ids, the later NP replaces the earlier one.
            foreach (var np in NPs)
                id2NPs[np.id] = np;

            return id2NPs;
        }

        /// <summary>
        /// Checks the offsets and lengths of the two noun phares to see
        /// if they are overlapping. For example, "the president" and
        /// "I like the president" are overlapping noun phrases.
        /// </summary>
        /// <param name="np1">firs noun phrase</param>
        /// <param name="np2">second noun phrase</param>
        /// <returns>Whether the two noun phrases are overlapping or not</returns>
        public static bool Inclusion(NP np1, NP np2)
        {
            // Spans are [offset, offset + Length). This is true only when one span lies entirely
            // inside the other. Partial overlap such as [2,5) and [4,7) returns false.
            if ((np1.offset >= np2.offset && (np1.offset + np1.Length) <= (np2.offset + np2.Length)) ||
                (np2.offset >= np1.offset && (np2.offset + np2.Length) <= (np1.offset + np1.Length)))
                return true;

            return false;
        }

        /// <summary>
        /// Checks if two noun phrase are contained within the same compound noun phrase.
        /// "the president" are contained in "the president was speaking"
        /// </summary>
        /// <param name="np1">Noun phrase</param>
        /// <param name="np2">candidate noun phrase</param>
        /// <param name="nps">All the parsed noun phrases</param>
        /// <returns>if two noun phrase are contained in the corenp</returns>
        public static bool InComplexNP(NP np1, NP np2, List<NP> nps)
        {
            // Looks only at direct children of each NP node.
            foreach (var curNP in nps)
                if (curNP.node.Children.Contains(np1.node) && curNP.node.Children.Contains(np2.node))
                    return true;

            return false;
        }

        /// <summary>
        /// True when np1 is possessive and starts within np2.
        /// </summary>
        public static bool PossessiveInNP(NP np1, NP np2)
        {
            if (tools.IsPossessive(np1.node) && tools.ContainedIn(np1, np2))
                return true;

            return false;
        }

        /// <summary>
        /// Compares two noun phrases, checks whether the offset of first node is
        /// larger than the offset of the second node and no larger than the sum of
        /// the offset and the length of the second node.
        /// </summary>
        /// <param name="np1">Noun phrase</param>
        /// <param name="np2">Noun phrase</param>
        /// <returns></returns>
        public static bool ContainedIn(NP np1, NP np2)
        {
            // Only np1's start is tested, against the inclusive range of np2. Example: offset 10
            // with Length 3 covers 10 to 12.
            if (np1.offset >= np2.offset &&
                np1.offset <= np2.offset + np2.Length - 1)
                return true;

            return false;
        }

        /// <summary>
        /// Check if a given noun phrase node is a coordianted noun phrase or not
        /// </summary>
        /// <param name="np">Paret node</param>
        /// <returns></returns>
        public static bool IsCoord(ParseTree.Nonterminal np)
        {
            // A coordination needs at least two children, one of them labelled "CC".
            if (np.Children.Count <= 1)
                    return false;

            foreach (var child in np.Children)
            {
                if (child.Label == "CC")
                    return true;
            }

            return false;
        }
    }
}
