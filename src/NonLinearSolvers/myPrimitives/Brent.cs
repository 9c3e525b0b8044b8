/*
 * Finds a root of one function, or of each function in a vector, inside a bracket using Brent's
 * method, with every value kept as an SMath term list. Bisection.LowLevelEvaluation reads and
 * checks the arguments and calls doBrent once per function. doBrent reuses Bisection's
 * checkArguments, isConverged and getResult, so both solvers raise the same errors, use the same
 * stop test and return the same output shape. Each step is built as a postfix term list and
 * evaluated by Decision.Preprocessing. Comparisons come back as 1 for true. The ends a and b, the
 * older estimates c and d, and the flag bisected carry state from one step to the next.
 */
#region # Includes #
using System;
using System.Collections.Generic;
using SMath.Manager;
using SMath.Math;
using Converter = SMath.Manager.Converter;
#endregion

namespace NonLinearSolvers.myPrimitives
{
    /// <summary>
    /// Brent's root finder for one function or a vector of functions, each bracketed by two
    /// bounds. Each step is an inverse quadratic interpolation or a secant step, and falls back to
    /// bisection when that step leaves the bracket or the bracket shrinks too slowly.
    /// </summary>
    public class Brent
    {
        #region # Variables #
        /// <summary>
        /// The name registered by both TermInfos and the only name IsSupport accepts.
        /// </summary>
        public const string SMathFunctionName = "Brent";
        #endregion

        #region # Wrapper #

        /// <summary>
        /// Five-argument form: function(s), two bounds, precision and iteration limit.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            // The bounds accept a scalar or a matrix because Bisection.LowLevelEvaluation takes
            // either scalar bounds shared by every function or vector bounds given per function.
            return new TermInfo(
                SMathFunctionName,
                TermType.Function,
                "Brent's root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns a vector of solutions (if any) and the number of iterations if the optional argument \"6:variable\" is set and different from 0.",
                FunctionSections.None,
                true,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar));
        }

        /// <summary>
        /// Six-argument form; the last argument switches on the iteration count in the output.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(
                SMathFunctionName,
                TermType.Function,
                "Brent's root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns both solutions and iterations, if the \"6:variable\" parameter is set different from 0.",
                FunctionSections.None,
                false,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar));
        }

        /// <summary>
        /// Accepts only the name Brent with five or six arguments, which are the two forms
        /// registered above.
        /// </summary>
        public static bool IsSupport(Term root)
        {
            if (root.Text != SMathFunctionName)
                return false;
            if (root.ChildCount == 5 || root.ChildCount == 6)
                return true;
            return false;
        }

        /// <summary>
        /// Arguments and results as Bisection's; each function is solved by doBrent.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Argument evaluation, the sys-to-mat rewrite, the size checks and the packing of
            // several roots into a column all happen in Bisection; only the per-function solve
            // differs.
            return Bisection.LowLevelEvaluation(root, args, ref context, ref result, doBrent);
        }

        /// <summary>
        /// Solves one function on one bracket. Returns the root, or [root; iterations] when
        /// showIterations is not "0".
        /// </summary>
        private static Term[] doBrent(
            Term[] function,
            Term[] bound_P1,
            Term[] bound_P2,
            Term[] epsilon,
            Term[] maxIterations,
            Term[] showIterations,
            Store store)
        {
            List<Term> localTerms = new List<Term>();
            Term[] _epsilon = null;
            Term[] _epsilon2 = null;
            // Throws before any step if the limit is negative or not a plain integer, if f has the
            // same nonzero sign at both bounds, or if epsilon has neither one nor two items;
            // otherwise returns the limit.
            int _teta = Bisection.checkArguments(function, bound_P1, bound_P2, epsilon, maxIterations, store, out _epsilon, out _epsilon2);
            int iter = 0;
            // Constants are built once and reused by every iteration.
            Term[] zeroC = Converter.ToTerms("0");
            Term[] twoC = Converter.ToTerms("2");
            Term[] threeC = Converter.ToTerms("3");
            Term[] fourC = Converter.ToTerms("4");
            // bracket ends; b is kept as the end with the smaller |f|, the current estimate
            Term[] a_norm = bound_P1;
            Term[] b_norm = bound_P2;
            Term[] fa_norm = SharedFunctions.setValues(function, a_norm, store);
            Term[] fb_norm = SharedFunctions.setValues(function, b_norm, store);
            // For example, with f(x) = x - 1 and bounds 3 and 0 given as a = 3, b = 0, f(a) = 2
            // and f(b) = -1. Since |-1| < |2| is false, the ends stay as given, and b = 0 is the
            // estimate.
            swapIfCloser(ref a_norm, ref b_norm, ref fa_norm, ref fb_norm, store);
            // c the estimate before b, d the one before c
            Term[] c_norm = a_norm;
            // Since c starts equal to a, f(a) ≡ f(c) holds on the first pass, so the first step is
            // always a secant step.
            Term[] fc_norm = fa_norm;
            Term[] d_norm = a_norm;
            Term[] s_norm = null;
            // Starting as true makes the first guard compare against |b - c|/2, the bracket width.
            bool bisected = true;
            // The stop test runs before each step, so the estimate of the last allowed step is
            // tested too.
            for (; iter <= _teta; iter++)
            {
                // Tests f at b, the current estimate. With a pair of tolerances, a bracket of
                // width at most ε2 also stops the loop.
                if (Bisection.isConverged(fb_norm, a_norm, b_norm, _epsilon, _epsilon2, store))
                    break;
                //
                // f(a) ≡ f(c) or f(b) ≡ f(c): secant step, else inverse quadratic interpolation
                //
                localTerms.Clear();
                localTerms.AddRange(fa_norm);
                localTerms.AddRange(fc_norm);
                localTerms.Add(new Term("≡", TermType.Operator, 2));
                localTerms.AddRange(fb_norm);
                localTerms.AddRange(fc_norm);
                localTerms.Add(new Term("≡", TermType.Operator, 2));
                localTerms.Add(new Term("|", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Interpolation divides by (f(a) - f(c)) and (f(b) - f(c)), so equal values force
                // the secant step instead.
                int secantStep = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                localTerms.Clear();
                // Trace for f(x) = x - 1, a = 3, b = 0: s = 0 - (-1)(0 - 3)/(-1 - 2) = 0 - 3/(-3)
                // = 1.
                if (secantStep == 1)
                {
                    // secant: b - f(b)*(b - a)/(f(b) - f(a))
                    localTerms.AddRange(b_norm);
                    localTerms.AddRange(fb_norm);
                    localTerms.AddRange(b_norm);
                    localTerms.AddRange(a_norm);
                    localTerms.Add(new Term("-", TermType.Operator, 2));
                    localTerms.Add(new Term("*", TermType.Operator, 2));
                    localTerms.AddRange(fb_norm);
                    localTerms.AddRange(fa_norm);
                    localTerms.Add(new Term("-", TermType.Operator, 2));
                    localTerms.Add(new Term("/", TermType.Operator, 2));
                    localTerms.Add(new Term("-", TermType.Operator, 2));
                }
                else
                {
                    // a*f(b)*f(c)/((f(a) - f(b))*(f(a) - f(c))) + b*f(a)*f(c)/((f(b) - f(a))*(f(b) - f(c)))
                    // + c*f(a)*f(b)/((f(c) - f(a))*(f(c) - f(b)))
                    addInterpolationTerm(localTerms, a_norm, fb_norm, fc_norm, fa_norm);
                    addInterpolationTerm(localTerms, b_norm, fa_norm, fc_norm, fb_norm);
                    localTerms.Add(new Term("+", TermType.Operator, 2));
                    addInterpolationTerm(localTerms, c_norm, fa_norm, fb_norm, fc_norm);
                    localTerms.Add(new Term("+", TermType.Operator, 2));
                }
                // Eval forces a numeric value for s, so the comparisons below work on numbers.
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                s_norm = Decision.Preprocessing(localTerms.ToArray(), ref store);
                //
                // bisection instead when s is not between (3a + b)/4 and b, or when |s - b| is not
                // below half the step before the last one: |b - c|/2 after a bisection, else |c - d|/2
                //
                localTerms.Clear();
                // Postfix for (s - (3a + b)/4)*(s - b) ≥ 0, which is true when s lies outside the
                // open interval between (3a + b)/4 and b. In the trace, (3·3 + 0)/4 = 2.25 and (1
                // - 2.25)(1 - 0) = -1.25, so the test fails.
                localTerms.AddRange(s_norm);
                localTerms.AddRange(threeC);
                localTerms.AddRange(a_norm);
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.AddRange(b_norm);
                localTerms.Add(new Term("+", TermType.Operator, 2));
                localTerms.AddRange(fourC);
                localTerms.Add(new Term("/", TermType.Operator, 2));
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.AddRange(s_norm);
                localTerms.AddRange(b_norm);
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.AddRange(zeroC);
                localTerms.Add(new Term("≥", TermType.Operator, 2));
                localTerms.AddRange(s_norm);
                localTerms.AddRange(b_norm);
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                // In the trace, |s - b| = 1 and, after the initial bisected = true, |b - c|/2 = |0
                // - 3|/2 = 1.5, so 1 ≥ 1.5 is false and s = 1 is kept.
                localTerms.AddRange(bisected ? b_norm : c_norm);
                localTerms.AddRange(bisected ? c_norm : d_norm);
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                localTerms.AddRange(twoC);
                localTerms.Add(new Term("/", TermType.Operator, 2));
                localTerms.Add(new Term("≥", TermType.Operator, 2));
                localTerms.Add(new Term("|", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                // Stored for the next pass, where it selects which earlier step width the second
                // guard uses.
                bisected = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString()) == 1;
                if (bisected)
                {
                    // midpoint of the bracket: (a + b) / 2
                    localTerms.Clear();
                    localTerms.AddRange(a_norm);
                    localTerms.AddRange(b_norm);
                    localTerms.Add(new Term("+", TermType.Operator, 2));
                    localTerms.AddRange(twoC);
                    localTerms.Add(new Term("/", TermType.Operator, 2));
                    localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                    s_norm = Decision.Preprocessing(localTerms.ToArray(), ref store);
                }
                Term[] fs_norm = SharedFunctions.setValues(function, s_norm, store);
                // The shift must happen before b may be replaced, so that c keeps the old b and d
                // keeps the old c.
                d_norm = c_norm;
                c_norm = b_norm;
                fc_norm = fb_norm;
                //
                // s replaces b when sign(f(a))*sign(f(s)) < 0, else a
                //
                localTerms.Clear();
                localTerms.AddRange(fa_norm);
                localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
                localTerms.AddRange(fs_norm);
                localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.AddRange(zeroC);
                localTerms.Add(new Term("<", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                // When f(s) is exactly 0 the product is 0, which is not < 0, so s replaces a. In
                // the trace, a becomes 1 with f(a) = 0.
                if (Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString()) == 1)
                {
                    b_norm = s_norm;
                    fb_norm = fs_norm;
                }
                else
                {
                    a_norm = s_norm;
                    fa_norm = fs_norm;
                }
                // Restores b as the end with the smaller |f|. In the trace, |0| < |-1| swaps the
                // ends to a = 0, b = 1, f(b) = 0, so the next test stops with iter = 1.
                swapIfCloser(ref a_norm, ref b_norm, ref fa_norm, ref fb_norm, store);
            }
            // The loop allows iter to reach _teta, so passing _teta + 1 makes getResult throw only
            // when every test failed. With a limit of 0, only a bound that already meets the
            // tolerance is returned.
            return Bisection.getResult(b_norm, iter, _teta + 1, showIterations, store);
        }

        /// <summary>
        /// Swaps the bracket ends when |f(a)| &lt; |f(b)|, so that b is the better estimate.
        /// </summary>
        private static void swapIfCloser(ref Term[] a_norm, ref Term[] b_norm, ref Term[] fa_norm, ref Term[] fb_norm, Store store)
        {
            List<Term> localTerms = new List<Term>();
            localTerms.AddRange(fa_norm);
            localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
            localTerms.AddRange(fb_norm);
            localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
            localTerms.Add(new Term("<", TermType.Operator, 2));
            localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
            // The swap happens only when |f(a)| is strictly smaller, so ends with equal |f| keep
            // their order.
            if (Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString()) == 1)
            {
                Term[] temp = a_norm;
                a_norm = b_norm;
                b_norm = temp;
                temp = fa_norm;
                fa_norm = fb_norm;
                fb_norm = temp;
            }
        }

        /// <summary>
        /// Adds one term of the inverse quadratic interpolation: x*f1*f2/((fx - f1)*(fx - f2)).
        /// </summary>
        private static void addInterpolationTerm(List<Term> localTerms, Term[] x, Term[] f1, Term[] f2, Term[] fx)
        {
            // Appends the postfix form x f1 * f2 * fx f1 - fx f2 - * /, one complete value on the
            // list. The caller joins the three terms with +.
            localTerms.AddRange(x);
            localTerms.AddRange(f1);
            localTerms.Add(new Term("*", TermType.Operator, 2));
            localTerms.AddRange(f2);
            localTerms.Add(new Term("*", TermType.Operator, 2));
            localTerms.AddRange(fx);
            localTerms.AddRange(f1);
            localTerms.Add(new Term("-", TermType.Operator, 2));
            localTerms.AddRange(fx);
            localTerms.AddRange(f2);
            localTerms.Add(new Term("-", TermType.Operator, 2));
            localTerms.Add(new Term("*", TermType.Operator, 2));
            localTerms.Add(new Term("/", TermType.Operator, 2));
        }
        #endregion
    }
}
