/*
 * Connects native code and .NET objects through GCHandle slots, and tracks the state that module
 * load and unload depend on. Each native handle struct keeps a 64-bit GCHandle value in its first
 * eight bytes. Matching Alloc, Set, Get and Free helpers create that slot, retarget it, read it
 * and release it. Module start-up and shutdown share progress flags, an active domain count and
 * exit guards, so the native runtime shuts down only once, when the last domain leaves. Other
 * helpers convert strings, dates, decimals and variant type codes, and build native type and
 * instance wrappers around .NET values.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;

internal partial class Module1
{
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeProcessDetaching()
	{
		// Returns true if the DllMain reason is still uint.MaxValue, or if the other reason has
		// been set to anything but uint.MaxValue. Otherwise the result depends only on the DllMain
		// reason: 0 or 1 give false, and any other value gives true (reason 3 gives true).
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
	}

	/// <summary>
	/// The cookie argument is never read, and the result is always 0.
	/// </summary>
	internal unsafe static int KeepNativeCookieAlive(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStartupPending()
	{
		// Start-up is pending in two cases: per-process data exists but is not yet initialized, or
		// native code exists and neither the static constructor nor the start-up state (still 0)
		// has initialized it. Only when both cases are false is start-up finished.
		return (HasPerProcessData() && !PerProcessInitialized) || (HasNativeCode() && !NativeInitializedFromStaticCtor && __native_startup_state == 0);
	}

	internal static void ClearAppExitRequested()
	{
		AppExitRequested = 0;
	}

	internal static void ClearExitGuard()
	{
		ExitGuard = 0;
	}

	internal static void ResetNativeReady()
	{
		NativeReady = false;
	}

	/// <summary>
	/// Each Reset*Progress helper puts only its own progress slot back to Intializing, so the next
	/// init pass repeats that phase and leaves the other three slots unchanged.
	/// </summary>
	internal static void ResetPrimaryProgress()
	{
		PrimaryProgress = CrtImplementationDetails.Progress.State.Intializing;
	}

	internal static void ResetSecondaryProgress()
	{
		SecondaryProgress = CrtImplementationDetails.Progress.State.Intializing;
	}

	internal static void ResetTertiaryProgress()
	{
		TertiaryProgress = CrtImplementationDetails.Progress.State.Intializing;
	}

	internal static void ResetLoadProgress()
	{
		LoadProgress = CrtImplementationDetails.Progress.State.Intializing;
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	internal unsafe static int RunNativeExit(void* cookie)
	{
		// The exit callback runs before any flag is cleared, so it still sees the initialized
		// state.
		_exit_callback();
		PerProcessInitialized = false;
		// _cexit and the start-up state reset run only while NativeInitialized is true. That flag
		// is then cleared, so a second call skips _cexit and still runs the callback.
		if (NativeInitialized)
		{
			_cexit();
			__native_startup_state = 0;
			NativeInitialized = false;
		}
		NativeInitializedFromStaticCtor = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void OnDomainUnload(object source, EventArgs arguments)
	{
		// Acts only after an app exit has been requested, and only for the caller whose
		// Interlocked.Exchange moves ExitGuard from 0 to 1. Later unload events read 1 and do
		// nothing until ClearExitGuard resets the guard.
		if (AppExitRequested != 0 && Interlocked.Exchange(ref ExitGuard, 1) == 0)
		{
			// The decrement comes before the callback. Only the caller that takes the count to 0
			// shuts the native runtime down, and it does so after the callback has run. With two
			// domains, the first unload leaves 1 and skips the shutdown.
			bool flag = Interlocked.Decrement(ref ActiveDomainCount) == 0;
			_app_exit_callback();
			if (flag)
			{
				ShutdownNativeRuntime();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void ReleaseOnInitFailure(CrtImplementationDetails.LanguageSupport* _object, Exception innerException)
	{
		try
		{
			// Undoes the increment made by RunNativeModuleInit, following the same steps as the
			// unload path: decrement, exit callback, then shutdown if this was the last domain.
			bool flag = Interlocked.Decrement(ref ActiveDomainCount) == 0;
			RunAppExitCallback();
			if (flag)
			{
				ShutdownNativeRuntime();
			}
		}
		catch (Exception ex)
		{
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void RunNativeModuleInit(CrtImplementationDetails.LanguageSupport* _object)
	{
		// Records whether the domain count was actually incremented, so the failure path undoes
		// only an increment that took place.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// Sets the default failure text before any work. GetNativeMessage in the catch blocks
			// then returns it if initialization throws.
			SetNativeMessage((NativeMessageHandle*)_object, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment and the flag assignment sit together in the finally block of an empty
			// try inside a constrained region. This way they either both happen or neither does,
			// and the count and the flag cannot disagree.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref ActiveDomainCount);
				flag = true;
			}
			InitializeLanguageSupport(_object);
		}
		catch (Exception objectToBePropagated)
		{
			if (flag)
			{
				ReleaseOnInitFailure(_object, objectToBePropagated);
			}
			// After cleanup, the failure becomes a module-load exception that carries the stored
			// message and the original exception. It is thrown whether or not cleanup ran.
			ThrowModuleLoadException(GetNativeMessage((NativeMessageHandle*)_object), objectToBePropagated);
		}
		catch
		{
			if (flag)
			{
				ReleaseOnInitFailure(_object, null);
			}
			ThrowModuleLoadException(GetNativeMessage((NativeMessageHandle*)_object), null);
		}
	}

	internal unsafe static void FreeNativeLanguageSupport(CrtImplementationDetails.LanguageSupport* _object)
	{
		// The first eight bytes of the native struct hold the GCHandle value. It is freed here and
		// the slot is set to zero, so the slot no longer holds the released handle.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)_object);
		gCHandle.Free();
		*(long*)_object = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static NativeMessageHandle* SetNativeMessage(NativeMessageHandle* _object, string message)
	{
		// The slot must already hold an allocated handle. This helper only retargets that handle
		// to the message string and never allocates one.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)_object);
		gCHandle.Target = message;
		return _object;
	}

	internal unsafe static string GetNativeMessage(NativeMessageHandle* _object)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)_object);
		return (string)gCHandle.Target;
	}

	internal static void ThrowOutOfMemory()
	{
		throw new OutOfMemoryException();
	}

	internal unsafe static void ThrowNativeError(char* pszErrorMsg)
	{
		// Reads the wide native string and throws it as the message of a plain Exception.
		throw new Exception(ReadNativeString(pszErrorMsg));
	}

	/// <summary>
	/// Copies the assembly's file path into the native string through the wide-char
	/// CopyStringToNative overload.
	/// </summary>
	internal unsafe static void CopyAssemblyPath(Assembly pCallingAssembly, CTString* clstrPath)
	{
		CopyStringToNative(clstrPath, pCallingAssembly.Location);
	}

	internal unsafe static void CopyExceptionText(CTString* cszMessage, Exception pEx)
	{
		// Copies the full ToString text, including type and stack trace, whereas
		// CopyExceptionMessage copies only Message.
		CopyStringToNative(cszMessage, pEx.ToString());
	}

	internal unsafe static void CopyExceptionMessage(CTString* cszMessage, Exception pEx)
	{
		CopyStringToNative(cszMessage, pEx.Message);
	}

	internal unsafe static ushort WriteDecimalVariant(void* pVal, decimal stDecimal, IVMExterne* piVM)
	{
		*(long*)pVal = AllocNativeDecimal(stDecimal, piVM);
		return 13;
	}

	internal unsafe static void WriteDateTime(CDateTime* pclWLDateTime, ref DateTime pNetDateTime)
	{
		// The native value is reset, then given seven components from year down to millisecond.
		// Ticks finer than one millisecond are not carried across.
		ResetDateTime((CDateTimeBase*)pclWLDateTime);
		SetYear((CDateTimeBase*)pclWLDateTime, pNetDateTime.Year);
		SetMonth((CDateTimeBase*)pclWLDateTime, pNetDateTime.Month);
		SetDay((CDateTimeBase*)pclWLDateTime, pNetDateTime.Day);
		SetHour((CDateTimeBase*)pclWLDateTime, pNetDateTime.Hour);
		SetMinute((CDateTimeBase*)pclWLDateTime, pNetDateTime.Minute);
		SetSecond((CDateTimeBase*)pclWLDateTime, pNetDateTime.Second);
		SetMillisecond((CDateTimeBase*)pclWLDateTime, pNetDateTime.Millisecond);
	}

	internal unsafe static object ReadDateTime(CDateTime* pclWLDateTime)
	{
		// Builds the DateTime from the seven native components. If the components form an invalid
		// date, such as month 13, the DateTime constructor throws ArgumentOutOfRangeException.
		return new DateTime(GetYear((CDateTimeBase*)pclWLDateTime), GetMonth((CDateTimeBase*)pclWLDateTime), GetDay((CDateTimeBase*)pclWLDateTime), GetHour((CDateTimeBase*)pclWLDateTime), GetMinute((CDateTimeBase*)pclWLDateTime), GetSecond((CDateTimeBase*)pclWLDateTime), GetMillisecond((CDateTimeBase*)pclWLDateTime));
	}

	internal unsafe static void CopyStringToNative(CTString* clOut, string clIn)
	{
		// Makes a temporary unmanaged UTF-16 copy, hands it to the native assign call and frees it
		// right away. The native side must copy the characters and not keep the pointer.
		char* ptr = (char*)Marshal.StringToHGlobalUni(clIn).ToPointer();
		AssignNativeString(clOut, ptr);
		Marshal.FreeHGlobal(new IntPtr(ptr));
	}

	internal unsafe static void CopyStringToNative(NativeHandle8A* pclOut, string clIn)
	{
		// The ANSI conversion uses the system code page, so characters that the code page lacks do
		// not keep their original form.
		sbyte* ptr = (sbyte*)Marshal.StringToHGlobalAnsi(clIn).ToPointer();
		AssignAnsiBuffer(pclOut, ptr);
		Marshal.FreeHGlobal(new IntPtr(ptr));
	}

	internal unsafe static void CopyStringToNative(NativeHandle8B* pclOut, string clIn)
	{
		// Same copy-then-free pattern as the CTString overload, but the UTF-16 buffer goes to the
		// wide buffer assign call.
		char* ptr = (char*)Marshal.StringToHGlobalUni(clIn).ToPointer();
		AssignWideBuffer(pclOut, ptr);
		Marshal.FreeHGlobal(new IntPtr(ptr));
	}

	internal unsafe static string ReadNativeString(sbyte* pszIn)
	{
		IntPtr ptr = new IntPtr(pszIn);
		// Reads a zero-terminated ANSI string from native memory.
		return Marshal.PtrToStringAnsi(ptr);
	}

	internal unsafe static string ReadNativeString(char* pszIn)
	{
		IntPtr ptr = new IntPtr(pszIn);
		// Reads a zero-terminated UTF-16 string from native memory.
		return Marshal.PtrToStringUni(ptr);
	}

	internal static Type GetTypeFromVariantType(ushort eType)
	{
		// Several codes share one .NET type: 5 and 14 both give ulong, 10 and 13 give decimal, and
		// 24, 25, 26, 128 and 129 all give DateTime. Codes 0, 20, 72 and 4168, and any code not
		// listed, give object.
		switch (eType)
		{
		case 0:
		case 72:
		case 4168:
			return typeof(object);
		case 2:
			return typeof(byte);
		case 6:
			return typeof(sbyte);
		case 5:
		case 14:
			return typeof(ulong);
		case 3:
			return typeof(ushort);
		case 7:
			return typeof(short);
		case 4:
			return typeof(uint);
		case 8:
			return typeof(int);
		case 9:
			return typeof(long);
		case 15:
			return typeof(IntPtr);
		case 1:
			return typeof(bool);
		case 11:
			return typeof(float);
		case 12:
			return typeof(double);
		case 81:
		case 17:
			return typeof(char);
		case 16:
		case 18:
		case 19:
		case 21:
		case 22:
		case 23:
		case 110:
			return typeof(string);
		case 24:
		case 25:
		case 26:
		case 128:
		case 129:
			return typeof(DateTime);
		case 20:
			return typeof(object);
		case 13:
		case 10:
			return typeof(decimal);
		case 27:
			return typeof(TimeSpan);
		default:
			return typeof(object);
		}
	}

	internal unsafe static ushort ConvertToVariant(object pObject, IVMExterne* piVM, CXError* pclError, void* pVal, int* pbSpecial)
	{
		// For a null object, the type stays null, and the overload decides how to convert the
		// value without a runtime type.
		Type type = null;
		if (pObject != null)
		{
			type = pObject.GetType();
		}
		return ConvertToVariant(pObject, type, piVM, pclError, pVal, pbSpecial);
	}

	internal static Array AsArray(object pNetObject)
	{
		// Returns null when the object is not an Array, instead of throwing.
		return pNetObject as Array;
	}

	internal unsafe static object GetNativeObject(ObjectHandle* o)
	{
		// Returns the handle's current target. If the slot was allocated with a null target and
		// never set, the result is null.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return gCHandle.Target;
	}

	/// <summary>
	/// No cleanup is done here.
	/// </summary>
	internal unsafe static void ReleaseDotNetStream(CDotNetStream* _object)
	{
	}

	internal unsafe static int GetUnsupportedStreamValue(CDotNetStream* _object)
	{
		// Always returns int.MinValue, whatever the stream.
		return int.MinValue;
	}

	internal static SeekOrigin ToSeekOrigin(int eMethod)
	{
		// Codes 0, 1 and 2 select Begin, Current and End. Any other code falls back to Begin, so 7
		// seeks from the start.
		switch (eMethod)
		{
		case 0:
			return SeekOrigin.Begin;
		case 1:
			return SeekOrigin.Current;
		case 2:
			return SeekOrigin.End;
		default:
			return SeekOrigin.Begin;
		}
	}

	[DebuggerStepThrough]
	internal unsafe static StreamHandle* AllocStreamHandle(StreamHandle* o)
	{
		// Allocates a normal handle with a null target and stores its value in the slot.
		// SetStreamHandle fills in the stream later, and FreeStreamHandle must be called once for
		// each allocation.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeStreamHandle(StreamHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static StreamHandle* SetStreamHandle(StreamHandle* o, Stream t)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = t;
		return o;
	}

	internal unsafe static Stream GetStreamFromHandle(StreamHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		// The cast throws if the target is not a Stream. A null target gives null.
		return (Stream)gCHandle.Target;
	}

	internal unsafe static void ReleaseDotNetAssembly(CDotNetAssembly* _object)
	{
		// A null pointer is ignored. Otherwise flag 1 makes Destroy run the destructor and also
		// free the memory.
		if (_object != null)
		{
			DestroyDotNetAssembly(_object, 1u);
		}
	}

	internal unsafe static void* DestroyDotNetAssembly(CDotNetAssembly* _object, uint bDeleteFlags)
	{
		DestructDotNetAssembly(_object);
		// Bit 0 of the flags decides whether the memory is freed after destruction. With flags 0
		// the object is only destructed. The pointer is returned either way.
		if ((bDeleteFlags & 1) != 0)
		{
			delete(_object);
		}
		return _object;
	}

	internal unsafe static CDotNetType* CreateDotNetType(CDotNetAssembly* _object, char* pszTypeName)
	{
		// Returns null without allocating when no type matches the name.
		Type type = FindDotNetType(_object, pszTypeName);
		if (type == null)
		{
			return null;
		}
		CDotNetType* ptr = (CDotNetType*)@new(48uL);
		// flag is set only after construction returns or the allocation proved null. If
		// ConstructDotNetType throws, flag stays false and the finally block frees the raw 48
		// bytes before the exception moves on.
		bool flag = false;
		CDotNetType* result;
		try
		{
			if (ptr != null)
			{
				result = ConstructDotNetType(ptr, type);
				flag = true;
			}
			else
			{
				result = null;
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr);
			}
		}
		return result;
	}

	internal unsafe static int HasDotNetType(CDotNetAssembly* _object, char* pszTypeName)
	{
		// Returns 1 when a type with that name is found and 0 otherwise.
		return FindDotNetType(_object, pszTypeName) == null ? 0 : 1;
	}

	[DebuggerStepThrough]
	internal unsafe static AssemblyHandle* AllocAssemblyHandle(AssemblyHandle* o)
	{
		// Same null-target slot allocation as the stream handle. SetAssemblyHandle supplies the
		// assembly.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeAssemblyHandle(AssemblyHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static AssemblyHandle* SetAssemblyHandle(AssemblyHandle* o, Assembly assembly)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = assembly;
		return o;
	}

	internal unsafe static Assembly GetAssemblyFromHandle(AssemblyHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (Assembly)gCHandle.Target;
	}

	internal unsafe static Assembly GetLoadedAssemblyFromHandle(AssemblyHandle* o)
	{
		// Does exactly the same as GetAssemblyFromHandle: it reads the slot's target as an
		// Assembly.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (Assembly)gCHandle.Target;
	}

	internal unsafe static ModuleArrayHandle* AllocModuleArrayHandle(ModuleArrayHandle* o, Module[] modules)
	{
		// Unlike the null-target Alloc helpers, this one pins nothing and sets the module array as
		// the target at allocation time.
		IntPtr value = (IntPtr)GCHandle.Alloc(modules);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeModuleArrayHandle(ModuleArrayHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static ModuleArrayHandle* SetModuleArrayHandle(ModuleArrayHandle* o, Module[] modules)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = modules;
		return o;
	}

	internal unsafe static Module[] GetModuleArrayFromHandle(ModuleArrayHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (Module[])gCHandle.Target;
	}

	internal unsafe static Module[] GetModuleArrayHandleTarget(ModuleArrayHandle* o)
	{
		// Does the same as GetModuleArrayFromHandle.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (Module[])gCHandle.Target;
	}

	internal unsafe static void ReleaseDotNetConstructor(CDotNetConstructor* _object)
	{
		// Same null check and destroy-with-delete pattern as ReleaseDotNetAssembly.
		if (_object != null)
		{
			DestroyDotNetConstructor(_object, 1u);
		}
	}

	internal unsafe static void* DestroyDotNetConstructor(CDotNetConstructor* _object, uint bDeleteFlags)
	{
		DestructDotNetConstructor(_object);
		if ((bDeleteFlags & 1) != 0)
		{
			delete(_object);
		}
		return _object;
	}

	[DebuggerStepThrough]
	internal unsafe static ConstructorHandle* AllocConstructorHandle(ConstructorHandle* o)
	{
		// Null-target allocation. SetConstructorHandle later stores the ConstructorInfo.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeConstructorHandle(ConstructorHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static ConstructorHandle* SetConstructorHandle(ConstructorHandle* o, ConstructorInfo constructorInfo)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = constructorInfo;
		return o;
	}

	internal unsafe static ConstructorInfo GetConstructorFromHandle(ConstructorHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (ConstructorInfo)gCHandle.Target;
	}

	internal unsafe static uint GetExecutionCapabilityFlags(CDotNetExecution* _object)
	{
		// Returns fixed values: 5 here, 3 for the status code and 20 for the maximum depth, none
		// of which depend on _object.
		return 5u;
	}

	internal unsafe static uint GetExecutionStatusCode(CDotNetExecution* _object)
	{
		return 3u;
	}

	internal unsafe static int GetExecutionMaxDepth(CDotNetExecution* _object)
	{
		return 20;
	}

	internal unsafe static int CompareDotNetInstances(CDotNetExecution* _object, IDotNetInstance* piObj1, IDotNetInstance* piObj2)
	{
		// The interface pointers are cast straight to concrete instance pointers, so both
		// arguments must really be CDotNetInstance objects.
		return InstanceCompare((CDotNetInstance*)piObj1, (CDotNetInstance*)piObj2);
	}

	internal unsafe static IDotNetInstance* AddInstances(CDotNetExecution* _object, IDotNetInstance* piObj1, IDotNetInstance* piObj2, STOperationDotNet* pstOperation)
	{
		// Add, subtract, multiply and negate each forward to the matching instance operation and
		// return its result as an interface pointer.
		return (IDotNetInstance*)InstanceAdd((CDotNetInstance*)piObj1, (CDotNetInstance*)piObj2, pstOperation);
	}

	internal unsafe static IDotNetInstance* SubtractInstances(CDotNetExecution* _object, IDotNetInstance* piObj1, IDotNetInstance* piObj2, STOperationDotNet* pstOperation)
	{
		return (IDotNetInstance*)InstanceSubtract((CDotNetInstance*)piObj1, (CDotNetInstance*)piObj2, pstOperation);
	}

	internal unsafe static IDotNetInstance* MultiplyInstances(CDotNetExecution* _object, IDotNetInstance* piObj1, IDotNetInstance* piObj2, STOperationDotNet* pstOperation)
	{
		return (IDotNetInstance*)InstanceMultiply((CDotNetInstance*)piObj1, (CDotNetInstance*)piObj2, pstOperation);
	}

	internal unsafe static IDotNetInstance* NegateInstance(CDotNetExecution* _object, IDotNetInstance* piObj, STOperationDotNet* pstOperation)
	{
		return (IDotNetInstance*)InstanceNegate((CDotNetInstance*)piObj, pstOperation);
	}

	internal unsafe static int GetInstanceIntValue(CDotNetExecution* _object, IDotNetInstance* piObjet, int* nValeur, STOperationDotNet* pstOperation)
	{
		// Forwards the conversion; the int value is written through nValeur, and the helper's
		// status is returned.
		return InstanceToInt((CDotNetInstance*)piObjet, nValeur, pstOperation);
	}

	internal unsafe static int CreateInstanceFromStack(CDotNetExecution* _object, CSLevel* pclPile, IDotNetInstance** piObjet, STOperationDotNet* pstOperation)
	{
		object obj = null;
		// Returns 0 when nothing can be popped from the stack level. In that case no native memory
		// is allocated.
		if (PopStackValue(ref obj, pclPile, null, pstOperation) == 0)
		{
			return 0;
		}
		// Builds a type wrapper for the popped value's runtime type, using the same guarded
		// allocation pattern as CreateDotNetType.
		CDotNetType* ptr = (CDotNetType*)@new(48uL);
		bool flag = false;
		CDotNetType* ptr2;
		try
		{
			if (ptr != null)
			{
				ptr2 = ConstructDotNetType(ptr, obj.GetType());
				flag = true;
			}
			else
			{
				ptr2 = null;
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr);
			}
		}
		if (ptr2 == null)
		{
			return 0;
		}
		// Allocates 40 bytes for the instance wrapper around the type wrapper. If the constructor
		// throws, the finally block frees the raw memory.
		CDotNetInstance* ptr3 = (CDotNetInstance*)@new(40uL);
		bool flag2 = false;
		CDotNetInstance* ptr4;
		try
		{
			if (ptr3 != null)
			{
				ptr4 = ConstructDotNetInstance(ptr3, ptr2);
				flag2 = true;
			}
			else
			{
				ptr4 = null;
				flag2 = true;
			}
		}
		finally
		{
			if (!flag2)
			{
				delete(ptr3);
			}
		}
		if (ptr4 == null)
		{
			return 0;
		}
		// On success the instance holds the popped object and is returned through piObjet with
		// status 1. Any earlier null result gives 0.
		SetInstanceValue(ptr4, obj);
		*piObjet = (IDotNetInstance*)ptr4;
		return 1;
	}

	internal unsafe static void ReleaseDotNetField(CDotNetField* _object)
	{
		if (_object != null)
		{
			DestroyDotNetField(_object, 1u);
		}
	}

	internal unsafe static void* DestroyDotNetField(CDotNetField* _object, uint bDeleteFlags)
	{
		// Same destroy pattern: destruct, then free the memory only when bit 0 of the flags is
		// set.
		DestructDotNetField(_object);
		if ((bDeleteFlags & 1) != 0)
		{
			delete(_object);
		}
		return _object;
	}

	[DebuggerStepThrough]
	internal unsafe static FieldHandle* AllocFieldHandle(FieldHandle* o)
	{
		// Null-target allocation. SetFieldHandle later stores the FieldInfo.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeFieldHandle(FieldHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static FieldHandle* SetFieldHandle(FieldHandle* o, FieldInfo fieldInfo)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = fieldInfo;
		return o;
	}

	internal unsafe static FieldInfo GetFieldFromHandle(FieldHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (FieldInfo)gCHandle.Target;
	}

	internal unsafe static void* DestroyAssemblyInfo(CDotNetFinder.CAssemblyInfo* _object, uint bDeleteFlags)
	{
		// Destructs the finder's assembly-info record and frees it only when bit 0 of the flags is
		// set.
		DestructAssemblyInfo(_object);
		if ((bDeleteFlags & 1) != 0)
		{
			delete(_object);
		}
		return _object;
	}

	internal unsafe static int AddSearchDirectory(CDotNetFinder* _object, char* pszDir)
	{
		// Passes the directory on with the fixed arguments false and true, and always reports
		// success with 1.
		AddDirectory(_object, ReadNativeString(pszDir), false, true);
		return 1;
	}

	internal unsafe static CDotNetInstance* CreateEnumInstance(int nValeur, Type pclNetType, STOperationDotNet* pstOperation)
	{
		// Enum.ToObject boxes the integer as the given enum type, even when no named member has
		// that value. For example, 2 becomes a member whose underlying value is 2. The call throws
		// if pclNetType is not an enum.
		object value = Enum.ToObject(pclNetType, nValeur);
		CDotNetType* ptr = (CDotNetType*)@new(48uL);
		bool flag = false;
		CDotNetType* ptr2;
		try
		{
			if (ptr != null)
			{
				ptr2 = ConstructDotNetType(ptr, pclNetType);
				flag = true;
			}
			else
			{
				ptr2 = null;
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr);
			}
		}
		// Returns null if the type wrapper could not be allocated, before any instance memory is
		// taken.
		if (ptr2 == null)
		{
			return null;
		}
		CDotNetInstance* ptr3 = (CDotNetInstance*)@new(40uL);
		bool flag2 = false;
		CDotNetInstance* ptr4;
		try
		{
			if (ptr3 != null)
			{
				ptr4 = ConstructDotNetInstance(ptr3, ptr2);
				flag2 = true;
			}
			else
			{
				ptr4 = null;
				flag2 = true;
			}
		}
		finally
		{
			if (!flag2)
			{
				delete(ptr3);
			}
		}
		if (ptr4 == null)
		{
			return null;
		}
		// The instance holds the boxed enum value, not the raw integer.
		SetInstanceValue(ptr4, value);
		return ptr4;
	}

	[DebuggerStepThrough]
	internal unsafe static ObjectHandle* AllocObjectHandle(ObjectHandle* o)
	{
		// Null-target allocation. SetObjectHandle later stores the object, and GetNativeObject
		// reads it.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeObjectHandle(ObjectHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static ObjectHandle* SetObjectHandle(ObjectHandle* o, object obj)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = obj;
		return o;
	}

	internal unsafe static void* DestroyAssemblyName(CDotNetLoader.STNomAssemblage* _object, uint bDeleteFlags)
	{
		// Releases the name's string and then frees the memory only when bit 0 of the flags is
		// set.
		ReleaseAssemblyName(_object);
		if ((bDeleteFlags & 1) != 0)
		{
			delete(_object);
		}
		return _object;
	}

	internal unsafe static void ReleaseAssemblyName(CDotNetLoader.STNomAssemblage* _object)
	{
		// The start of the name struct is treated as a CTString and its string is freed.
		FreeNativeString((CTString*)_object);
	}

	internal unsafe static IDotNetAssembly* LoadAssemblyFromFile(CDotNetLoader* _object, char* pszFileName, CXError* pclErreur)
	{
		// Each Load helper clears the error object before delegating, so an error left from an
		// earlier call is not reported for this one.
		ClearError(pclErreur);
		return (IDotNetAssembly*)LoadAssemblyFromFileCore(_object, pszFileName, pclErreur);
	}

	internal unsafe static IDotNetAssembly* LoadAssemblyFromPath(CDotNetLoader* _object, char* pszFileName, CXError* pclErreur)
	{
		ClearError(pclErreur);
		return (IDotNetAssembly*)LoadAssemblyFromPathCore(_object, pszFileName, pclErreur);
	}

	internal unsafe static IDotNetAssembly* LoadAssemblyFromName(CDotNetLoader* _object, char* pszFileName, CXError* pclErreur)
	{
		ClearError(pclErreur);
		return (IDotNetAssembly*)LoadAssemblyFromNameCore(_object, pszFileName, pclErreur);
	}

	internal unsafe static CDotNetLoader.STNomAssemblage* CopyAssemblyName(CDotNetLoader.STNomAssemblage* _object)
	{
		// Only initializes the leading native string of the struct and returns the same pointer.
		// No data is copied from another name.
		InitNativeString((CTString*)_object);
		return _object;
	}

	internal unsafe static int CheckAssemblyFullPath(CDotNetLoader* _object, char* pszFullPath)
	{
		// Always returns 0, whatever the path.
		return 0;
	}

	internal unsafe static IDotNetAssembly* FindAssemblyByFileName(CDotNetLoader* _object, char* pszFileName)
	{
		// Always returns null, so no assembly is ever found by file name here.
		return null;
	}

	internal unsafe static TypeHandle* AllocTypeHandle(TypeHandle* o, Type type)
	{
		// The handle is created with the Type as its target, so no separate Set step exists for
		// type handles.
		IntPtr value = (IntPtr)GCHandle.Alloc(type);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeTypeHandle(TypeHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	internal unsafe static Type GetTypeFromHandle(TypeHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (Type)gCHandle.Target;
	}

	internal unsafe static TypeArrayHandle* AllocTypeArrayHandle(TypeArrayHandle* o, Type[] types)
	{
		// The Type array becomes the target at allocation, as with type handles.
		IntPtr value = (IntPtr)GCHandle.Alloc(types);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeTypeArrayHandle(TypeArrayHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	internal unsafe static Type[] GetTypeArrayFromHandle(TypeArrayHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (Type[])gCHandle.Target;
	}

	internal unsafe static void ReleaseDotNetMethod(CDotNetMethod* _object)
	{
		// Same null check and destroy-with-delete pattern as the other Release helpers.
		if (_object != null)
		{
			DestroyDotNetMethod(_object, 1u);
		}
	}

	internal unsafe static void* DestroyDotNetMethod(CDotNetMethod* _object, uint bDeleteFlags)
	{
		DestructDotNetMethod(_object);
		if ((bDeleteFlags & 1) != 0)
		{
			delete(_object);
		}
		return _object;
	}

	internal unsafe static IDotNetInstance* CreateExceptionInstance(Exception pException)
	{
		// Wraps the exception's runtime type first. An instance built on that wrapper then holds
		// the exception object itself.
		CDotNetType* ptr = (CDotNetType*)@new(48uL);
		bool flag = false;
		CDotNetType* ptr2;
		try
		{
			if (ptr != null)
			{
				ptr2 = ConstructDotNetType(ptr, pException.GetType());
				flag = true;
			}
			else
			{
				ptr2 = null;
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr);
			}
		}
		CDotNetInstance* ptr3 = (CDotNetInstance*)@new(40uL);
		bool flag2 = false;
		CDotNetInstance* ptr4;
		try
		{
			if (ptr3 != null)
			{
				ptr4 = ConstructDotNetInstance(ptr3, ptr2);
				flag2 = true;
			}
			else
			{
				ptr4 = null;
				flag2 = true;
			}
		}
		finally
		{
			if (!flag2)
			{
				delete(ptr3);
			}
		}
		// The stored value is the original exception, so native code reaches the same object that
		// was thrown.
		SetInstanceValue(ptr4, pException);
		return (IDotNetInstance*)ptr4;
	}

	[DebuggerStepThrough]
	internal unsafe static MethodHandle* AllocMethodHandle(MethodHandle* o)
	{
		// Null-target allocation. SetMethodHandle later stores the MethodInfo.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(long*)o = (long)value.ToPointer();
		return o;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeMethodHandle(MethodHandle* o)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Free();
		*(long*)o = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static MethodHandle* SetMethodHandle(MethodHandle* o, MethodInfo methodInfo)
	{
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		gCHandle.Target = methodInfo;
		return o;
	}

	internal unsafe static MethodInfo GetMethodFromHandle(MethodHandle* o)
	{
		// The cast throws if the target is not a MethodInfo. A slot that was never set gives null.
		GCHandle gCHandle = (GCHandle)new IntPtr(*(long*)o);
		return (MethodInfo)gCHandle.Target;
	}
}
