/*
 * Registers and evaluates an SMath function that finds roots by Ridders' method inside a bracket
 * given by two bounds. IsSupport accepts the name with five or six arguments. LowLevelEvaluation
 * evaluates them and supplies 0 for a missing sixth one. For a vector of equations it calls
 * doRidder once per equation, with either shared scalar bounds or the matching elements of the
 * bound vectors. doRidder works on postfix Term lists evaluated through Decision.Preprocessing and
 * narrows the bracket until |f(x)| or the bracket width meets epsilon. Per-equation answers are
 * gathered into a column matrix, and a single function returns its answer directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SMath.Math;
using SMath.Manager;
using SMath.Math.Matrix;

namespace NonLinearSolvers.myPrimitives
{
    /// <summary>
    /// Ridder's root-finding method
    /// </summary>
    public class Ridder
    {
        /// <summary>
        /// IsSupport compares the term text against this name, and both registrations use it.
        /// </summary>
        public const string SMathFunctionName = "Ridder";

        /// <summary>
        /// Describes the five-argument form: function, two bounds, epsilon and iteration limit. The
        /// sixth argument is mentioned only in the description text.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            string name = SMathFunctionName;
            TermType type = TermType.Function;
            string description = "Ridder's root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns a vector of solutions (if any) and the number of iterations if the optional argument \"6:variable\" is set and different from 0.";
            FunctionSections section = FunctionSections.Unknown;
            bool isClass = true;
            var args = new ArgumentInfo[] {
                   new ArgumentInfo(ArgumentSections.Function),
                   new ArgumentInfo(ArgumentSections.ColumnVector),
                   new ArgumentInfo(ArgumentSections.ColumnVector),
                   new ArgumentInfo(ArgumentSections.Variable),
                   new ArgumentInfo(ArgumentSections.Variable)
               };
            return new TermInfo(name, type, description, section, isClass, args);
        }

        /// <summary>
        /// Describes the six-argument form, whose last argument adds the iteration count to each
        /// answer.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            string name = SMathFunctionName;
            TermType type = TermType.Function;
            string description = "Ridder's root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns both solutions and iterations, if the \"6:variable\" parameter is set different from 0.";
            FunctionSections section = FunctionSections.Unknown;
            bool isClass = false;
            var args = new ArgumentInfo[] {
                   new ArgumentInfo(ArgumentSections.Function),
                   new ArgumentInfo(ArgumentSections.ColumnVector),
                   new ArgumentInfo(ArgumentSections.ColumnVector),
                   new ArgumentInfo(ArgumentSections.Variable),
                   new ArgumentInfo(ArgumentSections.Variable),
                   new ArgumentInfo(ArgumentSections.Variable)
               };
            return new TermInfo(name, type, description, section, isClass, args);
        }

        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathFunctionName && (root.ChildCount == 5 || root.ChildCount == 6))
                return true;
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            // Collects the answer terms; for a vector of equations it ends as postfix for mat(r1,
            // ..., rn, n, 1).
            List<Term> list = new List<Term>();

            Term[] function = Decision.Preprocessing(args[0], ref context);             // function
            Term[] bound_P1 = Decision.Preprocessing(args[1], ref context);             // first bound
            Term[] bound_P2 = Decision.Preprocessing(args[2], ref context);             // second bound
            Term[] epsilon = Decision.Preprocessing(args[3], ref context);              // epsilon
            Term[] maxIterations = Decision.Preprocessing(args[4], ref context);        // max iteration number
            Term[] showIterations = (root.ChildCount == 6) ?
                                        Decision.Preprocessing(args[5], ref context) :
                                        Converter.ToTerms("0");         // whether to show n. of iterations

            // Replacing sys( with mat( lets the function list and the bounds be counted and
            // indexed as matrices.
            function = Converter.ToTerms(Converter.ToString(function).Replace("sys(", "mat("));
            bound_P1 = Converter.ToTerms(Converter.ToString(bound_P1).Replace("sys(", "mat("));
            bound_P2 = Converter.ToTerms(Converter.ToString(bound_P2).Replace("sys(", "mat("));

            // The simplified MItem forms are used only to pick out element i when splitting into
            // per-equation calls; the Term forms keep the whole expressions for the scalar path.
            SMath.Math.Symbolic.MItem function_list = SMath.Math.Symbolic.Converter.ToMItem(function);
            SMath.Math.Symbolic.MItem bound_list1 = SMath.Math.Symbolic.Converter.ToMItem(bound_P1);
            SMath.Math.Symbolic.MItem bound_list2 = SMath.Math.Symbolic.Converter.ToMItem(bound_P2);
            function_list = SMath.Math.Symbolic.Expression.SimplifyEx(function_list, context);   // expand and simplify
            bound_list1 = SMath.Math.Symbolic.Expression.SimplifyEx(bound_list1, context);
            bound_list2 = SMath.Math.Symbolic.Expression.SimplifyEx(bound_list2, context);

            int size = SharedFunctions.getNumOfElements(function, context);             // functions
            int bound1 = SharedFunctions.getNumOfElements(bound_P1, context);           // bound matrix 1
            bool check = (bound1 == SharedFunctions.getNumOfElements(bound_P2, context));   // bound matrix 2
            if (!check)
                throw new EvaluationException(Errors.UnequalVectors);

            // A single function takes this path: doRidder's answer, possibly the 2x1 matrix with
            // the iteration count, is the whole result.
            if (size == 0)
                list.AddRange(doRidder(function, bound_P1, bound_P2, epsilon, maxIterations, showIterations, context));
            else
            {
                // Scalar bounds: every equation is bracketed by the same pair of values.
                if (bound1 == 0)
                {
                    for (int i = 0; i < size; i++)
                    {
                        // Each equation is taken from the simplified list by index and converted
                        // back to terms for doRidder.
                        Term[] sfunction = Converter.ToTerms(function_list[i].ToString());
                        list.AddRange(doRidder(sfunction, bound_P1, bound_P2, epsilon, maxIterations, showIterations, context));
                    }
                }
                else
                {
                    // Vector bounds give equation i its own bracket, taken from element i of both
                    // bound vectors, so they need as many elements as there are equations.
                    if (bound1 != size)
                        throw new EvaluationException(Errors.UnequalVectors);
                    for (int i = 0; i < size; i++)
                    {
                        Term[] sfunction = Converter.ToTerms(function_list[i].ToString());
                        Term[] sbound_P1 = Converter.ToTerms(bound_list1[i].ToString());
                        Term[] sbound_P2 = Converter.ToTerms(bound_list2[i].ToString());
                        list.AddRange(doRidder(sfunction, sbound_P1, sbound_P2, epsilon, maxIterations, showIterations, context));
                    }
                }
                // Postfix tail for mat with size elements plus row and column counts, hence size +
                // 2 arguments. For example, three equations give mat(r1, r2, r3, 3, 1). With the
                // flag on, each element is itself doRidder's 2x1 matrix. This list is handed back
                // without a further evaluation.
                list.AddRange(Converter.ToTerms(Convert.ToString(size)));     // number of rows
                list.AddRange(Converter.ToTerms("1"));                          // number of columns
                list.Add(new Term(Functions.Mat, TermType.Function, size + 2));
            }
            result = list.ToArray();

            return true;
        }

        /// <summary>
        /// Solves one equation inside [bound_P1, bound_P2]. It checks the limit and the bracket,
        /// splits epsilon, then loops Ridders' steps. Each step evaluates f at both bounds, at the
        /// midpoint and at the new estimate. The method returns the estimate or throws
        /// ConvergenceFailure.
        /// </summary>
        private static Term[] doRidder(Term[] function, Term[] bound_P1, Term[] bound_P2, Term[] epsilon,
                                                    Term[] maxIterations, Term[] showIterations, Store store)
        {
            List<Term> list = new List<Term>();
            List<Term> results = new List<Term>();
            #region integrity checks
            // Only the limit's text is checked here; epsilon is checked by its element count
            // below. A limit of 0 or below skips the loop and ends in ConvergenceFailure, since k
            // = 0 already meets k >= maxIt.
            string sIt = Converter.ToString(maxIterations);
            if (sIt.LastIndexOf('\'') > -1 || sIt.LastIndexOf('(') > -1)
            {
                throw new EvaluationException(Errors.InvalidArgument);
            }
            #endregion
            int k = 0;
            #region temp variables
            Term[] zero = Converter.ToTerms("0");
            Term[] one = Converter.ToTerms("1");
            Term[] two = Converter.ToTerms("2");
            // xn1 and xn2 hold the current bracket, xn is its midpoint and xn_r the Ridders
            // estimate; an1, an2, an and afxn_r are the function values at these points.
            Term[] xn1 = bound_P1;
            Term[] xn2 = bound_P2;
            Term[] xn = null;
            Term[] xn_r = null;
            Term[] an1 = null;
            Term[] an2 = null;
            Term[] an = null;
            Term[] afxn_r = null;
            Term[] eps1 = null;
            Term[] eps2 = null;
            #endregion

            #region check the interval
            // Postfix for sign(f(P1)) * sign(f(P2)) > 0. Equal signs at both bounds mean no
            // bracketed sign change and raise ConvergenceFailure. A zero at either bound gives a
            // product of 0 and passes.
            list.Clear();
            list.AddRange(SharedFunctions.setValues(function, bound_P1, store));
            list.Add(new Term(Functions.Sign, TermType.Function, 1));
            list.AddRange(SharedFunctions.setValues(function, bound_P2, store));
            list.Add(new Term(Functions.Sign, TermType.Function, 1));
            list.Add(new Term("*", TermType.Operator, 2));
            list.AddRange(zero);
            list.Add(new Term(">", TermType.Operator, 2));
            list.Add(new Term(Functions.Eval, TermType.Function, 1));
            #endregion
            int chk = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());
            if (chk == 1)   // check failure
                throw new EvaluationException(Errors.ConvergenceFailure);

            #region epsilon dimension check
            // A scalar epsilon (count 0) bounds only |f(x)|. A two-element vector sets eps1 from
            // element 1 to bound |f(x)| and eps2 from element 2 to bound the bracket width |x1 -
            // x2|; the stop test joins the two with or. Any other count is rejected.
            switch (SharedFunctions.getNumOfElements(epsilon, store))
            {
                case 0:
                    eps1 = epsilon;
                    break;
                case 2:
                    #region epsilon has 2 values (absolute value, relative value)
                    list.Clear();
                    list.AddRange(epsilon);
                    list.AddRange(one);
                    list.Add(new Term(Functions.El, TermType.Function, 2));
                    eps1 = Decision.Preprocessing(list.ToArray(), ref store);
                    list.Clear();
                    list.AddRange(epsilon);
                    list.AddRange(two);
                    list.Add(new Term(Functions.El, TermType.Function, 2));
                    eps2 = Decision.Preprocessing(list.ToArray(), ref store);
                    #endregion    
                    break;
                default:
                    throw new EvaluationException(Errors.ParameterIsNotValid);
            }
            #endregion

            int maxIt = Convert.ToInt32(Converter.ToString(maxIterations));

            while (k < maxIt)
            {
                // Midpoint xm = (x1 + x2)/2, recomputed from the current bracket on every pass.
                list.Clear();
                list.AddRange(xn1);
                list.AddRange(xn2);
                list.Add(new Term("+", TermType.Operator, 2));
                list.AddRange(two);
                list.Add(new Term("/", TermType.Operator, 2));
                list.Add(new Term(Functions.Eval, TermType.Function, 1));
                xn = Decision.Preprocessing(list.ToArray(), ref store); // first estimate of the root

                an1 = SharedFunctions.setValues(function, xn1, store);
                an2 = SharedFunctions.setValues(function, xn2, store);
                an = SharedFunctions.setValues(function, xn, store);

                #region second estimate of the root
                // Postfix for x = xm + (xm - x1)·sign(f1 - f2)·fm / sqrt(fm^2 - f1·f2). With a
                // sign change f1·f2 ≤ 0, so the root argument is at least fm^2. Swapping x1 and x2
                // flips both xm - x1 and the sign, which leaves x unchanged, so bound order does
                // not matter. Example with f = x^2 - 2 on [1, 2]: f1 = -1, f2 = 2, xm = 1.5 and fm
                // = 0.25 give 1.5 + 0.5·(-1)·0.25/sqrt(2.0625) ≈ 1.41296.
                list.Clear();
                list.AddRange(xn);
                list.AddRange(xn);
                list.AddRange(xn1);
                list.Add(new Term("-", TermType.Operator, 2));
                list.AddRange(an1);
                list.AddRange(an2);
                list.Add(new Term("-", TermType.Operator, 2));
                list.Add(new Term(Functions.Sign, TermType.Function, 1));
                list.Add(new Term("*", TermType.Operator, 2));
                list.AddRange(an);
                list.Add(new Term("*", TermType.Operator, 2));
                list.AddRange(an);
                list.AddRange(two);
                list.Add(new Term("^", TermType.Operator, 2));
                list.AddRange(an1);
                list.AddRange(an2);
                list.Add(new Term("*", TermType.Operator, 2));
                list.Add(new Term("-", TermType.Operator, 2));
                list.Add(new Term(Functions.Sqrt, TermType.Function, 1));
                list.Add(new Term("/", TermType.Operator, 2));
                list.Add(new Term("+", TermType.Operator, 2));
                list.Add(new Term(Functions.Eval, TermType.Function, 1));
                #endregion
                xn_r = Decision.Preprocessing(list.ToArray(), ref store);
                // The estimate is simplified to a single value before it is substituted into f.
                SMath.Math.Symbolic.MItem xn_ri = SMath.Math.Symbolic.Converter.ToMItem(xn_r);
                xn_r = SMath.Math.Symbolic.Expression.SimplifyEx(xn_ri, store).ToTerms(); // second estimate of the root
                afxn_r = SharedFunctions.setValues(function, xn_r, store);  // second estimate f-value

                #region stop if
                // Postfix for |f(x)| ≤ eps1, or, when eps2 is set, also |x1 - x2| ≤ eps2 joined by
                // or. The width tested is that of the bracket this pass started from. Continuing
                // the example with eps = 0.01, |f(1.41296)| ≈ 0.0035 stops the loop with k = 0.
                list.Clear();
                list.AddRange(afxn_r);
                list.Add(new Term(Functions.Abs, TermType.Function, 1));
                list.AddRange(eps1);
                list.Add(new Term("≤", TermType.Operator, 2));
                if (eps2 != null)
                { 
                    list.AddRange(xn1);
                    list.AddRange(xn2);
                    list.Add(new Term("-", TermType.Operator, 2));
                    list.Add(new Term(Functions.Abs, TermType.Function, 1));
                    list.AddRange(eps2);
                    list.Add(new Term("≤", TermType.Operator, 2));
                    list.Add(new Term("|", TermType.Operator, 2));  // or
                }
                list.Add(new Term(Functions.Eval, TermType.Function, 1));
                #endregion
                int isConv = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());
                if (isConv == 1) break;

                // The new bracket keeps the sign change. If f(xm) and f(x) differ in sign, the root
                // lies between xm and x. Otherwise, if f(x1) and f(x) differ in sign, x replaces x2,
                // or else x replaces x1.
                list.Clear();
                // With eps = 0.001 the example goes on: fm = 0.25 and f(x) ≈ -0.0035 differ in
                // sign, so the bracket becomes [1.5, 1.41296], and the reversed order is harmless.
                list.AddRange(an);
                list.AddRange(afxn_r);
                list.Add(new Term("*", TermType.Operator, 2));
                list.Add(new Term(Functions.Sign, TermType.Function, 1));
                list.AddRange(zero);
                list.Add(new Term("<", TermType.Operator, 2));
                list.Add(new Term(Functions.Eval, TermType.Function, 1));
                chk = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());

                if (chk == 1)
                {
                    xn1 = xn;
                    xn2 = xn_r;
                }
                else
                {
                    list.Clear();
                    list.AddRange(an1);
                    list.AddRange(afxn_r);
                    list.Add(new Term("*", TermType.Operator, 2));
                    list.Add(new Term(Functions.Sign, TermType.Function, 1));
                    list.AddRange(zero);
                    list.Add(new Term("<", TermType.Operator, 2));
                    list.Add(new Term(Functions.Eval, TermType.Function, 1));
                    chk = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());

                    if (chk == 1)
                    {
                        xn2 = xn_r;
                    }
                    else
                    {
                        list.Clear();
                        list.AddRange(an2);
                        list.AddRange(afxn_r);
                        list.Add(new Term("*", TermType.Operator, 2));
                        list.Add(new Term(Functions.Sign, TermType.Function, 1));
                        list.AddRange(zero);
                        list.Add(new Term("<", TermType.Operator, 2));
                        list.Add(new Term(Functions.Eval, TermType.Function, 1));
                        chk = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());

                        if (chk == 1)
                        {
                            xn1 = xn_r;
                        }
                        else
                        {
                            // Reached when none of the three products is negative; it takes the
                            // same pair as the first case.
                            xn1 = xn;
                            xn2 = xn_r;
                        }
                    }
                }
                // k counts completed bracket updates, so a stop on the first pass reports 0
                // iterations.
                k++;
            }

            // k reaches maxIt only when every pass ran without meeting the stop test.
            if (k >= maxIt)
                throw new EvaluationException(Errors.ConvergenceFailure);

            // The stop test is evaluated again on the values the loop left behind. On a break
            // these are unchanged, so only a passing estimate reaches the result.
            list.Clear();
            list.AddRange(afxn_r);
            list.Add(new Term(Functions.Abs, TermType.Function, 1));
            list.AddRange(eps1);
            list.Add(new Term("≤", TermType.Operator, 2));
            if (eps2 != null)
            { 
                list.AddRange(xn1);
                list.AddRange(xn2);
                list.Add(new Term("-", TermType.Operator, 2));
                list.Add(new Term(Functions.Abs, TermType.Function, 1));
                list.AddRange(eps2);
                list.Add(new Term("≤", TermType.Operator, 2));
                list.Add(new Term("|", TermType.Operator, 2));  // or
            }
            list.Add(new Term(Functions.Eval, TermType.Function, 1));
            chk = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());
            if (chk == 1)
            {
                results.AddRange(xn_r);

                // As in the five-argument call, the flag's first term decides. The answer then
                // becomes a 2x1 matrix with x above a 1x1 matrix holding k.
                if (showIterations[0].ToString() != "0")
                {
                    results.AddRange(Converter.ToTerms(Convert.ToString(k)));     // number of iterations
                    results.AddRange(one);
                    results.AddRange(one);
                    results.Add(new Term(Functions.Mat, TermType.Function, 3));
                    results.AddRange(two);
                    results.AddRange(one);
                    results.Add(new Term(Functions.Mat, TermType.Function, 4));
                }
            }
            else
                throw new EvaluationException(Errors.ConvergenceFailure);

            // Evaluating the assembled postfix yields the finished value or matrix that
            // LowLevelEvaluation splices into its list.
            return Decision.Preprocessing(results.ToArray(), ref store);
        }
    }
}
