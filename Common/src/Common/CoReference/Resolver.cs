/*
 * Groups mentions into coreference chains in fixed passes: appositions, predicate nominals,
 * noun-to-noun matches, pronouns, then singletons for whatever is left. All passes share three
 * structures: MentionSets lists the chains, NP2MentionSet maps a mention id to its chain list, and
 * assigned records ids that have joined a chain. Ids in NP2MentionSet point at shared list
 * instances, so adding a mention through one member's id is seen by every member. Each pass walks
 * mentions in list order and links a mention to its nearest qualifying earlier mention, with
 * agreement and matching decided by the tools helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    namespace CoReference
    {
        public class Resolver
        {
            /// <summary>
            /// Returns the chains in order of creation; with no mentions the result is empty.
            /// </summary>
            public List<List<NP>> GetRefChains(List<NP> NPs)
            {
                // Lookups in id2NP throw if a mention refers to an id that has no entry.
                Dictionary<int, NP> id2NP = tools.BuildIndex(NPs);

                List<List<NP>> MentionSets = new List<List<NP>>();
                Dictionary<int, List<NP>> NP2MentionSet = new Dictionary<int, List<NP>>();

                HashSet<int> assigned = new HashSet<int>();

                // should come before all pronouns
                AssignAppositionCoref(NPs, assigned, MentionSets, NP2MentionSet, id2NP);
                AssignPredNomCoref(NPs, assigned, MentionSets, NP2MentionSet, id2NP);

                AssignNPtoNPCoref(NPs, assigned, MentionSets, NP2MentionSet, id2NP);

                AssignPronounRef(NPs, assigned, MentionSets, NP2MentionSet, id2NP);

                // singletons
                AssignSingletons(NPs, assigned, MentionSets, NP2MentionSet, id2NP);                
                
                return MentionSets;
            }

            /// <summary>
            /// Every mention still unassigned after the other passes gets a chain of its own; these
            /// ids are not added to assigned.
            /// </summary>
            public void AssignSingletons(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
            {
                for (int i = 0; i < NPs.Count; i++)
                {
                    NP curNP = NPs[i];
                    if (!assigned.Contains(curNP.id))
                    {
                        // create mention set for current
                        List<NP> curSet = new List<NP>() { curNP };
                        NP2MentionSet[curNP.id] = curSet;
                        MentionSets.Add(curSet);
                    }   
                }
            }

            /// <summary>
            /// Links each mention whose appositionTo is set to its partner, merging into an
            /// existing chain if either side already has one, otherwise creating a two-member
            /// chain.
            /// </summary>
            public void AssignAppositionCoref(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
            {
                for (int i = 0; i < NPs.Count; i++)
                {
                    var curNP = NPs[i];
                    if (curNP.appositionTo>=0)
                    {
                        if (AddToExistingSet(assigned, MentionSets, NP2MentionSet, curNP, id2NP[curNP.appositionTo]))
                            continue;
                        List<NP> set = new List<NP>();
                        set.Add(curNP);
                        set.Add(id2NP[curNP.appositionTo]);
                        assigned.Add(curNP.id);
                        assigned.Add(curNP.appositionTo);
                        NP2MentionSet[curNP.id] = set;
                        NP2MentionSet[curNP.appositionTo] = set;
                        tools.SetFeatures(set);
                        MentionSets.Add(set);                        
                    }
                }
            }

            /// <summary>
            /// Same pattern as the apposition pass, using the PrednomTo link that MentionFinder
            /// sets on the predicate nominal.
            /// </summary>
            public void AssignPredNomCoref(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
            {
                for (int i = 0; i < NPs.Count; i++)
                {
                    var curNP = NPs[i];
                    if (curNP.PrednomTo >= 0)
                    {
                        if (AddToExistingSet(assigned, MentionSets, NP2MentionSet, curNP, id2NP[curNP.PrednomTo]))
                            continue;
                        List<NP> set = new List<NP>();
                        set.Add(curNP);
                        set.Add(id2NP[curNP.PrednomTo]);
                        assigned.Add(curNP.id);
                        assigned.Add(curNP.PrednomTo);
                        NP2MentionSet[curNP.id] = set;
                        NP2MentionSet[curNP.PrednomTo] = set;
                        tools.SetFeatures(set);
                        MentionSets.Add(set);
                    }
                }
            }
            
            /// <summary>
            /// For each unassigned non-pronoun, scans backward and joins it to the first earlier
            /// non-pronoun that tools.NPToNPMatch accepts; with mentions 0, 1, 2 where 2 matches
            /// only 0, index 1 is tried and rejected, then 2 joins 0's chain or forms the set {0,
            /// 2}.
            /// </summary>
            public void AssignNPtoNPCoref(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
            {
                for (int i = 0; i < NPs.Count; i++)
                {
                    var curNP = NPs[i];
                    if (!assigned.Contains(curNP.id) && !curNP.isPro)
                    {
                        for (int j = i - 1; j >= 0; j--)
                        {
                            var antecedent = NPs[j];
                            // goes onlly NP to NP, not fills pronouns
                            if (!antecedent.isPro && tools.NPToNPMatch(NPs, curNP, antecedent, NP2MentionSet))
                            {
                                // Prefers the antecedent's chain, then the current mention's, and
                                // only makes a new two-member chain when neither has one.
                                if (NP2MentionSet.ContainsKey(antecedent.id))
                                {
                                    Merge(assigned, NP2MentionSet, curNP, antecedent);
                                }
                                else if (NP2MentionSet.ContainsKey(curNP.id))
                                {
                                    Merge(assigned, NP2MentionSet, antecedent, curNP);
                                }
                                else
                                {
                                    AddNewMentionSet(assigned, MentionSets, NP2MentionSet, curNP, antecedent);
                                }
                                break;  // match with the closest antecedent
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Puts the candidate before the current mention, marks both assigned, points both ids
            /// at the new list and lets tools.SetFeatures update the set before it is added to the
            /// chain list.
            /// </summary>
            private static void AddNewMentionSet(HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, NP curNP, NP candidate)
            {
                List<NP> curSet = new List<NP>();
                curSet.Add(candidate);
                curSet.Add(curNP);

                assigned.Add(candidate.id);
                assigned.Add(curNP.id);

                NP2MentionSet[curNP.id] = curSet;
                NP2MentionSet[candidate.id] = curSet;

                tools.SetFeatures(curSet);

                MentionSets.Add(curSet);
            }

            /// <summary>
            /// Returns false only when neither mention is in a chain; otherwise NP2's chain is the
            /// target, and the incoming side is NP1's chain or NP1 alone, or NP2 alone when NP2 has
            /// no chain.
            /// </summary>
            private static bool AddToExistingSet(HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, NP NP1, NP NP2)
            {
                List<NP> set1, set2;
                NP2MentionSet.TryGetValue(NP1.id, out set1);
                NP2MentionSet.TryGetValue(NP2.id, out set2);
                if (set1 == null && set2 == null) return false;
                List<NP> target = set2 ?? set1;
                List<NP> incoming = set1 ?? new List<NP>() { NP1 };
                if (set2 == null) incoming = new List<NP>() { NP2 };
                // When both already share a chain nothing changes; otherwise incoming members are
                // copied without duplicates, remapped and marked assigned, so if NP1 is in {a,
                // NP1} and NP2 in {NP2, b}, the target becomes {NP2, b, a, NP1}.
                if (incoming != target)
                {
                    foreach (NP np in incoming)
                    {
                        if (!target.Contains(np)) target.Add(np);
                        NP2MentionSet[np.id] = target;
                        assigned.Add(np.id);
                    }
                    // Drops the absorbed chain from the list; when incoming was a new one-member
                    // list it is not in MentionSets and nothing is removed.
                    MentionSets.Remove(incoming);
                    tools.SetFeatures(target);
                }
                return true;
            }

            /// <summary>
            /// Appends NP1 to NP2's chain and maps NP1 to that list; NP2 must already have a chain
            /// or the indexer throws.
            /// </summary>
            private static void Merge(HashSet<int> assigned, Dictionary<int, List<NP>> NP2MentionSet, NP NP1, NP NP2)
            {
                NP2MentionSet[NP2.id].Add(NP1);
                // Animacy spreads over the whole chain: if either mention is anim every member
                // becomes anim, else if either is unk every member becomes unk, else members keep
                // their values.
                if (NP1.Anim == Animate.anim || NP2.Anim == Animate.anim)
                {
                    for (int i = 0; i < NP2MentionSet[NP2.id].Count; i++)
                    {
                        NP2MentionSet[NP2.id][i].Anim = Animate.anim;
                    }
                }
                else if (NP1.Anim == Animate.unk || NP2.Anim == Animate.unk)
                {
                    for (int i = 0; i < NP2MentionSet[NP2.id].Count; i++)
                    {
                        NP2MentionSet[NP2.id][i].Anim = Animate.unk;
                    }
                }
                NP2MentionSet[NP1.id] = NP2MentionSet[NP2.id];
                assigned.Add(NP1.id);
            }

            

            /// <summary>
            /// Handles each unassigned pronoun in order, first against subjects in its own
            /// sentence, then against any earlier mention; the id of the subject tried first is
            /// passed on so the second search skips it.
            /// </summary>
            public void AssignPronounRef(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP)
            {
                int subjCheckedForAntecedent = -1;
                for (int i = 0; i < NPs.Count; i++)
                {
                    var curPron = NPs[i];
                    if (curPron.isPro && !assigned.Contains(curPron.id))
                    {
                        int curSent = curPron.sentId;
                        subjCheckedForAntecedent = -1;

                        subjCheckedForAntecedent = FindSubjAntecedent(NPs, assigned, MentionSets, NP2MentionSet, id2NP, subjCheckedForAntecedent, i, curPron, curSent);

                        if (!assigned.Contains(curPron.id))
                            FindAnyPronAntecedent(NPs, assigned, MentionSets, NP2MentionSet, id2NP, subjCheckedForAntecedent, i, curPron);
                    }
                }
            }

            /// <summary>
            /// Walks back from the pronoun within its sentence, stopping at the first mention from
            /// another sentence, and only considers subjects; returns the id of the last subject
            /// examined, or -1 if none.
            /// </summary>
            private static int FindSubjAntecedent(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP, int subjCheckedForAntecedent, int i, NP curPron, int curSent)
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    var antecedent = NPs[j];
                    // no change if the current mention has the same main head (sharing a maximal projection)
                    if( !tools.Inclusion(curPron, antecedent) )
                    {

                        // subj method; stop if you leave the sentence
                        if (antecedent.sentId != curSent) break;

                        // Recorded before the object-form check so the second search also skips
                        // this subject for "him", "them" and non-possessive "her".
                        if (antecedent.isSubj)
                        {
                            subjCheckedForAntecedent = antecedent.id;

                            // For these object forms the search stops at the nearest subject
                            // without linking it.
                            if (curPron.head.Lex.ToLowerInvariant()=="him"
                                || curPron.head.Lex.ToLowerInvariant()=="them"
                                || (curPron.head.Lex.ToLowerInvariant()=="her" && !curPron.isPoss ))
                            {
                                break;
                            }

                            if (NP2MentionSet.ContainsKey(antecedent.id))
                            {
                                // Already in the same chain means there is nothing to link, so the
                                // search stops.
                                if (NP2MentionSet[antecedent.id].Contains(curPron))
                                {
                                    break;
                                }
                                // A subject that fails agreement does not stop the loop, so an
                                // earlier subject in the same sentence can still be tried.
                                if (tools.Agree(curPron, NP2MentionSet[antecedent.id], NPs, NP2MentionSet))
                                {
                                    Merge(assigned, NP2MentionSet, curPron, antecedent);
                                    break;
                                }
                            }
                            else if (NP2MentionSet.ContainsKey(curPron.id))
                            {
                                if (NP2MentionSet[curPron.id].Contains(antecedent))
                                {
                                    break;
                                }
                                if (tools.Agree(antecedent, NP2MentionSet[curPron.id], NPs, NP2MentionSet))
                                {
                                    Merge(assigned, NP2MentionSet, antecedent, curPron);
                                    break;
                                }
                            }
                            else if (tools.Agree(curPron, antecedent, NPs, NP2MentionSet))
                            {
                                AddNewMentionSet(assigned, MentionSets, NP2MentionSet, curPron, antecedent);
                                break;
                            }
                        }
                    }
                }
                return subjCheckedForAntecedent;
            }

            /// <summary>
            /// Walks back across all earlier mentions, skipping included ones and the subject the
            /// first search examined, and links the pronoun to the nearest one that agrees; if none
            /// agrees it stays unassigned and later becomes a singleton.
            /// </summary>
            private static void FindAnyPronAntecedent(List<NP> NPs, HashSet<int> assigned, List<List<NP>> MentionSets, Dictionary<int, List<NP>> NP2MentionSet, Dictionary<int, NP> id2NP, int subjCheckedForAntecedent, int i, NP curPron )
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    var antecedent = NPs[j];
                    // no change if the current mention has the same main head (sharing a maximal projection)
                    if (!tools.Inclusion(curPron, antecedent))
                    {
                        // BEWARE: this method WILL also match pronouns!

                        if (subjCheckedForAntecedent != antecedent.id)
                        {
                            if (NP2MentionSet.ContainsKey(antecedent.id))
                            {
                                // Finding the pronoun already in the antecedent's chain ends the
                                // search without changes.
                                if (NP2MentionSet[antecedent.id].Contains(curPron))
                                    break;
                                if (tools.Agree(curPron, NP2MentionSet[antecedent.id], NPs, NP2MentionSet))
                                {
                                    Merge(assigned, NP2MentionSet, curPron, antecedent);
                                    break;
                                }
                            }
                            else if (NP2MentionSet.ContainsKey(curPron.id))
                            {
                                if (NP2MentionSet[curPron.id].Contains(antecedent))
                                    break;
                                if (tools.Agree(antecedent, NP2MentionSet[curPron.id], NPs, NP2MentionSet))
                                {
                                    Merge(assigned, NP2MentionSet, antecedent, curPron);
                                    break;
                                }
                            }
                            else if (tools.Agree(curPron, antecedent, NPs, NP2MentionSet))
                            {
                                AddNewMentionSet(assigned, MentionSets, NP2MentionSet, curPron, antecedent);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
