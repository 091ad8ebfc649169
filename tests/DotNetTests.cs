/*
 * Exercises the bridge through which the VM calls .NET. Each test loads an assembly through
 * Module1 and builds a type, method or instance handle, passing arguments on a native CSLevel
 * stack that PushStackValue fills. Each test object holds one stack, one error and one operation
 * record, so every Pile call discards what the previous one pushed. Results come back through
 * PopStackValue or the instance handle. A failure shows as a null or 0 result plus text in CXError
 * for loading, or in STOperationDotNet for the other calls.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

/// <summary>
/// The member test changes these statics and nothing restores them, so Champ stays 7 and Tableau[2]
/// stays 99 for the rest of the run.
/// </summary>
public class CCible
{
    public static int Champ = 3;
    public static string Propriete { get; set; } = "p";
    public static int[] Tableau = { 10, 20, 30 };

    /// <summary>
    /// The two Quoi overloads differ only by parameter type, so the resolver test can see which one
    /// a stack value selects: an int picks this one, a string the next, and a double neither.
    /// </summary>
    public static string Quoi(int n) => "int";

    public static string Quoi(string s) => "string";
}

// The VM calls .NET: the tests play the VM, with values put on a CSLevel through ConvertToVariant.
public unsafe class DotNetTests
{
    // The VM's objects, in native memory as the VM holds them.
    readonly CDotNetLoader* pclLoader = Nouveau<CDotNetLoader>();
    /// <summary>
    /// xUnit builds a new test-class instance for each test, so each test gets its own loader,
    /// error, stack, operation and execution objects, and search directories added to the loader
    /// stay within that test.
    /// </summary>
    readonly CXError* pclErreur = Nouveau<CXError>();
    /// <summary>
    /// One stack serves every call: Pile resets and refills it and Depile pops from it, so a
    /// pointer returned by an earlier Pile call sees the later values.
    /// </summary>
    readonly CSLevel* pclPile = Nouveau<CSLevel>();
    readonly STOperationDotNet* pstOperation = Nouveau<STOperationDotNet>();
    readonly CDotNetExecution* pclExecution = Nouveau<CDotNetExecution>();

    static T* Nouveau<T>() where T : unmanaged => (T*)Module1.@new((ulong)sizeof(T));

    static char* Psz(string s) => (char*)Marshal.StringToHGlobalUni(s);

    static string Texte(CTString clTexte) => Module1.ReadNativeString(clTexte.m_psz);

    /// <summary>
    /// Casts the interface pointer to CDotNetInstance to reach its object handle, so it suits only
    /// instances built by the bridge.
    /// </summary>
    static object Valeur(IDotNetInstance* piInstance) => Module1.GetNativeObject(&((CDotNetInstance*)piInstance)->m_hObjet);

    /// <summary>
    /// Loads the containing assembly by simple name, then looks the type up by full name; sNom
    /// replaces that name so a type the assembly lacks can be asked for, which gives null.
    /// </summary>
    CDotNetType* CreeType(Type pclType, string sNom = null)
    {
        var pclAssembly = (CDotNetAssembly*)Module1.LoadAssemblyFromName(pclLoader, Psz(pclType.Assembly.GetName().Name), pclErreur);
        return Module1.CreateDotNetType(pclAssembly, Psz(sNom ?? pclType.FullName));
    }

    CSLevel* Pile(params object[] tabValeur)
    {
        pclPile->m_nNb = 0;
        foreach (object pValeur in tabValeur)
        {
            Module1.PushStackValue(pclPile, pValeur);
        }
        return pclPile;
    }

    object Depile()
    {
        object pValeur = null;
        // No target type is given, so the value comes back in the form the bridge chose, such as
        // the string "p" or the int 99.
        Assert.Equal(1, Module1.PopStackValue(ref pValeur, pclPile, null, pstOperation));
        return pValeur;
    }

    IDotNetInstance* Instance(object pValeur)
    {
        IDotNetInstance* piInstance = null;
        Assert.Equal(1, Module1.CreateInstanceFromStack(pclExecution, Pile(pValeur), &piInstance, pstOperation));
        return piInstance;
    }

    [Fact]
    public void LoadsByFilePathAndName_FindsANameInASearchDirectory_AMissingFileSaysWhy()
    {
        // Cherche is saved only into a fresh temporary directory, so loading it by name fails
        // until AddSearchDirectory registers that directory; the failing attempt must come first.
        string sRepertoire = Directory.CreateTempSubdirectory().FullName;
        var clBuilder = new PersistedAssemblyBuilder(new AssemblyName("Cherche"), typeof(object).Assembly);
        clBuilder.DefineDynamicModule("Cherche").DefineType("Cherche.CTrouve", TypeAttributes.Public).CreateType();
        clBuilder.Save(Path.Combine(sRepertoire, "Cherche.dll"));
        var pclFichier = (CDotNetAssembly*)Module1.LoadAssemblyFromFile(pclLoader, Psz(typeof(CCible).Assembly.Location), pclErreur);
        Assert.Equal(1, Module1.HasDotNetType(pclFichier, Psz("CCible")));
        Module1.ReleaseDotNetAssembly(pclFichier);
        var pclChemin = (CDotNetAssembly*)Module1.LoadAssemblyFromPath(pclLoader, Psz(typeof(CCible).Assembly.Location), pclErreur);
        Assert.Equal(1, Module1.HasDotNetType(pclChemin, Psz("CCible")));
        Assert.True(Module1.LoadAssemblyFromName(pclLoader, Psz("Cherche"), pclErreur) == null);
        Assert.Contains("Cherche", Texte(pclErreur->m_clMessage));
        Module1.AddSearchDirectory(&pclLoader->m_clFinder, Psz(sRepertoire));
        var pclNom = (CDotNetAssembly*)Module1.LoadAssemblyFromName(pclLoader, Psz("Cherche"), pclErreur);
        Assert.Equal(1, Module1.HasDotNetType(pclNom, Psz("Cherche.CTrouve")));
        // A missing file gives null and an error whose text quotes the path.
        Assert.True(Module1.LoadAssemblyFromFile(pclLoader, Psz("/absent.dll"), pclErreur) == null);
        Assert.Contains("/absent.dll", Texte(pclErreur->m_clMessage));
    }

    [Fact]
    public void TypesAndMethods_ResolveTakesTheOverloadThatFitsTheStack()
    {
        Assert.True(CreeType(typeof(CCible), "CInexistant") == null);
        CDotNetType* pclType = CreeType(typeof(CCible));
        // GetMethods also lists property accessors and the members inherited from object, so the
        // count covers all of them, and index 1 must give the same MethodInfo, meaning
        // CreateDotNetMethod indexes in GetMethods order.
        MethodInfo[] tabMethode = typeof(CCible).GetMethods();
        Assert.Equal(tabMethode.Length, Module1.GetMethodCount(pclType));
        var pclMethode = (CDotNetMethod*)Module1.CreateDotNetMethod(pclType, 1);
        Assert.Equal(tabMethode[1], Module1.GetMethodFromHandle(&pclMethode->m_hMethode));
        Module1.ReleaseDotNetMethod(pclMethode);
        // Each resolve passes one value with a count of 1: the int 5 selects Quoi(int), "x"
        // selects Quoi(string), and 2.5 fits neither, giving null and a message naming the method.
        Assert.Equal(typeof(CCible).GetMethod("Quoi", new[] { typeof(int) }), Module1.ResolveMethodFromStack(pclType, Psz("Quoi"), Pile(5), 1, pstOperation));
        Assert.Equal(typeof(CCible).GetMethod("Quoi", new[] { typeof(string) }), Module1.ResolveMethodFromStack(pclType, Psz("Quoi"), Pile("x"), 1, pstOperation));
        Assert.Null(Module1.ResolveMethodFromStack(pclType, Psz("Quoi"), Pile(2.5), 1, pstOperation));
        Assert.Contains("Quoi", Texte(pstOperation->m_clMessage));
    }

    [Fact]
    public void ConstructorsTakeTheStackValues_NoFittingConstructorGivesNull()
    {
        // InvokeDefaultConstructor picks a constructor from the stack: "abc" builds a
        // StringBuilder holding abc, and the int 600000000 reaches TimeSpan's tick constructor,
        // where 600000000 ticks of 100 ns make 60 s.
        Assert.Equal("abc", Module1.InvokeDefaultConstructor(CreeType(typeof(StringBuilder)), Pile("abc"), 1, pstOperation).ToString());
        Assert.Equal(TimeSpan.FromMinutes(1), Module1.InvokeDefaultConstructor(CreeType(typeof(TimeSpan)), Pile(600000000), 1, pstOperation));
        // No StringBuilder constructor takes a DateTime, so the result is null and the operation's
        // error flag becomes 1.
        Assert.Null(Module1.InvokeDefaultConstructor(CreeType(typeof(StringBuilder)), Pile(DateTime.Now), 1, pstOperation));
        Assert.Equal(1, pstOperation->m_bErreur);
        ConstructorInfo pclConstructeur = typeof(StringBuilder).GetConstructor(new[] { typeof(int) });
        // Even with the constructor named explicitly, a string for its int parameter yields null.
        Assert.Null(Module1.InvokeConstructor(null, pclConstructeur, Pile("abc"), 1, pstOperation));
        IDotNetInstance* piInstance = null;
        // An empty stack leaves CreateInstanceFromStack nothing to wrap, so it returns 0.
        Assert.Equal(0, Module1.CreateInstanceFromStack(pclExecution, Pile(), &piInstance, pstOperation));
        IDotNetInstance* piDuree = Instance(TimeSpan.FromHours(1));
        Assert.Equal(TimeSpan.FromHours(1), Valeur(piDuree));
        Assert.Equal(typeof(TimeSpan), Module1.GetTypeFromHandle(&((CDotNetInstance*)piDuree)->m_pclType->m_hType));
    }

    [Fact]
    public void StaticMembersAreReadAndWrittenThroughTheStack_AnUnknownMemberFillsTheOperation()
    {
        CDotNetType* pclType = CreeType(typeof(CCible));
        int nIndice = 2;
        // A member count of 0 with a null index pointer writes the field itself, here
        // CCible.Champ.
        Assert.Equal(1, Module1.SetTypeMember(pclType, Psz("Champ"), Pile(7), 0, null, pstOperation));
        Assert.Equal(7, CCible.Champ);
        // A read pushes the member's value on the shared stack, where Depile takes it.
        Assert.Equal(1, Module1.GetTypeMember(pclType, Psz("Propriete"), Pile(), 0, null, pstOperation));
        Assert.Equal("p", Depile());
        // With a count of 1 the pointer supplies the array index 2, so the write and the read both
        // go to Tableau[2]: 30 becomes 99 and 99 is read back.
        Assert.Equal(1, Module1.SetTypeMember(pclType, Psz("Tableau"), Pile(99), 1, &nIndice, pstOperation));
        Assert.Equal(1, Module1.GetTypeMember(pclType, Psz("Tableau"), Pile(), 1, &nIndice, pstOperation));
        Assert.Equal(99, Depile());
        Assert.Equal(0, Module1.GetTypeMember(pclType, Psz("Rien"), Pile(), 0, null, pstOperation));
        Assert.Contains("Rien", Texte(pstOperation->m_clMessage));
    }

    [Fact]
    public void InstanceOperatorsEnumsAndExceptions_AMissingOperatorFillsTheOperation()
    {
        IDotNetInstance* piHeure = Instance(TimeSpan.FromHours(1));
        IDotNetInstance* piDeux = Instance(TimeSpan.FromHours(2));
        Assert.True(Module1.CompareDotNetInstances(pclExecution, piHeure, piDeux) < 0);
        // The operand types' own operators decide these results: 1 h + 2 h = 3 h, 2 h − 1 h = 1 h,
        // negating 1 h gives −1 h, and decimal 2.5 × 4 = 10.
        Assert.Equal(TimeSpan.FromHours(3), Valeur(Module1.AddInstances(pclExecution, piHeure, piDeux, pstOperation)));
        Assert.Equal(TimeSpan.FromHours(1), Valeur(Module1.SubtractInstances(pclExecution, piDeux, piHeure, pstOperation)));
        Assert.Equal(TimeSpan.FromHours(-1), Valeur(Module1.NegateInstance(pclExecution, piHeure, pstOperation)));
        Assert.Equal(10m, Valeur(Module1.MultiplyInstances(pclExecution, Instance(2.5m), Instance(4m), pstOperation)));
        int nValeur = 0;
        // The enum instance is made from the int 2 and reads back as 2, with GetInstanceIntValue
        // returning 1 on success.
        var piEnum = (IDotNetInstance*)Module1.CreateEnumInstance(2, typeof(DayOfWeek), pstOperation);
        Assert.Equal(1, Module1.GetInstanceIntValue(pclExecution, piEnum, &nValeur, pstOperation));
        Assert.Equal(2, nValeur);
        var clException = new InvalidOperationException("x");
        Assert.Same(clException, Valeur(Module1.CreateExceptionInstance(clException)));
        // System.String defines no op_Addition, so adding two string instances gives null and the
        // message names the operator that was sought.
        Assert.True(Module1.AddInstances(pclExecution, Instance("a"), Instance("b"), pstOperation) == null);
        Assert.Contains("op_Addition", Texte(pstOperation->m_clMessage));
    }

    [Fact]
    public void ValuesRoundTripThroughConvertToVariantAndTheReader()
    {
        // Four longs give ConvertToVariant a 32-byte buffer, reused for each value.
        long* pVal = stackalloc long[4];
        foreach (object pValeur in new object[] { 7, 8L, 2.5, true, 'c', "chaîne", 1.25m, new DateTime(2026, 12, 11, 3, 4, 5, 6), TimeSpan.FromMinutes(90), new object() })
        {
            ushort eType = Module1.ConvertToVariant(pValeur, null, null, pVal, null);
            // The type check is skipped when the variant type is 72; otherwise the variant type
            // must map back to the value's own .NET type.
            Assert.True(eType == 72 || Module1.GetTypeFromVariantType(eType) == pValeur.GetType());
            object pRelu = null;
            Assert.Equal(1, Module1.ReadVariant(ref pRelu, eType, pVal, null));
            Assert.Equal(pValeur, pRelu);
        }
        object pEntier = null;
        // Reading the string "abc" with int as the target type returns 0.
        Assert.Equal(0, Module1.ReadVariant(ref pEntier, Module1.ConvertToVariant("abc", null, null, pVal, null), pVal, typeof(int)));
        CTString clTexte = default;
        Module1.CopyStringToNative(&clTexte, "héllo");
        Assert.Equal("héllo", Texte(clTexte));
        var clException = new InvalidOperationException("message");
        // CopyExceptionMessage keeps only Message, while CopyExceptionText stores the whole
        // ToString output.
        Module1.CopyExceptionMessage(&clTexte, clException);
        Assert.Equal("message", Texte(clTexte));
        Module1.CopyExceptionText(&clTexte, clException);
        Assert.Equal(clException.ToString(), Texte(clTexte));
    }
}
