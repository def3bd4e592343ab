/*
 * Turns a list of sentence parse trees into mention records with document-wide offsets, sequential
 * ids and agreement features drawn from word lists loaded once in the constructor. GetMentions
 * walks each tree's nonterminals, filters them, splits appositions into two linked mentions and
 * hands each candidate to AddMention, which may still reject it or give it an id and features.
 * After each sentence, FindPredicateNominals links the complement NP of a copular verb to the
 * subject NP beside that verb. The node-to-mention map built by AddMention is what the
 * predicate-nominal search reads, so only accepted mentions can be linked. Ids match each
 * mention's index in the returned list, which the resolver relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Common.Parsing;

namespace Common
{

    namespace CoReference
    {
        public class MentionFinder
        {
            /// <summary>
            /// Copula forms compared with the VP head's word exactly, so the match is
            /// case-sensitive and "Is" at the start of a sentence does not match.
            /// </summary>
            HashSet<string> predVs;
            Dictionary<string, Gender> firstNameGenderLex;            // assigns a stereotypical gender to first names
            HashSet<string> animLex;                                  // lexical items that describe humans, and humen institutions (WSJ)
            /// <summary>
            /// The masculine, feminine and title lists are probed with lowercased words, so entries
            /// only match if they are stored in lowercase.
            /// </summary>
            HashSet<string> mascLex;
            HashSet<string> femLex;
            HashSet<string> titleLex;

            /// <summary>
            /// Loads all five lexicon files from mentionFilesDir before any mention can be found; a
            /// missing file makes StreamReader throw and the constructor fail.
            /// </summary>
            public MentionFinder(string mentionFilesDir)
            {
                predVs = new HashSet<string>(new string[] { "is", "was", "were", "are", "'re", "'s" });
                LoadLexicalMentions(mentionFilesDir);
            }

            /// <summary>
            /// Returns mentions in the order they were accepted, with ids 0, 1, 2 and so on; tokens
            /// receives the per-sentence token lists used to build offsets and mention strings.
            /// </summary>
            public System.Collections.Generic.List<NP> GetMentions(List<ParseTree> PTs, out List<List<string>> tokens)
            {
                int curId = 0;

                List<NP> NPs = new List<NP>();
                List<ParseTree.Nonterminal> NPNodes = new List<ParseTree.Nonterminal>();
                Dictionary<ParseTree.Nonterminal, NP> node2NP = new Dictionary<ParseTree.Nonterminal, NP>();

                tokens = tools.GetTokens(PTs);

                // Running count of tokens in earlier sentences, passed to GetOffset so offsets are
                // document-wide; if sentence 0 has 12 tokens, sentence 1 is processed with
                // sentOffset 12.
                int sentOffset = 0;
                // Token span of the most recent apposition, empty at first because maskFrom starts
                // above maskTo; it is never reset, but later sentences have larger offsets and so
                // fall outside it.
                int maskFrom = int.MaxValue;
                int maskTo = 0;

                for (int p = 0; p < PTs.Count; p++)
                {
                    ParseTree PT = PTs[p];
                    List<string> curTokens = tokens[p];
                
                    foreach(var n in PT.Nonterminals)
                    {
                        // avoid fill "there is/are"
                        if (tools.GetHead(n).Lex.ToLower()=="there")
                        {
                            continue;
                        }

                        // PRP$ nodes are taken as well as NPs so possessive pronouns such as "his"
                        // become mentions.
                        if (n.Label == "NP" || n.Label=="PRP$")
                        {
                            NP curNP = new NP();

                            curNP.offset = tools.GetOffset(n, PT, sentOffset);
                            curNP.Length = tools.GetLength(n);
                            curNP.sentId = p;
                            curNP.isSubj = tools.IsSubject(n, PT);
                            curNP.isPoss = tools.IsPossessive(n);
                            curNP.isCoord = tools.IsCoord(n);
                            // Subjects start with unknown animacy instead of the default nonanim,
                            // so the pronoun and noun steps below and later merges decide it.
                            if (curNP.isSubj) curNP.Anim = Animate.unk;

                            // Skips non-possessive nodes lying wholly inside the last apposition
                            // span, because its two parts were already added; with a span from 5
                            // to 9, an NP at offset 6 of length 2 ends at 7 and is skipped.
                            if (curNP.offset >= maskFrom && curNP.offset + curNP.Length - 1 <= maskTo && !curNP.isPoss)
                            {
                                continue;
                            }

                            // avoid filling heads of NPs.  
                            if (tools.GetHead(tools.GetParent(n, PT)) == tools.GetHead(n) )
                            {
                                continue;
                            }


                            // split apposition NPs
                            if (tools.IsApposition(n))
                            {
                                // Only the first two NP children are used: the first gets the
                                // subject, possessive and coordination flags of the whole
                                // apposition node, the second points back to it through
                                // appositionTo; any further NP children are ignored.
                                int idxNP = 0;
                                NP firstOne = null;
                                NP appositionNP = null;
                                foreach(var nn in n.Children)
                                {
                                    if (nn.Label=="NP")
                                    {
                                        idxNP++;
                                        if (idxNP==1)
                                        {
                                            firstOne = new NP();
                                            firstOne.offset = tools.GetOffset(nn, PT, sentOffset);
                                            firstOne.Length = tools.GetLength(nn);
                                            firstOne.sentId = p;
                                            firstOne.isSubj = tools.IsSubject(n, PT);
                                            firstOne.isPoss = tools.IsPossessive(n);
                                            firstOne.isCoord = tools.IsCoord(n);
                                            if (firstOne.isSubj) firstOne.Anim = Animate.unk;
                                            AddMention(ref curId, node2NP, NPs, NPNodes, (ParseTree.Nonterminal)nn, firstOne, curTokens, sentOffset);
                                        } 
                                        else if (idxNP==2)
                                        {
                                            appositionNP = new NP();
                                            appositionNP.offset = tools.GetOffset(nn, PT, sentOffset);
                                            appositionNP.Length = tools.GetLength(nn);
                                            appositionNP.sentId = p;
                                            // Depends on the first NP child having been handled in
                                            // an earlier iteration, since firstOne is only created
                                            // when idxNP is 1.
                                            appositionNP.appositionTo = firstOne.id;
                                            AddMention(ref curId, node2NP, NPs, NPNodes, (ParseTree.Nonterminal)nn, appositionNP, curTokens, sentOffset);

                                            // The mask covers from the start of the first part to
                                            // the last token of the second part, so the nested
                                            // nodes visited later are skipped by the check above.
                                            maskFrom = firstOne.offset;
                                            maskTo = appositionNP.offset + appositionNP.Length - 1;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Non-apposition candidates keep the flags computed above;
                                // AddMention may still drop them.
                                AddMention(ref curId, node2NP, NPs, NPNodes, n, curNP, curTokens, sentOffset);
                            }                            
                        }                        
                    }
                    // Runs once per sentence after all of its mentions exist; node2NP spans every
                    // sentence so far, but only nodes of this tree are looked up.
                    FindPredicateNominals(NPs, NPNodes, node2NP, PT);
                    sentOffset += curTokens.Count;
                }
                return NPs;
            }

            /// <summary>
            /// Sets head and node on every candidate, then rejects non-pronouns headed by CD or DT
            /// before an id is taken, so rejected candidates never advance idCounter and the id of
            /// each kept mention equals its index in NPs.
            /// </summary>
            void AddMention(ref int idCounter, Dictionary<ParseTree.Nonterminal, NP> node2NP, List<NP> NPs, List<ParseTree.Nonterminal> NPNodes, ParseTree.Nonterminal n,NP np, List<string> curTokens, int curSentoffset )
            {
                np.head = tools.GetHead(n);
                np.node = n;                

                if (np.head.Label=="PRP" || np.head.Label=="PRP$")
                {
                    np.isPro = true;
                }
                else 
                {
                    if (np.head.Label=="CD"
                        || np.head.Label=="DT"
                        ) return;
                }

                np.id = idCounter++;

                // Both feature steps are called for every kept mention, but each returns at once
                // on the wrong isPro value, so nouns get only noun features and pronouns only
                // pronoun features.
                AssignNounFeatures(np, firstNameGenderLex, mascLex, femLex, animLex, titleLex);

                AssignPronFeatures(np);

                np.npString = tools.GetString(np, curTokens, curSentoffset);

                NPs.Add(np);
                NPNodes.Add(n);
                // Only kept mentions enter node2NP, so later lookups by tree node find nothing for
                // rejected or skipped nodes.
                node2NP[n] = np;
            }

            /// <summary>
            /// Each file is read line by line with no trimming or case folding; the first-name file
            /// is tab-separated, and a line without a tab makes items[1] throw.
            /// </summary>
            void LoadLexicalMentions(string mentionFilesDir)
            {
                firstNameGenderLex = new Dictionary<string, Gender>();
                animLex = new HashSet<string>();
                mascLex = new HashSet<string>();
                femLex = new HashSet<string>();
                titleLex = new HashSet<string>();
                               
                string curLine;
                char[] separator = new char[] { '\t' };
                using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "GenderLex_firstnames.txt")))
                {
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        var items = curLine.Split(separator);
                        // Only the tag "f" gives female; any other tag gives male, and a repeated
                        // name keeps the gender from its last line.
                        firstNameGenderLex[items[0]] = items[1]=="f" ? 
                            Gender.f : Gender.m;
                    }
                }

                using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "animlex.txt")))
                {
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        animLex.Add(curLine);
                    }
                }

                using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "masc.txt")))
                {
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        mascLex.Add(curLine);
                    }
                }

                using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "fem.txt")))
                {
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        femLex.Add(curLine);
                    }
                }

                using (StreamReader sr = new StreamReader(Path.Combine(mentionFilesDir, "titleLex.txt")))
                {
                    while ((curLine = sr.ReadLine()) != null)
                    {
                        titleLex.Add(curLine);
                    }
                }

            }

            /// <summary>
            /// Scans every VP in the tree and, when its head word is one of the copula forms,
            /// searches its children for predicate nominals; for "John is a doctor" the VP headed
            /// by "is" is searched.
            /// </summary>
            void FindPredicateNominals(List<NP> NPs, List<ParseTree.Nonterminal> NPNodes, Dictionary<ParseTree.Nonterminal,NP> node2NP, ParseTree PT )
            {
                foreach (var n in PT.Nonterminals)
                {
                    if (n.Label == "VP")
                    {
                        ParseTree.Terminal head = tools.GetHead(n);
                        if (predVs.Contains(head.Lex))           // VB is|was|...
                        {
                            FindNPsInPredNom(NPs, node2NP, PT, n);                            
                        }
                    }
                }
            }

            /// <summary>
            /// For each NP child of the copular VP, uses its mention id if it is a mention,
            /// otherwise the id of its first child when that child is an NP mention; the break
            /// after the first child means no later children are tried.
            /// </summary>
            private static void FindNPsInPredNom(List<NP> NPs, Dictionary<ParseTree.Nonterminal, NP> node2NP, ParseTree PT, ParseTree.Nonterminal n)
            {
                foreach (var c in n.Children)
                {
                    if (c.Label == "NP")
                    {
                        int prednomIndex = -1;
                        NP curNP;
                        if (node2NP.TryGetValue((ParseTree.Nonterminal)c, out curNP))
                        {
                            // The id doubles as an index into NPs in FindSubjectOfPredNom, which
                            // holds because ids equal list positions.
                            prednomIndex = curNP.id;
                        }
                        else
                        {
                            foreach (var cc in c.Children)
                            {
                                if (cc.Label == "NP")
                                {
                                    NP curNP2;
                                    if (node2NP.TryGetValue((ParseTree.Nonterminal)cc, out curNP2))
                                    {
                                        prednomIndex = curNP2.id;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                        if (prednomIndex >= 0)
                        {
                            FindSubjectOfPredNom(NPs, node2NP, PT, n, prednomIndex);
                        }
                    }
                }
            }

            /// <summary>
            /// Finds every nonterminal that has the VP as a direct child and, for each NP child
            /// there that is a mention (or whose first child is one), sets PrednomTo on the
            /// predicate nominal; with several such NP children, the last one found wins.
            /// </summary>
            private static void FindSubjectOfPredNom(List<NP> NPs, Dictionary<ParseTree.Nonterminal, NP> node2NP, ParseTree PT, ParseTree.Nonterminal n, int prednomIndex)
            {
                foreach (var nn in PT.Nonterminals)
                {
                    if (nn.Children.Contains(n))
                    {
                        foreach (var c in nn.Children)
                        {
                            if (c.Label == "NP")
                            {
                                NP curNP;
                                if (node2NP.TryGetValue((ParseTree.Nonterminal)c, out curNP))
                                {
                                    NPs[prednomIndex].PrednomTo = curNP.id;
                                }
                                else
                                {
                                    foreach (var cc in c.Children)
                                    {
                                        if (cc.Label == "NP")
                                        {
                                            NP curNP2;
                                            if (node2NP.TryGetValue((ParseTree.Nonterminal)cc, out curNP2))
                                            {
                                                NPs[prednomIndex].PrednomTo = curNP2.id;
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }

                            }

                        }
                    }
                }
            }

            /// <summary>
            /// Sets number, gender and animacy for non-pronoun mentions in steps where later steps
            /// overwrite earlier ones: honorifics first, then the head's part-of-speech tag, then a
            /// first-name check on the first child, then ProcessComplexName.
            /// </summary>
            public static void AssignNounFeatures(NP np, Dictionary<string, Gender> firstNameGenderLex, HashSet<string> mascLex, HashSet<string> femLex, HashSet<string> animLex, HashSet<string> titleLex)
            {
                if (np.isPro) return;

                // The first child's head word is lowercased, so "Mr." and "mr." both hit the
                // honorific cases below.
                string firstWord = tools.GetHead(np.node.Children[0]).Lex.ToLowerInvariant();

                switch (firstWord)
                {
                    // honorifics indicating sex
                    case "mr":
                        np.Gdr = Gender.m;
                        break;
                    case "mr.":
                        np.Gdr = Gender.m;
                        break;
                    case "mrs":
                        np.Gdr = Gender.f;
                        break;
                    case "mrs.":
                        np.Gdr = Gender.f;
                        break;
                    case "ms":
                        np.Gdr = Gender.f;
                        break;
                    case "ms.":
                        np.Gdr = Gender.f;
                        break;
                }

                Gender outGdr;
                switch (np.head.Label)
                {
                    // Common nouns always get a gender, masculine list first, then feminine, else
                    // neuter, so an honorific gender set above is replaced here.
                    case "NN":
                        np.Nbr = Number.sg;
                        if (mascLex.Contains(np.head.Lex.ToLowerInvariant()))
                        {
                            np.Gdr = Gender.m;
                        }
                        else if (femLex.Contains(np.head.Lex.ToLowerInvariant()))
                        {
                            np.Gdr = Gender.f;
                        }
                        else
                        {
                            np.Gdr = Gender.n;
                        }
                        if (animLex.Contains(np.head.Lex.ToLowerInvariant()))
                        {
                            np.Anim = Animate.anim;
                        }
                        else
                        {
                            np.Anim = Animate.nonanim;
                        }
                        break;
                    // Plural common and proper nouns only get a number, so an honorific gender
                    // stays and animacy keeps its initial value.
                    case "NNS":
                        np.Nbr = Number.pl;
                        break;
                    // Proper nouns keep any honorific gender unless the head itself is a known
                    // first name, and only become animate when listed in animLex, never explicitly
                    // nonanim.
                    case "NNP":
                        np.Nbr = Number.sg;
                        if (firstNameGenderLex.TryGetValue(np.head.Lex.ToLowerInvariant(), out outGdr))
                        {
                            np.Gdr = outGdr;
                        }
                        if (animLex.Contains(np.head.Lex.ToLowerInvariant()))
                        {
                            np.Anim = Animate.anim;
                        }
                        break;
                    case "NNPS":
                        np.Nbr = Number.pl;
                        break;
                }
                // A known first name in the first child overrides gender and marks the mention
                // animate; for NP (Mary)(Smith) with head "Smith", "mary" found in the list gives
                // female and animate.
                if (firstNameGenderLex.TryGetValue(tools.GetHead(np.node.Children[0]).Lex.ToLowerInvariant(), out outGdr))
                {
                    np.Gdr = outGdr;
                    np.Anim = Animate.anim;
                }
                tools.ProcessComplexName(np, firstNameGenderLex, femLex, mascLex, titleLex);
            }

            /// <summary>
            /// Fills features from the lowercased head word of pronoun mentions; a word not listed
            /// keeps its defaults, including nonanim or, for subjects, unk animacy from
            /// GetMentions.
            /// </summary>
            public static void AssignPronFeatures(NP np)
            {
                if (!np.isPro) return;

                switch (np.head.Lex.ToLowerInvariant())
                {
                    case "i":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Prs = Person.first;
                        break;
                    case "me":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Prs = Person.first;
                        break;
                    case "my":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Prs = Person.first;
                        break;
                    case "mine":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Prs = Person.first;
                        break;
                    case "we":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.pl;
                        np.Prs = Person.first;
                        break;
                    case "us":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.pl;
                        np.Prs = Person.first;
                        break;
                    case "our":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.pl;
                        np.Prs = Person.first;
                        break;
                    case "ours":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.pl;
                        np.Prs = Person.first;
                        break;
                    // The "you" forms set animacy and person but leave number unset, since the
                    // word can be singular or plural.
                    case "you":
                        np.Anim = Animate.anim;
                        np.Prs = Person.second;
                        break;
                    case "your":
                        np.Anim = Animate.anim;
                        np.Prs = Person.second;
                        break;
                    case "yours":
                        np.Anim = Animate.anim;
                        np.Prs = Person.second;
                        break;
                    case "he":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.m;
                        break;
                    case "she":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.f;
                        break;
                    case "it":
                        np.Anim = Animate.nonanim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.n;
                        break;
                    case "him":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.m;
                        break;
                    // "her" gets the same features whether it is possessive or an object; the
                    // resolver separates the two by isPoss.
                    case "her":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.f;
                        break;
                    case "his":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.m;
                        break;
                    case "its":
                        np.Anim = Animate.nonanim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.n;
                        break;
                    case "their":
                        np.Anim = Animate.unk;
                        np.Nbr = Number.pl;
                        np.Gdr = Gender.unk;
                        break;
                    case "theirs":
                        np.Anim = Animate.anim;
                        np.Prs = Person.third;
                        break;
                    // "they" sets only plural, leaving animacy and gender as assigned when the
                    // mention was created.
                    case "they":
                        np.Nbr = Number.pl;
                        break;
                    case "them":
                        np.Nbr = Number.pl;
                        np.Nbr = Number.pl;
                        np.Gdr = Gender.unk;
                        break;
                    case "himself":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.m;
                        break;
                    case "herself":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.sg;
                        np.Gdr = Gender.f;
                        break;
                    case "themselves":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.pl;
                        np.Gdr = Gender.m;
                        break;
                    case "yourself":
                        np.Anim = Animate.anim;
                        np.Prs = Person.second;
                        break;
                    case "yourselves":
                        np.Anim = Animate.anim;
                        np.Nbr = Number.pl;
                        np.Prs = Person.second;
                        break;
                }
            }


        }
    }
}
