/*
 * Wraps bisection as a worksheet function that finds roots of one function or a vector of
 * functions. GetTermInfos and GetTermInfos_2 describe the five- and six-argument forms, and
 * IsSupport accepts either form. LowLevelEvaluation evaluates the arguments and splits a vector of
 * functions and bounds element by element. It hands each function to a per-function solver,
 * doBisection here or Brent's own, and packs the roots into a column. doBisection first calls
 * checkArguments, which throws on a bad limit, a missing sign change or a bad precision; it then
 * halves the bracket, tests each midpoint with isConverged and returns through getResult.
 */
#region # Includes #
using System;
using System.Collections.Generic;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Symbolic;
using Converter = SMath.Manager.Converter;
#endregion

namespace NonLinearSolvers.myPrimitives
{
    /// <summary>
    /// Root finder for one function or a vector of functions, each bracketed by two bounds. Each
    /// step halves the bracket and keeps the half with the sign change.
    /// </summary>
    public class Bisection
    {
        #region # Variables #
        /// <summary>
        /// Matched by IsSupport against root.Text and used as the name in both TermInfo
        /// descriptions.
        /// </summary>
        public const string SMathFunctionName = "Bisection";
        #endregion

        #region # Wrapper #

        /// <summary>
        /// Five-argument form: a vector of functions, two bounds that may each be a scalar or a
        /// matrix, the precision and the iteration limit.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            return new TermInfo(
                SMathFunctionName,
                TermType.Function,
                "Bisection root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns a vector of solutions (if any) and the number of iterations if the optional argument \"6:variable\" is set and different from 0.",
                FunctionSections.None,
                true,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar));
        }

        /// <summary>
        /// Six-argument form: the same five arguments plus a scalar flag that asks for the
        /// iteration count.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(
                SMathFunctionName,
                TermType.Function,
                "Bisection root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns both solutions and iterations, if the \"6:variable\" parameter is set different from 0.",
                FunctionSections.None,
                false,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar));
        }

        public static bool IsSupport(Term root)
        {
            if (root.Text != SMathFunctionName)
                return false;
            // Any other count, such as 4 or 7, returns false even when the name matches.
            if (root.ChildCount == 5 || root.ChildCount == 6)
                return true;
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // doBisection is the per-function solver here; Brent reuses the overload below with
            // its own solver.
            return LowLevelEvaluation(root, args, ref context, ref result, doBisection);
        }

        /// <summary>
        /// Shared with Brent, which hands in its own per-function solve: one function, or a vector
        /// of functions with scalar bounds shared by all or vector bounds taken per function.
        /// </summary>
        internal static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result,
            Func<Term[], Term[], Term[], Term[], Term[], Term[], Store, Term[]> solve)
        {
            // Collects the postfix result: the roots of all the functions and, for a vector of
            // functions, the trailing mat that packs them.
            List<Term> terms = new List<Term>();
            // Every argument is evaluated in the context first, so names and expressions given as
            // bounds, precision or limit arrive as values.
            Term[] function = Decision.Preprocessing(args[0], ref context);
            Term[] bound_P1 = Decision.Preprocessing(args[1], ref context);
            Term[] bound_P2 = Decision.Preprocessing(args[2], ref context);
            Term[] epsilon = Decision.Preprocessing(args[3], ref context);
            Term[] maxIterations = Decision.Preprocessing(args[4], ref context);
            // Without a sixth argument the flag is "0", so getResult returns the root alone.
            Term[] showIterations = root.ChildCount == 6 ?
                Decision.Preprocessing(args[5], ref context) :
                Converter.ToTerms("0");
            // The rewrite is done on the string form, so a system written with sys() gets the
            // mat() head that getNumOfElements counts and MItem indexing expects.
            function = Converter.ToTerms(Converter.ToString(function).Replace("sys(", "mat("));
            bound_P1 = Converter.ToTerms(Converter.ToString(bound_P1).Replace("sys(", "mat("));
            bound_P2 = Converter.ToTerms(Converter.ToString(bound_P2).Replace("sys(", "mat("));
            // These MItem forms are only indexed in the vector branch; the bound forms are read
            // only when the bounds are vectors.
            MItem mFunction = Expression.SimplifyEx(SMath.Math.Symbolic.Converter.ToMItem(function), context);
            MItem mBound_P1 = Expression.SimplifyEx(SMath.Math.Symbolic.Converter.ToMItem(bound_P1), context);
            MItem mBound_P2 = Expression.SimplifyEx(SMath.Math.Symbolic.Converter.ToMItem(bound_P2), context);
            int numOfFunctions = SharedFunctions.getNumOfElements(function, context);
            int numOfBounds = SharedFunctions.getNumOfElements(bound_P1, context);
            // Both bounds must have the same count. A scalar lower bound of 1 (count 0) with an
            // upper bound [2;3] (count 2) throws SizeMismatch.
            if (numOfBounds != SharedFunctions.getNumOfElements(bound_P2, context))
                throw new EvaluationException(Errors.SizeMismatch);

            if (numOfFunctions == 0)
            {
                // A single function gets the bounds whole, whatever their shape.
                terms.AddRange(solve(function, bound_P1, bound_P2, epsilon, maxIterations, showIterations, context));
            }
            else
            {
                // Per-function bounds need as many elements as there are functions.
                if (numOfBounds != 0 && numOfBounds != numOfFunctions)
                    throw new EvaluationException(Errors.SizeMismatch);
                for (int functionCounter = 0; functionCounter < numOfFunctions; functionCounter++)
                {
                    // Element i is turned back into terms through its string form so that the
                    // solver gets plain postfix.
                    Term[] ithFunction = Converter.ToTerms(mFunction[functionCounter].ToString());
                    // A scalar bound is shared by every function; a vector bound gives element i
                    // to function i.
                    Term[] ithBound_P1 = numOfBounds == 0 ? bound_P1 : Converter.ToTerms(mBound_P1[functionCounter].ToString());
                    Term[] ithBound_P2 = numOfBounds == 0 ? bound_P2 : Converter.ToTerms(mBound_P2[functionCounter].ToString());
                    terms.AddRange(solve(ithFunction, ithBound_P1, ithBound_P2, epsilon, maxIterations, showIterations, context));
                }
                // The roots are packed as a numOfFunctions x 1 column.
                terms.AddRange(Converter.ToTerms(Convert.ToString(numOfFunctions)));
                terms.AddRange(Converter.ToTerms("1"));
                // mat takes its items plus the row and column counts. Three roots r1, r2, r3
                // become mat(r1, r2, r3, 3, 1), whose ChildCount is 5.
                terms.Add(new Term(Functions.Mat, TermType.Function, numOfFunctions + 2));
            }

            result = terms.ToArray();
            // Always returns true; every failure leaves as an EvaluationException thrown by the
            // checks or the solver.
            return true;
        }

        /// <summary>
        /// Solves one function on one bracket. Returns the root, or [root; iterations] when
        /// showIterations is not "0".
        /// </summary>
        private static Term[] doBisection(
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
            // All argument errors are raised here, before any step, and the returned value θ is
            // the iteration limit.
            int _teta = checkArguments(function, bound_P1, bound_P2, epsilon, maxIterations, store, out _epsilon, out _epsilon2);
            // Declared outside the loop so that getResult can see how many steps ran.
            int iter = 0;
            Term[] zeroC = Converter.ToTerms("0");
            Term[] twoC = Converter.ToTerms("2");
            // bracket ends and the value at the first one
            Term[] a_norm = bound_P1;
            Term[] b_norm = bound_P2;
            // Only f(a) is kept, because the sign test compares f(a) with f(c); f(b) is never
            // needed after checkArguments.
            Term[] fa_norm = SharedFunctions.setValues(function, a_norm, store);
            // midpoint of the bracket
            Term[] c_norm = null;
            // With θ = 0 the loop never runs, c_norm stays null, and getResult throws before it
            // would use it.
            Term[] fc_norm = null;
            for (; iter < _teta; iter++)
            {
                //
                // midpoint of the bracket: (a + b) / 2
                //
                localTerms.Clear();
                localTerms.AddRange(a_norm);
                localTerms.AddRange(b_norm);
                localTerms.Add(new Term("+", TermType.Operator, 2));
                localTerms.AddRange(twoC);
                localTerms.Add(new Term("/", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                c_norm = Decision.Preprocessing(localTerms.ToArray(), ref store);
                fc_norm = SharedFunctions.setValues(function, c_norm, store);
                // The test comes before the bracket update, so the midpoint just computed is the
                // root returned. A break leaves iter below θ.
                if (isConverged(fc_norm, a_norm, b_norm, _epsilon, _epsilon2, store))
                    break;
                //
                // keep [a, c] when sign(f(a))*sign(f(c)) ≤ 0, else [c, b]
                //
                localTerms.Clear();
                localTerms.AddRange(fa_norm);
                localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
                localTerms.AddRange(fc_norm);
                localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.AddRange(zeroC);
                localTerms.Add(new Term("≤", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                // The comparison evaluates to 1 for true. For x^2-2 on [0, 2], c = 1 gives f(a) =
                // -2 and f(c) = -1; the product of signs is 1, so a moves to 1. Next c = 1.5 gives
                // f = 0.25; the product is -1, so b becomes 1.5.
                if (Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString()) == 1)
                {
                    b_norm = c_norm;
                }
                else
                {
                    a_norm = c_norm;
                    // f(a) is refreshed only here, since a changes only here.
                    fa_norm = fc_norm;
                }
            }
            // After a break iter is the zero-based index of the converging step, so convergence at
            // the first midpoint reports 0.
            return getResult(c_norm, iter, _teta, showIterations, store);
        }

        /// <summary>
        /// The checks of BDQRF, shared with Brent: the iteration limit (InvalidArgument), a sign
        /// change between the bounds (ToleranceNotReached), and the precision, a scalar or a pair
        /// (TooMuchPrecisionRequested). Returns the iteration limit.
        /// </summary>
        internal static int checkArguments(
            Term[] function,
            Term[] bound_P1,
            Term[] bound_P2,
            Term[] epsilon,
            Term[] maxIterations,
            Store store,
            out Term[] _epsilon,
            out Term[] _epsilon2)
        {
            List<Term> localTerms = new List<Term>();
            // MaxIteration must be positive or zero integer
            string maxint = Converter.ToString(maxIterations);
            // A unit shows as ' and a matrix or function call shows as ( in the string form, so
            // either is rejected. A negative count is rejected too, and zero passes.
            if (maxint.LastIndexOf('\'') > -1 ||
                maxint.LastIndexOf('(') > -1 ||
                Convert.ToInt32(maxint) < 0)
                throw new EvaluationException(Errors.InvalidArgument);
            // if f(a)f(b) > 0 then exit with error; a zero at either end passes
            localTerms.AddRange(SharedFunctions.setValues(function, bound_P1, store));
            // A zero at either end makes the product 0, so that bracket passes. For x^2-2 on [2,
            // 3] both signs are 1, and the product 1 > 0 throws.
            localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
            localTerms.AddRange(SharedFunctions.setValues(function, bound_P2, store));
            localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
            localTerms.Add(new Term("*", TermType.Operator, 2));
            localTerms.AddRange(Converter.ToTerms("0"));
            localTerms.Add(new Term(">", TermType.Operator, 2));
            localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
            if (Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString()) == 1)
                throw new EvaluationException(Errors.ToleranceNotReached);
            //
            // tolerance: |f(x)| bound, or a pair (|f(x)| bound, bracket width)
            //
            _epsilon2 = null;
            // A scalar precision bounds only |f(x)|. A two-element precision gives el(ε, 1) and
            // el(ε, 2), read with one-based indices as the |f(x)| bound and the bracket-width
            // bound. Any other count, such as 3, throws.
            switch (SharedFunctions.getNumOfElements(epsilon, store))
            {
                case 0:
                    _epsilon = epsilon;
                    break;
                case 2:
                    localTerms.Clear();
                    localTerms.AddRange(epsilon);
                    localTerms.AddRange(Converter.ToTerms("1"));
                    localTerms.Add(new Term(Functions.El, TermType.Function, 2));
                    _epsilon = Decision.Preprocessing(localTerms.ToArray(), ref store);
                    localTerms.Clear();
                    localTerms.AddRange(epsilon);
                    localTerms.AddRange(Converter.ToTerms("2"));
                    localTerms.Add(new Term(Functions.El, TermType.Function, 2));
                    _epsilon2 = Decision.Preprocessing(localTerms.ToArray(), ref store);
                    break;
                default:
                    throw new EvaluationException(Errors.TooMuchPrecisionRequested);
            }
            // The string already passed the checks above and is parsed again here for the caller.
            return Convert.ToInt32(maxint);
        }

        /// <summary>
        /// |f(x)| ≤ ε, or, with a pair of tolerances, the bracket width |b - a| ≤ ε2.
        /// </summary>
        internal static bool isConverged(Term[] fx, Term[] a, Term[] b, Term[] _epsilon, Term[] _epsilon2, Store store)
        {
            // The postfix "b a -" means b - a, and "|" joins the two tests with or. With the pair
            // (1e-6, 1e-3) the search stops once the bracket is narrower than 1e-3, even when
            // |f(x)| is still larger.
            List<Term> localTerms = new List<Term>();
            localTerms.AddRange(fx);
            localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
            localTerms.AddRange(_epsilon);
            localTerms.Add(new Term("≤", TermType.Operator, 2));
            // _epsilon2 is null for a scalar precision, so only the residual test applies.
            if (_epsilon2 != null)
            {
                localTerms.AddRange(b);
                localTerms.AddRange(a);
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                localTerms.AddRange(_epsilon2);
                localTerms.Add(new Term("≤", TermType.Operator, 2));
                localTerms.Add(new Term("|", TermType.Operator, 2));
            }
            localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
            // The first term of the evaluated test is 1 for true.
            return Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString()) == 1;
        }

        /// <summary>
        /// The root, or mat(root, mat(iterations, 1, 1), 2, 1) when showIterations is not "0";
        /// ToleranceNotReached when the limit was reached.
        /// </summary>
        internal static Term[] getResult(Term[] root, int iter, int _teta, Term[] showIterations, Store store)
        {
            // iter reaches θ only when the loop ran out without a break, including θ = 0.
            if (iter >= _teta)
                throw new EvaluationException(Errors.ToleranceNotReached);
            List<Term> result = new List<Term>(root);
            // Only the first term's text is compared, so any evaluated flag other than 0 asks for
            // the count.
            if (showIterations[0].ToString() != "0")
            {
                result.AddRange(Converter.ToTerms(Convert.ToString(iter)));
                result.AddRange(Converter.ToTerms("1"));
                result.AddRange(Converter.ToTerms("1"));
                // The count becomes a 1×1 matrix. With root 1.41421 and 19 steps the result is
                // mat(1.41421, mat(19, 1, 1), 2, 1).
                result.Add(new Term(Functions.Mat, TermType.Function, 3));
                result.AddRange(Converter.ToTerms("2"));
                result.AddRange(Converter.ToTerms("1"));
                result.Add(new Term(Functions.Mat, TermType.Function, 4));
            }
            // The assembled terms are evaluated once more before they are returned.
            return Decision.Preprocessing(result.ToArray(), ref store);
        }
        #endregion
    }
}
