// The worksheet example: it does the host's part for the plug-in and no more. It creates every
// class of the plug-in's assembly that implements IPlugin, calls Initialize and reads
// TermsHandled; each command-line argument is one worksheet expression.
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace Worksheet
{
    public static class Program
    {
        static readonly List<IPlugin> plugins = typeof(NonLinearSolvers.MyClass).Assembly.GetTypes()
            .Where(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (IPlugin)Activator.CreateInstance(type))
            .ToList();

        static Program()
        {
            foreach (IPlugin plugin in plugins) plugin.Initialize();
        }

        public static void Main(string[] args)
        {
            IEnumerable<string> lines = args.Length == 0 ? Registered() : args.Select(Evaluate);
            foreach (string line in lines) Console.WriteLine(line);
        }

        /// <summary>
        /// Each registered function's name and argument count, e.g. "BDQRF 5".
        /// </summary>
        public static IEnumerable<string> Registered() =>
            plugins.OfType<IPluginHandleEvaluation>()
                .SelectMany(plugin => plugin.TermsHandled)
                .Select(info => info.Text + " " + info.Arguments.Length);

        /// <summary>
        /// A term whose name and argument count match a plug-in's TermInfo goes to that plug-in
        /// with its arguments; any other expression is evaluated as it is.
        /// </summary>
        public static string Evaluate(string expression)
        {
            var store = new Store();
            try
            {
                Term[] terms = Converter.ToTerms(expression);
                Term root = terms[terms.Length - 1];
                Term[] result = null;
                foreach (IPlugin plugin in plugins)
                {
                    if (plugin is IPluginHandleEvaluation handler && plugin is IPluginLowLevelEvaluation evaluator &&
                        root.Type == TermType.Function &&
                        handler.TermsHandled.Any(info => info.Text == root.Text && info.Arguments.Length == root.ChildCount) &&
                        evaluator.ExpressionEvaluation(root, SplitArguments(terms), ref store, ref result))
                        return Converter.ToString(Decision.Preprocessing(result, ref store));
                }
                return Converter.ToString(Decision.Preprocessing(terms, ref store));
            }
            catch (EvaluationException e)
            {
                return "error: " + e.Message;
            }
        }

        /// <summary>
        /// The postfix lists of the arguments of the root, the last term.
        /// </summary>
        public static Term[][] SplitArguments(Term[] terms)
        {
            // Where the subtree ending at each term starts; those left at the end are the
            // arguments of the root.
            var starts = new Stack<int>();
            for (int i = 0; i < terms.Length - 1; i++)
            {
                int start = i;
                for (int k = 0; k < terms[i].ChildCount; k++) start = starts.Pop();
                starts.Push(start);
            }
            int[] bounds = starts.Reverse().Append(terms.Length - 1).ToArray();
            return Enumerable.Range(0, bounds.Length - 1)
                .Select(k => terms.Skip(bounds[k]).Take(bounds[k + 1] - bounds[k]).ToArray())
                .ToArray();
        }
    }
}
