// Stand-in for SMath Studio's API (namespace SMath.Math.Symbolic): the host program is not
// rebuilt; this file holds the expression item that the plug-in indexes and simplifies.
using SMath.Manager;

namespace SMath.Math.Symbolic
{
    /// <summary>
    /// An expression held as a tree; a matrix's items are reached by the indexer, row by row.
    /// </summary>
    public class MItem
    {
        internal readonly Node node;

        internal MItem(Node node)
        {
            this.node = node;
        }

        public MItem this[int index] => new MItem(node.Args[index]);

        public Term[] ToTerms() => node.ToTerms();

        public override string ToString() => Manager.Converter.ToString(ToTerms());
    }

    public static class Converter
    {
        public static MItem ToMItem(Term[] terms) => new MItem(Node.FromTerms(terms));
    }

    public static class Expression
    {
        /// <summary>
        /// Evaluates the item; the context keeps no definitions.
        /// </summary>
        public static MItem SimplifyEx(MItem item, Store store) => new MItem(Arithmetic.Evaluate(item.node));
    }
}
