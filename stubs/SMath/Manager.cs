// Stand-in for SMath Studio's API (namespace SMath.Manager): the host program is not rebuilt; this
// file holds only the types and members that the plug-in and the worksheet example call.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SMath.Manager
{
    public enum TermType { Operand, Operator, Function }

    /// <summary>
    /// One item of a postfix list: an operand (number, unit or name), an operator or a function
    /// with the number of items before it that it takes.
    /// </summary>
    public class Term
    {
        public Term(string text, TermType type, int childCount)
        {
            Text = text;
            Type = type;
            ChildCount = childCount;
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ChildCount { get; }

        public override string ToString() => Text;
    }

    [Flags]
    public enum ArgumentSections
    {
        Default = 0, Scalar = 1, Matrix = 2, Vector = 4, ColumnVector = 8, Name = 16, Numeric = 32,
        Number = 64, Function = 128, Condition = 256, Variable = 512
    }

    public enum FunctionSections { None, Unknown, Common }

    public class ArgumentInfo
    {
        public ArgumentInfo(ArgumentSections sections) { }
    }

    /// <summary>
    /// A function the plug-in registers: the host hands over a term with this name and as many
    /// arguments as Arguments holds.
    /// </summary>
    public class TermInfo
    {
        public TermInfo(string name, TermType type, string description, FunctionSections section, bool flag,
            params ArgumentInfo[] arguments)
        {
            // Only the name and the arguments are kept, and the type and description are dropped.
            // SMath Studio's own TermInfo keeps them.
            Text = name;
            Arguments = arguments;
        }

        public string Text { get; }
        public ArgumentInfo[] Arguments { get; }
    }

    public class AssemblyInfo
    {
        public AssemblyInfo(string name, Version version, Guid guid) { }
    }

    public interface IPlugin : IDisposable
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
    }

    public interface IPluginHandleEvaluation : IPlugin
    {
        TermInfo[] TermsHandled { get; }
    }

    /// <summary>
    /// Names of the built-in functions.
    /// </summary>
    public static class Functions
    {
        public const string Abs = "abs", Diff = "diff", El = "el", Eval = "eval", Identity = "identity",
            Log = "log", Mat = "mat", Max = "max", Min = "min", Sign = "sign", Sqrt = "sqrt", Stack = "stack",
            Transpose = "transpose";
    }

    public enum Errors
    {
        ArgIsNotValid, ArgMustBeNonNegativeInt, ConvergenceFailure, DidNotConvergeFast, IllegalIdentifier,
        InvalidArgument, InvalidInput, NoConvergence, NotPositiveIntegers, ParameterIsNotValid, SizeMismatch,
        TooMuchPrecisionRequested, ToleranceNotReached, UnequalVectors
    }

    public class EvaluationException : Exception
    {
        public EvaluationException(Errors error) : base(error.ToString()) { }
    }

    /// <summary>
    /// Worksheet text to postfix terms and back. Precedence, lowest first: | &amp; (comparisons)
    /// (+ -) (* /) (negation) ^; ^ is right-associative and its exponent may be negated (10^-6).
    /// </summary>
    public static class Converter
    {
        const int Negation = 6, Power = 7, Atom = 9;

        internal static int Precedence(string op)
        {
            switch (op)
            {
                case "|": return 1;
                case "&": return 2;
                case "<": case ">": case "≤": case "≥": case "≡": return 3;
                case "+": case "-": return 4;
                case "*": case "/": return 5;
                case "^": return Power;
                default: return 0;
            }
        }

        public static Term[] ToTerms(string text)
        {
            var parser = new Parser { text = text };
            parser.ParseBinary(1);
            parser.SkipSpaces();
            if (parser.pos != text.Length) throw new EvaluationException(Errors.InvalidInput);
            return parser.terms.ToArray();
        }

        /// <summary>
        /// Infix text with parentheses only where precedence needs them.
        /// </summary>
        public static string ToString(Term[] terms)
        {
            var stack = new Stack<KeyValuePair<string, int>>();
            foreach (Term term in terms)
            {
                if (term.Type == TermType.Operand)
                    stack.Push(new KeyValuePair<string, int>(term.Text, Atom));
                else if (term.Type == TermType.Function)
                {
                    var args = new string[term.ChildCount];
                    for (int i = args.Length - 1; i >= 0; i--) args[i] = stack.Pop().Key;
                    stack.Push(new KeyValuePair<string, int>(term.Text + "(" + string.Join(",", args) + ")", Atom));
                }
                else if (term.ChildCount == 1)
                {
                    var operand = stack.Pop();
                    stack.Push(new KeyValuePair<string, int>(term.Text + Wrap(operand, operand.Value <= Negation), Negation));
                }
                else
                {
                    var right = stack.Pop();
                    var left = stack.Pop();
                    int p = Precedence(term.Text);
                    bool leftParens = left.Value < p || (p == Power && left.Value == Power);
                    bool rightParens = right.Value < p || (right.Value == p && p != Power) || right.Value == Negation;
                    stack.Push(new KeyValuePair<string, int>(Wrap(left, leftParens) + term.Text + Wrap(right, rightParens), p));
                }
            }
            return stack.Pop().Key;
        }

        static string Wrap(KeyValuePair<string, int> item, bool parens) => parens ? "(" + item.Key + ")" : item.Key;

        class Parser
        {
            public string text;
            public int pos;
            public readonly List<Term> terms = new List<Term>();

            public void SkipSpaces()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }

            char Peek()
            {
                SkipSpaces();
                return pos < text.Length ? text[pos] : '\0';
            }

            void Expect(char c)
            {
                if (Peek() != c) throw new EvaluationException(Errors.InvalidInput);
                pos++;
            }

            /// <summary>
            /// Left-associative operators of the given precedence and above, down to negation.
            /// </summary>
            public void ParseBinary(int level)
            {
                if (level == Negation)
                {
                    ParseUnary();
                    return;
                }
                ParseBinary(level + 1);
                while (Precedence(Peek().ToString()) == level)
                {
                    string op = text[pos++].ToString();
                    ParseBinary(level + 1);
                    terms.Add(new Term(op, TermType.Operator, 2));
                }
            }

            void ParseUnary()
            {
                if (Peek() == '-')
                {
                    pos++;
                    ParseUnary();
                    terms.Add(new Term("-", TermType.Operator, 1));
                    return;
                }
                ParsePrimary();
                if (Peek() == '^')
                {
                    pos++;
                    ParseUnary();
                    terms.Add(new Term("^", TermType.Operator, 2));
                }
            }

            void ParsePrimary()
            {
                char c = Peek();
                int start = pos;
                if (c == '(')
                {
                    pos++;
                    ParseBinary(1);
                    Expect(')');
                }
                else if (char.IsDigit(c) || c == '.')
                {
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                    int exponent = pos + (pos + 1 < text.Length && (text[pos + 1] == '-' || text[pos + 1] == '+') ? 2 : 1);
                    if (pos < text.Length && (text[pos] == 'E' || text[pos] == 'e') && exponent < text.Length && char.IsDigit(text[exponent]))
                        for (pos = exponent; pos < text.Length && char.IsDigit(text[pos]); pos++) { }
                    terms.Add(new Term(text.Substring(start, pos - start), TermType.Operand, 0));
                }
                else if (char.IsLetter(c) || c == '_' || c == '\'')
                {
                    pos++;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.')) pos++;
                    string name = text.Substring(start, pos - start);
                    if (Peek() != '(')
                    {
                        terms.Add(new Term(name, TermType.Operand, 0));
                        return;
                    }
                    pos++;
                    int count = 0;
                    while (Peek() != ')')
                    {
                        ParseBinary(1);
                        count++;
                        if (Peek() == ',') pos++;
                        else break;
                    }
                    Expect(')');
                    terms.Add(new Term(name, TermType.Function, count));
                }
                else
                    throw new EvaluationException(Errors.InvalidInput);
            }
        }
    }
}
