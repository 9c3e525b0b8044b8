/*
 * Finds a root of one function, or of each function in a vector, between two bounds using a
 * bracketed quadratic interpolation step written in SMath terms. LowLevelEvaluation evaluates and
 * simplifies the arguments and checks that the bound counts agree. It then calls doBisection once
 * per function, with either shared bounds or the bounds at the same index. doBisection keeps a
 * sign-changing bracket, fits a parabola through both ends and the midpoint, takes its root as the
 * next estimate and shrinks the bracket around it. Every arithmetic step is built as a postfix
 * term list and evaluated through Decision.Preprocessing in the caller's store.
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
    /// Holds only static members; the plugin class calls IsSupport first and LowLevelEvaluation
    /// only when it returns true.
    /// </summary>
    public class BDQRF
    {
        #region # Variables #
        /// <summary>
        /// Both signatures are registered under this name, and IsSupport matches on it.
        /// </summary>
        public const string SMathFunctionName = "BDQRF";
        #endregion

        #region # Wrapper #

        /// <summary>
        /// Five-argument signature; without a sixth argument LowLevelEvaluation uses 0 for the
        /// iteration flag, so only roots are returned.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            return new TermInfo(
                SMathFunctionName,
                TermType.Function,
                "Bisected Direct Quadratic Regula Falsi root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns a vector of solutions (if any) and the number of iterations if the optional argument \"6:variable\" is set and different from 0.",
                FunctionSections.None,
                true,
                new ArgumentInfo(ArgumentSections.Vector),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar | ArgumentSections.Matrix),
                new ArgumentInfo(ArgumentSections.Scalar),
                new ArgumentInfo(ArgumentSections.Scalar));
        }

        /// <summary>
        /// Six-argument signature; the extra argument is the flag that doBisection reads to decide
        /// whether to append the iteration count.
        /// </summary>
        public static TermInfo GetTermInfos_2()
        {
            return new TermInfo(
                SMathFunctionName,
                TermType.Function,
                "Bisected Direct Quadratic Regula Falsi root-finding method of function(s) \"1:function\", giving a couple of delimiters; calculation have \"4:variable\" result precision and no more than \"5:variable\" iterations. Returns both solutions and iterations, if the \"6:variable\" parameter is set different from 0.",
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
            // The name is checked first and the arity second, so only the five- and six-argument
            // forms registered above are accepted.
            if (root.Text != SMathFunctionName)
                return false;
            if (root.ChildCount == 5 || root.ChildCount == 6)
                return true;
            return false;
        }

        /// <summary>
        /// args holds one term list per argument, in signature order. result receives a single
        /// postfix term list. The method either returns true or throws.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            List<Term> terms = new List<Term>();
            // Each argument is evaluated in the caller's store before it is inspected.
            Term[] function = Decision.Preprocessing(args[0], ref context);
            Term[] bound_P1 = Decision.Preprocessing(args[1], ref context);
            Term[] bound_P2 = Decision.Preprocessing(args[2], ref context);
            Term[] epsilon = Decision.Preprocessing(args[3], ref context);
            Term[] maxIterations = Decision.Preprocessing(args[4], ref context);
            // Without a sixth argument the flag is the constant 0, which doBisection treats as "do
            // not report iterations".
            Term[] showIterations = root.ChildCount == 6 ?
                Decision.Preprocessing(args[5], ref context) :
                Converter.ToTerms("0");
            // Rewrites any sys( call as mat( in the text form, so such an argument is treated as a
            // matrix whose elements can be indexed below.
            function = Converter.ToTerms(Converter.ToString(function).Replace("sys(","mat("));
            bound_P1 = Converter.ToTerms(Converter.ToString(bound_P1).Replace("sys(", "mat("));
            bound_P2 = Converter.ToTerms(Converter.ToString(bound_P2).Replace("sys(", "mat("));
            // The MItem forms serve only for per-element indexing in the loops; whole-argument
            // calls use the term arrays.
            MItem mFunction = SMath.Math.Symbolic.Converter.ToMItem(function);
            MItem mBound_P1 = SMath.Math.Symbolic.Converter.ToMItem(bound_P1);
            MItem mBound_P2 = SMath.Math.Symbolic.Converter.ToMItem(bound_P2);
            // Simplified in the current store before elements are picked out.
            mFunction = Expression.SimplifyEx(mFunction, context);
            mBound_P1 = Expression.SimplifyEx(mBound_P1, context);
            mBound_P2 = Expression.SimplifyEx(mBound_P2, context);
            // A count of 0 is handled as a single function or a single pair of bounds rather than
            // as a vector.
            int numOfFunctions = SharedFunctions.getNumOfElements(function, context);
            int numOfBounds = SharedFunctions.getNumOfElements(bound_P1, context);
            // The two bound arguments must have the same element count, whatever the function
            // count is.
            if (numOfBounds != SharedFunctions.getNumOfElements(bound_P2, context))
                throw new EvaluationException(Errors.SizeMismatch);
            //
            // start computations
            //
            if (numOfFunctions == 0)
            {
                 // Single-function case: the result of doBisection is returned as it is, without
                 // being wrapped in a matrix.
                 terms.AddRange(doBisection(
                    function,
                    bound_P1,
                    bound_P2,
                    epsilon,
                    maxIterations,
                    showIterations,
                    context));
            }
            else
            {
                if (numOfBounds == 0)
                {
                    // Vector of functions with scalar bounds: every function is searched in the
                    // same interval.
                    for (int functionCounter = 0; functionCounter < numOfFunctions; functionCounter++)
                    {
                        // The element text from the simplified MItem is parsed back into terms for
                        // doBisection.
                        Term[] ithFunction = Converter.ToTerms(mFunction[functionCounter].ToString());
                        terms.AddRange(doBisection(
                            ithFunction,
                            bound_P1,
                            bound_P2,
                            epsilon,
                            maxIterations,
                            showIterations,
                            context));
                    }
                }
                else
                {
                    // Per-function bounds are read at the same index as the function, so they need
                    // as many elements as there are functions.
                    if (numOfBounds != numOfFunctions)
                        throw new EvaluationException(Errors.SizeMismatch);
                    // Function i uses bounds i. For example, three functions with bound vectors
                    // [0,1,2] and [1,2,3] are searched in [0,1], [1,2] and [2,3].
                    for (int functionCounter = 0; functionCounter < numOfFunctions; functionCounter++)
                    {
                        Term[] ithFunction = Converter.ToTerms(mFunction[functionCounter].ToString());
                        Term[] ithBound_P1 = Converter.ToTerms(mBound_P1[functionCounter].ToString());
                        Term[] ithBound_P2 = Converter.ToTerms(mBound_P2[functionCounter].ToString());
                        terms.AddRange(doBisection(
                            ithFunction,
                            ithBound_P1,
                            ithBound_P2,
                            epsilon,
                            maxIterations,
                            showIterations,
                            context));
                    }
                }
                // Rows, columns and a mat with numOfFunctions+2 operands turn the per-function
                // results already in terms into a numOfFunctions x 1 matrix. Each result counts as
                // one operand, whether it is a plain root or a 2 x 1 root/iterations matrix.
                terms.AddRange(Converter.ToTerms(Convert.ToString(numOfFunctions)));
                terms.AddRange(Converter.ToTerms("1"));
                terms.Add(new Term(Functions.Mat, TermType.Function, numOfFunctions + 2));
            }
                
            result = terms.ToArray();
            return true;
                
        }

        /// <summary>
        /// Returns one evaluated term: either the root alone, or a 2 x 1 matrix holding the root
        /// and a 1 x 1 matrix with the iteration count. Throws ToleranceNotReached when the bounds
        /// show no sign change or the tolerance is not met within the limit.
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
            List<Term> result = new List<Term>();

            // MaxIteration must be positive or zero integer
            string maxint = Converter.ToString(maxIterations);
            // Text containing a quote or a bracket is rejected directly. Other non-integer text,
            // such as 2.5, makes Convert.ToInt32 throw FormatException rather than
            // EvaluationException.
            if (maxint.LastIndexOf('\'') > -1 ||
                maxint.LastIndexOf('(') > -1 ||
                Convert.ToInt32(maxint) < 0)
                throw new EvaluationException(Errors.InvalidArgument);

            // conto le iterazioni
            int iter = 0;
            // zeroC come termine
            Term[] zeroC = Converter.ToTerms("0");
            // oneC come termine
            Term[] oneC = Converter.ToTerms("1");
            // Constants kept as term lists so they can be appended as operands below.
            Term[] twoC = Converter.ToTerms("2");
            Term[] fourC = Converter.ToTerms("4");
            // current estimate of the root
            Term[] a_norm = bound_P1;
            // bracket ends: f(a_normp1) < 0, f(b_normp1) > 0
            Term[] a_normp1 = null;
            Term[] b_normp1 = null;
            // midpoint of the bracket
            Term[] c_norm = null;
            //
            // controllo esistenza radice
            //
            Term[] fa_norm = SharedFunctions.setValues(function, a_norm, store);
            Term[] fa_normp1 = null;
            Term[] fb_normp1 = null;
            Term[] fc_norm = null;
            // previous estimate
            Term[] tolb_a = Converter.ToTerms("1*10^300");
            // dm is half the bracket width, signed as b - a, so it is negative when the negative
            // end lies to the right.
            Term[] dm = null;
            // The parabola is written around the midpoint as q(t) = fc + linearCoeff*t +
            // quadCoeff*t^2, with t = x - c.
            Term[] quadCoeff = null;
            Term[] linearCoeff = null;
            // _epsilon limits |f| at the estimate. _epsilon2 is set only for a two-element
            // tolerance and limits the bracket width.
            Term[] _epsilon = null;
            Term[] _epsilon2 = null;
            /////////////////////////////////////
            //
            // procedura bdqrf
            //
            /////////////////////////////////////
            localTerms.Clear();
            localTerms.AddRange(fa_norm);
            localTerms.AddRange(zeroC);
            localTerms.Add(new Term("<", TermType.Operator, 2));
            localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
            // Each comparison evaluates to 1 or 0, and its first term is parsed as an integer.
            // This variable is reused for every such test, not only for sign products.
            int signOfFaMultFb = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
            // If f(bound_P1) < 0, the first bound becomes the negative end; otherwise the bounds
            // are swapped. Example: f(x)=x^2-2 on 1 and 2 gives f(1)=-1, so a=1 and b=2.
            if (signOfFaMultFb == 1)
            {
                a_normp1 = bound_P1;
                b_normp1 = bound_P2;
            }
            else
            {
                a_normp1 = bound_P2;
                b_normp1 = bound_P1;
            }
            fa_normp1 = SharedFunctions.setValues(function, a_normp1, store);
            fb_normp1 = SharedFunctions.setValues(function, b_normp1, store);
            // if f(a)f(b) > 0 then exit with error 
            localTerms.Clear();
            // sign(fa)*sign(fb) > 0 means both ends share a sign and there is no bracket. A zero
            // at either end passes this test.
            localTerms.AddRange(fa_normp1);
            localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
            localTerms.AddRange(fb_normp1);
            localTerms.Add(new Term(Functions.Sign, TermType.Function, 1));
            localTerms.Add(new Term("*", TermType.Operator, 2));
            localTerms.AddRange(zeroC);
            localTerms.Add(new Term(">", TermType.Operator, 2));
            localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
            signOfFaMultFb = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
            // A missing bracket is reported with the same error as a failure to converge.
            if (signOfFaMultFb == 1)
                throw new EvaluationException(Errors.ToleranceNotReached);
            //
            // assegna tolleranza
            // 
            switch (SharedFunctions.getNumOfElements(epsilon,store))
            {
                // A scalar tolerance (count 0) is used as it is, as the |f| limit alone.
                case 0:
                    _epsilon = epsilon;
                    break;
                // A one-element tolerance is rejected, like any tolerance with more than two
                // elements.
                case 1:
                    throw new EvaluationException(Errors.TooMuchPrecisionRequested);
                // A two-element tolerance gives the |f| limit first and the bracket-width limit
                // second; meeting either one stops the search.
                case 2:
                    localTerms.Clear();
                    localTerms.AddRange(epsilon);
                    localTerms.AddRange(oneC);
                    localTerms.Add(new Term(Functions.El, TermType.Function, 2));
                    _epsilon = Decision.Preprocessing(localTerms.ToArray(), ref store);
                    localTerms.Clear();
                    localTerms.AddRange(epsilon);
                    localTerms.AddRange(twoC);
                    localTerms.Add(new Term(Functions.El, TermType.Function, 2));
                    _epsilon2 = Decision.Preprocessing(localTerms.ToArray(), ref store);
                    break;
                default:
                    throw new EvaluationException(Errors.TooMuchPrecisionRequested);
            }
            //
            // Teta iterativo
            //
            int _teta = Convert.ToInt32(Converter.ToString(maxIterations));
            // The stop test runs before each step, so the estimate of the last allowed step is
            // tested too; with a limit of 0 only the first bound is tested.
            for (; iter <= _teta; iter++)
            {
                ///////////////////////
                //
                // controlla errore assoluto
                //
                ///////////////////////
                localTerms.Clear();
                // Tests the current estimate: |f(a_norm)| ≤ _epsilon, or'd with |b - a| ≤
                // _epsilon2 when a width limit exists. On the first pass a_norm is bound_P1.
                localTerms.AddRange(fa_norm);
                localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                localTerms.AddRange(_epsilon);
                localTerms.Add(new Term("≤", TermType.Operator, 2));
                if (_epsilon2 != null)
                {
                    localTerms.AddRange(b_normp1);
                    localTerms.AddRange(a_normp1);
                    localTerms.Add(new Term("-", TermType.Operator, 2));
                    localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                    localTerms.AddRange(_epsilon2);
                    localTerms.Add(new Term("≤", TermType.Operator, 2));
                    localTerms.Add(new Term("|", TermType.Operator, 2));
                }
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                int absLeAbs = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                if (absLeAbs == 1)
                    break;
                //
                // half width of the bracket: (b - a) / 2
                //
                localTerms.Clear();
                localTerms.AddRange(b_normp1);
                localTerms.AddRange(a_normp1);
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.AddRange(twoC);
                localTerms.Add(new Term("/", TermType.Operator, 2));
                // dm keeps the sign of b - a. It is squared in quadCoeff and appears once in
                // linearCoeff, so the fitted parabola is the same for either bracket orientation.
                dm = Decision.Preprocessing(localTerms.ToArray(), ref store);
                //
                // midpoint of the bracket: (b + a) / 2
                //
                localTerms.Clear();
                localTerms.AddRange(b_normp1);
                localTerms.AddRange(a_normp1);
                localTerms.Add(new Term("+", TermType.Operator, 2));
                localTerms.AddRange(twoC);
                localTerms.Add(new Term("/", TermType.Operator, 2));
                c_norm = Decision.Preprocessing(localTerms.ToArray(), ref store);
                // fc feeds both coefficients and the bracket update, where c can replace one end.
                fc_norm = SharedFunctions.setValues(function, c_norm, store);
                // now the true computation
                // quadratic coefficient: (fb + fa - 2*fc) / (2*dm^2)
                localTerms.Clear();
                // From q(-dm)=fa and q(dm)=fb, the sum of the two gives 2fc + 2*quadCoeff*dm^2. In
                // the example dm=0.5, c=1.5 and fc=0.25, so quadCoeff=(2-1-0.5)/0.5=1.
                localTerms.AddRange(fb_normp1);
                localTerms.AddRange(fa_normp1);
                localTerms.Add(new Term("+", TermType.Operator, 2));
                localTerms.AddRange(twoC);
                localTerms.AddRange(fc_norm);
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.Add(new Term("-", TermType.Operator, 2));
                //
                localTerms.AddRange(twoC);
                localTerms.AddRange(dm);
                localTerms.AddRange(twoC);
                localTerms.Add(new Term("^", TermType.Operator, 2));
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.Add(new Term("/", TermType.Operator, 2));
                quadCoeff = Decision.Preprocessing(localTerms.ToArray(), ref store);
                // linear coefficient: (fb - fa) / (2*dm)
                localTerms.Clear();
                // The difference q(dm)-q(-dm) gives 2*linearCoeff*dm. In the example
                // linearCoeff=(2+1)/(2*0.5)=3.
                localTerms.AddRange(fb_normp1);
                localTerms.AddRange(fa_normp1);
                localTerms.Add(new Term("-", TermType.Operator, 2));
                localTerms.AddRange(twoC);
                localTerms.AddRange(dm);
                localTerms.Add(new Term("*", TermType.Operator, 2));
                localTerms.Add(new Term("/", TermType.Operator, 2));
                linearCoeff = Decision.Preprocessing(localTerms.ToArray(), ref store);
                // new estimate: c - 2*fc / (linearCoeff*(1 + sqrt(1 - 4*quadCoeff*fc / linearCoeff^2)))
                localTerms.Clear();
                // This form of the quadratic root picks the root nearer the midpoint for either
                // sign of linearCoeff, and reduces to c - fc/linearCoeff when quadCoeff is 0. In
                // the example: 1-4*1*0.25/9=8/9, sqrt≈0.9428, so the estimate is
                // 1.5-0.5/(3*1.9428)≈1.41421.
                localTerms.AddRange(c_norm);
                localTerms.AddRange(twoC);
                localTerms.AddRange(fc_norm);
                localTerms.Add(new Term("*",TermType.Operator,2));
                localTerms.AddRange(linearCoeff);
                localTerms.AddRange(oneC);
                localTerms.AddRange(oneC);
                localTerms.AddRange(fourC);
                localTerms.AddRange(quadCoeff);
                localTerms.AddRange(fc_norm);
                localTerms.Add(new Term("*",TermType.Operator,2));
                localTerms.Add(new Term("*",TermType.Operator,2));
                localTerms.AddRange(linearCoeff);
                localTerms.AddRange(twoC);
                localTerms.Add(new Term("^",TermType.Operator,2));
                localTerms.Add(new Term("/",TermType.Operator,2));
                localTerms.Add(new Term("-",TermType.Operator,2));
                localTerms.Add(new Term(Functions.Sqrt, TermType.Function, 1));
                localTerms.Add(new Term("+",TermType.Operator,2));
                localTerms.Add(new Term("*",TermType.Operator,2));
                localTerms.Add(new Term("/",TermType.Operator,2));
                localTerms.Add(new Term("-",TermType.Operator,2));
                // Eval forces a numeric value so the equality test below compares numbers.
                localTerms.Add(new Term(Functions.Eval,TermType.Function,1));
                a_norm = Decision.Preprocessing(localTerms.ToArray(), ref store);
                // stop if the estimate does not change anymore
                localTerms.Clear();
                // Stops when the new estimate equals the previous one; fa_norm already holds f at
                // that value. The starting value 1*10^300 makes the first test fail for ordinary
                // estimates.
                localTerms.AddRange(a_norm);
                localTerms.AddRange(tolb_a);
                localTerms.Add(new Term("≡", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                absLeAbs = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                if (absLeAbs == 1)
                    break;
                fa_norm = SharedFunctions.setValues(function, a_norm, store);
                // This must follow the equality test, which compares against the previous
                // estimate.
                tolb_a = a_norm;
                
                //
                // scegli tra [a, ifac] o [ifac, b]
                //
                localTerms.Clear();
                // The estimate replaces the end whose f has the same sign, and c replaces the
                // other end when f(c) has that end's sign, so the bracket can shrink from both
                // sides. An f of exactly 0 counts as the negative side.
                localTerms.AddRange(fa_norm);
                localTerms.AddRange(zeroC);
                localTerms.Add(new Term(">", TermType.Operator, 2));
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                signOfFaMultFb = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                if (signOfFaMultFb == 1)
                {
                    b_normp1 = a_norm;
                    fb_normp1 = fa_norm;
                    localTerms.Clear();
                    localTerms.AddRange(fc_norm);
                    localTerms.AddRange(zeroC);
                    localTerms.Add(new Term("<", TermType.Operator, 2));
                    localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                    signOfFaMultFb = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                    if (signOfFaMultFb == 1)
                    {
                        a_normp1 = c_norm;
                        fa_normp1 = fc_norm;
                    }
                }
                else
                {
                    // Example: if f(1.41421) ≤ 0, a becomes 1.41421, and fc=0.25 > 0 moves b to
                    // 1.5.
                    a_normp1 = a_norm;
                    fa_normp1 = fa_norm;
                    localTerms.Clear();
                    localTerms.AddRange(fc_norm);
                    localTerms.AddRange(zeroC);
                    localTerms.Add(new Term(">", TermType.Operator, 2));
                    localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                    signOfFaMultFb = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                    if (signOfFaMultFb == 1)
                    {
                        b_normp1 = c_norm;
                        fb_normp1 = fc_norm;
                    }
                }
            }
            // Only a break can leave iter within the limit. Running out of iterations therefore
            // always raises ToleranceNotReached.
            if (iter <= _teta)
            {
                ///////////////////////
                //
                // controlla errore
                //
                ///////////////////////
                localTerms.Clear();
                // The tolerance is tested again after the break, so a stop caused by an unchanged
                // estimate still fails unless |f| or the width is within tolerance.
                localTerms.AddRange(fa_norm);
                localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                localTerms.AddRange(_epsilon);
                localTerms.Add(new Term("≤", TermType.Operator, 2));
                if (_epsilon2 != null)
                {
                    localTerms.AddRange(b_normp1);
                    localTerms.AddRange(a_normp1);
                    localTerms.Add(new Term("-", TermType.Operator, 2));
                    localTerms.Add(new Term(Functions.Abs, TermType.Function, 1));
                    localTerms.AddRange(_epsilon2);
                    localTerms.Add(new Term("≤", TermType.Operator, 2));
                    localTerms.Add(new Term("|", TermType.Operator, 2));
                }
                localTerms.Add(new Term(Functions.Eval, TermType.Function, 1));
                int absLeAbs = Convert.ToInt32(Decision.Preprocessing(localTerms.ToArray(), ref store)[0].ToString());
                if (absLeAbs == 1)
                {
                    result.AddRange(a_norm);
                    // Any flag whose first term is not the text 0 requests the count. iter equals
                    // the number of estimates computed: 1 in the example, where the second pass
                    // stops at once.
                    if (showIterations[0].ToString() != "0")
                    {
                        // iterations, as a 1 x 1 matrix
                        result.AddRange(Converter.ToTerms(Convert.ToString(iter)));
                        result.AddRange(oneC);
                        result.AddRange(oneC);
                        result.Add(new Term(Functions.Mat, TermType.Function, 3));
                        // size of matrix = 2 x 1
                        result.AddRange(twoC);
                        result.AddRange(oneC);
                        // Four operands: the root, the 1 x 1 matrix, then 2 rows and 1 column.
                        result.Add(new Term(Functions.Mat, TermType.Function, 4));
                    }
                }
                else
                {
                    throw new EvaluationException(Errors.ToleranceNotReached);
                }
            }
            else
                throw new EvaluationException(Errors.ToleranceNotReached);

            //
            return Decision.Preprocessing(result.ToArray(), ref store);
        }
        #endregion
    }
}
