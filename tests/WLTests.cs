/*
 * Drives calls from .NET into WLangage. The static constructor declares a class CCalcul and a
 * collection COL_Test with code delegates and members, then starts the VM. Each call runs
 * PrepareAppel, one AddParam per argument, the call or member access, pGetReturnedValue, then
 * TermineAppel. The VM state is static and shared, so parallel runs are off and each test that
 * stops the VM starts it again.
 */
using System;
using System.IO;
using WL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// .NET calls WLangage: the tests declare a small WL program to the VM stand-in, as its host does.
public unsafe class WLTests
{
    /// <summary>
    /// Path.GetTempFileName creates the file, so the VM gets a path that exists, unlike
    /// /absent.wdl.
    /// </summary>
    static readonly string gsWDL = Path.GetTempFileName();
    /// <summary>
    /// Each declared object's m_nId is the identifier later passed to AppelMethodeStatique and
    /// AttachWL.
    /// </summary>
    static readonly CObjetWL gclCalcul = Module1.DeclareObjetWL(Module1.gtabClasseWL, "CCalcul");
    static readonly CObjetWL gclCollection = Module1.DeclareObjetWL(Module1.gtabCollectionWL, "COL_Test");
    static object[] gtabRecu;

    static WLTests()
    {
        // Code 1 adds its two parameters as ints, so 1 and 2 give 3; code 2 returns the parameter
        // array itself, echoing what was sent.
        gclCalcul.m_tabCode[1] = (clObjet, tabParam) => (int)tabParam[0] + (int)tabParam[1];
        gclCalcul.m_tabCode[2] = (clObjet, tabParam) => tabParam;
        gclCalcul.m_tabMembre["Total"] = 0;
        gclCollection.m_tabMembre["gsNom"] = "";
        gclCollection.m_tabCode[3] = (clObjet, tabParam) => gtabRecu = tabParam;
        CClasseWDL.InitVM("wd180vm64", gsWDL, 0, 0);
    }

    class CSource
    {
        public event EventHandler Clic;

        public void Declenche() => Clic(this, EventArgs.Empty);
    }

    class CDelegate : CWDDelegateWL
    {
        /// <summary>
        /// The returned EventHandler wraps ExecuteDelegateEvents, through which raising the event
        /// reaches the attached WL code.
        /// </summary>
        public override object GetDelegate() => new EventHandler(ExecuteDelegateEvents);
    }

    static object Appelle(ulong qwIdObjet, uint dwIdCode, Type pType, params object[] tabParam)
    {
        CClasseWDL.PrepareAppel();
        foreach (object pParam in tabParam)
        {
            CClasseWDL.AddParam(pParam);
        }
        CClasseWDL.AppelMethodeStatique(qwIdObjet, dwIdCode, 0);
        object pResult = CClasseWDL.pGetReturnedValue(pType);
        CClasseWDL.TermineAppel();
        return pResult;
    }

    [Fact]
    public void InitVMRunsTheProject_TermVMEndsIt_AMissingWDLGivesTheVMText()
    {
        string sProjet = null;
        Module1.gpfProjetWL = sWDP => sProjet = sWDP;
        // gpfProjetWL captures the project name that nInitVM passes on.
        Assert.Equal(1, CClasseWDL.nInitVM("wd180vm64", gsWDL, 0, 0, "Projet.wdp"));
        Assert.Equal("Projet.wdp", sProjet);
        CClasseWDL.TermVM();
        Assert.Equal("The VM is not started.", Assert.Throws<Exception>(() => new CClasseWDL().AlloueInstance("CCalcul")).Message);
        // A start on a missing file returns 0, and xThrowVMError then throws the VM's text, which
        // quotes the path.
        Assert.Equal(0, CClasseWDL.nInitVM("wd180vm64", "/absent.wdl", 0, 0, null));
        Assert.Contains("/absent.wdl", Assert.Throws<Exception>(CClasseWDL.xThrowVMError).Message);
        // Restarting here lets the remaining tests find the VM running.
        CClasseWDL.InitVM("wd180vm64", gsWDL, 0, 0);
    }

    [Fact]
    public void AlloueInstanceMakesAnInstance_DisposeResourcesFreesIt_AnUnknownClassThrows()
    {
        var clInstance = new CClasseWDL();
        clInstance.AlloueInstance("CCalcul");
        ulong qwInstance = (ulong)clInstance.nGetInstance();
        Assert.Equal(3, Appelle(qwInstance, 1, typeof(int), 1, 2));
        // Once the instance is freed, its identifier no longer resolves and the call throws.
        clInstance.DisposeResources();
        Assert.Throws<Exception>(() => Appelle(qwInstance, 1, typeof(int), 1, 2));
        Assert.Contains("CInconnue", Assert.Throws<Exception>(() => new CClasseWDL().AlloueInstance("CInconnue")).Message);
    }

    [Fact]
    public void AppelMethodeStatiqueRunsTheCodeWithTheParameters_AnUnknownCodeThrows()
    {
        var clObjet = new object();
        object[] tabParam = { 7, 8L, 2.5, true, 'c', "chaîne", 1.25m, new DateTime(2026, 12, 11, 3, 4, 5, 6), TimeSpan.FromMinutes(90), clObjet };
        Assert.Equal(tabParam, (object[])Appelle(gclCalcul.m_nId, 2, typeof(object[]), tabParam));
        // Code 1 yields the int 5; asking for long makes pGetReturnedValue return 5L.
        Assert.Equal(5L, Appelle(gclCalcul.m_nId, 1, typeof(long), 2, 3));
        Assert.Contains("Unknown code 9", Assert.Throws<Exception>(() => Appelle(gclCalcul.m_nId, 9, null)).Message);
    }

    [Fact]
    public void SetMembreStatiqueThenGetMembreStatique_AnUnknownClassThrows()
    {
        // The pending parameter is the value written; the read then leaves 42 as the returned
        // value.
        CClasseWDL.PrepareAppel();
        CClasseWDL.AddParam(42);
        CClasseWDL.SetMembreStatique("CCalcul", "Total");
        CClasseWDL.GetMembreStatique("CCalcul", "Total");
        Assert.Equal(42, CClasseWDL.pGetReturnedValue(typeof(int)));
        Assert.Throws<Exception>(() => CClasseWDL.GetMembreStatique("CInconnue", "Total"));
    }

    [Fact]
    public void SetVariableCollectionThenGetVariableCollection_AnUnknownVariableThrows()
    {
        CClasseWDL.PrepareAppel();
        CClasseWDL.AddParam("valeur");
        CClasseWDL.SetVariableCollection("COL_Test", "gsNom");
        CClasseWDL.GetVariableCollection("COL_Test", "gsNom");
        Assert.Equal("valeur", CClasseWDL.pGetReturnedValue(typeof(string)));
        Assert.Contains("gsInconnue", Assert.Throws<Exception>(() => CClasseWDL.GetVariableCollection("COL_Test", "gsInconnue")).Message);
    }

    [Fact]
    public void RaisingTheEventRunsTheAttachedProcedureWithSenderAndArgs()
    {
        var clSource = new CSource();
        var clDelegate = new CDelegate();
        // Binding to COL_Test's code 3 makes the raised event store its sender and EventArgs in
        // gtabRecu.
        clDelegate.AttachWL((IntPtr)(long)gclCollection.m_nId, (IntPtr)3);
        clDelegate.AddHandlerToEvent(clSource, "Clic");
        clSource.Declenche();
        Assert.Equal(new object[] { clSource, EventArgs.Empty }, gtabRecu);
    }

    [Fact]
    public void FirstUseStartsTheModuleOnce_ProcessExitEndsTheVMAccess()
    {
        CClasseWDL.bInitDone();
        Assert.True(Module1.gpclAccesVM == Module1.gpclVMExterne);
        Assert.Equal(1, Module1.ActiveDomainCount);
        // Called directly with a null sender, OnDomainUnload clears the access pointer, marks the
        // VM stopped and drops the domain count to 0.
        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.True(Module1.gpclAccesVM == null);
        Assert.Equal(0, Module1.gpclVMExterne->m_bDemarree);
        Assert.Equal(0, Module1.ActiveDomainCount);
        // The pointer, the count and the exit guard are restored by hand before the restart, so
        // later tests see the first setup.
        Module1.gpclAccesVM = Module1.gpclVMExterne;
        Module1.ActiveDomainCount = 1;
        Module1.ClearExitGuard();
        CClasseWDL.InitVM("wd180vm64", gsWDL, 0, 0);
    }
}
