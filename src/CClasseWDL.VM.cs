/*
 * Routes WinDev-style calls into the VM through the shared Module1.gpclAccesVM. Arguments are
 * pushed onto its stack with AddParam, and results are popped back with pGetReturnedValue. Member
 * reads and writes all go through AccedeMembre. Each instance holds a VM handle that the finalizer
 * frees.
 */
namespace WL
{
    using System;

    public partial class CClasseWDL
    {
        /// <summary>
        /// Opens the WDL with a null project, while nRunWDL passes psWDP.
        /// </summary>
        public static unsafe int nInitWDL(string psVM, string psWDL, int nFlags, int nLanguage)
        {
            return Module1.nOuvreWDL(Module1.gpclAccesVM, psWDL, null);
        }

        public static unsafe int nRunWDL(string psVM, string psWDL, int nFlags, int nLanguage, string psWDP)
        {
            return Module1.nOuvreWDL(Module1.gpclAccesVM, psWDL, psWDP);
        }

        /// <summary>
        /// m_nContext is set before allocation, and a zero handle is passed to xThrowVMError.
        /// </summary>
        public unsafe void AlloueInstance(int nContext, string psClasse)
        {
            this.m_nContext = nContext;
            this.m_pClassInstance = Module1.nAlloueInstance(Module1.gpclAccesVM, psClasse);
            if (this.m_pClassInstance == 0)
            {
                xThrowVMError();
            }
        }

        public static void GetMembreStatique(int nContext, string sClasse, string sMembre)
        {
            AccedeMembre(0, sClasse, sMembre, 0);
        }

        public static void SetMembreStatique(int nContext, string sClasse, string sMembre)
        {
            AccedeMembre(0, sClasse, sMembre, 1);
        }

        public static void GetVariableCollection(int nContext, string sClasse, string sMembre)
        {
            AccedeMembre(1, sClasse, sMembre, 0);
        }

        public static void SetVariableCollection(int nContext, string sClasse, string sMembre)
        {
            AccedeMembre(1, sClasse, sMembre, 1);
        }

        /// <summary>
        /// bCollection chooses a collection variable (1) or a static member (0), and bEcrit chooses
        /// write (1) or read (0). The four public wrappers cover each pair.
        /// </summary>
        private static unsafe void AccedeMembre(int bCollection, string sClasse, string sMembre, int bEcrit)
        {
            if (Module1.nMembreWL(Module1.gpclAccesVM, bCollection, sClasse, sMembre, bEcrit) == 0)
            {
                xThrowVMError();
            }
        }

        public static unsafe void AddParam(object oVal)
        {
            Module1.PushStackValue(&Module1.gpclAccesVM->m_clPile, oVal);
        }

        /// <summary>
        /// Pops from the same stack AddParam fills, converting toward pType.
        /// </summary>
        public static unsafe object pGetReturnedValue(Type pType)
        {
            object pValeur = null;
            Module1.PopStackValue(ref pValeur, &Module1.gpclAccesVM->m_clPile, pType, null);
            return pValeur;
        }

        // The C++/CLI finalizer: frees the WL instance in the VM.
        private unsafe void Finalize()
        {
            if (this.m_pClassInstance != 0)
            {
                Module1.LibereInstance(Module1.gpclAccesVM, this.m_pClassInstance);
                // Zeroing the handle keeps a later call from freeing it twice.
                this.m_pClassInstance = 0;
            }
        }
    }
}
