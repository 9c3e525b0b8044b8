/*
 * Connects the function set to SMath: Initialize fills the dependency and handled-term arrays that
 * the two interface properties return. Each evaluation request goes to Bisections only when that
 * class recognises the term; otherwise false is returned and the term is not evaluated here.
 */
using System;
using SMath.Manager;

using nonLinearSolvers.myFunctions;

namespace nonLinearSolvers
{
    /// <summary>
    /// Registers and evaluates the plugin's own functions
    /// </summary>
    public class MyClass : SMath.Math.IPluginLowLevelEvaluation, IPluginHandleEvaluation
    {
        /// <summary>
        /// Null until Initialize runs, then holds one entry for each function this plugin
        /// evaluates.
        /// </summary>
        TermInfo[] termInfos;
        TermInfo[] IPluginHandleEvaluation.TermsHandled { get { return termInfos; } }

        AssemblyInfo[] assemblyInfos;
        AssemblyInfo[] IPlugin.Dependences { get { return assemblyInfos; } }

        void IDisposable.Dispose() { }
        void IPlugin.Initialize()
        {
            assemblyInfos = new AssemblyInfo[] 
            {              
                new AssemblyInfo("SMath Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd")),                
            };


            termInfos = new TermInfo[] 
            {
                Bisections.GetTermInfos(),
            };
        }

        bool SMath.Math.IPluginLowLevelEvaluation.ExpressionEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result)
        {
            // A term named Bisections with five arguments goes to Bisections; any other term
            // returns false and leaves result unchanged.
            if (Bisections.IsSupport(root))
            {

                return Bisections.LowLevelEvaluation(root, args, ref context, ref result);
            }

            return false;
        }
    }
}
