/*
 * Wraps calls into a virtual machine reached through the shared Module1.gpclAccesVM pointer.
 * Static entry points start and end the VM, frame calls, and run static methods or members by
 * class name. Overloads without a context forward with context 0. A zero result from the VM
 * becomes an exception carrying the VM's error text. Instances hold a context number and an
 * instance value that nGetInstance reads back.
 */
namespace WL
{
    using System;
    using System.Reflection.Emit;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    public partial class CClasseWDL
    {
        /// <summary>
        /// Calls CModuleInit.CheckInit before this class is first used; CModuleInit's static field
        /// builds an instance whose constructor runs Module1.gInitModule.
        /// </summary>
        static CClasseWDL()
        {
            CModuleInit.CheckInit();
        }

        public CClasseWDL()
        {
            this.m_nContext = 0;
        }

        /// <summary>
        /// Reads the VM's last error text and raises it through ThrowNativeError; callers use it
        /// after a VM call reports 0.
        /// </summary>
        public static unsafe void xThrowVMError()
        {
            Module1.ThrowNativeError(Module1.GetVMErrorText(Module1.gpclAccesVM));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool bInitDone()
        {
            return false;
        }

        public static void InitVM(string psVM, string psWDL, int nFlags, int nLanguage)
        {
            nInitVM(psVM, psWDL, nFlags, nLanguage, null);
        }

        /// <summary>
        /// A non-null psWDP selects nRunWDL, otherwise nInitWDL runs; InitVM passes null, so it
        /// always takes the nInitWDL path and discards the returned int.
        /// </summary>
        public static int nInitVM(string psVM, string psWDL, int nFlags, int nLanguage, string psWDP)
        {
            if (psWDP != null)
            {
                return nRunWDL(psVM, psWDL, nFlags, nLanguage, psWDP);
            }
            return nInitWDL(psVM, psWDL, nFlags, nLanguage);
        }

        public static unsafe void TermVM()
        {
            Module1.EndVM(Module1.gpclAccesVM);
        }

        /// <summary>
        /// PrepareAppel and TermineAppel make the same ClearCall, so the call state is empty both
        /// before parameters are pushed and after the result is read.
        /// </summary>
        public static unsafe void PrepareAppel()
        {
            Module1.ClearCall(Module1.gpclAccesVM);
        }

        public static unsafe void TermineAppel()
        {
            Module1.ClearCall(Module1.gpclAccesVM);
        }

        public void AlloueInstance(string psClasse)
        {
            this.AlloueInstance(0, psClasse);
        }

        /// <summary>
        /// Returns the stored instance value, which stays 0 until it is assigned.
        /// </summary>
        public long nGetInstance()
        {
            return this.m_pClassInstance;
        }

        /// <summary>
        /// A RunObjectCode result of 0 means failure and is turned into an exception. nContext is
        /// widened to ulong, so a negative context such as -1 sign-extends to all bits set.
        /// </summary>
        public static unsafe void AppelMethodeStatique(int nContext, ulong qwIdObjet, uint dwIdCode, int nOptions)
        {
            if (Module1.RunObjectCode(Module1.gpclAccesVM, (ulong)nContext, qwIdObjet, dwIdCode, nOptions) == 0)
            {
                xThrowVMError();
            }
        }

        public static void AppelMethodeStatique(ulong qwIdObjet, uint dwIdCode, int nOptions)
        {
            AppelMethodeStatique(0, qwIdObjet, dwIdCode, nOptions);
        }

        public static void GetMembreStatique(string sClasse, string sMembre)
        {
            GetMembreStatique(0, sClasse, sMembre);
        }

        public static void SetMembreStatique(string sClasse, string sMembre)
        {
            SetMembreStatique(0, sClasse, sMembre);
        }

        public static void GetVariableCollection(string sClasse, string sMembre)
        {
            GetVariableCollection(0, sClasse, sMembre);
        }

        public static void SetVariableCollection(string sClasse, string sMembre)
        {
            SetVariableCollection(0, sClasse, sMembre);
        }

        public void DisposeResources()
        {
            GC.SuppressFinalize(this);
            Finalize();
        }

        private long m_pClassInstance;
        private int m_nContext;
    }
}
