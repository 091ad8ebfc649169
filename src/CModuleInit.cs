/*
 * Creating the static gpclModuleInit instance runs Module1.gInitModule; CheckInit is an empty hook
 * called from static constructors.
 */
using System;
using System.Runtime.CompilerServices;

internal partial class CModuleInit
{
    public CModuleInit()
    {
        Module1.gInitModule();
    }

    public static void CheckInit()
    {
    }

    public void DisposeInstance()
    {
        GC.SuppressFinalize(this);
        Finalize();
    }

    public static CModuleInit gpclModuleInit = new CModuleInit();
}
