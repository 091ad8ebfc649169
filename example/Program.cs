// The start: plays the WinDev host's part and no more. It declares a small WL program to the VM stand-in,
// calls it from .NET through CClasseWDL, then, as the VM would, reads a .NET assembly's static member.
using System;
using System.Globalization;
using WL;

// A WL class as WinDev's generated .NET code wraps it: its procedure Ajoute is code 1.
class CCalcul : CClasseWDL
{
    public CCalcul()
    {
        AlloueInstance("CCalcul");
    }

    public object Ajoute(object a, object b)
    {
        PrepareAppel();
        AddParam(a);
        AddParam(b);
        AppelMethodeStatique((ulong)nGetInstance(), 1, 0);
        object pResult = pGetReturnedValue(typeof(decimal));
        TermineAppel();
        return pResult;
    }
}

static unsafe class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("usage: example <file.wdl> <a> <b> <assembly file> <type> <static member>");
            return 2;
        }
        try
        {
            // The WL program: class CCalcul, whose procedure Ajoute returns the sum of its two parameters.
            Module1.DeclareObjetWL(Module1.gtabClasseWL, "CCalcul").m_tabCode[1] = (clObjet, tabParam) => (decimal)tabParam[0] + (decimal)tabParam[1];
            if (CClasseWDL.nInitVM("wd180vm64", args[0], 0, 0, null) == 0)
            {
                CClasseWDL.xThrowVMError();
            }
            var clCalcul = new CCalcul();
            object pSomme = clCalcul.Ajoute(decimal.Parse(args[1], CultureInfo.InvariantCulture), decimal.Parse(args[2], CultureInfo.InvariantCulture));
            Console.WriteLine(args[1] + " + " + args[2] + " = " + pSomme);
            clCalcul.DisposeResources();
            CClasseWDL.TermVM();

            // As the VM would: load the assembly, create the type, read the static member from the stack.
            CDotNetLoader clLoader = default;
            CXError clErreur = default;
            CSLevel clPile = default;
            STOperationDotNet stOperation = default;
            fixed (char* pszFichier = args[3], pszType = args[4], pszMembre = args[5])
            {
                var pclAssembly = (CDotNetAssembly*)Module1.LoadAssemblyFromFile(&clLoader, pszFichier, &clErreur);
                if (pclAssembly == null)
                {
                    throw new Exception(Module1.ReadNativeString(clErreur.m_clMessage.m_psz));
                }
                CDotNetType* pclType = Module1.CreateDotNetType(pclAssembly, pszType);
                if (pclType == null)
                {
                    throw new Exception("The assembly has no type " + args[4] + ".");
                }
                object pValeur = null;
                if (Module1.GetTypeMember(pclType, pszMembre, &clPile, 0, null, &stOperation) == 0 || Module1.PopStackValue(ref pValeur, &clPile, null, &stOperation) == 0)
                {
                    throw new Exception(Module1.ReadNativeString(stOperation.m_clMessage.m_psz));
                }
                Console.WriteLine(args[4] + "." + args[5] + " = " + pValeur);
                Module1.ReleaseDotNetAssembly(pclAssembly);
            }
            return 0;
        }
        catch (Exception pEx)
        {
            Console.Error.WriteLine(pEx.Message);
            return 1;
        }
    }
}
