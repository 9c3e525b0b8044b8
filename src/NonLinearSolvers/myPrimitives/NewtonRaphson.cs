/*
 * Registers and evaluates an SMath function that solves one equation or a system by Newton's
 * method. IsSupport accepts the name with four or five arguments, which matches the two TermInfo
 * descriptions. LowLevelEvaluation evaluates each argument in the caller's Store, supplies 0 for a
 * missing fifth one and passes everything to doNewtonRaphson. That method builds postfix Term
 * lists and evaluates them through Decision.Preprocessing with the same Store, stepping X(k+1) =
 * X(k) - J^-1·F(X(k)) until every function value lies within epsilon. It returns the final point,
 * or a two-row matrix holding the point and the iteration count.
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
    /// Newton-Raphson root-finding method
    /// </summary>
    public class NewtonRaphson
    {
        /// <summary>
        /// IsSupport compares the term text against this name, and both registrations use it.
        /// </summary>
        public const string SMathFunctionName = "NewtonRaphson";

        /// <summary>
        /// Describes the four-argument form; the optional fifth argument appears only in the
        /// description text.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            string name = SMathFunctionName;
            TermType type = TermType.Function;
            string description = "Newton-Raphson root-finding method of function(s) \"1:function\", giving a starting value \"2:condition\" for each variable; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations.  Returns a vector of solutions (if any) and the number of iterations if the optional argument \"5:variable\" is set and different from 0.";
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

        /// <summary>
        /// Describes the five-argument form, whose last argument turns on the iteration count in
        /// the result.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            string name = SMathFunctionName;
            TermType type = TermType.Function;
            string description = "Newton-Raphson root-finding method of function(s) \"1:function\", giving a starting value \"2:condition\" for each variable; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations.Returns both solutions and iterations, if the \"5:variable\" parameter is set and different from 0.";
            FunctionSections section = FunctionSections.Unknown;
            bool isClass = false;
            var args = new ArgumentInfo[] {
                   new ArgumentInfo(ArgumentSections.Function),
                   new ArgumentInfo(ArgumentSections.Condition),
                   new ArgumentInfo(ArgumentSections.Variable),
                   new ArgumentInfo(ArgumentSections.Variable),
                   new ArgumentInfo(ArgumentSections.Variable)
               };
            return new TermInfo(name, type, description, section, isClass, args);
        }

        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathFunctionName && (root.ChildCount == 4 || root.ChildCount == 5))
                return true;
            return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            Term[] functions = Decision.Preprocessing(args[0], ref context);
            Term[] startingValues = Decision.Preprocessing(args[1], ref context);
            Term[] epsilon = Decision.Preprocessing(args[2], ref context);
            Term[] maxIterations = Decision.Preprocessing(args[3], ref context);
            // With four arguments the flag is the term 0, so doNewtonRaphson returns only the
            // solution.
            Term[] showIterations = (root.ChildCount == 5) ? Decision.Preprocessing(args[4], ref context) : Converter.ToTerms("0");

            result = doNewtonRaphson(functions, startingValues, epsilon, maxIterations, showIterations, context);

            return true;
        }

        public static Term[] doNewtonRaphson(Term[] functions, Term[] startingValues, Term[] epsilon,
                                                        Term[] maxIterations, Term[] showIterations, Store store)
        {
            List<Term> list = new List<Term>();
            List<Term> results = new List<Term>();

            #region integrity checks
            // The text forms are checked before Convert.ToInt32 parses the limit. An epsilon
            // containing '(' or a limit containing an apostrophe or '(' is rejected as an invalid
            // parameter.
            string sEps = Converter.ToString(epsilon);
            string sIt = Converter.ToString(maxIterations);
            if (sEps.LastIndexOf('(') > -1 || sIt.LastIndexOf('\'') > -1 || sIt.LastIndexOf('(') > -1)
            {
                throw new EvaluationException(Errors.ParameterIsNotValid);
            }
            // A negative limit is rejected; a limit of 0 only tests the starting value.
            if (Convert.ToInt32(sIt) < 0)
            {
                throw new EvaluationException(Errors.InvalidArgument);
            }
            #endregion

            // Replacing sys( with mat( lets min, max, the Jacobian product and the subtraction
            // below treat the system and its starting values as matrices.
            functions = Converter.ToTerms(Converter.ToString(functions).Replace("sys(", "mat("));
            startingValues = Converter.ToTerms(Converter.ToString(startingValues).Replace("sys(", "mat("));
            int k = 0;

            #region temp variables
            // one and two build the optional result matrix; m_one is the exponent that inverts the
            // Jacobian.
            Term[] one = Converter.ToTerms("1");
            Term[] two = Converter.ToTerms("2");
            Term[] m_one = Converter.ToTerms("-1");
            Term[] Xk = startingValues;
            Term[] Jxk = null;
            #endregion

            int maxIt = Convert.ToInt32(Converter.ToString(maxIterations));
            // The stop test runs before each Jacobian, so a starting value that already satisfies
            // the precision returns with k = 0, and the point of the last allowed step is tested.
            while (k <= maxIt)
            {
                // F is evaluated at the current point, and its values feed both the stop test and
                // the step.
                Term[] Fxk = SharedFunctions.setValues(functions, Xk, store);
#region stop if
                // Postfix for abs(min(F)) < eps & abs(max(F)) < eps. Because min and max bracket
                // every value, both holding means each function value lies strictly inside (-eps,
                // eps). For example, F = [0.002, -0.004] with eps = 0.01 gives 0.004 < 0.01 and
                // 0.002 < 0.01, so the loop stops.
                list.Clear();
                list.AddRange(Fxk);
                list.Add(new Term(Functions.Min, TermType.Function, 1));
                list.Add(new Term(Functions.Abs, TermType.Function, 1));
                list.AddRange(epsilon);
                list.Add(new Term("<", TermType.Operator, 2));
                list.AddRange(Fxk);
                list.Add(new Term(Functions.Max, TermType.Function, 1));
                list.Add(new Term(Functions.Abs, TermType.Function, 1));
                list.AddRange(epsilon);
                list.Add(new Term("<", TermType.Operator, 2));
                list.Add(new Term("&", TermType.Operator, 2));
                list.Add(new Term(Functions.Eval, TermType.Function, 1));
#endregion
                // The evaluated comparison is 1 when true; any other result continues the loop.
                int isConv = Convert.ToInt32(Decision.Preprocessing(list.ToArray(), ref store)[0].ToString());
                if (isConv == 1) break;

                // The Jacobian is computed only when another step is needed.
                Jxk = SharedFunctions.getJacobian(functions, Xk, store);
                #region compute the next X (Xk+1)
                // Postfix for Xk - J^-1 * F. For a single equation this is x - f(x)/f'(x): with f
                // = x^2 - 2 at x = 1 it gives 1 - (-1)/2 = 1.5.
                list.Clear();
                list.AddRange(Xk);
                list.AddRange(Jxk);
                list.AddRange(m_one);
                list.Add(new Term("^", TermType.Operator, 2));
                list.AddRange(Fxk);
                list.Add(new Term("*", TermType.Operator, 2));
                list.Add(new Term("-", TermType.Operator, 2));
                list.Add(new Term(Functions.Eval, TermType.Function, 1));
                #endregion

                Xk = Decision.Preprocessing(list.ToArray(), ref store);
                k++;
            }

            // k exceeds maxIt only when the last test failed. For example, maxIt = 2 tests X0, X1
            // and X2, then computes X3 and leaves the loop with k = 3.
            if (k > maxIt)
                throw new EvaluationException(Errors.ConvergenceFailure);

            results.AddRange(Xk);
            // Only the first term of the flag is compared with 0. The nested mat calls build a 1x1
            // matrix holding k, then a 2x1 matrix with the solution above it.
            if (showIterations[0].ToString() != "0")
            {
                results.AddRange(Converter.ToTerms(Convert.ToString(k)));
                results.AddRange(one);
                results.AddRange(one);
                results.Add(new Term(Functions.Mat, TermType.Function, 3));
                results.AddRange(two);
                results.AddRange(one);
                results.Add(new Term(Functions.Mat, TermType.Function, 4));
            }

            // The assembled postfix is evaluated once more, so the caller receives a finished
            // value.
            return Decision.Preprocessing(results.ToArray(), ref store);
        }
    }
}
