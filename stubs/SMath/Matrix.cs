// Stand-in for SMath Studio's API (namespace SMath.Math.Matrix): the host program is not rebuilt;
// this file holds the evaluator's matrix operations.
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;

namespace SMath.Math.Matrix
{
    /// <summary>
    /// Works on matrix Nodes whose Args hold the items row by row, so item (i, j) sits at i * Cols
    /// + j, and builds every result through Node.Mat. Product sums item products with Arithmetic,
    /// starting from the number 0. Inverse copies the numeric values into a double array,
    /// eliminates there, then divides each result by a unit value taken from the transposed item.
    /// Sizes that do not fit raise EvaluationException with Errors.SizeMismatch.
    /// </summary>
    internal static class Matrices
    {
        public static Node Map(Node m, Func<Node, Node> f) => Node.Mat(m.Rows, m.Cols, m.Args.Select(f).ToArray());

        /// <summary>
        /// Element by element; a scalar and a 1×1 matrix combine as a 1×1 matrix.
        /// </summary>
        public static Node Zip(Node a, Node b, Func<Node, Node, Node> f)
        {
            if (!a.IsMatrix && b.Rows * b.Cols == 1) return Map(b, item => f(a, item));
            if (!b.IsMatrix && a.Rows * a.Cols == 1) return Map(a, item => f(item, b));
            if (a.Rows != b.Rows || a.Cols != b.Cols) throw new EvaluationException(Errors.SizeMismatch);
            return Node.Mat(a.Rows, a.Cols, a.Args.Select((item, i) => f(item, b.Args[i])).ToArray());
        }

        public static Node Product(Node a, Node b)
        {
            if (a.Cols != b.Rows) throw new EvaluationException(Errors.SizeMismatch);
            var items = new Node[a.Rows * b.Cols];
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < b.Cols; j++)
                {
                    Node sum = Node.Num(0);
                    for (int k = 0; k < a.Cols; k++)
                        sum = Arithmetic.Add(sum, Arithmetic.Mul(a.Args[i * a.Cols + k], b.Args[k * b.Cols + j]));
                    items[i * b.Cols + j] = sum;
                }
            return Node.Mat(a.Rows, b.Cols, items);
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting; item (i, j) of the inverse takes the
        /// inverse units of item (j, i).
        /// </summary>
        public static Node Inverse(Node m)
        {
            int n = m.Rows;
            if (m.Cols != n) throw new EvaluationException(Errors.SizeMismatch);
            if (m.Args.Any(item => !item.IsNumber)) throw new EvaluationException(Errors.InvalidArgument);
            var a = new double[n, 2 * n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) a[i, j] = m.Args[i * n + j].Value;
                a[i, n + i] = 1;
            }
            for (int c = 0; c < n; c++)
            {
                int pivot = Enumerable.Range(c, n - c).OrderByDescending(r => System.Math.Abs(a[r, c])).First();
                if (a[pivot, c] == 0) throw new EvaluationException(Errors.InvalidArgument);
                for (int j = 0; j < 2 * n; j++)
                {
                    double t = a[c, j];
                    a[c, j] = a[pivot, j];
                    a[pivot, j] = t;
                }
                double p = a[c, c];
                for (int j = 0; j < 2 * n; j++) a[c, j] /= p;
                for (int r = 0; r < n; r++)
                {
                    double factor = a[r, c];
                    if (r != c && factor != 0)
                        for (int j = 0; j < 2 * n; j++) a[r, j] -= factor * a[c, j];
                }
            }
            var items = new Node[n * n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    items[i * n + j] = Arithmetic.Div(Node.Num(a[i, n + j]), Node.Num(1, m.Args[j * n + i].Units));
            return Node.Mat(n, n, items);
        }

        public static Node Transpose(Node m)
        {
            if (!m.IsMatrix) return m;
            var items = new Node[m.Args.Length];
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++) items[j * m.Rows + i] = m.Args[i * m.Cols + j];
            return Node.Mat(m.Cols, m.Rows, items);
        }

        /// <summary>
        /// Joins its arguments vertically; a scalar counts as a 1×1 matrix.
        /// </summary>
        public static Node Stack(Node[] args)
        {
            var items = new List<Node>();
            int rows = 0, cols = 0;
            foreach (Node arg in args)
            {
                Node m = arg.IsMatrix ? arg : Node.Mat(1, 1, new[] { arg });
                if (rows > 0 && m.Cols != cols) throw new EvaluationException(Errors.SizeMismatch);
                items.AddRange(m.Args);
                rows += m.Rows;
                cols = m.Cols;
            }
            return Node.Mat(rows, cols, items.ToArray());
        }

        public static Node Identity(int n)
        {
            var items = new Node[n * n];
            for (int i = 0; i < n * n; i++) items[i] = Node.Num(i / n == i % n ? 1 : 0);
            return Node.Mat(n, n, items);
        }
    }
}
