// Stand-in for WinDev's base library (native C++, not available here): the string, buffer, error and
// date classes that the bridge fills and reads, with the functions it calls on them.
using System;
using System.Runtime.InteropServices;

// A native wide string; m_psz is null when empty.
internal unsafe struct CTString
{
    public char* m_psz;
}

// Native ANSI and wide buffers.
internal unsafe struct NativeHandle8A
{
    public sbyte* m_psz;
}

internal unsafe struct NativeHandle8B
{
    public char* m_psz;
}

// An error: the text that a failure writes.
internal struct CXError
{
    public CTString m_clMessage;
}

internal struct CDateTimeBase
{
    public int m_nAnnee, m_nMois, m_nJour, m_nHeure, m_nMinute, m_nSeconde, m_nMilliseconde;
}

internal struct CDateTime
{
    public CDateTimeBase m_clBase;
}

internal unsafe partial class Module1
{
    internal static void InitNativeString(CTString* pclString)
    {
        pclString->m_psz = null;
    }

    internal static void AssignNativeString(CTString* pclString, char* psz)
    {
        FreeNativeString(pclString);
        pclString->m_psz = (char*)Marshal.StringToHGlobalUni(ReadNativeString(psz));
    }

    internal static void FreeNativeString(CTString* pclString)
    {
        Marshal.FreeHGlobal((IntPtr)pclString->m_psz);
        pclString->m_psz = null;
    }

    internal static void AssignAnsiBuffer(NativeHandle8A* pclBuffer, sbyte* psz)
    {
        Marshal.FreeHGlobal((IntPtr)pclBuffer->m_psz);
        pclBuffer->m_psz = (sbyte*)Marshal.StringToHGlobalAnsi(ReadNativeString(psz));
    }

    internal static void AssignWideBuffer(NativeHandle8B* pclBuffer, char* psz)
    {
        AssignNativeString((CTString*)pclBuffer, psz);
    }

    internal static void ClearError(CXError* pclError)
    {
        FreeNativeString(&pclError->m_clMessage);
    }

    internal static void ResetDateTime(CDateTimeBase* pclDate)
    {
        *pclDate = default;
    }

    internal static void SetYear(CDateTimeBase* pclDate, int n) => pclDate->m_nAnnee = n;
    internal static void SetMonth(CDateTimeBase* pclDate, int n) => pclDate->m_nMois = n;
    internal static void SetDay(CDateTimeBase* pclDate, int n) => pclDate->m_nJour = n;
    internal static void SetHour(CDateTimeBase* pclDate, int n) => pclDate->m_nHeure = n;
    internal static void SetMinute(CDateTimeBase* pclDate, int n) => pclDate->m_nMinute = n;
    internal static void SetSecond(CDateTimeBase* pclDate, int n) => pclDate->m_nSeconde = n;
    internal static void SetMillisecond(CDateTimeBase* pclDate, int n) => pclDate->m_nMilliseconde = n;
    internal static int GetYear(CDateTimeBase* pclDate) => pclDate->m_nAnnee;
    internal static int GetMonth(CDateTimeBase* pclDate) => pclDate->m_nMois;
    internal static int GetDay(CDateTimeBase* pclDate) => pclDate->m_nJour;
    internal static int GetHour(CDateTimeBase* pclDate) => pclDate->m_nHeure;
    internal static int GetMinute(CDateTimeBase* pclDate) => pclDate->m_nMinute;
    internal static int GetSecond(CDateTimeBase* pclDate) => pclDate->m_nSeconde;
    internal static int GetMillisecond(CDateTimeBase* pclDate) => pclDate->m_nMilliseconde;
}
