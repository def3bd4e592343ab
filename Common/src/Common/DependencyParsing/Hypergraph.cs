/*
 * Represents a best-scoring dependency tree as a score plus a list of (Key, Value) arcs, and
 * supplies a semiring over such trees. Add keeps the higher-scoring tree, and Mul sums scores and
 * joins arc lists, so a chart run with it yields the best tree and its arcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;

namespace Common.DependencyParsing {
    public class Deptree {
        public double Score;
        public List<KeyValuePair<int, int>> arcs = new List<KeyValuePair<int, int>>();

        public override string ToString() {
            var sb = new StringBuilder();
            foreach (var arc in arcs)
            {
                sb.AppendLine(String.Format("{0} -> {1}", arc.Key.ToString(), arc.Value.ToString()));
            }
            sb.AppendLine(Score.ToString());
            return sb.ToString();
        }
    }

    public class DeptreeSemiring : IField<Deptree>, ISemiring<Deptree> {
        public Deptree Zero {
            get { return new Deptree { Score = (double.NegativeInfinity), arcs = new List<KeyValuePair<int, int>>() }; }
        }
        public Deptree One {
            get { return new Deptree { Score = (0), arcs = new List<KeyValuePair<int, int>>() }; }
        }

        public Deptree Add(Deptree t1, Deptree t2) {
            // On a tie, t2 is returned, because the comparison is strict.
            return t1.Score > t2.Score ? t1 : t2;
        }
        public Deptree Mul(Deptree t1, Deptree t2) {
            // The result gets a fresh arc list, so neither input's list is shared or changed.
            return new Deptree { Score = t1.Score+t2.Score, arcs=new List<KeyValuePair<int,int>>(t1.arcs.Concat(t2.arcs)) };
        }
        public Deptree Sub(Deptree t1, Deptree t2) {
            throw new NotSupportedException("Subtraction is not defined for best-tree values.");
        }
        public Deptree Div(Deptree t1, Deptree t2) {
            // Only the scores are subtracted; t2's arcs are not removed, and the result keeps a
            // copy of all of t1's arcs.
            return new Deptree { Score = t1.Score-t2.Score, arcs = new List<KeyValuePair<int, int>>(t1.arcs)};
        }
    }
}
