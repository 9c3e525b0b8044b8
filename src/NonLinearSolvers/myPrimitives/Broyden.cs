/*
 * Registers an SMath function that finds a root of a system of equations with Broyden's
 * quasi-Newton method, keeping a matrix A that stands in for the inverse Jacobian. IsSupport
 * accepts the call, LowLevelEvaluation evaluates the arguments, and doBroyden does the solving.
 * doBroyden builds every vector and matrix expression as a postfix Term list and has
 * Decision.Preprocessing evaluate it. It makes one pass with one update rule for A. If the
 * residual is still not below ε, it restarts from the starting values with a second update rule.
 * It returns the solution, or the solution stacked with the iteration count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace NonLinearSolvers.myPrimitives {
    public class Broyden {

        /// <summary>
        /// IsSupport matches the call's text against this name, and both term descriptions register
        /// under it, so the 4- and 5-argument forms share one name.
        /// </summary>
        public const string SMathFunctionName = "Broyden";

        /// <summary>
        /// Describes the 4-argument form with units enabled: functions, starting values, tolerance
        /// and iteration limit.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            // Term Name
            string name = Broyden.SMathFunctionName;
            // Term Type
            TermType termType = TermType.Function;
            // Descriptions
            string description = "Broyden's root-finding method of function(s) \"1:function\", giving a starting value \"2:condition\" for each variable; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations.  Returns a vector of solutions (if any) and the number of iterations if the optional argument \"5:variable\" is set and different from 0.";
            // Term Section
            FunctionSections section = FunctionSections.None;
            // UOM
            bool useUOM = true;
            // Arguments
            ArgumentInfo[] argsNames = { new ArgumentInfo(ArgumentSections.Function),
            				  new ArgumentInfo(ArgumentSections.Condition),
            				  new ArgumentInfo(ArgumentSections.Variable),
					 	  new ArgumentInfo(ArgumentSections.Variable)}; // No default arguments

            return new TermInfo(name, termType, description, section, useUOM, argsNames);
        }

        /// <summary>
        /// Describes the 5-argument form, with units disabled; the extra argument only controls
        /// whether the iteration count is returned.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            // Term Name
            string name = Broyden.SMathFunctionName;
            // Term Type
            TermType termType = TermType.Function;
            // Descriptions
            string description = "Broyden's root-finding method of function(s) \"1:function\", giving a starting value \"2:condition\" for each variable; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations.Returns both solutions and iterations, if the \"5:variable\" parameter is set and different from 0.";
            // Term Section
            FunctionSections section = FunctionSections.None;
            // UOM
            bool useUOM = false;
            // Arguments
            ArgumentInfo[] argsNames = { new ArgumentInfo(ArgumentSections.Function),
            				  new ArgumentInfo(ArgumentSections.Condition),
            				  new ArgumentInfo(ArgumentSections.Variable),
					 	  new ArgumentInfo(ArgumentSections.Variable),
						  new ArgumentInfo(ArgumentSections.Variable)
            };

            return new TermInfo(name, termType, description, section, useUOM, argsNames);
        }


        public static bool IsSupport(Term root) {

            // Accepts exactly 4 or 5 children, which matches the two registered signatures; any
            // other count is left to other handlers.
            if (root.Text == SMathFunctionName && (root.ChildCount == 4 || root.ChildCount == 5)) return true;
            else return false;

        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context,
            ref Term[] result)
        {
            // Each argument is evaluated in the current context before solving, so doBroyden
            // receives values rather than the user's unevaluated expressions; context is passed by
            // ref and may be updated along the way.
            Term[] funct = Decision.Preprocessing(args[0], ref context);
            Term[] startValues = Decision.Preprocessing(args[1], ref context);
            Term[] threshold = Decision.Preprocessing(args[2], ref context);
            Term[] maxIters = Decision.Preprocessing(args[3], ref context);
            Term[] showIterations;
            // With 4 arguments the flag defaults to "0", which later means that only the solution
            // vector is returned.
            if (root.ChildCount == 5) showIterations = Decision.Preprocessing(args[4], ref context);
            else showIterations = Converter.ToTerms("0");

            // Always reports the call as handled; failures reach SMath as EvaluationException
            // thrown inside doBroyden.
            result = doBroyden(funct, startValues, threshold, maxIters, showIterations, context);


            return true;
        }

        /// <summary>
        /// All inputs are postfix Term arrays, where operands come before their operator or
        /// function and each function term carries its argument count. X0 is a scratch list that is
        /// cleared and rebuilt for every expression below, so the order of each AddRange/Add pair
        /// is the order of evaluation.
        /// </summary>
        public static Term[] doBroyden(Term[] functions, Term[] startingValues, Term[] epsilon, Term[] maxIterations, Term[] showIterations, Store store)
        {
          List<Term> X0 = new List<Term>();
          List<Term> result = new List<Term>();
        //reading Tolerance ε and Maximum number of Iterations θ
          string εstr = Converter.ToString(epsilon);
          string θstr = Converter.ToString(maxIterations);
          // Rejects a tolerance whose text contains a parenthesis, and an iteration limit whose
          // text contains a parenthesis or an apostrophe; such text could not be read as a plain
          // number here.
          if (εstr.LastIndexOf('(') > -1 || θstr.LastIndexOf('\'') > -1 || θstr.LastIndexOf('(') > -1) throw new EvaluationException(Errors.InvalidInput);
          // The limit text must parse as an Int32, or Convert.ToInt32 throws FormatException; a
          // parsed negative limit becomes NotPositiveIntegers.
          if (Convert.ToInt32(θstr) < 0) throw new EvaluationException(Errors.NotPositiveIntegers);
        //changing matrix to vector type mat instead of sys type mat
          functions = Converter.ToTerms(Converter.ToString(functions).Replace("sys(", "mat("));
          // The replacement works on the text form, which is then reparsed, so both inputs become
          // mat(...) terms that the matrix operations below can use.
          startingValues = Converter.ToTerms(Converter.ToString(startingValues).Replace("sys(", "mat("));
        //number of variables
          int n = SharedFunctions.getNumOfElements(startingValues,store);
          // A count of zero is treated as one variable, which also sends the run into the n==1
          // branches below.
          if (n == 0) n = 1;
          int numOfIterations = 0;
        //creating matrix A₀ := identity(n) UoM(X₀)/UoM(ε)
            X0.Clear();
            // Postfix for identity(n)·UoM(X₀)/UoM(ε). The units of the starting values divided by
            // the units of the tolerance are attached to the initial inverse-Jacobian guess A₀.
            X0.AddRange(Converter.ToTerms(Convert.ToString(n)));
            X0.Add(new Term(Functions.Identity,TermType.Function,1));
            X0.AddRange(SharedFunctions.getUoM(startingValues, store));
            X0.Add(new Term("*",TermType.Operator,2));
            X0.AddRange(SharedFunctions.getUoM(epsilon, store));
            X0.Add(new Term("/",TermType.Operator,2));
            Term[] matrizA = Decision.Preprocessing(X0.ToArray(),ref store);
        //creating constant 0
            Term[] zero = Converter.ToTerms("0");
        //creating constant 1
            Term[] one = Converter.ToTerms("1");
        //creating constant 2
            Term[] two = Converter.ToTerms("2");
        //substituting inital points in functions vector
            Term[] X1 = startingValues;
            Term[] A0 = matrizA;
            // f0 is the residual vector, the functions evaluated at the current point X1.
            Term[] f0 = SharedFunctions.setValues(functions,X1,store);
        //creating vector x₂
            Term[] X2 = null;
        //creating vector s
            Term[] vectors = null;
        //creating vector f(x₂)
            Term[] f2 = null;
        //creating vector y₁
            Term[] y1 = f0;

            // The limit text is reparsed on every pass; the loop variable i only bounds the count,
            // while numOfIterations records the steps actually taken.
            for (int i = 0; i < Convert.ToInt32(Converter.ToString(maxIterations)); i++)
            {
            //creating vector s
                X0.Clear();
                X0.AddRange(A0);
                X0.Add(new Term("-", TermType.Operator, 1));
                X0.AddRange(f0);
                X0.Add(new Term("*",TermType.Operator,2));
                X0.Add(new Term(Functions.Stack,TermType.Function,1));
                X0.Add(new Term(Functions.Eval,TermType.Function,1));
                // Postfix for eval(stack((−A0)·f0)), the quasi-Newton step s = −A·f.
                vectors = Decision.Preprocessing(X0.ToArray(), ref store);


          //Addressing first limit of the while loop
                X0.Clear();
                X0.AddRange(y1);
                X0.Add(new Term(Functions.Min,TermType.Function,1));
                X0.Add(new Term(Functions.Abs,TermType.Function,1));
                X0.AddRange(epsilon);
                X0.Add(new Term("<",TermType.Operator,2));
                X0.AddRange(y1);
                X0.Add(new Term(Functions.Max,TermType.Function,1));
                X0.Add(new Term(Functions.Abs,TermType.Function,1));
                X0.AddRange(epsilon);
                X0.Add(new Term("<",TermType.Operator,2));
                X0.Add(new Term("&",TermType.Operator,2));
                X0.Add(new Term(Functions.Eval,TermType.Function,1));
                // Builds (|min(y1)| < ε) & (|max(y1)| < ε), which is true only when every element
                // lies strictly between −ε and ε. For example, with y1 = (0.002, −0.001) and ε =
                // 0.01, the results are 0.001 < 0.01 and 0.002 < 0.01, so lim1 is 1. After the
                // first pass y1 holds the change in f, not f itself.
                int lim1 = Convert.ToInt32(Decision.Preprocessing(X0.ToArray(), ref store)[0].ToString());
                // Breaking here leaves numOfIterations below the limit, which the final result
                // check requires.
                if (lim1 == 1) break;

            //evaluating vector x₂
                X0.Clear();
                X0.AddRange(X1);
                X0.AddRange(vectors);
          //changing the position of X2 in order to be "working" in the while loop
                if (n==1)
                {
                  // For a single variable, the step is multiplied by the one-element matrix
                  // mat(1,1,1) before it is added to X1.
                  X0.AddRange(Converter.ToTerms("mat(1,1,1)"));
                  X0.Add(new Term("*", TermType.Operator, 2));
                }
                X0.Add(new Term("+", TermType.Operator, 2));
          //displacing X0 in order to make it workable
                X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                X2 = Decision.Preprocessing(X0.ToArray(), ref store);

          //substituting X2 in functions vector
                f2 = SharedFunctions.setValues(functions, X2, store);

          //creating vector y₁
                X0.Clear();
                X0.AddRange(f2);
                X0.AddRange(f0);
                X0.Add(new Term("-", TermType.Operator, 2));
                X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                // y = f(x₂) − f(x₁), the change in residual produced by the step s.
                y1 = Decision.Preprocessing(X0.ToArray(), ref store);

          //creating matrix A₁
                X0.Clear();
                X0.AddRange(y1);
                X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                X0.Add(new Term(Functions.Transpose, TermType.Function, 1));
                X0.AddRange(y1);
                X0.Add(new Term("*", TermType.Operator, 2));
                X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                X0.AddRange(one);
                X0.Add(new Term(Functions.El, TermType.Function, 2));
                X0.AddRange(zero);
                X0.Add(new Term("≡", TermType.Operator, 2));
                X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                // lim2 is 1 when the scalar yᵀy, taken as element 1 of the stacked product, is
                // exactly zero. That scalar is the denominator of the update built next.
                int lim2 = Convert.ToInt32(Decision.Preprocessing(X0.ToArray(), ref store)[0].ToString());
                X0.Clear();
                X0.AddRange(A0);
                X0.AddRange(vectors);
                X0.AddRange(A0);
                X0.AddRange(y1);
                X0.Add(new Term("*", TermType.Operator, 2));
                X0.Add(new Term("-", TermType.Operator, 2));
                X0.AddRange(y1);
                X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                X0.Add(new Term(Functions.Transpose, TermType.Function, 1));
                X0.AddRange(y1);
                X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                X0.Add(new Term(Functions.Transpose, TermType.Function, 1));
                X0.AddRange(y1);
                X0.Add(new Term("*", TermType.Operator, 2));
                X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                X0.AddRange(one);
                X0.Add(new Term(Functions.El, TermType.Function, 2));
                // When the denominator is zero, ε² is added to it to avoid division by zero. For
                // example, ε = 0.001 adds 1e-6.
                if (lim2 == 1)
                {
                  X0.AddRange(epsilon);
                  X0.AddRange(two);
                  X0.Add(new Term("^", TermType.Operator, 2));
                  X0.Add(new Term("+", TermType.Operator, 2));
                }
                X0.Add(new Term("/", TermType.Operator, 2));
                X0.Add(new Term("*", TermType.Operator, 2));
                X0.Add(new Term("+", TermType.Operator, 2));
                X0.Add(new Term(Functions.Eval, TermType.Function, 1));

                // The postfix evaluates A1 = A0 + (s − A0·y)·yᵀ / (yᵀy), which makes A1·y equal s,
                // unless ε² was added.
                A0 = Decision.Preprocessing(X0.ToArray(), ref store);
                // The new point, its residual and the updated A carry into the next pass, which
                // computes its step from them.
                X1 = X2;
                f0 = f2;
                numOfIterations++;
            }
          //check on convergence
            X0.Clear();
            X0.AddRange(f0);
            X0.Add(new Term(Functions.Max, TermType.Function, 1));
            X0.Add(new Term(Functions.Abs, TermType.Function, 1));
            X0.AddRange(epsilon);
            X0.Add(new Term("<", TermType.Operator, 2));
            X0.AddRange(f0);
            X0.Add(new Term(Functions.Min, TermType.Function, 1));
            X0.Add(new Term(Functions.Abs, TermType.Function, 1));
            X0.AddRange(epsilon);
            X0.Add(new Term("<", TermType.Operator, 2));
            X0.Add(new Term("&", TermType.Operator, 2));
            X0.Add(new Term(Functions.Eval, TermType.Function, 1));
            // Checks the final residual f0 with the same strict |max| and |min| test as the loop,
            // in the opposite order. The result is 1 when every component is inside (−ε, ε).
            int checkConvergence = Convert.ToInt32(Decision.Preprocessing(X0.ToArray(), ref store)[0].ToString());
            // If the first pass did not drive the residual below ε, the whole search restarts from
            // the original starting values with a different update rule.
            if (checkConvergence == 0) {
              //resetting values
                numOfIterations = 0;
                // Restores every piece of the first pass's starting state, including the iteration
                // count, so the second pass is counted alone.
                X1 = startingValues;
                A0 = matrizA;
                f0 = SharedFunctions.setValues(functions,X1,store);
                X2 = null;
                vectors = null;
                f2 = null;
                y1 = f0;

              //inner cycle
                for (int i = 0; i < Convert.ToInt32(Converter.ToString(maxIterations)); i++)
                {
                  //creating vector s
                      X0.Clear();
                      X0.AddRange(A0);
                      X0.Add(new Term("-", TermType.Operator, 1));
                      X0.AddRange(f0);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                      X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                      vectors = Decision.Preprocessing(X0.ToArray(), ref store);


                    //Addressing first limit of the while loop
                      X0.Clear();
                      X0.AddRange(y1);
                      X0.Add(new Term(Functions.Min, TermType.Function, 1));
                      X0.Add(new Term(Functions.Abs, TermType.Function, 1));
                      X0.AddRange(epsilon);
                      X0.Add(new Term("<", TermType.Operator, 2));
                      X0.AddRange(y1);
                      X0.Add(new Term(Functions.Max, TermType.Function, 1));
                      X0.Add(new Term(Functions.Abs, TermType.Function, 1));
                      X0.AddRange(epsilon);
                      X0.Add(new Term("<", TermType.Operator, 2));
                      X0.Add(new Term("&", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                      int l1 = Convert.ToInt32(Decision.Preprocessing(X0.ToArray(), ref store)[0].ToString());
                      if (l1 == 1) break;

                    //evaluating vector x₂
                      X0.Clear();
                      X0.AddRange(X1);
                      X0.AddRange(vectors);
                    //changing the position of X2 in order to be "working" in the while loop
                      if (n==1)
                      {
                        X0.AddRange(Converter.ToTerms("mat(1,1,1)"));
                        X0.Add(new Term("*", TermType.Operator, 2));
                      }
                      X0.Add(new Term("+", TermType.Operator, 2));
                    //displacing X0 in order to make it workable
                      X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                      X2 = Decision.Preprocessing(X0.ToArray(), ref store);

                    //substituting X2 in functions vector
                      f2 = SharedFunctions.setValues(functions, X2, store);

                    //creating vector y₁
                      X0.Clear();
                      X0.AddRange(f2);
                      X0.AddRange(f0);
                      X0.Add(new Term("-", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                      y1 = Decision.Preprocessing(X0.ToArray(), ref store);
                    //creating matrix A₁
                      X0.Clear();
                      X0.AddRange(vectors);
                      X0.Add(new Term(Functions.Transpose, TermType.Function, 1));
                      X0.AddRange(A0);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.AddRange(y1);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                      X0.AddRange(one);
                      X0.Add(new Term(Functions.El, TermType.Function, 2));
                      X0.AddRange(zero);
                      X0.Add(new Term("≡", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                      // Here the denominator is the scalar sᵀ·A0·y rather than yᵀy; l2 flags the
                      // case where it is exactly zero.
                      int l2 = Convert.ToInt32(Decision.Preprocessing(X0.ToArray(), ref store)[0].ToString());
                      X0.Clear();
                      X0.AddRange(A0);
                      X0.AddRange(vectors);
                      X0.AddRange(A0);
                      X0.AddRange(y1);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.Add(new Term("-", TermType.Operator, 2));
                      X0.AddRange(vectors);
                      X0.Add(new Term(Functions.Transpose, TermType.Function, 1));
                      X0.AddRange(A0);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.AddRange(vectors);
                      X0.Add(new Term(Functions.Transpose, TermType.Function, 1));
                      X0.AddRange(A0);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.AddRange(y1);
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Stack, TermType.Function, 1));
                      X0.AddRange(one);
                      X0.Add(new Term(Functions.El, TermType.Function, 2));
                      if (l2 == 1)
                      {
                        X0.AddRange(epsilon);
                        X0.AddRange(two);
                        X0.Add(new Term("^", TermType.Operator, 2));
                        X0.Add(new Term("+", TermType.Operator, 2));
                      }
                      X0.Add(new Term("/", TermType.Operator, 2));
                      X0.Add(new Term("*", TermType.Operator, 2));
                      X0.Add(new Term("+", TermType.Operator, 2));
                      X0.Add(new Term(Functions.Eval, TermType.Function, 1));

                      // The postfix evaluates A1 = A0 + (s − A0·y)·(sᵀ·A0) / (sᵀ·A0·y), again with
                      // ε² added to the denominator when it is zero.
                      A0 = Decision.Preprocessing(X0.ToArray(), ref store);


                      X1 = X2;
                      f0 = f2;
                      numOfIterations++;
                }

              //convergence check
                X0.Clear();
                X0.AddRange(f0);
                X0.Add(new Term(Functions.Max, TermType.Function, 1));
                X0.Add(new Term(Functions.Abs, TermType.Function, 1));
                X0.AddRange(epsilon);
                X0.Add(new Term("<", TermType.Operator, 2));
                X0.AddRange(f0);
                X0.Add(new Term(Functions.Min, TermType.Function, 1));
                X0.Add(new Term(Functions.Abs, TermType.Function, 1));
                X0.AddRange(epsilon);
                X0.Add(new Term("<", TermType.Operator, 2));
                X0.Add(new Term("&", TermType.Operator, 2));
                X0.Add(new Term(Functions.Eval, TermType.Function, 1));
                // checkConvergence now reflects only the second pass and decides the result below.
                checkConvergence = Convert.ToInt32(Decision.Preprocessing(X0.ToArray(), ref store)[0].ToString());
              }
          // Success needs both fewer steps than the limit and a converged residual. A pass that
          // uses every allowed iteration without its early break ends in NoConvergence here. A
          // limit of 0 runs no passes at all, so it always throws.
          if (numOfIterations < Convert.ToInt32(Converter.ToString(maxIterations))) {
            if (checkConvergence == 1) {
                result.AddRange(X1);
                // Any flag whose first term does not print as "0" adds the count; omitted or 0
                // returns X1 alone.
                if (showIterations[0].ToString() != "0"){
                result.AddRange(Converter.ToTerms(Convert.ToString(numOfIterations)));
                result.AddRange(one);
                result.AddRange(one);
                // Postfix mat(count,1,1) wraps the count as a 1×1 matrix; the next mat(X1, that,
                // 2, 1) forms a 2×1 matrix with the solution above the count.
                result.Add(new Term(Functions.Mat,TermType.Function,3));
                result.AddRange(two);
                result.AddRange(one);
                result.Add(new Term(Functions.Mat,TermType.Function,4));
              }
            }
            else throw new EvaluationException(Errors.NoConvergence);
          }
          else throw new EvaluationException(Errors.NoConvergence);

          // The assembled postfix result is evaluated once more so that the caller receives a
          // reduced value.
          return Decision.Preprocessing(result.ToArray(), ref store);
        }

    }
}
