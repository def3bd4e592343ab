/*
 * Tests build automata through Operations or by hand and check them through behaviour. Outputs
 * walks a machine depth-first over a sample string and collects every output it can write. Accepts
 * and Accepted reduce that to membership. States lists reachable states breadth-first for
 * structural checks. TwoMachines builds two transducers over one shared alphabet so that their
 * labels line up for composition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.FiniteStateAutomata;
using Xunit;

// Finite state automata: composition, union, concatenation, Kleene star, complement, determinization with
// minimization and the global replace transducer, read off by following each machine's arcs on sample strings.
public class FiniteStateAutomataTests
{
    // The outputs of m on input s, none if m rejects s. An 'Other' input reads any symbol that its state has
    // no arc for (an 'Other' output writes that symbol back); an epsilon input reads nothing.
    static string[] Outputs(IAutomaton m, string s)
    {
        // Ordinal sorting gives a fixed order and merges equal outputs reached by different paths,
        // e.g. "abbb" before "bbba".
        var outputs = new SortedSet<string>(StringComparer.Ordinal);
        // A configuration is seen once per state, position and output so far, so an epsilon arc
        // that writes nothing can't loop forever.
        var seen = new HashSet<string>();
        // Each entry is a state, the count of input characters read, and the output written so
        // far.
        var todo = new Stack<Tuple<StateId, int, string>>();
        todo.Push(Tuple.Create(m.InitialState, 0, ""));
        while (todo.Count > 0)
        {
            var (sid, pos, written) = todo.Pop();
            if (!seen.Add(sid.ID + "|" + pos + "|" + written))
                continue;
            IState state = m.GetState(sid);
            // A final state counts only once the whole input has been read.
            if (state.Final && pos == s.Length)
                outputs.Add(written);
            List<Arc> arcs = state.Arcs.ToList();
            // Past the end of s, next is null and only epsilon arcs can still be followed.
            string next = pos < s.Length ? s[pos].ToString() : null;
            // Arcs with negative label ids are left out, so known is true only when an ordinary
            // arc matches next; an Other arc is taken only when none does.
            bool known = arcs.Any(a => a.Input.ID >= 0 && m.InputAlphabet.GetSymbol(a.Input) == next);
            foreach (Arc a in arcs)
            {
                // For example, at a state with arcs for "a" and Other on input "z", known is
                // false, so the Other arc reads "z" and the "a" arc is skipped.
                string read = a.Input == LabelId.Epsilon ? ""
                    : next == null ? null
                    : a.Input == LabelId.Other ? (known ? null : next)
                    : m.InputAlphabet.GetSymbol(a.Input) == next ? next : null;
                if (read == null)
                    continue;
                string write = a.Output == LabelId.Epsilon ? "" : a.Output == LabelId.Other ? read : m.OutputAlphabet.GetSymbol(a.Output);
                // The position moves by 0 for an epsilon arc and by 1 otherwise.
                todo.Push(Tuple.Create(a.Target, pos + read.Length, written + write));
            }
        }
        return outputs.ToArray();
    }

    static bool Accepts(IAutomaton m, string s) => Outputs(m, s).Length > 0;

    /// <summary>
    /// Samples keep their given order, so expected arrays follow the order of the samples.
    /// </summary>
    static string[] Accepted(IAutomaton m, params string[] samples) => samples.Where(s => Accepts(m, s)).ToArray();

    /// <summary>
    /// states[0] is always the initial state; every other state appears once, in the order its
    /// first arc is found.
    /// </summary>
    static List<IState> States(IAutomaton m)
    {
        var states = new List<IState>();
        // Seeded with the initial id so that a loop back to the start doesn't enqueue it again.
        var seen = new HashSet<int> { m.InitialState.ID };
        var todo = new Queue<StateId>(new[] { m.InitialState });
        while (todo.Count > 0)
        {
            IState state = m.GetState(todo.Dequeue());
            states.Add(state);
            foreach (Arc a in state.Arcs.Where(a => seen.Add(a.Target.ID)))
                todo.Enqueue(a.Target);
        }
        return states;
    }

    // M1 writes x for every a and copies b; M2 turns x into y and takes one closing b
    static IAutomaton[] TwoMachines()
    {
        // One alphabet serves as input and output of both machines, so the x that m1 writes has
        // the label id m2 reads.
        var alphabet = new SimpleAlphabet();
        Weight none = new Weight(0f);
        var m1 = new CompositeMachine(alphabet, alphabet);
        StateId q = m1.AddState(true, none);
        m1.SetInitialState(q);
        m1.AddArc(q, alphabet.Encode("a"), alphabet.Encode("x"), none, q);
        m1.AddArc(q, alphabet.Encode("b"), alphabet.Encode("b"), none, q);

        var m2 = new CompositeMachine(alphabet, alphabet);
        // p1 is final but has no arcs, so m2 accepts x* followed by exactly one b.
        StateId p0 = m2.AddState(false, none), p1 = m2.AddState(true, none);
        m2.SetInitialState(p0);
        m2.AddArc(p0, alphabet.Encode("x"), alphabet.Encode("y"), none, p0);
        m2.AddArc(p0, alphabet.Encode("b"), alphabet.Encode("b"), none, p1);
        return new IAutomaton[] { m1, m2 };
    }

    [Fact]
    public void ComposesTwoTransducersOverOneAlphabet()
    {
        IAutomaton[] m = TwoMachines();
        // Each a writes x and b is copied: "aaba" becomes "xxbx".
        Assert.Equal(new[] { "xxbx" }, Outputs(m[0], "aaba"));
        Assert.Empty(Outputs(m[0], "c"));
        Assert.Equal(new[] { "yyb" }, Outputs(m[1], "xxb"));
        // After the first b, m2 is in p1, which has no arc for a second b.
        Assert.Empty(Outputs(m[1], "bb"));

        IAutomaton both = m[0].Compose(m[1]);
        // m1's output feeds m2: "aab" gives "xxb" under m1, which m2 turns into "yyb".
        Assert.Equal(new[] { "yyb" }, Outputs(both, "aab"));
        Assert.Equal(new[] { "b" }, Outputs(both, "b"));
        // The composition accepts a*b: "ba" ends without b, and "abb" has two b's.
        Assert.Equal(new[] { "b", "ab", "aab" }, Accepted(both, "", "a", "b", "ab", "ba", "aab", "abb"));

        // a string through the composition, and one that it rejects
        Assert.Equal("yyb", Operations.StringRecognizer("aab").Compose(both).PrintSinglePath());
        Assert.Null(Operations.StringRecognizer("aba").Compose(both).PrintSinglePath());
        // a path that first goes round a loop of the star
        Assert.Equal("abc", Operations.StringSetRecognizer("ab").KleeneStar().Concatenate(Operations.StringRecognizer("c")).PrintSinglePath());
    }

    [Fact]
    public void UnionConcatenationAndStarAcceptTheirLanguages()
    {
        IAutomaton m2 = TwoMachines()[1];
        string[] samples = { "", "a", "b", "ab", "xb", "abb", "abxb", "abab", "c", "abc", "cab", "abca" };

        // "b" and "xb" come from m2 and keep its y output; "ab" comes from the recognizer.
        IAutomaton union = m2.Union(Operations.StringRecognizer("ab"));
        Assert.Equal(new[] { "b", "ab", "xb" }, Accepted(union, samples));
        Assert.Equal(new[] { "yb" }, Outputs(union, "xb"));

        IAutomaton concatenation = Operations.StringRecognizer("ab").Concatenate(m2);
        Assert.Equal(new[] { "abb", "abxb" }, Accepted(concatenation, samples));
        Assert.Equal(new[] { "abyb" }, Outputs(concatenation, "abxb"));

        IAutomaton star = Operations.StringSetRecognizer("ab", "c").KleeneStar();
        // The empty string is accepted, as is any sequence of "ab" and "c".
        Assert.Equal(new[] { "", "ab", "abab", "c", "abc", "cab" }, Accepted(star, samples));
    }

    [Fact]
    public void ComplementAcceptsEveryOtherStringEvenOfUnseenSymbols()
    {
        IAutomaton complement = Operations.StringSetRecognizer("ab", "c").Complement();
        // "zz" and "abz" are accepted even though z never entered the alphabet; Outputs can only
        // read z through an Other arc.
        Assert.Equal(new[] { "", "a", "b", "abc", "abab", "zz", "abz" },
            Accepted(complement, "", "a", "b", "ab", "c", "abc", "abab", "zz", "abz"));
        // Complementing twice gives back exactly "ab" and "c" on these samples.
        Assert.Equal(new[] { "ab", "c" },
            Accepted(complement.Complement(), "", "a", "b", "ab", "c", "abc", "abab", "zz", "abz"));
    }

    [Fact]
    public void DeterminizesAndMinimizesWithoutChangingTheLanguage()
    {
        string[] samples = { "", "a", "ab", "c", "abc", "cab", "abab", "abca", "cc" };
        IAutomaton star = Operations.StringSetRecognizer("ab", "c").KleeneStar();
        IAutomaton minimal = star.DeterminizeMinimzerRecognizer();
        Assert.Equal(Accepted(star, samples), Accepted(minimal, samples));

        // two states, no epsilon arcs, one arc per label: 0 -a-> 1 -b-> 0, 0 -c-> 0
        List<IState> states = States(minimal);
        Assert.Equal(2, states.Count);
        Assert.True(states[0].Final);
        Assert.False(states[1].Final);
        Assert.All(states, s => Assert.DoesNotContain(s.Arcs, a => a.Input == LabelId.Epsilon));
        // Input labels are distinct within each state, which is the one-arc-per-label check.
        Assert.All(states, s => Assert.Equal(s.Arcs.Count(), s.Arcs.Select(a => a.Input).Distinct().Count()));
        // The star has more than two reachable states, so minimization did remove states.
        Assert.True(States(star).Count > 2);

        // every state final: the partition starts from the final states alone
        IAutomaton upToA = Operations.StringSetRecognizer("", "a").DeterminizeMinimzerRecognizer();
        // The accepting start needs an a-arc and the accepting end has none, so two states remain.
        Assert.Equal(2, States(upToA).Count);
        Assert.Equal(new[] { "", "a" }, Accepted(upToA, "", "a", "aa", "b"));
    }

    [Fact]
    public void GlobalReplaceRewritesEveryOccurrence()
    {
        IAutomaton abToZ = Operations.GlobalReplace("ab", "Z");
        // Characters around a match are copied unchanged.
        Assert.Equal(new[] { "xZy" }, Outputs(abToZ, "xaby"));
        Assert.Equal(new[] { "ZZ" }, Outputs(abToZ, "abab"));
        // In "aab", the first a starts no match and is copied; the following "ab" becomes Z.
        Assert.Equal(new[] { "aZ" }, Outputs(abToZ, "aab"));
        Assert.Equal(new[] { "Z Z." }, Outputs(abToZ, "ab ab."));
        Assert.Equal(new[] { "hello" }, Outputs(abToZ, "hello"));
        // Empty input yields one empty output, so the replacer accepts it.
        Assert.Equal(new[] { "" }, Outputs(abToZ, ""));
        Assert.Equal("ZZ", Operations.StringRecognizer("abab").Compose(abToZ).PrintSinglePath());

        // a longer replacement; where a's overlap, each way of cutting them up is an output
        IAutomaton aaToBbb = Operations.GlobalReplace("aa", "bbb");
        Assert.Equal(new[] { "xbbby" }, Outputs(aaToBbb, "xaay"));
        Assert.Equal(new[] { "a" }, Outputs(aaToBbb, "a"));
        // "aaa" holds "aa" at two overlapping positions, giving one output for each.
        Assert.Equal(new[] { "abbb", "bbba" }, Outputs(aaToBbb, "aaa"));

        // An empty replacement deletes each occurrence: "cdacdb" becomes "ab".
        Assert.Equal(new[] { "ab" }, Outputs(Operations.GlobalReplace("cd", ""), "cdacdb"));
    }

    [Fact]
    public void AlphabetsRejectUnknownSymbolsAndNoPathPrintsNull()
    {
        var alphabet = new SimpleAlphabet();
        LabelId a = alphabet.Encode("a");
        // Encoding a known symbol returns its existing id, and Lookup finds it without adding it.
        Assert.Equal(a, alphabet.Encode("a"));
        Assert.Equal(a, alphabet.Lookup("a"));
        Assert.Equal("a", alphabet.GetSymbol(a));
        Assert.Equal("eps", alphabet.GetSymbol(LabelId.Epsilon));
        Assert.Throws<UnknownSymbolException>(() => alphabet.Lookup("b"));
        Assert.Throws<UnknownLabelIdException>(() => alphabet.GetSymbol(new LabelId(1)));

        // "ab" and "ac" share no string, so the composition has no path and prints null.
        Assert.Null(Operations.StringRecognizer("ab").Compose(Operations.StringRecognizer("ac")).PrintSinglePath());
        // A negative state id is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => Operations.StringRecognizer("ab").Compose(Operations.StringRecognizer("ab")).GetState(new StateId(-1)));
    }
}
