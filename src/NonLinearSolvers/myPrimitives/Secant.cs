/*
 * Finds roots with the secant iteration, for one expression or for each element of a vector of
 * expressions. It replaces Newton's derivative with the slope through the two latest estimates.
 * GetTermInfos and GetTermInfos_2 describe the five- and six-argument forms, and IsSupport accepts
 * either. LowLevelEvaluation evaluates the arguments, checks that the two starting values match in
 * shape, and calls doSecant once per function. doSecant writes every calculation as a postfix term
 * list evaluated by Decision.Preprocessing against the shared Store, and the per-function results
 * are joined into a column matrix.
 */
using System;
using System.Collections.Generic;

using SMath.Manager;
using SMath.Math.Symbolic;
using SMath.Math;

using Converter = SMath.Manager.Converter;

namespace NonLinearSolvers.myPrimitives
{
    public class Secant
    {

        /// <summary>
        /// Registered name; IsSupport and both TermInfo descriptions use it.
        /// </summary>
        public const string SMathFunctionName = "Secant";

        #region public methods for syntax help

        /// <summary>
        /// Describes the five-argument form: functions, two starting points, precision and
        /// iteration limit.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            return new TermInfo(
                SMathFunctionName, //must have same name that declared above in SMathFunctionName
                TermType.Function,
                "Secant root-finding method of function(s) \"1:function\", giving a couple of points; " +
                "calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. " +
                "Returns a vector of solutions (if any) and the number of iterations if the optional argument \"6:variable\" is set and different from 0.",
                FunctionSections.Common,
                true,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number)
                );
        }

        /// <summary>
        /// Describes the six-argument form, whose last number turns on reporting of the iteration
        /// count.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(
                SMathFunctionName, //must have same name that declared above in SMathFunctionName
                TermType.Function,
                "Secant root-finding method of function(s) \"1:function\", giving a couple of points; " +
                "calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. " +
                "Returns both solutions and iterations, if the \"6:variable\" parameter is set different from 0.",
                FunctionSections.Common,
                false,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number),
                new ArgumentInfo(ArgumentSections.Number)
                );
        }

        #endregion

        #region public methods for external use from other packages

        /// <summary>
        /// Returns true only for a term with this name and five or six children; any other count
        /// returns false.
        /// </summary>
        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathFunctionName && (root.ChildCount == 5 || root.ChildCount == 6))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Evaluates the arguments, then solves a scalar function once, or each element of a
        /// function vector in turn. The result goes to the ref parameter, and the method returns
        /// true whenever it does not throw.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            
            List<Term> tmpResult = new List<Term>();

            //processing args
            Term[] function = Decision.Preprocessing(args[0], ref context);
            Term[] starting_value_0 = Decision.Preprocessing(args[1], ref context);
            Term[] starting_value_1 = Decision.Preprocessing(args[2], ref context);
            Term[] epsilon = Decision.Preprocessing(args[3], ref context);
            Term[] maxIterations = Decision.Preprocessing(args[4], ref context);

            //processing "show number of iterations", that is filled up optionally
            Term[] showIterations = root.ChildCount == 6 ? Decision.Preprocessing(args[5], ref context) : Converter.ToTerms("0"); //default false if ChildCount==5

            // for single or systems of non-linear equations, this flag is necessary
            function = Converter.ToTerms(Converter.ToString(function).Replace("sys(", "mat("));
            // Both starting values get the same system-to-matrix rewrite as the function, so all
            // three are indexed the same way below.
            starting_value_0 = Converter.ToTerms(Converter.ToString(starting_value_0).Replace("sys(", "mat("));
            starting_value_1 = Converter.ToTerms(Converter.ToString(starting_value_1).Replace("sys(", "mat("));

            //working on MItem, so we can keep data type info
            MItem mult_function = SMath.Math.Symbolic.Converter.ToMItem(function);
            MItem mult_starting_value_0 = SMath.Math.Symbolic.Converter.ToMItem(starting_value_0);
            MItem mult_starting_value_1 = SMath.Math.Symbolic.Converter.ToMItem(starting_value_1);


            // simplify may change output type!
            mult_function = Expression.SimplifyEx(mult_function,context);
            mult_starting_value_0 = Expression.SimplifyEx(mult_starting_value_0,context);
            mult_starting_value_1 = Expression.SimplifyEx(mult_starting_value_1,context);


            // An element count of 0 marks a scalar. The counts come from the term arrays, while
            // the per-element terms are taken from the simplified MItems.
            int numberOfFunctions = SharedFunctions.getNumOfElements(function, context);
            int numberOfStartingValue0 = SharedFunctions.getNumOfElements(starting_value_0, context);

            // The two starting values must be alike: both scalars, or vectors of equal length. A
            // scalar x0 with a two-element x1 fails here, before the functions are compared.
            bool startingArgInputOK = (numberOfStartingValue0 == SharedFunctions.getNumOfElements(starting_value_1, context));
            if (!startingArgInputOK)
            {
                throw new EvaluationException(Errors.ArgIsNotValid);
            }

            if (numberOfFunctions == 0)
            {
                tmpResult.AddRange(doSecant(function, starting_value_0, starting_value_1, 
                    epsilon, maxIterations, showIterations, context));
            }
            else
            {
                if (numberOfStartingValue0 == 0) // scalar starting values, shared by all functions
                {
                    for (int iFun = 0; iFun < numberOfFunctions; iFun++)
                    {
                        // Each function element is turned back into text and reparsed, so doSecant
                        // receives that one element as its own expression.
                        Term[] fun_i = Converter.ToTerms(mult_function[iFun].ToString());
                        tmpResult.AddRange(doSecant(fun_i, starting_value_0, starting_value_1, 
                            epsilon, maxIterations, showIterations, context));
                    }
                }
                else  // (numberOfFunctions > 0 &&  numberOfStartingValue0 > 0)
                {
                    // Here the i-th function uses the i-th element of each starting vector, so
                    // each needs as many elements as there are functions.
                    if (numberOfStartingValue0 != numberOfFunctions)
                        throw new EvaluationException(Errors.ArgIsNotValid);
                    // Element i of each starting vector goes with function i. For functions (f1,
                    // f2) with x0 = (0, 3) and x1 = (1, 4), f1 starts from 0 and 1, and f2 from 3
                    // and 4.
                    for (int iFun = 0; iFun < numberOfFunctions; iFun++)
                    {
                        Term[] fun_i = Converter.ToTerms(mult_function[iFun].ToString());
                        Term[] startVal0_i = Converter.ToTerms(mult_starting_value_0[iFun].ToString());
                        Term[] startVal1_i = Converter.ToTerms(mult_starting_value_1[iFun].ToString());
                        tmpResult.AddRange(doSecant(fun_i, startVal0_i, startVal1_i,
                            epsilon, maxIterations, showIterations, context));
                    }
                }
                // Closes the column matrix in postfix form: n solution terms, rows n, columns 1,
                // then mat taking n+2 arguments.
                tmpResult.AddRange(Converter.ToTerms(Convert.ToString(numberOfFunctions))); // number of rows
                tmpResult.AddRange(Converter.ToTerms("1")); // number of columns

                tmpResult.Add(new Term(Functions.Mat, TermType.Function, numberOfFunctions + 2));
            }

            result = tmpResult.ToArray();
            return true;                

        }


        #endregion

        #region low level methods

        /// <summary>
        /// Runs the secant iteration for one expression from two starting points. It returns the
        /// last computed point, or a 2×1 matrix of that point and the count when the first term of
        /// showIterations is not 0. It throws IllegalIdentifier, ArgMustBeNonNegativeInt or
        /// DidNotConvergeFast under the same checks as doNewtonRaphson.
        /// </summary>
        private static Term[] doSecant(Term[] function,
            Term[] var_X0, Term[] var_X1, Term[] epsilon, Term[] maxIterations, Term[] showIterations, Store store)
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

            // counter counts the completed shifts of the point pair; it is not incremented on the
            // pass that converges.
            int counter = 0;

            Term[] TERM_ONE  = Converter.ToTerms("1");
            Term[] TERM_TWO  = Converter.ToTerms("2");
            // var_Xplus is the older point and var_X__ the newer, starting as x0 and x1. The
            // starting points themselves are never tested against epsilon; only points the loop
            // computes are.
            Term[] var_Xplus = var_X0;
            Term[] var_X__   = var_X1;
            Term[] value4X   = null;
            Term[] oldValue4Xplus = null;
            Term[] oldValue4X__ = null;
            Term[] functionCalculated  = null;

            int numberOfIterations = Convert.ToInt32(Converter.ToString(maxIterations));
            int catched = 0;

            
            // The strict comparison means a limit of 0 runs no pass, so counter stays 0, fails the
            // check after the loop, and the call throws DidNotConvergeFast. A limit of N computes
            // at most N new points.
            while (counter < numberOfIterations)
            {
                // f is evaluated at both points on every pass, even though the older point was
                // already evaluated as the newer one on the pass before.
                oldValue4Xplus = SharedFunctions.setValues(function, var_Xplus, store);
                oldValue4X__   = SharedFunctions.setValues(function, var_X__, store);

                // Worked example for f(x) = x^2 - 2 with x+ = 1 and x__ = 2: f(x__) = 2 and f(x+)
                // = -1, so the list gives 2 - 2*(2-1)/(2-(-1)) = 2 - 2/3 ≈ 1.3333.
                preCalculus.Clear();
                preCalculus.AddRange(var_X__);      // [...x__]
                preCalculus.AddRange(oldValue4X__);     // [...x__, f(x__)]
                preCalculus.AddRange(var_X__);      // [...x__, f(x__), x__]
                preCalculus.AddRange(var_Xplus);    // [...x__, f(x__), x__, x+]
                preCalculus.Add(new Term("-", TermType.Operator, 2)); // [...x__, f(x__), x__-x+]
                preCalculus.Add(new Term("*", TermType.Operator, 2)); // [...x__, f(x__)*(x__-x+)]
                preCalculus.AddRange(oldValue4X__);     // [...x__, f(x__)*(x__-x+), f(x__)]
                preCalculus.AddRange(oldValue4Xplus);   // [...x__, f(x__)*(x__-x+), f(x__), f(x+)]
                preCalculus.Add(new Term("-", TermType.Operator, 2)); // [...x__, f(x__)*(x__-x+), f(x__)-f(x+)]
                preCalculus.Add(new Term("/", TermType.Operator, 2)); // [...x__, f(x__)*(x__-x+)/(f(x__)-f(x+))]
                preCalculus.Add(new Term("-", TermType.Operator, 2)); // [x__ - f(x__)*(x__-x+)/(f(x__)-f(x+))]
                preCalculus.Add(new Term(Functions.Eval, TermType.Function, 1)); // DON'T REMOVE!
                value4X = Decision.Preprocessing(preCalculus.ToArray(), ref store);

                // f at the new point is kept outside the loop because the check after the loop
                // reuses it.
                functionCalculated = SharedFunctions.setValues(function, value4X, store);

                // the loop is interrupted if the value of the function calculated in x is below epsilon
                preCalculus.Clear();
                preCalculus.AddRange(functionCalculated);
                preCalculus.Add(new Term(Functions.Abs, TermType.Function, 1));
                preCalculus.AddRange(epsilon);
                preCalculus.Add(new Term("<", TermType.Operator, 2));
                preCalculus.Add(new Term(Functions.Eval, TermType.Function, 1)); //DON'T REMOVE!
                // The comparison's first term is parsed as an integer, and 1 means |f(new point)|
                // < epsilon.
                catched = Convert.ToInt32(Decision.Preprocessing(preCalculus.ToArray(), ref store)[0].ToString());
                if(catched == 1)
                {
                    break;
                }


                // Shifting drops the older point, so the next secant uses the two latest
                // estimates; in the example above the pair becomes (2, 1.3333).
                var_Xplus = var_X__;        // x+   <- x__
                var_X__   = value4X;        // x__  <- new x
                counter++;
            } // while()

            // throws exception if iterations are over or solution has bad precision
            if (counter < numberOfIterations)
            {
                // counter stays below the limit only after a break, so the tolerance test on f at
                // the last computed point is repeated before the result is built.
                preCalculus.Clear();
                preCalculus.AddRange(functionCalculated);
                preCalculus.Add(new Term(Functions.Abs, TermType.Function, 1));
                preCalculus.AddRange(epsilon);
                preCalculus.Add(new Term("<", TermType.Operator, 2));
                preCalculus.Add(new Term(Functions.Eval, TermType.Function, 1)); //DON'T REMOVE!
                catched = Convert.ToInt32(Decision.Preprocessing(preCalculus.ToArray(), ref store)[0].ToString());

                if (catched == 1)
                {
                    
                    sumUp.AddRange(value4X);
                    // A nonzero first term of the flag adds the count as the 1×1 matrix
                    // mat(counter, 1, 1) and pairs it with the solution in the 2×1 column mat(x,
                    // count, 2, 1). Converging on the third computed point gives counter 2, since
                    // only two shifts happened.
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
                // Every allowed pass ran without |f| dropping below epsilon.
                throw new EvaluationException(Errors.DidNotConvergeFast);
            }

            // The assembled postfix list is evaluated before it is returned, so the caller
            // receives the computed value.
            return Decision.Preprocessing(sumUp.ToArray(), ref store);
        }
        #endregion
    }
}
