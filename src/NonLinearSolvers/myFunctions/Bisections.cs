/*
 * Declares a hidden five-argument SMath function and evaluates it as a decibel ratio of its first
 * two arguments. GetTermInfos describes the function for registration, and IsSupport picks out
 * matching terms by name and argument count. LowLevelEvaluation preprocesses the first two
 * arguments and passes them to LdB, which builds and evaluates 10·log10(P1/P0)·dB.
 */
using System;
using System.Collections.Generic;
using SMath.Manager;

namespace nonLinearSolvers.myFunctions
{
    public class Bisections
    {
        public const string SMathFunctionName = "Bisections";

        public static TermInfo GetTermInfos()
        {
            return new TermInfo(
                        SMathFunctionName,//function name
                        TermType.Function,//TermType

                        "Bisection root-finding method.",//description

                        FunctionSections.None,//WorksheetSection
                        true,//Hidden?

                        new ArgumentInfo[]{//number of arguments:
                            //first argument: x
                            new ArgumentInfo(ArgumentSections.Scalar)
                            ,
                            //second argument: a 
                            new ArgumentInfo(ArgumentSections.Name)              
                            ,
                            //third argument: b 
                            new ArgumentInfo(ArgumentSections.Name)
                            ,
                            //fourth argument: e 
                            new ArgumentInfo(ArgumentSections.Numeric)
                            ,
                            //fifth argument: i 
                            new ArgumentInfo(ArgumentSections.Default)
                        }
                    );
        }

        /// <summary>
        /// Both the exact name and exactly five children are required, so a call with fewer or more
        /// arguments is not handled.
        /// </summary>
        public static bool IsSupport(Term root)
        {

            // root.Text test if the name of the function 
            if (root.Text == SMathFunctionName && root.ChildCount == 5)
                return true;

           
                return false;
        }

        public static bool LowLevelEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result)
        {
            // Each argument is preprocessed in the current context before LdB combines the two.
            Term[] P1 = SMath.Math.Decision.Preprocessing(args[0], ref context);
            Term[] P0 = SMath.Math.Decision.Preprocessing(args[1], ref context);
            
            // add result            
            result = LdB(P1,P0,context);
                           
            // Success is reported every time, so ExpressionEvaluation returns true for every term
            // that IsSupport accepts.
            return true;
        }

        public static Term[] LdB(Term[] P1, Term[] P0, SMath.Math.Store store)
        {
            // R is built in postfix order: the operands come first, followed by each operator with
            // its operand count.
            List<Term> R = new List<Term>();

            R.AddRange(Converter.ToTerms("10"));
            R.AddRange(P1);
            R.AddRange(P0);
            R.Add(new Term("/", TermType.Operator, 2));
            R.AddRange(Converter.ToTerms("10"));
            // Log with two operands takes the ratio P1/P0 and the base 10, and the next *
            // multiplies the result by the leading 10; for P1 = 100 and P0 = 1 this gives 10·2 =
            // 20.
            R.Add(new Term(Functions.Log, TermType.Function, 2));
            R.Add(new Term("*", TermType.Operator, 2));

            // Decibels are units of measurement of intensity levels for both sound and electrical signals and in some other fields.
            R.AddRange(Converter.ToTerms("'dB"));
            // This multiplication attaches the dB unit, and the final preprocessing evaluates the
            // whole list, giving 20 'dB in the example above.
            R.Add(new Term("*", TermType.Operator, 2));
            return  SMath.Math.Decision.Preprocessing(R.ToArray(), ref store);    
        }
    }
}
