using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Geometry;
using Common.GraphTheory;
using Common.LinearAlgebra;
using Common.Numeric;
using Common.Optimization;
using Common.ParserGenerator;
using Common.Utils;
using Xunit;

// Common's algorithms (beside the automata): optimizers, graphs, matchings, convex hulls and the
// parser combinators.
public class AlgorithmsTests
{
    // (x - 1)^2 + 2 (y + 2)^2 + 3: least, 3, at (1, -2)
    class Bowl : IFunction, IDifferentiableFunction
    {
        /// <summary>
        /// When set, the gradient points uphill, which is what GradientCheck has to report.
        /// </summary>
        public bool WrongGradient;

        /// <summary>
        /// A fresh gradient array on each call, since ValueAt adds to the one it is given.
        /// </summary>
        public double Evaluate(Point p) => ValueAt(p.ToArray(), new double[2]);

        public double ValueAt(double[] x, double[] gradient)
        {
            double sign = WrongGradient ? -1 : 1;
            // The gradient is added to, not set: a caller that reuses the array must zero it
            // first.
            gradient[0] += sign * 2 * (x[0] - 1);
            gradient[1] += sign * 4 * (x[1] + 2);
            return (x[0] - 1) * (x[0] - 1) + 2 * (x[1] + 2) * (x[1] + 2) + 3;
        }
    }

    /// <summary>
    /// Runs the action and returns what Logger wrote meanwhile. The handler comes off the static
    /// event even when the action throws, so no later test's output is caught.
    /// </summary>
    static string Logged(Action a)
    {
        var log = new StringBuilder();
        Logger.LogEvent onLog = s => { lock (log) log.Append(s); };
        Logger.OnLog += onLog;
        try
        {
            a();
        }
        finally
        {
            Logger.OnLog -= onLog;
        }
        return log.ToString();
    }

    [Fact]
    public void MinimizesAFunctionOfTwoVariables()
    {
        var start = new Point(new[] { 4.0, 3.0 });
        PointValue best = null;
        Logged(() => best = new DownhillSimplex().Minimize(start, 1.0, new Bowl()));
        Assert.Equal(3, best.Value, 2); // to the simplex's tolerance, 0.001 of the value
        Assert.Equal(1, best.Point[0], 1);
        Assert.Equal(-2, best.Point[1], 1);

        // a grid of 4 steps a side from (-3, -4) over 8 by 8: the nearest grid point is (1, -2)
        best = new GridSearchOptimizer(4).Minimize(new Point(new[] { -3.0, -4.0 }), new Point(new[] { 8.0, 8.0 }), new Bowl());
        Assert.Equal(new[] { 1.0, -2.0 }, best.Point);
        Assert.Equal(3, best.Value);

        best = new MSFDownhillSimplex().Minimize(start, 1.0, new Bowl());
        Assert.Equal(3, best.Value, 6);
        Assert.Equal(1, best.Point[0], 3);
        Assert.Equal(-2, best.Point[1], 3);

        double[] x = null;
        Logged(() => x = new AdaptiveGradientDescent { ConvergenceTolerance = 1e-9 }.Minimize(new Bowl(), new[] { 4.0, 3.0 }));
        Assert.Equal(1, x[0], 3);
        Assert.Equal(-2, x[1], 3);

        // Assert.Throws wants exactly Exception. The IndexOutOfRangeException that Bowl would
        // throw on reading x[1] of a one-dimensional point would not pass.
        Assert.Throws<Exception>(() => new DownhillSimplex().Minimize(new Point(new[] { 1.0 }), 1.0, new Bowl()));
    }

    [Fact]
    public void GradientCheckFindsAWrongGradient()
    {
        var grad = new double[2];
        // With the sign flipped, a step against the gradient goes uphill from (4, 3), so the check
        // sees the value rise.
        Assert.Contains("ERROR: found increase along opposite of gradient",
            Logged(() => new GradientCheck(new Bowl { WrongGradient = true }).ValueAt(new[] { 4.0, 3.0 }, grad)));
        Assert.DoesNotContain("ERROR", Logged(() => new GradientCheck(new Bowl()).ValueAt(new[] { 4.0, 3.0 }, new double[2])));
    }

    /// <summary>
    /// Each edge is {origin, terminus, weight}, and nodes are labelled n0, n1, and so on.
    /// </summary>
    static SimpleDirectedGraph Graph(int nodes, params double[][] edges) => new SimpleDirectedGraph
    {
        NodeLabels = Enumerable.Range(0, nodes).Select(i => "n" + i).ToArray(),
        Edges = edges.Select(e => new SimpleDirectedGraph.Edge { Origin = (int)e[0], Terminus = (int)e[1], Weight = e[2] }).ToArray(),
    };

    // a node of a search for a path to 6 by steps of +1 and +2, each step costing 1, 6 - position estimating what is left
    class Walk : IImplicitGraphNode<Walk>
    {
        public int Position, Steps;
        public List<int> Path = new List<int> { 0 };
        public bool IsFinal => Position == 6;
        /// <summary>
        /// Each successor gets a copied path, so branches of the search share no list.
        /// </summary>
        public IEnumerable<Walk> Successors() => new[] { 1, 2 }.Where(d => Position + d <= 6)
            .Select(d => new Walk { Position = Position + d, Steps = Steps + 1, Path = Path.Concat(new[] { Position + d }).ToList() });
        /// <summary>
        /// Reversed: the walk with the smaller estimate compares greater. The estimate is steps
        /// taken plus half the distance left; a step covers at most 2, so it never exceeds the
        /// steps still needed.
        /// </summary>
        public int CompareTo(Walk other) => (other.Steps + (6 - other.Position) / 2.0).CompareTo(Steps + (6 - Position) / 2.0);
    }

    [Fact]
    public void FindsShortestPathsAndCycles()
    {
        // weights are minus the distances: the best path is the one of greatest weight
        var g = Graph(4, new[] { 0, 1, -4.0 }, new[] { 0, 2, -1.0 }, new[] { 2, 1, -2.0 }, new[] { 1, 3, -1.0 }, new[] { 2, 3, -5.0 });
        var d = new Dijkstra(g, 0, true);
        // Node 1 is reached best through 2 (-1 - 2 = -3, not -4). Node 3 is reached through 1 (-3
        // - 1 = -4, not -1 - 5 = -6).
        Assert.Equal(new[] { 0.0, -3, -1, -4 }, d.Predecessor.Select(p => p.Value));
        Assert.Equal(new[] { 3, 1, 2, 0 }, d.Predecessor[3].Backtrace.Enumerate());

        // g has no cycle at all.
        Assert.Empty(GraphAlgorithms.PositiveWeightCycles(g));
        var cyclic = Graph(3, new[] { 0, 1, 2.0 }, new[] { 1, 2, -1.0 }, new[] { 2, 0, 0.5 }, new[] { 1, 0, -3.0 });
        // The only cycle of positive weight is 0-1-2-0, weighing 2 - 1 + 0.5 = 1.5. The cycle
        // 0-1-0 weighs 2 - 3 = -1.
        var cycle = Assert.Single(GraphAlgorithms.PositiveWeightCycles(cyclic));
        Assert.Equal(1.5, cycle.First);
        Assert.Equal(new[] { 0, 1, 2 }, cycle.Second);

        // AStar is internal to Common: found by name, as a caller of the library would not
        var astar = typeof(Dijkstra).Assembly.GetType("Common.GraphTheory.AStar`1").MakeGenericType(typeof(Walk));
        // true lets Activator use a non-public constructor.
        object search = Activator.CreateInstance(astar, true);
        var best = (Walk)astar.GetMethod("FindBest").Invoke(search, new object[] { new Walk() });
        // Three steps of 2 are the fewest that reach 6.
        Assert.Equal(new[] { 0, 2, 4, 6 }, best.Path);
        var three = (Walk[])astar.GetMethod("FindKBest").Invoke(search, new object[] { new Walk(), 3 });
        // After the one 3-step walk come walks of 4 steps (two steps of 2 and two of 1).
        Assert.Equal(new[] { 3, 4, 4 }, three.Select(w => w.Steps));
    }

    [Fact]
    public void MatchesBipartiteGraphs()
    {
        // X0-Y0, X1-Y0, X1-Y1, X2-Y1, X2-Y2: a perfect matching needs X0-Y0, X1-Y1, X2-Y2
        var g = new UnweightedAdjBipartiteGraph(3, 3);
        foreach (var e in new[] { (0, 0), (1, 0), (1, 1), (2, 1), (2, 2) })
            g.Add(e.Item1, e.Item2);
        HashSet<int> R, T;
        // The matching is given as the Y matched to each X, in order of X.
        Assert.Equal(new[] { 0, 1, 2 }, new MaxMatcher().Match(g, out R, out T));

        // X0 and X1 both want Y0 most; the best total (9 + 8 + 6 = 23) gives Y0 to X1
        var w = new WeightedAdjBipartiteGraph(new double[,] { { 8, 7, 1 }, { 9, 2, 1 }, { 2, 8, 6 } });
        Assert.Equal(new[] { 1, 0, 2 }, new WeightedMatcher().Match(w));
        // the best total 7 + 4 + 5 = 16, not 14 through an edge that was tight in an earlier round
        Assert.Equal(new[] { 0, 1, 2 }, new WeightedMatcher().Match(new WeightedAdjBipartiteGraph(new double[,] { { 7, 4, 2 }, { 5, 4, 0 }, { 9, 4, 5 } })));
        // two rows, three columns: X0-Y2 and X1-Y0, the padding row takes Y1
        Assert.Equal(new[] { 2, 0, 1 }, new WeightedMatcher().Match(new WeightedAdjBipartiteGraph(new double[,] { { 1, 2, 3 }, { 3, 1, 2 } })));
    }

    class Hull2D : ConvexHull
    {
        public Hull2D() : base(2) { }
        /// <summary>
        /// Exposes the protected counts, one per point in the order the points were added.
        /// </summary>
        public List<int> Refcount => m_liRefcount;
    }

    [Fact]
    public void BuildsConvexHulls()
    {
        var hull = new Hull2D();
        // (a line is c . p = 1: none of the square's may pass through the origin)
        foreach (var p in new[] { new[] { 10.0, 11 }, new[] { 13.0, 11 }, new[] { 13.0, 14 }, new[] { 12.0, 12 }, new[] { 10.0, 14 }, new[] { 11, 13.5 } })
            hull.AddPoint(new ColumnVector<double>(p));
        // the corners are on two edges of the square each, the inner points on none
        Assert.Equal(new[] { 2, 2, 2, 0, 2, 0 }, hull.Refcount);

        var hull3 = new ConvexHull3D();
        var corners = new[] { new[] { 1, 1, 1 }, new[] { 3, 1, 1 }, new[] { 1, 3, 1 }, new[] { 1, 1, 3 }, new[] { 3, 3, 1 }, new[] { 3, 1, 3 }, new[] { 1, 3, 3 }, new[] { 3, 3, 3 } };
        foreach (var c in corners)
            hull3.AddPoint(new Point3D(c[0], c[1], c[2]));
        hull3.AddPoint(new Point3D(2, 2, 2));
        hull3.AddPoint(new Point3D(2.5f, 1.5f, 2));
        // the eight corners are on the hull, the two inner points are not
        Assert.Equal(Enumerable.Range(0, 10).Select(i => i < 8), hull3.m_liRefcount.Select(c => c > 0));
    }

    // the input of the parsers: the characters of a string
    class CharLexer : ILexer<char>
    {
        readonly string m_s;
        public CharLexer(string s) { m_s = s; }
        public long Position { get; private set; }
        /// <summary>
        /// Position counts the characters read: after MoveNext, Current is the one at Position - 1.
        /// </summary>
        public char Current => m_s[(int)Position - 1];
        public void Seek(long position) => Position = position;
        /// <summary>
        /// Position grows even past the end, so EndOfStream stays true once it is reached.
        /// </summary>
        public bool MoveNext() => ++Position <= m_s.Length;
        public bool EndOfStream => Position >= m_s.Length;
        public string DebugInfo() => m_s.Substring((int)Math.Min(Position, m_s.Length));
    }

    // the one parser the language needs that the combinators do not give: one character of a set
    class CharParser : IParser<char, char>
    {
        public string Chars;
        public bool Parse(ILexer<char> l, out char c)
        {
            // '\0' stands for the end of input, so a '\0' in the text never matches. The character
            // is consumed even when it is not in the set.
            c = l.MoveNext() ? ((CharLexer)l).Current : '\0';
            return Chars.IndexOf(c) >= 0 && c != '\0';
        }
    }

    [Fact]
    public void CombinatorsParseASmallLanguage()
    {
        // text = item+ end, item = number | word; its value is the sum of the numbers and the lengths of the words
        var number = new ApplyParser<char, List<char>, int>
        {
            P = new KleeneStarParser<char, char> { Parser = new CharParser { Chars = "0123456789" }, MinOccurrences = 1 },
            F = ds => int.Parse(new string(ds.ToArray())),
        };
        var word = new ApplyParser<char, List<char>, int>
        {
            P = new KleeneStarParser<char, char> { Parser = new CharParser { Chars = "abcdefghijklmnopqrstuvwxyz" }, MinOccurrences = 1, MaxOccurrences = 5 },
            F = cs => cs.Count,
        };
        var items = new KleeneStarParser2<char, int, int, int>
        {
            Parser = new DebugParser<char, int> { Name = "item", Parser = new AlternationParser<char, int> { Parsers = new List<IParser<char, int>> { number, word } } },
            Initial = 0, Accum = (sum, i) => sum + i, Result = sum => sum, MinOccurrences = 1,
        };
        Func<string, int?> parse = s =>
        {
            var l = new CharLexer(s);
            int sum;
            bool end;
            // The end parser makes leftover input, such as the ? of "12?", fail the whole parse.
            return items.Parse(l, out sum) && new EndParser<char, bool>().Parse(l, out end) ? sum : (int?)null;
        };

        Assert.Equal(12 + 2 + 3, parse("12ab3"));
        Assert.Equal(5 + 2, parse("abcdefg")); // words of at most five letters
        Assert.Null(parse("12?"));
        Assert.Null(parse(""));

        // the debug parser says what it tried
        DebugStatics.Events = DebugEvents.Succeeded | DebugEvents.Failed;
        var said = new System.IO.StringWriter();
        var stdout = Console.Out;
        Console.SetOut(said);
        // Both the event mask and the console are static, so they are put back in finally;
        // otherwise later tests would print debug events or lose their console.
        try
        {
            parse("7?");
        }
        finally
        {
            Console.SetOut(stdout);
            DebugStatics.Events = DebugEvents.None;
        }
        // In "7?" the item parser succeeds on 7 and then fails on ?, so both kinds of event are
        // written.
        Assert.Contains("+++", said.ToString());
        Assert.Contains("--- ", said.ToString());
    }
}
