using System;
using System.Collections.Generic;

using SMath.Math;
using SMath.Manager;

namespace NonLinearSolvers.myPrimitives
{
    /// <summary>
    /// Homotopy (continuation) root-finding method: the Newton homotopy solved stage by stage
    /// </summary>
    public class Homotopy
    {
        /// <summary>
        /// Name matched by IsSupport against the term text.
        /// </summary>
        public const string SMathFunctionName = "Homotopy";

        /// <summary>
        /// Four-argument form; there is no iteration-count flag.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            string name = SMathFunctionName;
            TermType type = TermType.Function;
            string description = "Homotopy root-finding method of function(s) \"1:function\", giving a starting value \"2:condition\" for each variable; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations. Returns a vector of solutions (if any).";
            FunctionSections section = FunctionSections.Unknown;
            bool isClass = true;
            var args = new ArgumentInfo[] {
                   new ArgumentInfo(ArgumentSections.Function),
                   new ArgumentInfo(ArgumentSections.Condition),
                   new ArgumentInfo(ArgumentSections.Variable),
                   new ArgumentInfo(ArgumentSections.Variable)
               };
            return new TermInfo(name, type, description, section, isClass, args);
        }

        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathFunctionName && root.ChildCount == 4)
                return true;
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            return LowLevelEvaluation(root, args, ref context, ref result, NewtonRaphson.doNewtonRaphson);
        }

        /// <summary>
        /// Shared with HomotopyBroyden, which hands in Broyden's solver for the stages.
        /// </summary>
        internal static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result,
            Func<Term[], Term[], Term[], Term[], Term[], Store, Term[]> solve)
        {
            Term[] functions = Decision.Preprocessing(args[0], ref context);
            Term[] startingValues = Decision.Preprocessing(args[1], ref context);
            Term[] epsilon = Decision.Preprocessing(args[2], ref context);
            Term[] maxIterations = Decision.Preprocessing(args[3], ref context);

            result = doHomotopy(functions, startingValues, epsilon, maxIterations, solve, context);

            return true;
        }

        /// <summary>
        /// Solves H(x, λ) = F(x) - (1 - λ)·F(x0) = 0 for λ = 1/θ, 2/θ, …, 1, each stage from the
        /// point of the stage before, with precision ε and limit θ; the point at λ = 1 is the
        /// result. The solver's own checks of ε and θ apply: with θ = 0 the one stage λ = 1 runs
        /// with limit 0 and ends in its no-convergence error, unless NewtonRaphson finds x0 solves it.
        /// </summary>
        private static Term[] doHomotopy(Term[] functions, Term[] startingValues, Term[] epsilon,
                                         Term[] maxIterations, Func<Term[], Term[], Term[], Term[], Term[], Store, Term[]> solve, Store store)
        {
            List<Term> list = new List<Term>();

            // A system written with sys() is rewritten as mat(), as the solvers do.
            functions = Converter.ToTerms(Converter.ToString(functions).Replace("sys(", "mat("));
            startingValues = Converter.ToTerms(Converter.ToString(startingValues).Replace("sys(", "mat("));

            #region temp variables
            Term[] zero = Converter.ToTerms("0");
            Term[] one = Converter.ToTerms("1");
            Term[] Fx0 = SharedFunctions.setValues(functions, startingValues, store);
            Term[] Xk = startingValues;
            #endregion

            // A limit that is no positive integer leaves one stage, λ = 1.
            int maxIt;
            int.TryParse(Converter.ToString(maxIterations), out maxIt);
            int stages = Math.Max(maxIt, 1);
            for (int stage = 1; stage <= stages; stage++)
            {
                #region H(x, λ) = F(x) - (1 - λ)·F(x0), λ = stage / stages
                list.Clear();
                list.AddRange(functions);
                list.AddRange(one);
                list.AddRange(Converter.ToTerms(Convert.ToString(stage)));
                list.AddRange(Converter.ToTerms(Convert.ToString(stages)));
                list.Add(new Term("/", TermType.Operator, 2));
                list.Add(new Term("-", TermType.Operator, 2));
                list.AddRange(Fx0);
                list.Add(new Term("*", TermType.Operator, 2));
                list.Add(new Term("-", TermType.Operator, 2));
                #endregion

                Term[] Hk = Decision.Preprocessing(list.ToArray(), ref store);
                Xk = solve(Hk, Xk, epsilon, maxIterations, zero, store);
            }

            return Xk;
        }
    }
}
