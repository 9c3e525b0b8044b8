// Stand-in for SMath Studio's API (namespace SMath.Math): the host program is not rebuilt; this
// file holds the plug-in interface, the context and the evaluator that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Matrix;

namespace SMath.Math
{
    public interface IPluginLowLevelEvaluation : IPlugin
    {
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
    }

    /// <summary>
    /// The worksheet's context; this stand-in keeps no definitions in it.
    /// </summary>
    public class Store { }

    public static class Decision
    {
        /// <summary>
        /// Evaluates a postfix list and returns the result as a postfix list.
        /// </summary>
        public static Term[] Preprocessing(Term[] terms, ref Store store)
        {
            // The store is never read, so no worksheet definitions take part in the result. SMath
            // Studio evaluates against the definitions held in the store.
            return Arithmetic.Evaluate(Node.FromTerms(terms)).ToTerms();
        }
    }

    /// <summary>
    /// A value or an expression: a number with integer powers of units, a name, an operator or
    /// function applied to its arguments, or a matrix of items given row by row.
    /// </summary>
    internal sealed class Node
    {
        public string Name;
        public Node[] Args;
        public double Value;
        public SortedDictionary<string, int> Units = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public int Rows, Cols;

        public bool IsNumber => Name == null && Rows == 0;
        public bool IsMatrix => Rows > 0;
        public bool IsSymbol => Name != null && Args == null;

        public static Node Num(double value, SortedDictionary<string, int> units = null)
        {
            var node = new Node { Value = value };
            if (units != null) node.Units = units;
            return node;
        }

        public static Node Sym(string name) => new Node { Name = name };

        public static Node Call(string name, params Node[] args) => new Node { Name = name, Args = args };

        public static Node Mat(int rows, int cols, Node[] items) => new Node { Rows = rows, Cols = cols, Args = items };

        public static Node FromTerms(Term[] terms)
        {
            var stack = new Stack<Node>();
            foreach (Term term in terms)
            {
                double value;
                if (term.Type == TermType.Operand)
                {
                    stack.Push(double.TryParse(term.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ?
                        Num(value) : Sym(term.Text));
                    continue;
                }
                var args = new Node[term.ChildCount];
                for (int i = args.Length - 1; i >= 0; i--) args[i] = stack.Pop();
                stack.Push(Call(term.Text, args));
            }
            return stack.Pop();
        }

        public Term[] ToTerms()
        {
            var terms = new List<Term>();
            Emit(terms);
            return terms.ToArray();
        }

        /// <summary>
        /// A number with units comes out as magnitude*'unit^power/'unit^power, e.g. 2*'m/'s^2.
        /// </summary>
        void Emit(List<Term> terms)
        {
            if (IsSymbol)
            {
                terms.Add(new Term(Name, TermType.Operand, 0));
                return;
            }
            if (Args != null)
            {
                foreach (Node arg in Args) arg.Emit(terms);
                if (IsMatrix)
                {
                    Num(Rows).Emit(terms);
                    Num(Cols).Emit(terms);
                }
                terms.Add(IsMatrix ? new Term(Functions.Mat, TermType.Function, Args.Length + 2) :
                    new Term(Name, Converter.Precedence(Name) > 0 ? TermType.Operator : TermType.Function, Args.Length));
                return;
            }
            terms.Add(new Term(System.Math.Abs(Value).ToString("R", CultureInfo.InvariantCulture), TermType.Operand, 0));
            if (Value < 0) terms.Add(new Term("-", TermType.Operator, 1));
            foreach (var unit in Units.Where(u => u.Value > 0).Concat(Units.Where(u => u.Value < 0)))
            {
                terms.Add(new Term(unit.Key, TermType.Operand, 0));
                if (System.Math.Abs(unit.Value) != 1)
                {
                    terms.Add(new Term(System.Math.Abs(unit.Value).ToString(CultureInfo.InvariantCulture), TermType.Operand, 0));
                    terms.Add(new Term("^", TermType.Operator, 2));
                }
                terms.Add(new Term(unit.Value > 0 ? "*" : "/", TermType.Operator, 2));
            }
        }
    }

    /// <summary>
    /// The evaluator, in doubles. Names that are no built-in stay symbols, and an operation with a
    /// symbol stays an expression whose numeric parts are folded.
    /// </summary>
    internal static class Arithmetic
    {
        public static Node Evaluate(Node node)
        {
            if (node.IsNumber) return node;
            if (node.IsSymbol)
                return node.Name[0] == '\'' ?
                    Node.Num(1, new SortedDictionary<string, int>(StringComparer.Ordinal) { { node.Name, 1 } }) : node;
            Node[] args = node.Args.Select(Evaluate).ToArray();
            return node.IsMatrix ? Node.Mat(node.Rows, node.Cols, args) : Apply(node.Name, args);
        }

        static Node Apply(string name, Node[] a)
        {
            switch (name)
            {
                case "+": return Add(a[0], a[1]);
                case "-": return a.Length == 1 ? Neg(a[0]) : Sub(a[0], a[1]);
                case "*": return Mul(a[0], a[1]);
                case "/": return Div(a[0], a[1]);
                case "^": return Pow(a[0], a[1]);
                case "<": case ">": case "≤": case "≥": case "≡": case "&": case "|": return Compare(name, a[0], a[1]);
                case Functions.Mat: case "sys":
                    int rows = ToInt(a[a.Length - 2]), cols = ToInt(a[a.Length - 1]);
                    if (rows * cols != a.Length - 2) throw new EvaluationException(Errors.SizeMismatch);
                    return Node.Mat(rows, cols, a.Take(a.Length - 2).ToArray());
                case Functions.Eval: return a[0];
                case Functions.El: return a[0].IsMatrix ? a[0].Args[ToInt(a[1]) - 1] : a[0];
                case Functions.Stack: return Matrices.Stack(a);
                case Functions.Transpose: return Matrices.Transpose(a[0]);
                case Functions.Identity: return Matrices.Identity(ToInt(a[0]));
                case Functions.Min: case Functions.Max: return Extreme(name, a);
                case Functions.Diff:
                    if (!a[1].IsSymbol) throw new EvaluationException(Errors.InvalidArgument);
                    return Derivative(a[0], a[1].Name);
                case Functions.Abs: case Functions.Sign: case Functions.Sqrt: case Functions.Log:
                case "exp": case "ln": case "sin": case "cos": case "tan":
                    return Elementary(name, a);
                default: return Node.Call(name, a);
            }
        }

        static bool IsZero(Node a) => a.IsNumber && a.Value == 0;

        static bool IsOne(Node a) => a.IsNumber && a.Value == 1 && a.Units.Count == 0;

        static int ToInt(Node a)
        {
            if (!a.IsNumber || a.Units.Count > 0 || a.Value != System.Math.Floor(a.Value))
                throw new EvaluationException(Errors.InvalidArgument);
            return (int)a.Value;
        }

        /// <summary>
        /// The units two numbers share; an exact 0 goes with any units.
        /// </summary>
        static SortedDictionary<string, int> SameUnits(Node a, Node b)
        {
            if (a.Value == 0) return b.Units;
            if (b.Value == 0 || a.Units.SequenceEqual(b.Units)) return a.Units;
            throw new EvaluationException(Errors.InvalidArgument);
        }

        /// <summary>
        /// Powers of a times numerator/denominator, plus the powers of b times sign.
        /// </summary>
        static SortedDictionary<string, int> Units(Node a, int numerator, int denominator, Node b = null, int sign = 0)
        {
            var units = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var unit in a.Units)
            {
                if (unit.Value * numerator % denominator != 0) throw new EvaluationException(Errors.InvalidArgument);
                units[unit.Key] = unit.Value * numerator / denominator;
            }
            if (b != null)
                foreach (var unit in b.Units)
                {
                    int power;
                    units.TryGetValue(unit.Key, out power);
                    units[unit.Key] = power + sign * unit.Value;
                }
            foreach (string key in units.Where(u => u.Value == 0).Select(u => u.Key).ToList()) units.Remove(key);
            return units;
        }

        public static Node Add(Node a, Node b)
        {
            if (a.IsMatrix || b.IsMatrix) return Matrices.Zip(a, b, Add);
            if (a.IsNumber && b.IsNumber) return Node.Num(a.Value + b.Value, SameUnits(a, b));
            if (IsZero(a)) return b;
            if (IsZero(b)) return a;
            return Node.Call("+", a, b);
        }

        public static Node Sub(Node a, Node b)
        {
            if (a.IsMatrix || b.IsMatrix) return Matrices.Zip(a, b, Sub);
            if (a.IsNumber && b.IsNumber) return Node.Num(a.Value - b.Value, SameUnits(a, b));
            if (IsZero(a)) return Neg(b);
            if (IsZero(b)) return a;
            return Node.Call("-", a, b);
        }

        static Node Neg(Node a)
        {
            if (a.IsMatrix) return Matrices.Map(a, Neg);
            if (a.IsNumber) return Node.Num(-a.Value, a.Units);
            if (a.Name == "-" && a.Args.Length == 1) return a.Args[0];
            return Node.Call("-", a);
        }

        public static Node Mul(Node a, Node b)
        {
            if (a.IsMatrix && b.IsMatrix) return Matrices.Product(a, b);
            if (a.IsMatrix) return Matrices.Map(a, item => Mul(item, b));
            if (b.IsMatrix) return Matrices.Map(b, item => Mul(a, item));
            if (a.IsNumber && b.IsNumber) return Node.Num(a.Value * b.Value, Units(a, 1, 1, b, 1));
            if (IsZero(a) || IsZero(b)) return Node.Num(0);
            if (IsOne(a)) return b;
            if (IsOne(b)) return a;
            return Node.Call("*", a, b);
        }

        public static Node Div(Node a, Node b)
        {
            if (b.IsMatrix) throw new EvaluationException(Errors.SizeMismatch);
            if (a.IsMatrix) return Matrices.Map(a, item => Div(item, b));
            if (a.IsNumber && b.IsNumber) return Node.Num(a.Value / b.Value, Units(a, 1, 1, b, -1));
            if (IsZero(a)) return Node.Num(0);
            if (IsOne(b)) return a;
            return Node.Call("/", a, b);
        }

        /// <summary>
        /// A matrix takes only the power -1, its inverse.
        /// </summary>
        static Node Pow(Node a, Node b)
        {
            if (a.IsMatrix)
            {
                if (!b.IsNumber || b.Value != -1) throw new EvaluationException(Errors.InvalidArgument);
                return Matrices.Inverse(a);
            }
            if (a.IsNumber && b.IsNumber)
            {
                if (b.Units.Count > 0) throw new EvaluationException(Errors.InvalidArgument);
                return Node.Num(System.Math.Pow(a.Value, b.Value), a.Units.Count == 0 ? null : Units(a, ToInt(b), 1));
            }
            if (IsZero(b)) return Node.Num(1);
            if (IsOne(b)) return a;
            return Node.Call("^", a, b);
        }

        /// <summary>
        /// Comparisons and &amp; | give 1 or 0.
        /// </summary>
        static Node Compare(string op, Node a, Node b)
        {
            if (!a.IsNumber || !b.IsNumber) return Node.Call(op, a, b);
            double x = a.Value, y = b.Value;
            if (op != "&" && op != "|") SameUnits(a, b);
            bool result = op == "<" ? x < y : op == ">" ? x > y : op == "≤" ? x <= y : op == "≥" ? x >= y :
                op == "≡" ? x == y : op == "&" ? x != 0 && y != 0 : x != 0 || y != 0;
            return Node.Num(result ? 1 : 0);
        }

        /// <summary>
        /// min and max over all the elements of their arguments.
        /// </summary>
        static Node Extreme(string name, Node[] a)
        {
            Node[] items = a.SelectMany(item => item.IsMatrix ? item.Args : new[] { item }).ToArray();
            if (items.Any(item => !item.IsNumber)) return Node.Call(name, a);
            Node result = items[0];
            foreach (Node item in items)
            {
                SameUnits(result, item);
                if (name == Functions.Min ? item.Value < result.Value : item.Value > result.Value) result = item;
            }
            return result;
        }

        static Node Elementary(string name, Node[] a)
        {
            if (a.Any(item => !item.IsNumber)) return Node.Call(name, a);
            double x = a[0].Value;
            switch (name)
            {
                case Functions.Abs: return Node.Num(System.Math.Abs(x), a[0].Units);
                case Functions.Sign: return Node.Num(x > 0 ? 1 : x < 0 ? -1 : 0);
                case Functions.Sqrt: return Node.Num(System.Math.Sqrt(x), Units(a[0], 1, 2));
            }
            if (a.Any(item => item.Units.Count > 0)) throw new EvaluationException(Errors.InvalidArgument);
            switch (name)
            {
                case "exp": return Node.Num(System.Math.Exp(x));
                case "ln": return Node.Num(System.Math.Log(x));
                case "sin": return Node.Num(System.Math.Sin(x));
                case "cos": return Node.Num(System.Math.Cos(x));
                case "tan": return Node.Num(System.Math.Tan(x));
                default: return Node.Num(System.Math.Log(x) / System.Math.Log(a.Length == 2 ? a[1].Value : 10));
            }
        }

        static bool Contains(Node node, string name) =>
            node.IsSymbol ? node.Name == name : node.Args != null && node.Args.Any(arg => Contains(arg, name));

        /// <summary>
        /// The symbolic derivative by the sum, product, quotient, power and chain rules, folded as
        /// it is built.
        /// </summary>
        static Node Derivative(Node node, string x)
        {
            if (node.IsMatrix) return Matrices.Map(node, item => Derivative(item, x));
            if (node.IsNumber) return Node.Num(0);
            if (node.IsSymbol) return Node.Num(node.Name == x ? 1 : 0);
            Node u = node.Args[0], du = Derivative(u, x);
            Node v = node.Args.Length > 1 ? node.Args[1] : null;
            switch (node.Name)
            {
                case "+": return Add(du, Derivative(v, x));
                case "-": return v == null ? Neg(du) : Sub(du, Derivative(v, x));
                case "*": return Add(Mul(du, v), Mul(u, Derivative(v, x)));
                case "/": return Div(Sub(Mul(du, v), Mul(u, Derivative(v, x))), Pow(v, Node.Num(2)));
                case "^":
                    if (!Contains(v, x)) return Mul(Mul(v, Pow(u, Sub(v, Node.Num(1)))), du);
                    return Mul(node, Add(Mul(Derivative(v, x), Apply("ln", new[] { u })), Div(Mul(v, du), u)));
                case "exp": return Mul(node, du);
                case "ln": return Div(du, u);
                case Functions.Log:
                    return Derivative(Div(Apply("ln", new[] { u }), Apply("ln", new[] { v ?? Node.Num(10) })), x);
                case Functions.Sqrt: return Div(du, Mul(Node.Num(2), node));
                case Functions.Abs: return Mul(Apply(Functions.Sign, new[] { u }), du);
                case "sin": return Mul(Apply("cos", new[] { u }), du);
                case "cos": return Neg(Mul(Apply("sin", new[] { u }), du));
                case "tan": return Div(du, Pow(Apply("cos", new[] { u }), Node.Num(2)));
                case Functions.Sign: return Node.Num(0);
                default: throw new EvaluationException(Errors.InvalidArgument);
            }
        }
    }
}
