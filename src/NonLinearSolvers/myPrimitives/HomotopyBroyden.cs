using SMath.Math;
using SMath.Manager;

namespace NonLinearSolvers.myPrimitives
{
    /// <summary>
    /// Homotopy (continuation) root-finding method with its stages solved by Broyden's method
    /// </summary>
    public class HomotopyBroyden
    {
        /// <summary>
        /// Name matched by IsSupport against the term text.
        /// </summary>
        public const string SMathFunctionName = "HomotopyBroyden";

        /// <summary>
        /// Four-argument form; there is no iteration-count flag.
        /// </summary>
        public static TermInfo GetTermInfos()
        {
            string name = SMathFunctionName;
            TermType type = TermType.Function;
            string description = "Homotopy root-finding method with Broyden's method of function(s) \"1:function\", giving a starting value \"2:condition\" for each variable; calculation have \"3:variable\" result precision and no more than \"4:variable\" iterations. Returns a vector of solutions (if any).";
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

        public static bool IsSupport(Term root)
        {
            if (root.Text == SMathFunctionName && root.ChildCount == 4)
                return true;
            return false;
        }

        /// <summary>
        /// Homotopy's stages, each solved by Broyden.doBroyden.
        /// </summary>
        public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            return Homotopy.LowLevelEvaluation(root, args, ref context, ref result, Broyden.doBroyden);
        }
    }
}
