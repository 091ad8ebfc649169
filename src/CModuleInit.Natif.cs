internal partial class CModuleInit
{
    // Without beforefieldinit, the first call of CheckInit runs the field initializer: gInitModule once.
    static CModuleInit()
    {
    }

    // The C++/CLI finalizer: undoes what gInitModule set up.
    private unsafe void Finalize()
    {
        Module1.FreeNativeLanguageSupport(Module1.gpclLanguageSupport);
        Module1.delete(Module1.gpclLanguageSupport);
        Module1.gpclLanguageSupport = null;
        Module1.gpclAccesVM = null;
    }
}
