#region # Includes #
using System;
using System.Collections.Generic;
using System.Globalization;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Symbolic;
using Converter = SMath.Manager.Converter;
#endregion

namespace NonLinearSolvers
{
    /// <summary>
    /// Helpers every solver calls: element counts, the unknowns of a function, substitution of
    /// values, the Jacobian and the unit of measure of a value.
    /// </summary>
    public static class SharedFunctions
    {
        #region # Public members #

        /// <summary>
        /// 0 for a scalar, else the number of items of the matrix.
        /// </summary>
        public static int getNumOfElements(Term[] terms, Store store)
        {
            Term[] value = Decision.Preprocessing(terms, ref store);
            Term last = value[value.Length - 1];
            // mat(items..., rows, cols) takes the items plus the row and column counts.
            if (last.Type == TermType.Function && last.Text == Functions.Mat)
                return last.ChildCount - 2;
            return 0;
        }

        /// <summary>
        /// The unknowns of the function in order of first appearance: the one name as a term, or a
        /// column mat of them.
        /// </summary>
        public static Term[] getVariable(Term[] function, Store store)
        {
            List<Term> variables = getUnknowns(function);
            if (variables.Count == 1)
                return variables.ToArray();
            int numOfVariables = variables.Count;
            variables.AddRange(Converter.ToTerms(Convert.ToString(numOfVariables)));
            variables.AddRange(Converter.ToTerms("1"));
            variables.Add(new Term(Functions.Mat, TermType.Function, numOfVariables + 2));
            return variables.ToArray();
        }

        /// <summary>
        /// Puts value i, the scalar itself or item i of a matrix, in for unknown i of the function,
        /// then evaluates.
        /// </summary>
        public static Term[] setValues(Term[] function, Term[] values, Store store)
        {
            return substitute(function, getUnknowns(function), values, store);
        }

        /// <summary>
        /// mat of diff(f_i, x_j) at the values: rows the functions, columns the unknowns of the
        /// whole system. One function of one unknown gives the plain derivative.
        /// </summary>
        public static Term[] getJacobian(Term[] functions, Term[] values, Store store)
        {
            List<Term> variables = getUnknowns(functions);
            List<Term[]> rows = getItems(functions, store);
            List<Term> jacobian = new List<Term>();
            List<Term> derivative = new List<Term>();
            foreach (Term[] function in rows)
            {
                foreach (Term variable in variables)
                {
                    derivative.Clear();
                    derivative.AddRange(function);
                    derivative.Add(variable);
                    derivative.Add(new Term(Functions.Diff, TermType.Function, 2));
                    // The values go in by the unknowns of the whole system, since a derivative
                    // may have lost some of them.
                    jacobian.AddRange(substitute(Decision.Preprocessing(derivative.ToArray(), ref store), variables, values, store));
                }
            }
            if (rows.Count * variables.Count == 1)
                return jacobian.ToArray();
            jacobian.AddRange(Converter.ToTerms(Convert.ToString(rows.Count)));
            jacobian.AddRange(Converter.ToTerms(Convert.ToString(variables.Count)));
            jacobian.Add(new Term(Functions.Mat, TermType.Function, rows.Count * variables.Count + 2));
            return jacobian.ToArray();
        }

        /// <summary>
        /// The unit of measure of the value, or of its first item; 1 when it has none.
        /// </summary>
        public static Term[] getUoM(Term[] value, Store store)
        {
            Term[] item = Decision.Preprocessing(getItems(value, store)[0], ref store);
            if (!Array.Exists(item, term => term.Text.StartsWith("'")))
                return Converter.ToTerms("1");
            // A value with units reads magnitude*'unit...: with the magnitude (and its sign) set to
            // 1 only the unit is left.
            List<Term> unit = new List<Term>(Converter.ToTerms("1"));
            int start = item.Length > 1 && item[1].Text == "-" && item[1].ChildCount == 1 ? 2 : 1;
            for (int i = start; i < item.Length; i++)
                unit.Add(item[i]);
            return Decision.Preprocessing(unit.ToArray(), ref store);
        }

        #endregion

        #region # Private members #

        /// <summary>
        /// The names in the function, in order of first appearance; numbers and unit names such
        /// as 'm are no unknowns.
        /// </summary>
        private static List<Term> getUnknowns(Term[] function)
        {
            List<Term> unknowns = new List<Term>();
            double number;
            foreach (Term term in function)
            {
                if (term.Type == TermType.Operand &&
                    !term.Text.StartsWith("'") &&
                    !double.TryParse(term.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                    !unknowns.Exists(unknown => unknown.Text == term.Text))
                    unknowns.Add(term);
            }
            return unknowns;
        }

        /// <summary>
        /// A scalar is its own only item; a matrix gives its items row by row.
        /// </summary>
        private static List<Term[]> getItems(Term[] terms, Store store)
        {
            List<Term[]> items = new List<Term[]>();
            int numOfElements = getNumOfElements(terms, store);
            if (numOfElements == 0)
            {
                items.Add(terms);
                return items;
            }
            MItem mTerms = Expression.SimplifyEx(SMath.Math.Symbolic.Converter.ToMItem(terms), store);
            for (int i = 0; i < numOfElements; i++)
                items.Add(mTerms[i].ToTerms());
            return items;
        }

        /// <summary>
        /// Puts value i in for unknown i wherever it stands in the function, then evaluates.
        /// </summary>
        private static Term[] substitute(Term[] function, List<Term> unknowns, Term[] values, Store store)
        {
            List<Term[]> items = getItems(values, store);
            List<Term> terms = new List<Term>();
            foreach (Term term in function)
            {
                int i = unknowns.FindIndex(unknown => unknown.Text == term.Text);
                if (term.Type == TermType.Operand && i > -1 && i < items.Count)
                    terms.AddRange(items[i]);
                else
                    terms.Add(term);
            }
            return Decision.Preprocessing(terms.ToArray(), ref store);
        }

        #endregion
    }
}
