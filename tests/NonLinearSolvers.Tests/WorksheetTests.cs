/*
 * Runs worksheet expressions through the Worksheet example's Program and compares the text that
 * comes back with the expected answers, covering each plug-in function, its registration and its
 * error cases. Run rounds every number in that text to six decimals with Rounded, so answers that
 * differ only in the last digits of a double still match. Failing cases expect the text "error: "
 * followed by the name of the Errors value. The NewtonRaphson1 test calls that class directly.
 * Converter.ToTerms turns the text into postfix terms, whose last term is the call itself, and
 * Program.SplitArguments gives its arguments. The terms that come back are evaluated by
 * Decision.Preprocessing and printed by Converter.ToString.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NonLinearSolvers.myPrimitives;
using SMath.Manager;
using SMath.Math;
using Worksheet;
using Xunit;

namespace NonLinearSolvers.Tests
{
    /// <summary>
    /// Each function through the worksheet example, as the host hands terms to the plug-in.
    /// </summary>
    public class WorksheetTests
    {
        /// <summary>
        /// The example's answer with every number rounded to six decimals.
        /// </summary>
        static string Run(string expression) => Rounded(Program.Evaluate(expression));

        /// <summary>
        /// The pattern matches unsigned digits, an optional fraction and an exponent written with
        /// an uppercase E and a sign. A minus sign is left outside the match and kept, and names
        /// such as 'dB have no digits to round. For example, "1.4142135623730951" becomes
        /// "1.414214", "1.5213797" becomes "1.52138" because the trailing zero is not printed, and
        /// "1E-09" becomes "0".
        /// </summary>
        static string Rounded(string text) =>
            Regex.Replace(text, @"\d+(\.\d+)?(E[-+]\d+)?",
                m => System.Math.Round(double.Parse(m.Value, CultureInfo.InvariantCulture), 6).ToString(CultureInfo.InvariantCulture));

        [Fact]
        public void Registration_lists_every_function_of_both_plugin_classes()
        {
            string[] expected =
            {
                "BDQRF 5", "BDQRF 6", "Bisection 5", "Bisection 6", "Bisections 5", "Brent 5", "Brent 6",
                "Broyden 4", "Broyden 5", "Homotopy 4", "HomotopyBroyden 4", "NewtonRaphson 4", "NewtonRaphson 5",
                "Ridder 5", "Ridder 6", "Secant 5", "Secant 6"
            };
            // Both sides are in ordinal order, so the check doesn't depend on the order in which
            // Registered lists the functions. Under that order "BDQRF" sorts before "Bisection"
            // because 'D' comes before 'i'. Each line pairs a name with an argument count, and a
            // count listed twice means two registrations.
            Assert.Equal(expected, Program.Registered().OrderBy(line => line, System.StringComparer.Ordinal));
        }

        [Fact]
        public void A_term_whose_argument_count_no_TermInfo_has_is_not_handed_over()
        {
            // BDQRF is listed only with 5 and 6 arguments, so a call with 4 comes back unsolved.
            // Only its arguments are folded, and 10^-9 prints as 1E-09 in round-trip format. The
            // answer is not rounded here, or 1E-09 would turn into 0.
            Assert.Equal("BDQRF(x^2-2,1,2,1E-09)", Program.Evaluate("BDQRF(x^2-2, 1, 2, 10^-9)"));
        }

        [Fact]
        public void Bisections_gives_the_level_in_decibels()
        {
            // The expected answer carries the unit 'dB, written as magnitude*'unit.
            Assert.Equal("20*'dB", Run("Bisections(100, 1, 0, 0, 0)"));
        }

        [Fact]
        public void NewtonRaphson_solves_one_equation_and_a_system_with_its_iteration_count()
        {
            // With the fifth argument the answer is a 2×1 matrix: the 2×1 root first, then the
            // iteration count 4 as a 1×1 matrix.
            Assert.Equal("1.414214", Run("NewtonRaphson(x^2-2, 1, 10^-9, 50)"));
            // d(x^2+y^2-4)/dy = 2*y must take y's value, so the count is Newton's own.
            Assert.Equal("mat(mat(1.414214,1.414214,2,1),mat(4,1,1),2,1)",
                Run("NewtonRaphson(mat(x^2+y^2-4, x-y, 2, 1), mat(1, 2, 2, 1), 10^-9, 50, 1)"));
        }

        [Fact]
        public void Broyden_solves_one_equation_a_system_and_an_equation_with_units()
        {
            // Broyden answers a single equation with a 1×1 matrix, not with a bare number.
            Assert.Equal("mat(1.414214,1,1)", Run("Broyden(x^2-2, 1, 10^-9, 50)"));
            Assert.Equal("mat(1.414214,1.414214,2,1)", Run("Broyden(mat(x^2+y^2-4, x-y, 2, 1), mat(1, 2, 2, 1), 10^-9, 50)"));
            // The start is given in 'm and the tolerance in 'm^2, the units of the function's
            // value, and the root 2*'m keeps its unit.
            Assert.Equal("mat(2*'m,1,1)", Run("Broyden(x^2-4*'m^2, 1*'m, 10^-9*'m^2, 50)"));
        }

        [Fact]
        public void BDQRF_solves_one_function_and_a_vector_with_per_function_bounds()
        {
            // The root of x^3-x-2 in [1, 2] is 1.5213797…, which rounds to 1.52138.
            Assert.Equal("1.52138", Run("BDQRF(x^3-x-2, 1, 2, 10^-9, 100)"));
            // The lower bounds mat(1, 1) and upper bounds mat(2, 3) pair with the functions item
            // by item. The root 2 of x^3-8 lies in [1, 3] but outside [1, 2].
            Assert.Equal("mat(1.414214,2,2,1)",
                Run("BDQRF(mat(x^2-2, x^3-8, 2, 1), mat(1, 1, 2, 1), mat(2, 3, 2, 1), 10^-9, 100)"));
        }

        [Fact]
        public void Ridder_solves_one_function()
        {
            Assert.Equal("1.414214", Run("Ridder(x^2-2, 1, 2, 10^-9, 100)"));
            // f(xm) and f(x) differ in sign at the first step: [xm, x] is the next bracket.
            Assert.Equal("1.245731", Run("Ridder(x^5-3, 0, 10, 10^-12, 100)"));
        }

        [Fact]
        public void Secant_solves_a_vector_of_functions_from_shared_points()
        {
            // The scalar points 1 and 3 serve as the starting pair for both functions.
            Assert.Equal("mat(1.414214,2,2,1)", Run("Secant(mat(x^2-2, x^3-8, 2, 1), 1, 3, 10^-9, 50)"));
        }

        [Fact]
        public void Bisection_solves_one_function()
        {
            Assert.Equal("1.52138", Run("Bisection(x^3-x-2, 1, 2, 10^-9, 100)"));
        }

        [Fact]
        public void Bisection_stops_on_the_bracket_width_of_a_precision_pair()
        {
            // [1, 2] halved ten times is below 10^-3 wide, long before |f| reaches 10^-20.
            Assert.Equal("mat(1.520996,mat(10,1,1),2,1)", Run("Bisection(x^3-x-2, 1, 2, mat(10^-20, 10^-3, 2, 1), 100, 1)"));
        }

        [Fact]
        public void Brent_solves_one_function_and_a_vector_with_its_iteration_counts()
        {
            // This is the fixed point of cos, where cos(x) = x, about 0.739085.
            Assert.Equal("0.739085", Run("Brent(cos(x)-x, 0, 1, 10^-12, 100)"));
            // Interpolation takes far fewer steps than the 40 halvings of bisection.
            Assert.Equal("mat(mat(1.414214,mat(8,1,1),2,1),mat(2,mat(7,1,1),2,1),2,1)",
                Run("Brent(mat(x^2-2, x^3-8, 2, 1), 0, 3, 10^-12, 100, 1)"));
        }

        [Fact]
        public void Homotopy_and_HomotopyBroyden_solve_a_system()
        {
            // Both methods start from (2, 0.5) and reach the same root. There 1.931852^2 +
            // 0.517638^2 ≈ 4 and 1.931852 × 0.517638 ≈ 1.
            Assert.Equal("mat(1.931852,0.517638,2,1)", Run("Homotopy(mat(x^2+y^2-4, x*y-1, 2, 1), mat(2, 0.5, 2, 1), 10^-9, 10)"));
            Assert.Equal("mat(1.931852,0.517638,2,1)",
                Run("HomotopyBroyden(mat(x^2+y^2-4, x*y-1, 2, 1), mat(2, 0.5, 2, 1), 10^-9, 10)"));
        }

        /// <summary>
        /// x^2-2 is positive at both 2 and 3, so those brackets hold no sign change. In the other
        /// rows a scalar bound is paired with a 2×1 bound, the iteration count is negative, the
        /// precision matrix has one item, not a pair, there are two iterations where more are
        /// needed, and Homotopy gets zero steps.
        /// </summary>
        [Theory]
        [InlineData("BDQRF(x^2-2, 2, 3, 10^-9, 100)", "ToleranceNotReached")]
        [InlineData("Ridder(x^2-2, 2, 3, 10^-9, 100)", "ConvergenceFailure")]
        [InlineData("Bisection(x^2-2, 2, 3, 10^-9, 100)", "ToleranceNotReached")]
        [InlineData("BDQRF(x^2-2, 1, mat(1, 2, 2, 1), 10^-9, 100)", "SizeMismatch")]
        [InlineData("Ridder(x^2-2, 1, mat(1, 2, 2, 1), 10^-9, 100)", "UnequalVectors")]
        [InlineData("NewtonRaphson(x^2-2, 1, 10^-9, -1)", "InvalidArgument")]
        [InlineData("BDQRF(x^2-2, 1, 2, mat(10^-9, 1, 1), 100)", "TooMuchPrecisionRequested")]
        [InlineData("NewtonRaphson(x^2-2, 1, 10^-9, 2)", "ConvergenceFailure")]
        [InlineData("Homotopy(mat(x^2+y^2-4, x*y-1, 2, 1), mat(2, 0.5, 2, 1), 10^-9, 0)", "ConvergenceFailure")]
        public void Each_mistake_the_code_checks_for_gives_its_error(string expression, string error)
        {
            // Program.Evaluate gives the error as text rather than throwing, and the answer is
            // compared unrounded.
            Assert.Equal("error: " + error, Program.Evaluate(expression));
        }

        [Fact]
        public void NewtonRaphson1_is_a_public_call_for_one_function_and_for_a_vector_with_one_start()
        {
            // The parser accepts '.' inside a name, so "NewtonRaphson.1" reads as one function
            // name. A single start of 1 serves both functions of the vector.
            Assert.Equal("1.414214", CallNewtonRaphson1("NewtonRaphson.1(x^2-2, 1, 10^-9, 50)"));
            Assert.Equal("mat(1.414214,2,2,1)", CallNewtonRaphson1("NewtonRaphson.1(mat(x^2-2, x^3-8, 2, 1), 1, 10^-9, 50)"));
        }

        /// <summary>
        /// What another package does: it hands the term and its arguments to NewtonRaphson1.
        /// </summary>
        static string CallNewtonRaphson1(string expression)
        {
            // In postfix order the call's own term is always last, so terms[^1] is the
            // NewtonRaphson.1 term and the terms before it are its arguments.
            Term[] terms = Converter.ToTerms(expression);
            Store store = new Store();
            Term[] result = null;
            Assert.True(NewtonRaphson1.IsSupport(terms[^1]));
            // result starts as null and must be filled through the ref argument. The test expects
            // a true return, meaning the call was handled.
            Assert.True(NewtonRaphson1.LowLevelEvaluation(terms[^1], Program.SplitArguments(terms), ref store, ref result));
            // The terms written into result are evaluated by Decision.Preprocessing before
            // printing and rounding.
            return Rounded(Converter.ToString(Decision.Preprocessing(result, ref store)));
        }
    }
}
