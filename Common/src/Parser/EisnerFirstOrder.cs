using System;
using System.Collections.Generic;
using System.Text;
using Common.LinearAlgebra;

namespace Common.DependencyParsing
{
    /// <summary>
    /// Dependency parsing using Eisner's first order projective chart-parsing algorithm
    /// </summary>
    public static class EisnerFirstOrder
    {
        
        /// <summary>
        /// Defines the three types of things we hold in the chart
        /// </summary>
        public enum C
        {
            /// <summary>
            /// This is a "triangle" in Eisner's algorithm (i.e. a left dependency only)
            /// </summary>
            Left,
            /// <summary>
            /// Right dependency only
            /// </summary>
            Right,
            /// <summary>
            /// No deps
            /// </summary>
            Middle,
            /// <summary>
            /// A top (i.e. root node that stores a full sentence parse)
            /// </summary>
            Top
        }

        /// <summary>
        /// Data structure of type T -> (i,j,C) -> T's
        /// typically stores inside/outside scores during parsing routines.
        /// </summary>
        public class Chart<T>
        {
            /// <summary>
            /// the current size of the chart.
            /// </summary>
            public int N;
            /// <summary>
            /// the max size of the chart, the chart should be initialized with this value.
            /// </summary>
            public int MaxDim;
            /// <summary>
            /// the internal store (indexed by (L,R,C) is represented as a vector
            /// </summary>
            protected T[] m_store;
            /// <summary>
            /// the N value used in creating the index
            /// </summary>
            protected int m_mult;
            /// <summary>
            /// the size of m_store
            /// </summary>
            protected int m_size;

            /// <summary>
            /// create an (NxNx3+1) store
            /// </summary>
            public Chart(int N)
            {
                this.MaxDim = N;
                this.N = N;
                // m_mult keeps the construction size even when N is later lowered for a shorter
                // sentence, so reusing the chart never moves a cell.
                m_mult = N;//for (l,r,c) indexing
                m_size = 3 * m_mult * m_mult;
                // One extra slot at index m_size holds the single Top cell. For N = 4 that is 48
                // span cells plus slot 48 for Top.
                m_store = new T[m_size + 1];
            }

            /// <summary>
            /// Run a function over all the cells in the chart, useful for clearing all values.
            /// </summary>
            /// <param name="f"></param>
            public void ResetValues(Func<T> f)
            {
                // Only span cells are reset. The Top slot at m_size keeps its old value, so
                // callers set Top themselves after a reset.
                for (int i = 0; i < 3 * m_mult * m_mult; ++i)
                {
                    m_store[i] = f();
                }
            }

            /// <summary>
            /// Wrap up [l,r,C] access as a multidimensional array
            /// </summary>
            /// <param name="l"></param>
            /// <param name="r"></param>
            /// <param name="c"></param>
            /// <returns></returns>
            public T this[int l, int r, C c]
            {
                get
                {
                    return m_store[this.Index(l, r, c)];
                }
                set
                {
                    m_store[this.Index(l, r, c)] = value;
                }
            }

            /// <summary>
            /// Defines how to go to an index given a particular (l,r,C).
            /// </summary>
            /// <param name="l"></param>
            /// <param name="r"></param>
            /// <param name="c"></param>
            /// <returns></returns>
            protected int Index(int l, int r, C c)
            {
                // Top ignores l and r. Every (l, r, Top) maps to the same slot, which is why
                // chart[1, N, C.Top] works for any N, including 0.
                if (c == C.Top)
                {
                    return m_size;
                }
                // Valid l and r run 1..m_mult. With m_mult = 4, (2, 3, Middle) gives 3 * (1 * 4 +
                // 2) + 2 = 20.
                --l; --r;//because l,r are indexed from 1 because of the sentinel root node
                return 3 * (l * m_mult + r) + (int)c;
            }

            /// <summary>
            /// print out the entire chart, I think in the right order to represent a triangle, but lots of cells will be empty.
            /// (not really pretty printing, but it's late)
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("        top:: {0,8}", m_store[m_size]);
                sb.AppendLine();
                // s is the width r - l, printed widest first. Only cells with l <= r are ever
                // filled.
                for (int s = N - 1; s >= 0; --s)
                {
                    foreach (var c in new C[] { C.Left, C.Right, C.Middle })
                    {
                        sb.AppendFormat("{0,3}[{1,6}]::", s, c);
                        for (int l = 1; l <= (N - s); ++l)
                        {
                            int r = l + s;
                            sb.AppendFormat(" {0,8}", this[l, r, c]);
                        }
                        sb.AppendLine();
                    }
                    sb.AppendLine();
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Interface for types that can provide values for the chart (i.e. -log prob of a dependency arc as an edge weight)
        /// </summary>
        public interface ICosts<T>
        {
            /// <summary>
            /// Word positions are 1..N and parent 0 is the root, so Arc is called with parents
            /// 0..N.
            /// </summary>
            int N { get; }
            T Arc(int parent, int child);
        }

        /// <summary>
        /// provide a way to wrap ICosts implementors
        /// </summary>
        public class CostWrapper<T, U> : ICosts<U>
        {
            protected ICosts<T> m_inner;
            private Func<T, int, int, U> m_wrapper;

            public CostWrapper(ICosts<T> inner, Func<T, int, int, U> wrapper)
            {
                m_inner = inner;
                m_wrapper = wrapper;
            }

            public int N
            {
                get { return m_inner.N; }
            }

            public U Arc(int parent, int child)
            {
                // The wrapper gets the inner cost together with the parent and child positions, so
                // it can reweight an arc by where it sits.
                return m_wrapper(m_inner.Arc(parent, child), parent, child);
            }
        }

        public class MatrixCosts<T> : ICosts<T>
        {
            public Matrix<T> M;
            public int Dim;
            /// <summary>
            /// Arc passes positions straight to M, so M needs at least Dim + 1 rows and columns,
            /// with row 0 for the root.
            /// </summary>
            public int N { get { return Dim; } }

            public T Arc(int parent, int child)
            {
                return M[parent, child];
            }
        }

        public static U GenInside<T, U>(ICosts<T> costs, Func<U> zero, Func<int, int, bool, U> one, Func<U, U, U> add, Func<U, U, T, U> mul, ref Chart<U> c)
        {
            var N = costs.N;
            var chart = c;
            // A chart is replaced only when it is too small. A larger one is kept with N lowered,
            // and the caller gets it back through c for reuse.
            if (chart == null || N > chart.MaxDim)
            {
                chart = new Chart<U>(N);
            }
            else
            {
                chart.N = N;
            }
            c = chart;

            for (int i = 1; i <= N; i++)
            {
                // Width-zero Left and Right are the bare one-word items, seeded by one(i, i,
                // isRight). Middle has no width-zero form, so it starts at zero.
                chart[i, i, C.Left] = one(i, i, false);
                chart[i, i, C.Middle] = zero();
                chart[i, i, C.Right] = one(i, i, true);
            }

            // Spans are filled by increasing width, so every shorter span a cell reads is already
            // final. The pass with s = N adds nothing because l <= 0 never holds.
            for (int s = 1; s <= N; s++)
            {
                for (int l = 1; l <= N - s; l++)
                {
                    int r = l + s;

                    //middle
                    var m_lr = zero();
                    for (var i = l; i <= r - 1; i++)
                    {
                        // No arc is added where two halves meet in Middle, so default(T) fills the
                        // cost operand of mul.
                        m_lr = add(m_lr, mul(chart[l, i, C.Right], chart[i + 1, r, C.Left], default(T)));
                    }
                    chart[l, r, C.Middle] = m_lr;

                    //modifier left loop
                    var ml_lr = zero();
                    // Right[l, r] is headed at l and closes by attaching child j to l. With j = r
                    // it reads Middle[l, r], so Middle for this span must be computed first.
                    for (var j = l + 1; j <= r; ++j)
                    {
                        ml_lr = add(ml_lr, mul(chart[l, j, C.Middle], chart[j, r, C.Right], costs.Arc(l, j)));
                    }
                    chart[l, r, C.Right] = ml_lr;

                    //modifier right loop
                    var mr_lr = zero();
                    // Left[l, r] is headed at r and attaches child k to r. With k = l it reads
                    // Middle[l, r] from just above.
                    for (var k = l; k <= r - 1; ++k)
                    {
                        mr_lr = add(mr_lr, mul(chart[l, k, C.Left], chart[k, r, C.Middle], costs.Arc(r, k)));
                    }
                    chart[l, r, C.Left] = mr_lr;
                }
            }

            int l1 = 1, r1 = N;
            //top cell
            var top = zero();
            // Exactly one word i hangs from root 0. The whole tree is Left[1, i] and Right[i, N]
            // joined under Arc(0, i).
            for (var i = 1; i <= N; ++i)
            {
                top = add(top, mul(chart[l1, i, C.Left], chart[i, r1, C.Right], costs.Arc(0, i)));
            }
            chart[l1, r1, C.Top] = top;

            return chart[1, N, C.Top];
        }

        /// <summary>
        /// Insde algorithm, compute the normalizer Z using the inside algorithm, the cost semiring is also provided for ops.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="costs"></param>
        /// <param name="sr"></param>
        /// <returns></returns>
        public static T Inside<T>(ICosts<T> costs, ISemiring<T> sr, ref Chart<T> c)
        {
            //the intuition is that we keep track of three states and spend O(sentence length^2) to get to the top cell
            //which has the value of the insde algorithm in it.
            var N = costs.N;
            var chart = c;
            // Same reuse rule as GenInside. The chart handed back through c is the one Outside
            // later needs as insideChart.
            if (chart == null || N > chart.MaxDim)
            {
                chart = new Chart<T>(N);
            }
            else
            {
                chart.N = N;
            }
            c = chart;

            for (int i = 1; i <= N; i++)
            {
                chart[i, i, C.Left] = sr.One;
                chart[i, i, C.Middle] = sr.Zero;
                chart[i, i, C.Right] = sr.One;
            }

            // Increasing width again. For each span, Middle comes before Right and Left because
            // both read Middle[l, r].
            for (int s = 1; s <= N; s++)
            {
                for (int l = 1; l <= N - s; l++)
                {
                    int r = l + s;

                    //middle
                    var m_lr = sr.Zero;
                    for (var i = l; i <= r - 1; i++)
                    {
                        m_lr = sr.Add(m_lr, sr.Mul(chart[l, i, C.Right], chart[i + 1, r, C.Left]));
                    }
                    chart[l, r, C.Middle] = m_lr;

                    //modifier left loop
                    var ml_lr = sr.Zero;
                    for (var j = l + 1; j <= r; ++j)
                    {
                        ml_lr = sr.Add(ml_lr, sr.Mul(
                            sr.Mul(
                                chart[l, j, C.Middle],
                                chart[j, r, C.Right]),
                            costs.Arc(l, j)));
                    }
                    chart[l, r, C.Right] = ml_lr;

                    //modifier right loop
                    var mr_lr = sr.Zero;
                    for (var k = l; k <= r - 1; ++k)
                    {
                        mr_lr = sr.Add(mr_lr, sr.Mul(
                            sr.Mul(
                                chart[l, k, C.Left],
                                chart[k, r, C.Middle]),
                            costs.Arc(r, k)));
                    }
                    chart[l, r, C.Left] = mr_lr;
                }
            }


            int l1 = 1, r1 = N;
            //top cell
            var top = sr.Zero;
            for (var i = 1; i <= N; ++i)
            {
                //the cost of the root child edge should be included in the inside calculation
                top = sr.Add(top, sr.Mul(
                    sr.Mul(
                        chart[l1, i, C.Left],
                        chart[i, r1, C.Right]), costs.Arc(0, i)));
            }
            chart[l1, r1, C.Top] = top;
            
            // For N = 0 no loop runs and this returns sr.Zero, since Top ignores its indexes.
            return chart[1, N, C.Top];
        }

        /// <summary>
        /// Outside algorithm, compute the arc marginals from the inside chart, the cost semiring is also provided for ops.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="costs"></param>
        /// <param name="sr"></param>
        /// <returns></returns>
        public static Matrix<T> Outside<T>(ICosts<T> costs, IField<T> sr, Chart<T> insideChart, ref Chart<T> outChart, Matrix<T> m)
        {
            var N = costs.N;
            var chart = outChart;
            if (chart == null || N > chart.MaxDim)
            {
                chart = new Chart<T>(N);
            }
            else
            {
                chart.N = N;
            }
            outChart = chart;

            // insideChart must come from Inside on the same costs, because its Top is the total
            // every marginal is divided by.
            var tScore = insideChart[1, N, C.Top];
            //make sure sc matrix is properly sized
            if (m == null || m.Cols < N + 1)
            {
                m = new Matrix<T>(N + 1, N + 1);
            }
            for (int i = 0; i <= N; ++i)
            {
                for (int j = 0; j <= N; ++j)
                {
                    m[i, j] = sr.Zero;
                }
            }

            // Outside values accumulate with Add, so every cell starts at Zero. Top is set after
            // the reset because ResetValues skips its slot.
            chart.ResetValues(() => sr.Zero);
            chart[1, N, C.Top] = sr.One;
            int l0 = 1, r0 = N;
            // Root arcs come first. Each item's outside value is its partner's inside value times
            // the root edge, since Top's outside is One.
            for (var j = 1; j <= N; ++j)
            {
                var innerleft = insideChart[l0, j, C.Left];
                var innerright = insideChart[j, r0, C.Right];
                var edge = costs.Arc(0, j);

                chart[l0, j, C.Left] = sr.Add(chart[l0, j, C.Left],
                     sr.Mul(
                    innerright,
                edge));
                chart[j, r0, C.Right] = sr.Add(chart[j, r0, C.Right],
                    sr.Mul(
                    innerleft,
                edge));

                // This is assigned, not added, because each root arc occurs in this one
                // decomposition only. Marginal = edge * inside * outside / total.
                m[0, j] = sr.Div(sr.Mul(edge,
                    sr.Mul(
                     innerleft,
                    innerright)), tScore);
            }

            // Widest spans go first, so a cell's outside value is complete before it is pushed
            // down to the smaller items it was built from.
            for (int s = N; s > 0; --s)
            {
                for (int l = 1; l <= N - s; l++)
                {
                    int r = l + s;
                    var outerleft = chart[l, r, C.Left];
                    // This reverses the Left step: Left[l, r] came from Left[l, k], Middle[k, r]
                    // and Arc(r, k). For k = l it adds into Middle[l, r] of this same span.
                    for (int k = l; k <= r - 1; k++)
                    {
                        var innerleft = insideChart[l, k, C.Left];
                        var innermiddle = insideChart[k, r, C.Middle];
                        var edge = costs.Arc(r, k);
                        

                        chart[l, k, C.Left] = sr.Add(chart[l, k, C.Left],
                             sr.Mul(
                            sr.Mul(
                            outerleft, innermiddle),
                        edge));

                        chart[k, r, C.Middle] = sr.Add(chart[k, r, C.Middle],
                            sr.Mul(
                            sr.Mul(
                            outerleft, innerleft),
                        edge));

                        // Arc (r, k) is used by many spans, so its marginal is summed with Add
                        // over every l.
                        m[r, k] = sr.Add(m[r, k], sr.Div(sr.Mul(edge,
                            sr.Mul(
                            sr.Mul(innerleft, innermiddle),
                            outerleft)), tScore));
                    }
                    // This reverses the Right step. With j = r it also adds into Middle[l, r].
                    outerleft = chart[l, r, C.Right];
                    for (int j = l+1; j <= r; j++)
                    {
                        var innermiddle = insideChart[l, j, C.Middle];
                        var innerright = insideChart[j, r, C.Right];
                        var edge = costs.Arc(l, j);
                        

                        chart[l, j, C.Middle] = sr.Add(chart[l, j, C.Middle],
                             sr.Mul(
                            sr.Mul(
                            outerleft, innerright),
                        edge));

                        chart[j, r, C.Right] = sr.Add(chart[j, r, C.Right],
                            sr.Mul(
                            sr.Mul(
                            outerleft, innermiddle),
                        edge));

                        m[l, j] = sr.Add(m[l, j], sr.Div(sr.Mul(edge,
                            sr.Mul(
                            sr.Mul(innermiddle, innerright),
                            outerleft)), tScore));
                    }
                    // Middle is read only now, after both loops above have added their share into
                    // Middle[l, r]. Reading it earlier would lose that part.
                    outerleft = chart[l, r, C.Middle];
                    for (int k = l; k <= r - 1; k++)
                    {
                        var innerright = insideChart[l, k, C.Right];
                        var innerleft = insideChart[k + 1, r, C.Left];
                        

                        // Middle joins two halves without an arc, so nothing goes into m here.
                        chart[l, k, C.Right] = sr.Add(chart[l, k, C.Right],
                             sr.Mul(
                            outerleft, innerleft));

                        chart[k+1, r, C.Left] = sr.Add(chart[k+1, r, C.Left],
                            sr.Mul(
                            outerleft, innerright));

                    }
                }
            }

            return m;
        }

        /// <summary>
        /// specialized range to avoid LINQ overhead
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        private static IEnumerable<int> Range(int min, int max)
        {
            for (var i = min; i <= max; ++i)
            {
                yield return i;
            }
        }

    }
}
