// Stand-in for the WinDev VM, the host program that runs WLangage (not rebuilt here). Its host's part (the
// example, a test) declares the WL program to it: classes and collections of procedures, each with its
// static members (name and first value) and its code elements (C# delegates over .NET values, by code id),
// and the project's start that a WDP runs. The VM holds WL values: its stack CSLevel takes the call's
// parameters, then its returned value, through the bridge's own conversion (ConvertToVariant, ReadVariant).
using System;
using System.Collections.Generic;
using System.IO;

// The VM's stack of WL values: a type code and 32 bytes of value each; the top is at m_nNb - 1.
internal unsafe struct CSLevel
{
    public int m_nNb;
    public fixed ushort m_tabType[16];
    public fixed long m_tabValeur[4 * 16];
}

// The VM's access object: the call's stack, the last error's text, and whether a WDL is open.
internal struct IVMExterne
{
    public CSLevel m_clPile;
    public CTString m_clErreur;
    public int m_bDemarree;
}

// A WL class, a collection of procedures or an instance: its members and its code elements, which get the
// object and the call's parameters.
internal class CObjetWL
{
    public ulong m_nId;
    public Dictionary<string, object> m_tabMembre = new Dictionary<string, object>();
    public Dictionary<uint, Func<CObjetWL, object[], object>> m_tabCode = new Dictionary<uint, Func<CObjetWL, object[], object>>();
}

internal unsafe partial class Module1
{
    internal static readonly IVMExterne* gpclVMExterne = (IVMExterne*)@new((ulong)sizeof(IVMExterne));
    internal static readonly Dictionary<string, CObjetWL> gtabClasseWL = new Dictionary<string, CObjetWL>();
    internal static readonly Dictionary<string, CObjetWL> gtabCollectionWL = new Dictionary<string, CObjetWL>();
    internal static readonly List<CObjetWL> gtabObjetWL = new List<CObjetWL>();   // by id - 1; null once freed
    internal static Action<string> gpfProjetWL;   // the project's start, given the WDP

    // Declares a class or a collection (tabObjet) of that name, or an instance (tabObjet null).
    internal static CObjetWL DeclareObjetWL(Dictionary<string, CObjetWL> tabObjet, string sNom)
    {
        var clObjet = new CObjetWL();
        gtabObjetWL.Add(clObjet);
        clObjet.m_nId = (ulong)gtabObjetWL.Count;
        if (tabObjet != null)
        {
            tabObjet[sNom] = clObjet;
        }
        return clObjet;
    }

    internal static void* StackSlot(CSLevel* pclPile, int nIndice)
    {
        return &pclPile->m_tabValeur[4 * nIndice];
    }

    // The VM's decimals: native memory given by its address.
    internal static long AllocNativeDecimal(decimal stDecimal, IVMExterne* piVM)
    {
        var pstDecimal = (decimal*)@new(16uL);
        *pstDecimal = stDecimal;
        return (long)pstDecimal;
    }

    internal static decimal ReadNativeDecimal(long nDecimal)
    {
        return *(decimal*)nDecimal;
    }

    static int nErreurVM(IVMExterne* piVM, string sErreur)
    {
        CopyStringToNative(&piVM->m_clErreur, sErreur);
        return 0;
    }

    // The object if the VM is started and it is declared; else null, and the VM's error says why.
    static CObjetWL GetObjetWL(IVMExterne* piVM, CObjetWL clObjet, string sObjet)
    {
        if (piVM->m_bDemarree == 0)
        {
            nErreurVM(piVM, "The VM is not started.");
            return null;
        }
        if (clObjet == null)
        {
            nErreurVM(piVM, "Unknown WL object: " + sObjet + ".");
        }
        return clObjet;
    }

    internal static char* GetVMErrorText(IVMExterne* piVM)
    {
        return piVM->m_clErreur.m_psz;
    }

    internal static void EndVM(IVMExterne* piVM)
    {
        piVM->m_bDemarree = 0;
    }

    internal static void ClearCall(IVMExterne* piVM)
    {
        piVM->m_clPile.m_nNb = 0;
    }

    // Opens the WDL, which must exist; with a WDP, runs the project's start.
    internal static int nOuvreWDL(IVMExterne* piVM, string sWDL, string sWDP)
    {
        if (!File.Exists(sWDL))
        {
            return nErreurVM(piVM, "The WDL file " + sWDL + " does not exist.");
        }
        piVM->m_bDemarree = 1;
        if (sWDP != null)
        {
            gpfProjetWL?.Invoke(sWDP);
        }
        return 1;
    }

    // Runs the code element of a class, collection or instance with the parameters on the stack, which
    // then holds the returned value.
    internal static int RunObjectCode(IVMExterne* piVM, ulong nContext, ulong qwIdObjet, uint dwIdCode, int nOptions)
    {
        CObjetWL clObjet = GetObjetWL(piVM, qwIdObjet - 1 < (ulong)gtabObjetWL.Count ? gtabObjetWL[(int)qwIdObjet - 1] : null, qwIdObjet.ToString());
        if (clObjet == null)
        {
            return 0;
        }
        if (!clObjet.m_tabCode.TryGetValue(dwIdCode, out var pfCode))
        {
            return nErreurVM(piVM, "Unknown code " + dwIdCode + " of WL object " + qwIdObjet + ".");
        }
        CSLevel* pclPile = &piVM->m_clPile;
        var tabParam = new object[pclPile->m_nNb];
        for (int i = 0; i < tabParam.Length; i++)
        {
            ReadVariant(ref tabParam[i], pclPile->m_tabType[i], StackSlot(pclPile, i), null);
        }
        object pResult = pfCode(clObjet, tabParam);
        ClearCall(piVM);
        PushStackValue(pclPile, pResult);
        return 1;
    }

    // Runs the procedure that a delegate is attached to.
    internal static int RunDelegate(IVMExterne* piVM, ulong nObjectID, ulong nMethodID)
    {
        return RunObjectCode(piVM, 0uL, nObjectID, (uint)nMethodID, 0);
    }

    internal static long nAlloueInstance(IVMExterne* piVM, string sClasse)
    {
        CObjetWL clClasse = GetObjetWL(piVM, gtabClasseWL.GetValueOrDefault(sClasse), sClasse);
        if (clClasse == null)
        {
            return 0L;
        }
        CObjetWL clInstance = DeclareObjetWL(null, null);
        clInstance.m_tabCode = clClasse.m_tabCode;
        return (long)clInstance.m_nId;
    }

    internal static void LibereInstance(IVMExterne* piVM, long nInstance)
    {
        gtabObjetWL[(int)nInstance - 1] = null;
    }

    // Writes a static member (a collection's variable) from the parameter on the stack, or reads it as the
    // returned value.
    internal static int nMembreWL(IVMExterne* piVM, int bCollection, string sObjet, string sMembre, int bEcrit)
    {
        CObjetWL clObjet = GetObjetWL(piVM, (bCollection != 0 ? gtabCollectionWL : gtabClasseWL).GetValueOrDefault(sObjet), sObjet);
        if (clObjet == null)
        {
            return 0;
        }
        if (!clObjet.m_tabMembre.ContainsKey(sMembre))
        {
            return nErreurVM(piVM, "Unknown member " + sMembre + " of " + sObjet + ".");
        }
        if (bEcrit == 0)
        {
            ClearCall(piVM);
            PushStackValue(&piVM->m_clPile, clObjet.m_tabMembre[sMembre]);
            return 1;
        }
        object pValeur = null;
        if (PopStackValue(ref pValeur, &piVM->m_clPile, null, null) == 0)
        {
            return nErreurVM(piVM, "No value given for " + sMembre + ".");
        }
        clObjet.m_tabMembre[sMembre] = pValeur;
        return 1;
    }
}
