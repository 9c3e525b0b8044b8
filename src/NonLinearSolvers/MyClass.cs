/*
 * Registers a set of root-finding functions with the SMath host and routes their evaluation to the
 * solver classes. Initialize builds the dependency list and the table of function signatures,
 * which the host reads through the TermsHandled and Dependences properties. When the host
 * evaluates a term, ExpressionEvaluation asks each solver in turn whether it handles the term. The
 * first one that accepts it gets the arguments, the store and the result slot.
 */
using System;
using SMath.Manager;
using SMath.Math;
using System.Runtime.InteropServices;
using SMath.Math.Symbolic;

namespace NonLinearSolvers
{
    public class MyClass : IPluginHandleEvaluation, IPluginLowLevelEvaluation
    {


        #region ----- IPluginHandleEvaluation and IPlugin members -----

        /// <summary>
        /// Filled only by Initialize, so TermsHandled returns null until Initialize has run.
        /// </summary>
        private TermInfo[] termInfos;
        TermInfo[] IPluginHandleEvaluation.TermsHandled
        {
            get
            {
                return termInfos;
            }
        }

        /// <summary>
        /// Also filled only by Initialize; Dependences returns null before that.
        /// </summary>
        private AssemblyInfo[] assemblyInfos;

	    AssemblyInfo[] IPlugin.Dependences
	    {
		    get 
		    { 
			    return assemblyInfos;
		    }
	    }
	
	    /// <summary>
	    /// The class holds only the two arrays, so there is nothing to release.
	    /// </summary>
	    void IDisposable.Dispose()
	    {
	    }

        void IPlugin.Initialize()
        {

            #region assemblyInfos

            // A single dependency: the host application, identified by name, version and GUID.
            assemblyInfos = new AssemblyInfo[] 
            {
                new AssemblyInfo("SMath Studio", new Version(0,95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
            };

            #endregion

            #region termInfos

            // Solvers that expose GetTermInfos_2 add two entries under the same function name,
            // differing in their argument lists (for BDQRF, five and six arguments). Homotopy and
            // HomotopyBroyden add one entry each. The order here only affects the order of the
            // table the host receives.
            termInfos = new TermInfo[] 
            {
                #region BDQRF
                
                myPrimitives.BDQRF.GetTermInfos(),
                myPrimitives.BDQRF.GetTermInfos_2(),

                #endregion

                #region Bisection
                
                myPrimitives.Bisection.GetTermInfos(),
                myPrimitives.Bisection.GetTermInfos_2(),
                
                #endregion

                #region Brent

                myPrimitives.Brent.GetTermInfos(),
                myPrimitives.Brent.GetTermInfos_2(),

                #endregion

                #region Broyden

                myPrimitives.Broyden.GetTermInfos(),
                myPrimitives.Broyden.GetTermInfos_2(),

                #endregion

                #region Homotopy

                myPrimitives.Homotopy.GetTermInfos(),

                #endregion

                #region HomotopyBroyden

                myPrimitives.HomotopyBroyden.GetTermInfos(),
                
                #endregion

                #region NewtonRaphson

                myPrimitives.NewtonRaphson.GetTermInfos(),
                myPrimitives.NewtonRaphson.GetTermInfos_2(),

                #endregion

                #region Ridder

                myPrimitives.Ridder.GetTermInfos(),
                myPrimitives.Ridder.GetTermInfos_2(),

                #endregion

                #region Secant

                myPrimitives.Secant.GetTermInfos(),
                myPrimitives.Secant.GetTermInfos_2(),

                #endregion
                
            };

            #endregion

        }

        #endregion

        /// <summary>
        /// The first solver whose IsSupport accepts root does the work, and its return value is
        /// passed back unchanged. Later solvers are not consulted, so moving a check changes which
        /// solver wins if two of them accept the same term.
        /// </summary>
        bool IPluginLowLevelEvaluation.ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {

            #region BDQRF

            if (myPrimitives.BDQRF.IsSupport(root))
            {
                return myPrimitives.BDQRF.LowLevelEvaluation(root, args, ref context, ref result);
            }

            #endregion


            #region Bisection

            if (myPrimitives.Bisection.IsSupport(root))
            {
                return myPrimitives.Bisection.LowLevelEvaluation(root, args, ref context, ref result);
            }
            
            #endregion

            #region Brent

            if (myPrimitives.Brent.IsSupport(root))
            {
                return myPrimitives.Brent.LowLevelEvaluation(root, args, ref context, ref result);
            }

            #endregion

            #region Broyden

            if (myPrimitives.Broyden.IsSupport(root))
            {
                return myPrimitives.Broyden.LowLevelEvaluation(root, args, ref context, ref result);
            }

            #endregion

            #region Homotopy

            if (myPrimitives.Homotopy.IsSupport(root))
            {
                return myPrimitives.Homotopy.LowLevelEvaluation(root, args, ref context, ref result);
            }

            #endregion
            
            #region HomotopyBroyden

            if (myPrimitives.HomotopyBroyden.IsSupport(root))
            {
                return myPrimitives.HomotopyBroyden.LowLevelEvaluation(root, args, ref context, ref result);
            }
            #endregion

            #region NewtonRaphson

            if (myPrimitives.NewtonRaphson.IsSupport(root))
            {
                return myPrimitives.NewtonRaphson.LowLevelEvaluation(root, args, ref context, ref result);
            }                

            #endregion

            #region Ridder

            if (myPrimitives.Ridder.IsSupport(root))
            {
                return myPrimitives.Ridder.LowLevelEvaluation(root, args, ref context, ref result);
            }

            #endregion

            #region Secant

            if (myPrimitives.Secant.IsSupport(root))
            {
                return myPrimitives.Secant.LowLevelEvaluation(root, args, ref context, ref result);
            }

            #endregion
                
            // Reports that no solver here handled the term; result is left as it was passed in.
            return false;
        }
    }
}
