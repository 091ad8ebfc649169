// Stand-in for the C++/CLI runtime (the CRT start-up state and CrtImplementationDetails), which a C# build
// does not have: the state and the calls that the module's start and end functions in wd180net2_64.cs use.
using System;

namespace CrtImplementationDetails
{
    internal class Progress
    {
        internal enum State { Intializing, Started, Completed }
    }

    // Holds the message that a failed module load reports.
    internal struct LanguageSupport
    {
        public NativeMessageHandle m_hMessage;
    }
}

internal unsafe partial class Module1
{
    internal static uint __native_dllmain_reason, __native_vcclrit_reason;
    internal static int __native_startup_state, AppExitRequested, ExitGuard, ActiveDomainCount;
    internal static bool NativeReady, PerProcessInitialized, NativeInitialized, NativeInitializedFromStaticCtor;
    internal static CrtImplementationDetails.Progress.State PrimaryProgress, SecondaryProgress, TertiaryProgress, LoadProgress;

    // The module is managed code only: no native per-process data or code to start.
    internal static bool HasPerProcessData() => false;

    internal static bool HasNativeCode() => false;

    // Asks for the exit callbacks: OnDomainUnload runs them when the process exits.
    internal static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* pclLanguageSupport)
    {
        AppExitRequested = 1;
        AppDomain.CurrentDomain.ProcessExit += OnDomainUnload;
    }

    internal static void ShutdownNativeRuntime()
    {
        RunNativeExit(null);
    }

    internal static void ThrowModuleLoadException(string sMessage, Exception pInner)
    {
        // This stub throws TypeLoadException; the C++/CLI runtime throws its own
        // ModuleLoadException with the same message and inner exception.
        throw new TypeLoadException(sMessage, pInner);
    }

    internal static void ThrowNestedModuleLoadException(Exception pInner, Exception pNested)
    {
        throw new TypeLoadException(pInner?.Message, pNested ?? pInner);
    }

    // The global objects' destructors: the VM access object ends the VM.
    internal static void _app_exit_callback()
    {
        if (gpclAccesVM != null)
        {
            EndVM(gpclAccesVM);
            gpclAccesVM = null;
        }
    }

    // The native atexit functions and the CRT's clean-up: this module registers none.
    internal static void _exit_callback()
    {
    }

    internal static void _cexit()
    {
    }
}
