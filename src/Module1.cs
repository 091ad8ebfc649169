/*
 * Bridges native structures and managed reflection objects. Each handle struct keeps a GCHandle as
 * a 64-bit value in its first eight bytes. Alloc creates the handle, empty except for the
 * method-array one, which starts with its array. Set replaces the target, Get or Read casts it
 * back, and Free releases the handle and zeroes the slot. Release functions run a native
 * destructor and free the memory when bit 0 of the flags is set. Other functions resolve methods,
 * invoke constructors and reach static members using values from the VM stack.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
    /// <summary>
    /// Releases native memory through NativeMemory.Free.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void delete(void* p0)
    {
        NativeMemory.Free(p0);
    }

    /// <summary>
    /// Reads the GCHandle stored in the handle's first eight bytes and casts its target; a null
    /// target yields null, while a target of another type makes the cast throw.
    /// </summary>
    internal static unsafe MethodInfo GetMethodInfoFromHandle(MethodHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (MethodInfo)gcHandle.Target;
    }

    /// <summary>
    /// Allocates a normal GCHandle with no target and writes its IntPtr as a long into the handle,
    /// so SetExceptionHandle can later attach an exception without reallocating.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ExceptionHandle* AllocExceptionHandle(ExceptionHandle* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = pointer.ToInt64();
        return handle;
    }

    /// <summary>
    /// Frees the GCHandle and zeroes the slot. A second call reads 0, and converting a zero IntPtr
    /// to GCHandle throws.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void FreeExceptionHandle(ExceptionHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Replaces the target in place; the stored handle value does not change, so native copies of
    /// the slot still refer to the same handle.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ExceptionHandle* SetExceptionHandle(ExceptionHandle* handle, Exception value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    internal static unsafe Exception GetExceptionFromHandle(ExceptionHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (Exception)gcHandle.Target;
    }

    /// <summary>
    /// Performs the same read as GetExceptionFromHandle.
    /// </summary>
    internal static unsafe Exception ReadExceptionFromHandle(ExceptionHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (Exception)gcHandle.Target;
    }

    /// <summary>
    /// A null module is skipped; otherwise flag 1 makes destruction and freeing both happen.
    /// </summary>
    internal static unsafe void ReleaseModule(CDotNetModule* module)
    {
        if (module != null)
        {
            ReleaseModuleWithFlags(module, 1u);
        }
    }

    /// <summary>
    /// Runs the native destructor first, then frees the memory only when bit 0 of flags is set:
    /// flags 0 destroys without freeing, and flags 1 does both. The pointer is returned either way,
    /// so after freeing it must not be dereferenced.
    /// </summary>
    internal static unsafe void* ReleaseModuleWithFlags(CDotNetModule* module, uint flags)
    {
        DestructDotNetModule(module);
        if ((flags & 1u) != 0u)
        {
            delete(module);
        }
        return module;
    }

    /// <summary>
    /// Uses the same empty-handle allocation as AllocExceptionHandle, applied to module handles.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ModuleHandle* AllocModuleHandle(ModuleHandle* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = pointer.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeModuleHandle(ModuleHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ModuleHandle* SetModuleHandle(ModuleHandle* handle, Module value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    internal static unsafe Module GetModuleFromHandle(ModuleHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (Module)gcHandle.Target;
    }

    /// <summary>
    /// Follows the same pattern as ReleaseModule, applied to parameters.
    /// </summary>
    internal static unsafe void ReleaseParameter(CDotNetParameter* parameter)
    {
        if (parameter != null)
        {
            ReleaseParameterWithFlags(parameter, 1u);
        }
    }

    internal static unsafe void* ReleaseParameterWithFlags(CDotNetParameter* parameter, uint flags)
    {
        DestructDotNetParameter(parameter);
        if ((flags & 1u) != 0u)
        {
            delete(parameter);
        }
        return parameter;
    }

    /// <summary>
    /// Allocates an empty GCHandle for a parameter slot; SetParameterHandle attaches the
    /// ParameterInfo later.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ParameterHandle* AllocParameterHandle(ParameterHandle* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = pointer.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeParameterHandle(ParameterHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe ParameterHandle* SetParameterHandle(ParameterHandle* handle, ParameterInfo value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    internal static unsafe ParameterInfo GetParameterFromHandle(ParameterHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (ParameterInfo)gcHandle.Target;
    }

    /// <summary>
    /// Follows the same pattern as ReleaseModule, applied to properties.
    /// </summary>
    internal static unsafe void ReleaseProperty(CDotNetProperty* property)
    {
        if (property != null)
        {
            ReleasePropertyWithFlags(property, 1u);
        }
    }

    internal static unsafe void* ReleasePropertyWithFlags(CDotNetProperty* property, uint flags)
    {
        DestructDotNetProperty(property);
        if ((flags & 1u) != 0u)
        {
            delete(property);
        }
        return property;
    }

    [DebuggerStepThrough]
    internal static unsafe PropertyHandle* AllocPropertyHandle(PropertyHandle* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = pointer.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreePropertyHandle(PropertyHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe PropertyHandle* SetPropertyHandle(PropertyHandle* handle, PropertyInfo value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    internal static unsafe PropertyInfo GetPropertyFromHandle(PropertyHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (PropertyInfo)gcHandle.Target;
    }

    /// <summary>
    /// Counts the entries of the method list that CreateDotNetMethod indexes, so valid indexes run
    /// from 0 to the count minus 1.
    /// </summary>
    internal static unsafe int GetMethodCount(CDotNetType* dotNetType)
    {
        return GetDotNetMethods(dotNetType).Length;
    }

    /// <summary>
    /// Allocates 56 bytes and builds a method wrapper for the nIndex-th method of the type. If the
    /// allocation returns null, null is returned without constructing. If the index lookup or
    /// ConstructDotNetMethod throws, bConstructed stays false and the finally block frees the raw
    /// block.
    /// </summary>
    internal static unsafe IDotNetMethod* CreateDotNetMethod(CDotNetType* dotNetType, int nIndex)
    {
        var pclInfo = GetDotNetMethods(dotNetType);
        var pclCDotNetMethod = (CDotNetMethod*)@new(56ul);
        var bConstructed = false;
        try
        {
            var pclResult = (CDotNetMethod*)null;
            if (pclCDotNetMethod != null)
            {
                pclResult = ConstructDotNetMethod(pclCDotNetMethod, pclInfo[nIndex]);
            }
            bConstructed = true;
            return (IDotNetMethod*)pclResult;
        }
        finally
        {
            if (!bConstructed)
            {
                delete(pclCDotNetMethod);
            }
        }
    }

    /// <summary>
    /// Collects the types of the nNbParamPile stack values first, so FindDotNetMethod can pick the
    /// overload that matches both the name and the argument types.
    /// </summary>
    internal static unsafe MethodInfo ResolveMethodFromStack(CDotNetType* dotNetType, char* pszNomMethode, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        var array = GetStackTypes(dotNetType, pclPile, nNbParamPile, pstOperation);
        return FindDotNetMethod(dotNetType, pszNomMethode, array, nNbParamPile, pstOperation);
    }

    /// <summary>
    /// Converts the stack values to the constructor's parameter types. With arguments on the stack,
    /// a null conversion result means they could not be converted, and null is returned. With none,
    /// Invoke receives the array as is.
    /// </summary>
    internal static unsafe object InvokeConstructor(CDotNetType* dotNetType, ConstructorInfo pclConstructorInfo, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        var array = ConvertStackValues(pclPile, nNbParamPile, pclConstructorInfo.GetParameters(), pstOperation);
        if (nNbParamPile > 0 && array == null)
        {
            return null;
        }
        return pclConstructorInfo.Invoke(array);
    }

    /// <summary>
    /// Picks a constructor matching the stack values and returns null when none fits; otherwise it
    /// invokes that constructor.
    /// </summary>
    internal static unsafe object InvokeDefaultConstructor(CDotNetType* dotNetType, CSLevel* pclPile, int nNbParamPile, STOperationDotNet* pstOperation)
    {
        var constructorInfo = FindDotNetConstructor(dotNetType, pclPile, nNbParamPile, pstOperation);
        if (constructorInfo == null)
        {
            return null;
        }
        return InvokeConstructor(dotNetType, constructorInfo, pclPile, nNbParamPile, pstOperation);
    }

    /// <summary>
    /// A null instance is passed, so the member is read on the type itself rather than on an
    /// object; SetTypeMember writes the same way.
    /// </summary>
    internal static unsafe int GetTypeMember(CDotNetType* dotNetType, char* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        return ReadDotNetMember(dotNetType, null, pszNom, pclPile, nDimension, pnTabDimension, pstOperation);
    }

    internal static unsafe int SetTypeMember(CDotNetType* dotNetType, char* pszNom, CSLevel* pclPile, int nDimension, int* pnTabDimension, STOperationDotNet* pstOperation)
    {
        return WriteDotNetMember(dotNetType, null, pszNom, pclPile, nDimension, pnTabDimension, pstOperation);
    }

    [DebuggerStepThrough]
    internal static unsafe TypeHandle* AllocTypeHandle(TypeHandle* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = pointer.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe TypeHandle* SetTypeHandle(TypeHandle* handle, Type value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    internal static unsafe Type ReadTypeFromHandle(TypeHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (Type)gcHandle.Target;
    }

    /// <summary>
    /// Unlike the other Alloc functions, this one creates the GCHandle already pointing at the
    /// array.
    /// </summary>
    internal static unsafe MethodArrayHandle* AllocMethodArrayHandle(MethodArrayHandle* handle, MethodInfo[] value)
    {
        var pointer = (IntPtr)GCHandle.Alloc(value);
        *(long*)handle = pointer.ToInt64();
        return handle;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeMethodArrayHandle(MethodArrayHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    [DebuggerStepThrough]
    internal static unsafe MethodArrayHandle* SetMethodArrayHandle(MethodArrayHandle* handle, MethodInfo[] value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    internal static unsafe MethodInfo[] GetMethodArrayFromHandle(MethodArrayHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (MethodInfo[])gcHandle.Target;
    }

    /// <summary>
    /// Reads a ConstructorInfo using the same eight-byte GCHandle slot layout as the other handle
    /// readers.
    /// </summary>
    internal static unsafe ConstructorInfo ReadConstructorFromHandle(ConstructorHandle* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (ConstructorInfo)gcHandle.Target;
    }
}
