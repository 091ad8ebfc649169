/*
 * Gives the WL VM access to .NET through native objects: each struct, allocated zeroed by @new,
 * holds GCHandles stored as long that point at reflection objects, a loaded assembly or a plain
 * .NET value. Loaders wrap assembly loading in NewDotNetAssembly, which turns a load failure into
 * the CXError text and a null result. Constructor, method and member code reads WL values from the
 * top of a CSLevel stack through ReadVariant and pushes results through ConvertToVariant. A lookup
 * that finds nothing fills the caller's STOperationDotNet and returns 0 or null. gInitModule sets
 * gpclAccesVM, which PushStackValue hands to the conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

// The handles: each holds a GCHandle as long, as the Alloc/Set/Get/Free functions read it.
internal struct MethodHandle { public long m_hGC; }
internal struct ExceptionHandle { public long m_hGC; }
internal struct ModuleHandle { public long m_hGC; }
internal struct ParameterHandle { public long m_hGC; }
internal struct PropertyHandle { public long m_hGC; }
internal struct TypeHandle { public long m_hGC; }
internal struct MethodArrayHandle { public long m_hGC; }
internal struct ConstructorHandle { public long m_hGC; }
internal struct NativeMessageHandle { public long m_hGC; }
internal struct ObjectHandle { public long m_hGC; }
internal struct StreamHandle { public long m_hGC; }
internal struct AssemblyHandle { public long m_hGC; }
internal struct ModuleArrayHandle { public long m_hGC; }
internal struct FieldHandle { public long m_hGC; }
internal struct TypeArrayHandle { public long m_hGC; }

// The interfaces handed to the VM: the native classes are cast to them.
internal struct IDotNetInstance { }
internal struct IDotNetMethod { }
internal struct IDotNetAssembly { }

// The native classes, in native memory, each holding the handles of its .NET objects.
internal struct CDotNetType { public TypeHandle m_hType; public MethodArrayHandle m_hMethodes; }
internal unsafe struct CDotNetInstance { public CDotNetType* m_pclType; public ObjectHandle m_hObjet; }
internal struct CDotNetMethod { public MethodHandle m_hMethode; }
internal struct CDotNetAssembly { public AssemblyHandle m_hAssemblage; public ModuleArrayHandle m_hModules; }
internal struct CDotNetConstructor { public ConstructorHandle m_hConstructeur; }
internal struct CDotNetField { public FieldHandle m_hChamp; }
internal struct CDotNetProperty { public PropertyHandle m_hPropriete; }
internal struct CDotNetParameter { public ParameterHandle m_hParametre; }
internal struct CDotNetModule { public ModuleHandle m_hModule; }
internal struct CDotNetStream { public StreamHandle m_hStream; }
internal struct CDotNetExecution { }

/// <summary>
/// Holds the folder list that LoadAssemblyFromNameCore searches; m_hRepertoires stays 0 until
/// AddDirectory first creates the list.
/// </summary>
internal struct CDotNetFinder
{
    public ObjectHandle m_hRepertoires;   // List<string>: the folders where assemblies asked for by name are found

    internal struct CAssemblyInfo { public AssemblyHandle m_hAssemblage; }
}

/// <summary>
/// The loading functions receive the loader itself; only its finder's folder list is read by them.
/// </summary>
internal struct CDotNetLoader
{
    public CDotNetFinder m_clFinder;

    internal struct STNomAssemblage { public CTString m_clNom; }
}

// The outcome of one operation, which the VM reads: the error and its text.
internal struct STOperationDotNet
{
    /// <summary>
    /// Set to 1 by SetOperationError together with the message; nothing in this file sets it back
    /// to 0, so a zeroed struct means no error so far.
    /// </summary>
    public int m_bErreur;
    public CTString m_clMessage;
}

internal unsafe partial class Module1
{
    /// <summary>
    /// Set by gInitModule from the VM's access object and passed by PushStackValue to the
    /// conversion; null before start-up, and set back to null by the exit callback and the
    /// finalizer.
    /// </summary>
    internal static IVMExterne* gpclAccesVM;
    internal static CrtImplementationDetails.LanguageSupport* gpclLanguageSupport;

    // Native memory for the native objects; delete frees it.
    internal static void* @new(ulong nTaille)
    {
        // Zero-filled, so every handle in a new native object reads m_hGC == 0 until allocated,
        // which AddDirectory and LoadAssemblyFromNameCore test for.
        return NativeMemory.AllocZeroed((nuint)nTaille);
    }

    internal static void gInitModule()
    {
        // The first eight bytes of LanguageSupport are its message handle, which gets a GCHandle
        // holding null before the module's start-up runs.
        gpclLanguageSupport = (CrtImplementationDetails.LanguageSupport*)@new((ulong)sizeof(CrtImplementationDetails.LanguageSupport));
        *(long*)gpclLanguageSupport = ((IntPtr)GCHandle.Alloc(null)).ToInt64();
        RunNativeModuleInit(gpclLanguageSupport);
        // Assigned last, after the module start-up returns; until then PushStackValue would pass a
        // null VM pointer.
        gpclAccesVM = gpclVMExterne;
    }

    internal static void SetOperationError(STOperationDotNet* pstOperation, string sMessage)
    {
        // With a null operation the error is dropped; nMembreWL pops with null and reports its own
        // text instead.
        if (pstOperation != null)
        {
            pstOperation->m_bErreur = 1;
            CopyStringToNative(&pstOperation->m_clMessage, sMessage);
        }
    }

    internal static CDotNetType* ConstructDotNetType(CDotNetType* _object, Type pclType)
    {
        // The type's handle and its method list are filled together, so GetDotNetMethods works
        // right after construction.
        AllocTypeHandle(&_object->m_hType, pclType);
        // GetMethods returns the public static and instance methods, inherited ones included;
        // FindDotNetMethod searches only this array, captured once here.
        AllocMethodArrayHandle(&_object->m_hMethodes, pclType.GetMethods());
        return _object;
    }

    internal static MethodInfo[] GetDotNetMethods(CDotNetType* _object)
    {
        return GetMethodArrayFromHandle(&_object->m_hMethodes);
    }

    internal static CDotNetInstance* ConstructDotNetInstance(CDotNetInstance* _object, CDotNetType* pclType)
    {
        _object->m_pclType = pclType;
        // The handle is allocated empty; the instance holds no object until SetInstanceValue fills
        // it.
        AllocObjectHandle(&_object->m_hObjet);
        return _object;
    }

    internal static void SetInstanceValue(CDotNetInstance* _object, object pObject)
    {
        SetObjectHandle(&_object->m_hObjet, pObject);
    }

    // A new instance of the value's type holding the value.
    internal static CDotNetInstance* NewDotNetInstance(object pObject)
    {
        // Each call builds a fresh CDotNetType from the value's runtime type, so two instances of
        // the same type do not share one.
        CDotNetType* pclType = ConstructDotNetType((CDotNetType*)@new(48uL), pObject.GetType());
        CDotNetInstance* pclInstance = ConstructDotNetInstance((CDotNetInstance*)@new(40uL), pclType);
        SetInstanceValue(pclInstance, pObject);
        return pclInstance;
    }

    internal static CDotNetMethod* ConstructDotNetMethod(CDotNetMethod* _object, MethodInfo pclMethod)
    {
        // AllocMethodHandle yields the handle that SetMethodHandle then fills with the method.
        SetMethodHandle(AllocMethodHandle(&_object->m_hMethode), pclMethod);
        return _object;
    }

    internal static void DestructDotNetMethod(CDotNetMethod* _object)
    {
        FreeMethodHandle(&_object->m_hMethode);
    }

    internal static void DestructDotNetAssembly(CDotNetAssembly* _object)
    {
        // Frees the assembly's and the modules' handles; the struct's own native memory is not
        // released here.
        FreeAssemblyHandle(&_object->m_hAssemblage);
        FreeModuleArrayHandle(&_object->m_hModules);
    }

    internal static void DestructDotNetConstructor(CDotNetConstructor* _object)
    {
        FreeConstructorHandle(&_object->m_hConstructeur);
    }

    internal static void DestructDotNetField(CDotNetField* _object)
    {
        FreeFieldHandle(&_object->m_hChamp);
    }

    internal static void DestructAssemblyInfo(CDotNetFinder.CAssemblyInfo* _object)
    {
        FreeAssemblyHandle(&_object->m_hAssemblage);
    }

    internal static void DestructDotNetModule(CDotNetModule* _object)
    {
        FreeModuleHandle(&_object->m_hModule);
    }

    internal static void DestructDotNetParameter(CDotNetParameter* _object)
    {
        FreeParameterHandle(&_object->m_hParametre);
    }

    internal static void DestructDotNetProperty(CDotNetProperty* _object)
    {
        FreePropertyHandle(&_object->m_hPropriete);
    }

    // A type by name in the assembly's modules.
    internal static Type FindDotNetType(CDotNetAssembly* _object, char* pszTypeName)
    {
        string sNom = ReadNativeString(pszTypeName);
        // Module.GetType takes a full name with namespace and returns null when absent; the first
        // module that knows the name wins, and with none the result is null with no error set.
        return GetModuleArrayFromHandle(&_object->m_hModules).Select(m => m.GetType(sNom)).FirstOrDefault(t => t != null);
    }

    // The .NET types of the n WL values on top of the stack; a .NET instance gives its object's type.
    internal static Type[] GetStackTypes(CDotNetType* dotNetType, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        var tabType = new Type[nNbParamPile];
        for (int i = 0; i < nNbParamPile; i++)
        {
            // Index of the i-th of the n top values, oldest first: with m_nNb 5 and n 2, i 0 reads
            // slot 3 and i 1 reads slot 4, so parameters keep the order they were pushed in.
            int nIndice = pclPile->m_nNb - nNbParamPile + i;
            ushort eType = pclPile->m_tabType[nIndice];
            // Code 72 means the slot holds a CDotNetInstance pointer, whose wrapped object gives
            // its runtime type; any other code maps to a fixed .NET type.
            tabType[i] = eType == 72 ? GetNativeObject(&(*(CDotNetInstance**)StackSlot(pclPile, nIndice))->m_hObjet).GetType() : GetTypeFromVariantType(eType);
        }
        return tabType;
    }

    // The method of that name whose parameters take those types.
    internal static MethodInfo FindDotNetMethod(CDotNetType* dotNetType, char* pszNomMethode, Type[] tabType, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        string sNom = ReadNativeString(pszNomMethode);
        // Overloads are first filtered by exact, case-sensitive name.
        MethodBase[] tabMethode = Array.FindAll(GetDotNetMethods(dotNetType), m => m.Name == sNom);
        // The default binder rejects an empty candidate array, hence the null for no name match;
        // among several candidates it picks the best fit for the stack's types and throws
        // AmbiguousMatchException when two fit equally.
        var pclMethode = tabMethode.Length == 0 ? null : (MethodInfo)Type.DefaultBinder.SelectMethod(BindingFlags.Default, tabMethode, tabType, null);
        if (pclMethode == null)
        {
            SetOperationError(pstOperation, "No method " + sNom + " takes these parameters.");
        }
        return pclMethode;
    }

    // The constructor that takes the stack's values.
    internal static ConstructorInfo FindDotNetConstructor(CDotNetType* dotNetType, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        Type pclType = GetTypeFromHandle(&dotNetType->m_hType);
        // GetConstructor looks only at public instance constructors; the types come from the same
        // top n values that ConvertStackValues later reads.
        ConstructorInfo pclConstructeur = pclType.GetConstructor(GetStackTypes(dotNetType, pclPile, nNbParamPile, pstOperation));
        if (pclConstructeur == null)
        {
            SetOperationError(pstOperation, "No constructor of " + pclType + " takes these parameters.");
        }
        return pclConstructeur;
    }

    // The n WL values on top of the stack converted to the parameters; null when one does not convert.
    internal static object[] ConvertStackValues(CSLevel* pclPile, int nNbParamPile, ParameterInfo[] tabParametre, STOperationDotNet* pstOperation)
    {
        var tabValeur = new object[nNbParamPile];
        for (int i = 0; i < nNbParamPile; i++)
        {
            // Same indexing as GetStackTypes, so value i goes to parameter i; tabParametre needs
            // at least nNbParamPile entries.
            int nIndice = pclPile->m_nNb - nNbParamPile + i;
            // Values are converted where they lie without popping: the stack's count is unchanged.
            if (ReadVariant(ref tabValeur[i], pclPile->m_tabType[nIndice], StackSlot(pclPile, nIndice), tabParametre[i].ParameterType) == 0)
            {
                SetOperationError(pstOperation, "The value given does not convert to the parameter " + tabParametre[i].Name + ".");
                // The first value that fails stops the loop; the message names that parameter.
                return null;
            }
        }
        return tabValeur;
    }

    // The public field or property of that name: static when there is no instance.
    internal static MemberInfo FindDotNetMember(CDotNetType* dotNetType, CDotNetInstance* pclInstance, char* pszNom, STOperationDotNet* pstOperation)
    {
        Type pclType = GetTypeFromHandle(&dotNetType->m_hType);
        string sNom = ReadNativeString(pszNom);
        // Static members only when there is no instance, instance members only when there is one;
        // non-public members are not found.
        BindingFlags eFlags = BindingFlags.Public | (pclInstance == null ? BindingFlags.Static : BindingFlags.Instance);
        // A field of that name takes precedence over a property of the same name.
        MemberInfo pclMembre = (MemberInfo)pclType.GetField(sNom, eFlags) ?? pclType.GetProperty(sNom, eFlags);
        if (pclMembre == null)
        {
            SetOperationError(pstOperation, pclType + " has no member " + sNom + ".");
        }
        return pclMembre;
    }

    internal static object GetMemberValue(MemberInfo pclMembre, object pObjet)
    {
        // For a static member pObjet is null, which reflection ignores.
        return pclMembre is FieldInfo pclField ? pclField.GetValue(pObjet) : ((PropertyInfo)pclMembre).GetValue(pObjet);
    }

    // Pushes a field's or property's value on the stack (an array element when nDimension > 0); 0 when unknown.
    internal static int ReadDotNetMember(CDotNetType* dotNetType, CDotNetInstance* pclInstance, char* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        MemberInfo pclMembre = FindDotNetMember(dotNetType, pclInstance, pszNom, pstOperation);
        if (pclMembre == null)
        {
            return 0;
        }
        object pValeur = GetMemberValue(pclMembre, pclInstance == null ? null : GetNativeObject(&pclInstance->m_hObjet));
        if (nDimension > 0)
        {
            // pnTabDimension holds nDimension indices: with nDimension 2 and {1, 3}, the member's
            // array gives element [1, 3]; the count must equal the array's rank.
            pValeur = AsArray(pValeur).GetValue(new ReadOnlySpan<int>(pnTabDimension, nDimension).ToArray());
        }
        // The value, or its element, becomes the new top of the stack.
        PushStackValue(pclPile, pValeur);
        return 1;
    }

    // Writes a field or property (an array element when nDimension > 0) from the stack; 0 when unknown.
    internal static int WriteDotNetMember(CDotNetType* dotNetType, CDotNetInstance* pclInstance, char* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        MemberInfo pclMembre = FindDotNetMember(dotNetType, pclInstance, pszNom, pstOperation);
        if (pclMembre == null)
        {
            return 0;
        }
        object pObjet = pclInstance == null ? null : GetNativeObject(&pclInstance->m_hObjet);
        // For an element write the member is read, not replaced: the array it returns is changed
        // in place.
        Array tabValeur = nDimension > 0 ? AsArray(GetMemberValue(pclMembre, pObjet)) : null;
        // The conversion target: the element type for an array (Int32 for an int[]), else the
        // field's or the property's type.
        Type pclType = tabValeur?.GetType().GetElementType() ?? (pclMembre as FieldInfo)?.FieldType ?? ((PropertyInfo)pclMembre).PropertyType;
        object pValeur = null;
        // The top value is popped only if it converts to that type; otherwise the stack and the
        // member stay as they were.
        if (PopStackValue(ref pValeur, pclPile, pclType, pstOperation) == 0)
        {
            return 0;
        }
        if (tabValeur != null)
        {
            tabValeur.SetValue(pValeur, new ReadOnlySpan<int>(pnTabDimension, nDimension).ToArray());
        }
        else if (pclMembre is FieldInfo pclField)
        {
            pclField.SetValue(pObjet, pValeur);
        }
        else
        {
            ((PropertyInfo)pclMembre).SetValue(pObjet, pValeur);
        }
        return 1;
    }

    // A CDotNetAssembly for the assembly loaded, or null with the reason in the error.
    internal static CDotNetAssembly* NewDotNetAssembly(Func<Assembly> pfLoad, CXError* pclErreur)
    {
        Assembly pclAssembly;
        try
        {
            // Any exception from the load, a missing file or a bad image alike, becomes the
            // error's text and a null result.
            pclAssembly = pfLoad();
        }
        catch (Exception pEx)
        {
            CopyExceptionMessage(&pclErreur->m_clMessage, pEx);
            return null;
        }
        // Allocated only after a successful load, so a failure leaves no native object behind.
        var pclResult = (CDotNetAssembly*)@new((ulong)sizeof(CDotNetAssembly));
        SetAssemblyHandle(AllocAssemblyHandle(&pclResult->m_hAssemblage), pclAssembly);
        // The modules are captured here; FindDotNetType searches this array.
        AllocModuleArrayHandle(&pclResult->m_hModules, pclAssembly.GetModules());
        return pclResult;
    }

    internal static CDotNetAssembly* LoadAssemblyFromFileCore(CDotNetLoader* _object, char* pszFileName, CXError* pclErreur)
    {
        string sFichier = ReadNativeString(pszFileName);
        // Assembly.LoadFile wants an absolute path, so a relative name is resolved against the
        // current directory first.
        return NewDotNetAssembly(() => Assembly.LoadFile(Path.GetFullPath(sFichier)), pclErreur);
    }

    internal static CDotNetAssembly* LoadAssemblyFromPathCore(CDotNetLoader* _object, char* pszFileName, CXError* pclErreur)
    {
        string sChemin = ReadNativeString(pszFileName);
        // LoadFrom takes the path as given, relative ones included.
        return NewDotNetAssembly(() => Assembly.LoadFrom(sChemin), pclErreur);
    }

    // By name: from the first search folder that holds it, else from the runtime's own assemblies.
    internal static CDotNetAssembly* LoadAssemblyFromNameCore(CDotNetLoader* _object, char* pszFileName, CXError* pclErreur)
    {
        string sNom = ReadNativeString(pszFileName);
        // With no folder added yet the handle is still 0, and the empty list sends the name
        // straight to Assembly.Load.
        var tabRepertoire = _object->m_clFinder.m_hRepertoires.m_hGC == 0 ? new List<string>() : (List<string>)GetNativeObject(&_object->m_clFinder.m_hRepertoires);
        // Folders are tried in list order: with folders A then B and name Lib, A/Lib.dll is
        // checked before B/Lib.dll.
        string sFichier = tabRepertoire.Select(s => Path.Combine(s, sNom + ".dll")).FirstOrDefault(File.Exists);
        // When no file is found, the name goes to Assembly.Load as an assembly name.
        return NewDotNetAssembly(() => sFichier != null ? Assembly.LoadFrom(sFichier) : Assembly.Load(sNom), pclErreur);
    }

    internal static void AddDirectory(CDotNetFinder* _object, string sRepertoire, bool bEnTete, bool bSiAbsent)
    {
        // The list is created when the first folder is added.
        if (_object->m_hRepertoires.m_hGC == 0)
        {
            SetObjectHandle(AllocObjectHandle(&_object->m_hRepertoires), new List<string>());
        }
        var tabRepertoire = (List<string>)GetNativeObject(&_object->m_hRepertoires);
        // With bSiAbsent a folder already listed, by exact case-sensitive match, is not added
        // again; otherwise duplicates are kept.
        if (!bSiAbsent || !tabRepertoire.Contains(sRepertoire))
        {
            // bEnTete puts the folder first, so LoadAssemblyFromNameCore searches it before the
            // others.
            tabRepertoire.Insert(bEnTete ? 0 : tabRepertoire.Count, sRepertoire);
        }
    }

    internal static int InstanceCompare(CDotNetInstance* pclObj1, CDotNetInstance* pclObj2)
    {
        // Comparer<object>.Default compares through the objects' IComparable, returns negative,
        // zero or positive, and throws ArgumentException when neither object is comparable.
        return Comparer<object>.Default.Compare(GetNativeObject(&pclObj1->m_hObjet), GetNativeObject(&pclObj2->m_hObjet));
    }

    // Applies the values' .NET operator; a new instance holds the result.
    internal static CDotNetInstance* InstanceOperator(string sOperateur, STOperationDotNet* pstOperation, params object[] tabValeur)
    {
        // The operator is looked up on the first value's type, matching the runtime types of all
        // values: two decimals find decimal.op_Addition(decimal, decimal). The values must be
        // non-null, since their types are read.
        MethodInfo pclOperateur = tabValeur[0].GetType().GetMethod(sOperateur, Type.GetTypeArray(tabValeur));
        if (pclOperateur == null)
        {
            SetOperationError(pstOperation, tabValeur[0].GetType() + " has no operator " + sOperateur + " for these values.");
            return null;
        }
        // Operators are static, hence the null target; the result gets a new native type and
        // instance of its own.
        return NewDotNetInstance(pclOperateur.Invoke(null, tabValeur));
    }

    internal static CDotNetInstance* InstanceAdd(CDotNetInstance* pclObj1, CDotNetInstance* pclObj2, STOperationDotNet* pstOperation)
    {
        return InstanceOperator("op_Addition", pstOperation, GetNativeObject(&pclObj1->m_hObjet), GetNativeObject(&pclObj2->m_hObjet));
    }

    internal static CDotNetInstance* InstanceSubtract(CDotNetInstance* pclObj1, CDotNetInstance* pclObj2, STOperationDotNet* pstOperation)
    {
        return InstanceOperator("op_Subtraction", pstOperation, GetNativeObject(&pclObj1->m_hObjet), GetNativeObject(&pclObj2->m_hObjet));
    }

    internal static CDotNetInstance* InstanceMultiply(CDotNetInstance* pclObj1, CDotNetInstance* pclObj2, STOperationDotNet* pstOperation)
    {
        return InstanceOperator("op_Multiply", pstOperation, GetNativeObject(&pclObj1->m_hObjet), GetNativeObject(&pclObj2->m_hObjet));
    }

    internal static CDotNetInstance* InstanceNegate(CDotNetInstance* pclObj, STOperationDotNet* pstOperation)
    {
        return InstanceOperator("op_UnaryNegation", pstOperation, GetNativeObject(&pclObj->m_hObjet));
    }

    internal static int InstanceToInt(CDotNetInstance* pclInstance, int* pnValeur, STOperationDotNet* pstOperation)
    {
        // Convert.ToInt32 rounds a fraction to the nearest even integer, so 2.5 gives 2 and 3.5
        // gives 4; overflow, format and cast failures are SystemExceptions and become the
        // operation's error with 0 returned.
        try
        {
            *pnValeur = Convert.ToInt32(GetNativeObject(&pclInstance->m_hObjet));
            return 1;
        }
        catch (SystemException pEx)
        {
            SetOperationError(pstOperation, pEx.Message);
            return 0;
        }
    }

    // Writes a .NET value at pVal as a WL value and returns its WL type code, the reverse of
    // GetTypeFromVariantType; other objects are written as .NET instances (72).
    internal static ushort ConvertToVariant(object pObject, Type pclType, IVMExterne* piVM, CXError* pclError, void* pVal, int* pbSpecial)
    {
        // The case order matters: decimal, float, double and ulong are IConvertible too and would
        // otherwise reach the generic integer branch.
        switch (pObject)
        {
            // Null is code 0 with a zeroed slot.
            case null:
                *(long*)pVal = 0L;
                return 0;
            case string sValeur:
                InitNativeString((CTString*)pVal);
                CopyStringToNative((CTString*)pVal, sValeur);
                return 16;
            case decimal stDecimal:
                return WriteDecimalVariant(pVal, stDecimal, piVM);
            case DateTime stDate:
                WriteDateTime((CDateTime*)pVal, ref stDate);
                return 24;
            // A duration is stored as its ticks, which ReadVariant turns back into a TimeSpan.
            case TimeSpan stDuree:
                *(long*)pVal = stDuree.Ticks;
                return 27;
            // Float and double are both stored as a double; only the code, 11 or 12, keeps which
            // one it was.
            case float or double:
                *(double*)pVal = Convert.ToDouble(pObject);
                return (ushort)(pObject is float ? 11 : 12);
            // ulong is written as raw bits because ToInt64 would overflow above long.MaxValue.
            case ulong nValeur:
                *(ulong*)pVal = nValeur;
                return 5;
            // IntPtr is not IConvertible, so it needs its own case.
            case IntPtr nValeur:
                *(long*)pVal = nValeur.ToInt64();
                return 15;
            case IConvertible clValeur:
                // Finds the code whose .NET type is exactly the value's runtime type; an int gets
                // the code mapped to Int32, its value widened to a long in the slot.
                for (ushort eType = 1; eType < 18; eType++)
                {
                    if (GetTypeFromVariantType(eType) == pObject.GetType())
                    {
                        *(long*)pVal = clValeur.ToInt64(null);
                        return eType;
                    }
                }
                // An IConvertible value with no matching code falls through and is wrapped as a
                // .NET instance like any other object.
                break;
        }
        *(CDotNetInstance**)pVal = NewDotNetInstance(pObject);
        return 72;
    }

    // Reads the WL value at pVal as a .NET value of that type (its own type when pclType is null);
    // 0 when it does not convert.
    internal static int ReadVariant(ref object pObject, ushort eType, void* pVal, Type pclType)
    {
        // The branches mirror ConvertToVariant's slot layouts, chosen by the type that the code
        // maps to.
        Type pclTypeVariant = GetTypeFromVariantType(eType);
        object pValeur;
        if (eType == 0)
        {
            pValeur = null;
        }
        else if (eType == 72)
        {
            // Code 72 gives back the wrapped object itself.
            pValeur = GetNativeObject(&(*(CDotNetInstance**)pVal)->m_hObjet);
        }
        else if (pclTypeVariant == typeof(string))
        {
            pValeur = ReadNativeString(((CTString*)pVal)->m_psz);
        }
        else if (pclTypeVariant == typeof(decimal))
        {
            pValeur = ReadNativeDecimal(*(long*)pVal);
        }
        else if (pclTypeVariant == typeof(DateTime))
        {
            pValeur = ReadDateTime((CDateTime*)pVal);
        }
        else if (pclTypeVariant == typeof(TimeSpan))
        {
            pValeur = new TimeSpan(*(long*)pVal);
        }
        else if (pclTypeVariant == typeof(float) || pclTypeVariant == typeof(double))
        {
            // A float code reads the stored double and narrows it back to float.
            pValeur = Convert.ChangeType(*(double*)pVal, pclTypeVariant);
        }
        else if (pclTypeVariant == typeof(ulong))
        {
            pValeur = *(ulong*)pVal;
        }
        else if (pclTypeVariant == typeof(IntPtr))
        {
            pValeur = new IntPtr(*(long*)pVal);
        }
        else
        {
            // The remaining codes hold an integer in a long, converted to the code's type.
            pValeur = Convert.ChangeType(*(long*)pVal, pclTypeVariant);
        }
        // A second conversion runs only when a target type is given and the value is not already
        // of it; null passes through unchanged, even for a value type target.
        if (pclType != null && pValeur != null && !pclType.IsInstanceOfType(pValeur))
        {
            try
            {
                // A string "12" read for an Int32 parameter becomes 12, while "abc" throws
                // FormatException and gives 0 with pObject untouched.
                pValeur = Convert.ChangeType(pValeur, pclType);
            }
            catch (SystemException)
            {
                return 0;
            }
        }
        pObject = pValeur;
        return 1;
    }

    internal static void PushStackValue(CSLevel* pclPile, object pObject)
    {
        // The type code goes at the same index as the slot, then the count grows, so the pushed
        // value becomes the top.
        pclPile->m_tabType[pclPile->m_nNb] = ConvertToVariant(pObject, gpclAccesVM, null, StackSlot(pclPile, pclPile->m_nNb), null);
        pclPile->m_nNb++;
    }

    // Pops the WL value on top of the stack as a .NET value of that type (its own when null); 0 when the
    // stack is empty or the value does not convert.
    internal static int PopStackValue(ref object pObject, CSLevel* pclPile, Type pclType, STOperationDotNet* pstOperation)
    {
        // Only the top value is read; on an empty stack or a failed conversion the error is set
        // and the count stays.
        if (pclPile->m_nNb == 0 || ReadVariant(ref pObject, pclPile->m_tabType[pclPile->m_nNb - 1], StackSlot(pclPile, pclPile->m_nNb - 1), pclType) == 0)
        {
            SetOperationError(pstOperation, "The stack holds no value of type " + pclType + ".");
            return 0;
        }
        // The slot itself is left as it is; only the count drops.
        pclPile->m_nNb--;
        return 1;
    }
}
