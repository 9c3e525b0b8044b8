/*
 * Finds roots with Newton's iteration x(k+1) = x(k) - f(x(k))/f'(x(k)), for one expression or for
 * each element of a vector of expressions. GetTermInfos and GetTermInfos_2 describe the four- and
 * five-argument forms, and IsSupport accepts a term with this name and either count.
 * LowLevelEvaluation evaluates the arguments, splits a vector of functions and calls
 * doNewtonRaphson once per function. doNewtonRaphson writes each calculation as a postfix list of
 * terms (operands first, then the operator with its argument count) and evaluates it with
 * Decision.Preprocessing against the shared Store. The per-function results are joined into a
 * column matrix.
 */
using System;
using System.Collections.Generic;

using SMath.Manager;
using SMath.Math.Symbolic;
using SMath.Math;

using Converter = SMath.Manager.Converter;

namespace NonLinearSolvers.myPrimitives
{
    public class NewtonRaphson1
    {
        /// <summary>
        /// Name the function is registered and matched under; IsSupport compares the term text
        /// against it, and both TermInfo descriptions reuse it.
        /// </summary>
        public const string SMathFunctionName = "NewtonRaphson.1";

        #region public methods for syntax help

        /// <summary>
        /// Describes the four-argument form: function vector, starting condition, precision and
        /// iteration limit, with no way to report the iteration count.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            return new TermInfo(
                SMathFunctionName, //must have same name that declared above in SMathFunctionName
                TermType.Function,
                "Newton-Raphson root-finding method of function(s) \"1:function\", giving a starting value "+
                "\"2:condition\" for each function; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations.  " +
                "Returns a vector of solutions (if any) and the number of iterations if the optional argument \"5:variable\" is set and different from 0.",
                FunctionSections.Common,
                true,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Condition),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number)
                );
        }

        /// <summary>
        /// Describes the five-argument form, whose extra number turns on reporting of the iteration
        /// count next to each solution.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(
                SMathFunctionName, //must have same name that declared above in SMathFunctionName
                TermType.Function,
                "Newton-Raphson root-finding method of function(s) \"1:function\", giving a starting value "+
                "\"2:condition\" for each function; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations." +
                "Returns both solutions and iterations, if the \"5:variable\" parameter is set and different from 0.",
                FunctionSections.Common,
                false,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Condition),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number)
                );
        }

        #endregion

        #region public methods for external use from other packages

        /// <summary>
        /// Returns true only for a term with this name and four or five children; any other count
        /// returns false.
        /// </summary>
        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathFunctionName && (root.ChildCount == 4 || root.ChildCount == 5))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Evaluates each argument in the current context, then dispatches. A scalar function
        /// (element count 0) is solved once and its result is returned directly. A vector of n
        /// functions is solved element by element and wrapped as an n×1 matrix. The result goes to
        /// the ref parameter, and the method returns true whenever nothing is thrown.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {

            List<Term> tmpResult = new List<Term>();

            //processing args
            Term[] function = Decision.Preprocessing(args[0], ref context);
            Term[] starting_value = Decision.Preprocessing(args[1], ref context);
            Term[] epsilon = Decision.Preprocessing(args[2], ref context);
            Term[] maxIterations = Decision.Preprocessing(args[3], ref context);
            
            //processing "show number of iterations", that is filled up optionally
            Term[] showIterations = root.ChildCount == 5 ? Decision.Preprocessing(args[4], ref context) : Converter.ToTerms("0"); //default false if ChildCount==4

            // for single or systems of non-linear equations, this flag is necessary
            function = Converter.ToTerms(Converter.ToString(function).Replace("sys(", "mat("));
            // The starting value gets the same system-to-matrix rewrite as the function, so a
            // system and a vector are indexed alike by the MItem indexer below.
            starting_value = Converter.ToTerms(Converter.ToString(starting_value).Replace("sys(", "mat("));

            //working on MItem, so we can keep data type info
            MItem mult_function = SMath.Math.Symbolic.Converter.ToMItem(function);
            MItem mult_starting_value = SMath.Math.Symbolic.Converter.ToMItem(starting_value);

            // simplify may change output type!
            mult_function = Expression.SimplifyEx(mult_function, context);
            // Only these simplified MItems are indexed per element; the element counts and the
            // scalar path use the unsimplified term arrays.
            mult_starting_value = Expression.SimplifyEx(mult_starting_value, context);


            // The counts come from the term arrays, not the MItems, so indexing below stays in
            // range only while simplification keeps the number of elements.
            int numberOfFunctions = SharedFunctions.getNumOfElements(function, context);
            int numberOfStartingValue = SharedFunctions.getNumOfElements(starting_value, context);

            // As in Secant, a count of 0 means a single function rather than a vector.
            if (numberOfFunctions == 0)
            {
                tmpResult.AddRange(doNewtonRaphson(function, starting_value, epsilon, maxIterations, showIterations, context));
            }
            else
            {
                // iFun is declared outside the loops because after either loop it equals
                // numberOfFunctions and is reused as the row count.
                int iFun = 0;
                if (numberOfStartingValue == 0)
                {
                    // one starting value for multiple functions
                    for (iFun = 0; iFun < numberOfFunctions; iFun++)
                    {
                        // Each element is turned back into text and reparsed, so doNewtonRaphson
                        // receives that one element as its own expression.
                        Term[] fun_i = Converter.ToTerms(mult_function[iFun].ToString());
                        tmpResult.AddRange(doNewtonRaphson(fun_i, starting_value, epsilon, maxIterations, showIterations, context));
                    }
                }
                else
                {
                    // one starting value for each function
                    if (numberOfStartingValue != numberOfFunctions)
                        throw new EvaluationException(Errors.ArgIsNotValid);
                    // Reached only when the two element counts match, so element iFun exists in
                    // both the functions and the starting values.
                    for (iFun = 0; iFun < numberOfFunctions; iFun++)
                    {
                        Term[] fun_i = Converter.ToTerms(mult_function[iFun].ToString());
                        // The i-th starting value is paired with the i-th function.
                        Term[] startVal_i = Converter.ToTerms(mult_starting_value[iFun].ToString());
                        tmpResult.AddRange(doNewtonRaphson(fun_i, startVal_i, epsilon, maxIterations, showIterations, context));
                    }
                }

                // Closes a postfix matrix literal: the n solution terms, then rows n and columns
                // 1, then mat taking n+2 arguments. With three functions this pushes x1, x2, x3,
                // 3, 1 and a mat that takes 5.
                tmpResult.AddRange(Converter.ToTerms(Convert.ToString(iFun))); // number of rows
                tmpResult.AddRange(Converter.ToTerms("1")); // number of columns

                tmpResult.Add(new Term(Functions.Mat, TermType.Function, iFun + 2));
            }

            result = tmpResult.ToArray();
            return true;

        }


        #endregion

        #region low level methods
        
        /// <summary>
        /// Runs Newton's iteration for one expression from one starting value. It returns the
        /// evaluated solution, or a 2×1 matrix of solution and count when the first term of
        /// showIterations is not 0. It throws IllegalIdentifier or ArgMustBeNonNegativeInt for a
        /// bad epsilon or limit, and DidNotConvergeFast when the tolerance is not met within the
        /// limit.
        /// </summary>
        private static Term[] doNewtonRaphson(Term[] function,
            Term[] startingValue, Term[] epsilon, Term[] maxIterations, Term[] showIterations, Store store)
        {
            List<Term> preCalculus = new List<Term>();
            List<Term> sumUp = new List<Term>();

            string sEpsilon = Converter.ToString(epsilon);
            string sMaxIterations = Converter.ToString(maxIterations);

            //IdentifierException: variable spotted in epsilon
            bool epsilonContainsVariable = sEpsilon.LastIndexOf('(') > -1;
            // The test is textual: epsilon is rejected if its string form contains any opening
            // parenthesis.
            if (epsilonContainsVariable)
            {
                throw new EvaluationException(Errors.IllegalIdentifier);
            }
            
            //IdentifierException: variable spotted in maxIterations
            bool maxIterationsIsNoInteger = ((sMaxIterations.LastIndexOf('\'') > -1) || (sMaxIterations.LastIndexOf('(') > -1));
            // An apostrophe or parenthesis in the text of the limit rejects it; other text must
            // still parse as an Int32, and Convert.ToInt32 throws a FormatException for
            // non-integer text.
            if (maxIterationsIsNoInteger)
            {
                throw new EvaluationException(Errors.IllegalIdentifier);
            }

            //ArgException: negative number of iterations
            if (Convert.ToInt32(sMaxIterations) < 0)
            {
                throw new EvaluationException(Errors.ArgMustBeNonNegativeInt);
            }

            // counter holds the number of completed Newton updates and is the count reported in
            // the result.
            int counter = 0;

            Term[] derivate = null;

            // Builds diff(function, variable) in postfix form and evaluates it once, so the
            // derivative is found symbolically before the loop rather than on each pass; the
            // variable is whatever SharedFunctions.getVariable returns for this function.
            preCalculus.Clear();
            preCalculus.AddRange(function);
            preCalculus.AddRange(SharedFunctions.getVariable(function, store));
            preCalculus.Add(new Term(Functions.Diff, TermType.Function, 2));
            derivate = Decision.Preprocessing(preCalculus.ToArray(), ref store);


            Term[] TERM_ONE    = Converter.ToTerms("1");
            Term[] TERM_TWO    = Converter.ToTerms("2");
            // varStartVal holds the current estimate x(k); oldValue4X holds f(x(k)) and is kept
            // after the loop for the final check.
            Term[] varStartVal = startingValue;
            Term[] oldValue4X = null;
            Term[] derivateValue4X = null;

            int numberOfIterations = Convert.ToInt32(Converter.ToString(maxIterations));
            int catched = 0;

            
            // The loop allows up to numberOfIterations updates but evaluates f one more time,
            // because the test runs before each update. With a limit of 0, only the start is
            // tested: if |f(x0)| < epsilon, x0 is returned with count 0; otherwise counter becomes
            // 1 and the method throws.
            while (counter <= numberOfIterations)
            {
                oldValue4X = SharedFunctions.setValues(function, varStartVal, store);
                preCalculus.Clear();
                preCalculus.AddRange(oldValue4X);
                preCalculus.Add(new Term(Functions.Abs, TermType.Function, 1));
                preCalculus.AddRange(epsilon);
                preCalculus.Add(new Term("<", TermType.Operator, 2));
                preCalculus.Add(new Term(Functions.Eval, TermType.Function, 1)); //DON'T REMOVE!
                // The comparison's first term is parsed as an integer, and 1 means |f(x(k))| <
                // epsilon. The break happens before x(k) is updated, so x(k) itself is the answer.
                catched = Convert.ToInt32(Decision.Preprocessing(preCalculus.ToArray(), ref store)[0].ToString());
                if (catched == 1)
                {
                    break;
                }

                derivateValue4X = SharedFunctions.setValues(derivate, varStartVal, store);
                
                // Example with f(x) = x^2 - 2 and x0 = 1: f = -1 and f' = 2, so the list x0, f,
                // f', /, - gives 1 - (-1/2) = 1.5.
                preCalculus.Clear();
                preCalculus.AddRange(varStartVal);
                preCalculus.AddRange(oldValue4X);
                preCalculus.AddRange(derivateValue4X);
                preCalculus.Add(new Term("/", TermType.Operator, 2));
                preCalculus.Add(new Term("-", TermType.Operator, 2));
                preCalculus.Add(new Term(Functions.Eval, TermType.Function, 1)); // DON'T REMOVE!

                varStartVal = Decision.Preprocessing(preCalculus.ToArray(), ref store);  // xk+1 = xk - f(xk)/f'(xk)
                counter++;
            }

            
            // throws exception if iterations are over or solution has bad precision
            if (counter <= numberOfIterations)
            {
                // Only a break leaves counter within the limit, so reaching here means the last
                // test passed; the same comparison on oldValue4X is rebuilt and evaluated again
                // before the result is assembled.
                preCalculus.Clear();
                preCalculus.AddRange(oldValue4X);
                preCalculus.Add(new Term(Functions.Abs, TermType.Function, 1));
                preCalculus.AddRange(epsilon);
                preCalculus.Add(new Term("<", TermType.Operator, 2));
                preCalculus.Add(new Term(Functions.Eval, TermType.Function, 1));  //DON'T REMOVE!
                catched = Convert.ToInt32(Decision.Preprocessing(preCalculus.ToArray(), ref store)[0].ToString());

                if (catched == 1)
                {
                    sumUp.AddRange(varStartVal);
                    // Only the first term of the evaluated flag is compared with the text 0. A
                    // nonzero flag wraps the count as the 1×1 matrix mat(counter, 1, 1) and pairs
                    // it with the solution in mat(x, count, 2, 1), a 2×1 column. With counter 4
                    // the list is x, 4, 1, 1, mat/3, 2, 1, mat/4.
                    if (showIterations[0].ToString() != "0")  //show iterations
                    {
                        sumUp.AddRange(Converter.ToTerms(Convert.ToString(counter)));
                        sumUp.AddRange(TERM_ONE);
                        sumUp.AddRange(TERM_ONE);
                        sumUp.Add(new Term(Functions.Mat, TermType.Function, 3));
                        sumUp.AddRange(TERM_TWO);
                        sumUp.AddRange(TERM_ONE);
                        sumUp.Add(new Term(Functions.Mat, TermType.Function, 4));
                    }

                }
                else
                {
                    throw new EvaluationException(Errors.DidNotConvergeFast);
                }

            }
            else
            {
                // counter passed the limit, so every allowed update was used without |f| dropping
                // below epsilon.
                throw new EvaluationException(Errors.DidNotConvergeFast);
            }

            // The assembled postfix list is evaluated before it is returned, so the caller
            // receives the computed value.
            return Decision.Preprocessing(sumUp.ToArray(), ref store);

        }
        #endregion

    }
}
