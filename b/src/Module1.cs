/*
 * Hosts .NET objects for a native caller. C-style entry points create instances of classes found
 * in loaded assemblies and keep them in the shared list PLCLRInstanceData.instances, where the
 * caller refers to each one by a 1-based integer handle. Through that handle the caller reads or
 * writes properties, calls methods and attaches WPF windows to native owners, with values passed
 * through PLDLLParam blocks via SetParam and GetParam. A license object built by PLCLR_Init from
 * embedded assemblies answers the user-key queries. The remaining members support mixed-mode
 * module startup and shutdown: a GCHandle stored in a native buffer carries the current error
 * message, a reference count picks which unload runs dynamic uninitialization, and at-exit tables
 * are allocated with encoded pointers.
 */
using b;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using i32 = System.Int32;
using i64 = System.Int64;
using u32 = System.UInt32;
using u64 = System.UInt64;
using i8 = System.SByte;
using u8 = System.Byte;

internal partial class Module1
{
    /// <summary>
    /// Every static below carries FixedAddressValueType, so the runtime keeps each one at a fixed
    /// address that native code can hold a pointer to. unloadGuard is 0 until the first
    /// ProcessUnloadHandler call that passes the exitRegistered check swaps it to 1 with
    /// Interlocked.Exchange; later calls see 1 and skip the teardown.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadGuard;

    [FixedAddressValueType]
    internal static Progress progressCurrent;

    [FixedAddressValueType]
    internal static Progress progressPending;

    /// <summary>
    /// While this is 0, ProcessUnloadHandler does nothing, even if the unload event fires.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitRegistered;

    [FixedAddressValueType]
    internal static bool unloadRequested;

    [FixedAddressValueType]
    internal static Progress progressStartup;

    [FixedAddressValueType]
    internal static Progress progressShutdown;

    /// <summary>
    /// Marks the current end of the per-domain at-exit table that _initatexit_app_domain allocates;
    /// it starts equal to the begin pointer, which means the table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// GetEncodedValue turns this into a GCHandle when it is non-null, and SetEncodedValue clears
    /// it before storing a new value.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* gcHandleAddress;

    /// <summary>
    /// Nesting counter. InitializeTlsValue resets it to 0 when no encoded value exists yet and then
    /// increments it. DecrementTlsInitValue calls ExitThreadCallback when the counter falls back to
    /// 0.
    /// </summary>
    [FixedAddressValueType]
    internal static i32 nativeDepth;

    /// <summary>
    /// Capacity of the per-domain at-exit table, in entries. The table is 256 bytes, which holds 32
    /// eight-byte function pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static u64 __exit_list_size_app_domain;

    /// <summary>
    /// Start of the per-domain at-exit table. It holds the pointer as returned by EncodePointer, so
    /// it must go through DecodePointer before it can be dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Windows pointer encoding, used here so the at-exit table pointers are not kept in raw form.
    /// A pointer must be decoded with DecodePointer before use.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// The partial declarations that follow have their bodies elsewhere in this partial class. The
    /// DllImport declarations bind directly to exports of system and C runtime DLLs.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [STAThread]
    internal static partial u32 WinMainCRTStartup();

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void* AllocateArray(u64 p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 PLWinMain(HINSTANCE__* p0, i8* p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void delete(void* p0, u64 p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__std_exception_copy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial LabelUser* CopyLabelUser(LabelUser* p0, LabelUser* p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void DestroyLabelUser(LabelUser* p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void* @new(u64 p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void FreeArray(void* p0, u64 p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__std_exception_destroy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void __std_exception_destroy(__std_exception_data* p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i8* FILE_StripTrailingName(i8* p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 PL_UpdateTDRowsUsed(PLDLLParam* p0);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 IsWindowVisible(HWND__* p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void PLDLL_ACQUIMutex();

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 PLAllocateTable(PLDLLParam* p0, i32 p1, i32 p2);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxQueryExceptionSize", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static i32 __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 FILE_IsAbsolutePath(i8* p0);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i8* ut_strdup(i8* p0);

    [DllImport("KERNEL32.dll", EntryPoint = "LoadResource", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void UserMessage(i8* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxDetectRethrow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 __CxxDetectRethrow(void* p0);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void __CxxUnregisterExceptionObject(void* p0, i32 p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxExceptionFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 __CxxExceptionFilter(void* p0, void* p1, i32 p2, void* p3);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", EntryPoint = "LockResource", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static void* LockResource(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", EntryPoint = "SetWindowLongA", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static i32 SetWindowLongA(HWND__* p0, i32 p1, i32 p2);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void PLDLL_RELUIMutex();

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 AllocateParamArray(PLDLLParam* p0, i32 p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 AllocateParamList(PLDLLParam* p0, i32 p1);

    [DllImport("ucrtbase.dll", EntryPoint = "strncpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i8* strncpy(i8* p0, i8* p1, u64 p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", EntryPoint = "GetWindowLongA", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static i32 GetWindowLongA(HWND__* p0, i32 p1);

    [DllImport("KERNEL32.dll", EntryPoint = "GetModuleHandleExA", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 GetModuleHandleExA(u32 p0, i8* p1, HINSTANCE__** p2);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void warn(i8* p0);

    [DllImport("KERNEL32.dll", EntryPoint = "FreeResource", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 FreeResource(void* p0);

    [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 MoveWindow(HWND__* p0, i32 p1, i32 p2, i32 p3, i32 p4, i32 p5);

    [DllImport("KERNEL32.dll", EntryPoint = "FindResourceA", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static HRSRC__* FindResourceA(HINSTANCE__* p0, i8* p1, i8* p2);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void* PL_GetProc(i32 p0);

    [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static HWND__* SetParent(HWND__* p0, HWND__* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ole32.dll", EntryPoint = "CoTaskMemFree", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static void CoTaskMemFree(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("user32.dll", EntryPoint = "GetClientRect", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static i32 GetClientRect(HWND__* p0, tagRECT* p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i32 PLAllocateLabels(PLDLLParam* p0, i32 p1);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial i8* FILE_AddNameToPath(i8* p0, i8* p1);

    [DllImport("vcruntime140.dll", EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static i32 __CxxRegisterExceptionObject(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", EntryPoint = "SizeofResource", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static u32 SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", EntryPoint = "GetModuleFileNameA", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static u32 GetModuleFileNameA(HINSTANCE__* p0, i8* p1, u32 p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("vcruntime140.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe extern static i32 __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("ucrtbase.dll", EntryPoint = "terminate", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void terminate();

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static partial void* _getFiberPtrId();

    [DllImport("ucrtbase.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _cexit();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal extern static void Sleep(u32 p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("ucrtbase.dll", EntryPoint = "abort", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal extern static void abort();

    [SuppressUnmanagedCodeSecurity]
    internal static partial void __security_init_cookie();

    /// <summary>
    /// Ignores hPrevInstance and nCmdShow. PLWinMain receives only the instance handle and the raw
    /// command line, and its return value becomes the process result.
    /// </summary>
    [STAThread]
    internal unsafe static i32 WinMain(HINSTANCE__* hInstance, HINSTANCE__* hPrevInstance, i8* lpszCmdParam, i32 nCmdShow)
    {
        return PLWinMain(hInstance, lpszCmdParam);
    }

    internal unsafe static i8* ToNativeString(string str)
    {
        // The ANSI copy lives in the HGlobal heap and is only a temporary. ut_strdup makes the
        // copy that is returned, so the caller frees the result with whatever matches ut_strdup,
        // not Marshal.FreeHGlobal.
        void* pStr = (void*)Marshal.StringToHGlobalAnsi(str);
        i8* result = ut_strdup((i8*)pStr);
        // Freeing the temporary must come after ut_strdup has copied it.
        Marshal.FreeHGlobal((IntPtr)pStr);
        return result;
    }

    internal unsafe static void ShowUserMessage(string error)
    {
        // The message is marshalled to ANSI before the mutex is taken, so no allocation happens
        // while the lock is held.
        void* pError = (void*)Marshal.StringToHGlobalAnsi(error);
        // UserMessage runs only inside the PLDLL_ACQUIMutex / PLDLL_RELUIMutex pair, which
        // serializes it with other code that uses the same lock.
        PLDLL_ACQUIMutex();
        UserMessage((i8*)pError);
        PLDLL_RELUIMutex();
        Marshal.FreeHGlobal((IntPtr)pError);
    }

    internal unsafe static string ToManagedString(i8* s)
    {
        // Reads bytes up to the first zero byte, so a pointer without a terminating zero reads
        // past the intended buffer.
        return new string(s);
    }

    internal static string DescribeAssembly(Assembly assembly)
    {
        // An assembly loaded from a byte array has an empty Location, so no file version can be
        // read. Only the assembly name and version are returned in that case.
        if (assembly.Location == "")
        {
            return assembly.GetName().ToString() + assembly.GetName().Version.ToString();
        }
        else
        {
            // For a file-backed assembly, the result has the form "path: fileversion
            // assemblyversion".
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            return assembly.Location + ": " + fileVersionInfo.FileVersion + " " + assembly.GetName().Version.ToString();
        }
    }

    internal unsafe static i32 SetWindowOwner(object instance, HWND__* owner)
    {
        // The cast throws InvalidCastException when the instance is not a WPF Window.
        Window window = (Window)instance;
        if (window.IsVisible)
        {
            // The window is hidden before its owner changes. EnsureHandle then creates the native
            // window without showing it.
            window.Hide();
        }

        WindowInteropHelper helper = new(window);
        helper.EnsureHandle();

        // Window Owner not set by owner window if WS_CHILD.
        HWND__* handle = (HWND__*)(void*)helper.Handle;
        // -16 is the GWL_STYLE index. The window style is read through the ANSI API as a signed
        // int and reinterpreted as unsigned, so the high bits test correctly.
        u32 style = (u32)GetWindowLongA(handle, -16);
        if ((style & 1073741824u) != 0u)
        {
            // Clears only the WS_CHILD bit and leaves every other style bit as it was.
            SetWindowLongA(handle, -16, (i32)style & ~1073741824);
        }

        helper.Owner = (IntPtr)owner;
        // Every path through this method returns 0. PLCLR_SetOwner treats any nonzero value as
        // failure code 3.
        return 0;
    }

    /// <summary>
    /// Builds the lookup table that pairs a leading int and a .NET type with a type code. Codes 0
    /// through 25 each appear once, but a type alone is not unique: DateTime, DateTimeOffset,
    /// double[], int[], bool[] and string[] each appear with more than one leading value. A lookup
    /// therefore has to match both the leading value and the type. For example, (0, DateTime) gives
    /// code 7 and (2, DateTime) gives code 9.
    /// </summary>
    internal static List<ParamTypeMap> BuildParamTypeMap()
    {
        List<ParamTypeMap> map = new();
        map.Add(new ParamTypeMap(0, typeof(double), 0));
        map.Add(new ParamTypeMap(0, typeof(uint), 1));
        map.Add(new ParamTypeMap(0, typeof(int), 3));
        map.Add(new ParamTypeMap(0, typeof(long), 2));
        map.Add(new ParamTypeMap(0, typeof(bool), 4));

        map.Add(new ParamTypeMap(2, typeof(string), 5));
        map.Add(new ParamTypeMap(0, typeof(Color), 6));
        map.Add(new ParamTypeMap(0, typeof(DateTime), 7));
        map.Add(new ParamTypeMap(0, typeof(DateTimeOffset), 8));
        map.Add(new ParamTypeMap(2, typeof(DateTime), 9));
        map.Add(new ParamTypeMap(2, typeof(DateTimeOffset), 10));

        map.Add(new ParamTypeMap(4, typeof(double[]), 11));
        map.Add(new ParamTypeMap(4, typeof(uint[]), 12));
        map.Add(new ParamTypeMap(4, typeof(int[]), 13));
        map.Add(new ParamTypeMap(4, typeof(bool[]), 14));
        map.Add(new ParamTypeMap(1, typeof(double[]), 15));
        map.Add(new ParamTypeMap(1, typeof(int[]), 16));
        // The list order is not the code order here: long[] has code 18 and is listed before
        // bool[] with code 17. Code does not follow position in the list.
        map.Add(new ParamTypeMap(1, typeof(long[]), 18));
        map.Add(new ParamTypeMap(1, typeof(bool[]), 17));
        map.Add(new ParamTypeMap(5, typeof(string[]), 21));

        map.Add(new ParamTypeMap(4, typeof(double[][]), 19));

        map.Add(new ParamTypeMap(4, typeof(IntPtr), 20));

        map.Add(new ParamTypeMap(3, typeof(Dictionary<string, int>), 22));
        map.Add(new ParamTypeMap(3, typeof(Dictionary<int, string>), 23));
        map.Add(new ParamTypeMap(3, typeof(string[]), 24));

        // The open generic List<> is stored, not a closed type such as List<int>. Any match
        // against it has to compare generic type definitions.
        map.Add(new ParamTypeMap(4, typeof(List<>), 25));

        return map;
    }

    /// <summary>
    /// Usable as an AppDomain.AssemblyResolve handler. It returns an already loaded assembly whose
    /// full name equals the requested name exactly. Returning null lets the runtime's load fail.
    /// </summary>
    internal static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++)
        {
            Assembly assembly = assemblies[i];
            if (assembly.FullName == args.Name)
                return assembly;
        }
        return null;
    }

    /// <summary>
    /// Returns 1 only when the type has a public InitPLEngine method but no engine exists yet. When
    /// the method is absent, or it ran with PLCLRInstanceData.plengine as its single argument, the
    /// result is 0. GetMethod looks up by name alone, so overloads of InitPLEngine raise
    /// AmbiguousMatchException.
    /// </summary>
    internal unsafe static i32 InitializeInstance(object instance)
    {
        int result;
        Type type = instance.GetType();
        MethodInfo method = type.GetMethod("InitPLEngine");
        if (method != null)
        {
            if (PLCLRInstanceData.plengine != null)
            {
                method.Invoke(instance, new object[] { PLCLRInstanceData.plengine });
                result = 0;
                return result;
            }
            result = 1;
            return result;
        }
        result = 0;
        return result;
    }

    /// <summary>
    /// Return values: a positive 1-based handle on success, -1 when the assembly is not found, -2
    /// when the class is not found, -6 when InitializeInstance fails, and -9 for any exception,
    /// which is first passed to ReportException.
    /// </summary>
    internal unsafe static i32 PLCLR_New(i8* dll_name, i8* class_name)
    {
        int result;
        i32 slot;
        Assembly assembly;
        Type type;

        type = null;
        try
        {
            object instance;
            result = -8;

            // The shared engine is created on first use, before any instance can need it in
            // InitializeInstance.
            if (PLCLRInstanceData.plengine == null)
            {
                PLCLRInstanceData.SetUpPLEngine();
            }

            slot = -1;
            assembly = SearchAssemblies(dll_name, false);

            if (assembly != null)
            {
                type = assembly.GetType(ToManagedString(class_name));
                if (type != null)
                {
                    // Only a public parameterless constructor is looked up.
                    ConstructorInfo constructor = type.GetConstructor(System.Type.EmptyTypes);
                    instance = constructor.Invoke(new object[]{});
                    if (InitializeInstance(instance) == 0)
                    {
                        // The first null slot, left behind by PLCLR_Delete, is reused before the
                        // list grows. For example, with instances [a, null, c] the new object goes
                        // into index 1 and the handle returned is 2. With [a, b] it is appended at
                        // index 2 and the handle is 3.
                        int count = PLCLRInstanceData.instances.Count;
                        slot = 0;
                        while (slot < count && PLCLRInstanceData.instances[slot] != null)
                        {
                            slot++;
                        }
                        if (slot != count)
                        {
                            PLCLRInstanceData.instances[slot] = instance;
                        }
                        else
                        {
                            PLCLRInstanceData.instances.Add(instance);
                        }
                        // Handles are index + 1, so 0 is never a valid handle and every negative
                        // value stays free for error codes.
                        result = slot + 1;
                    }
                    else
                    {
                        result = -6;
                    }
                }
                else
                {
                    result = -2;
                }
            }
            else
            {
                result = -1;
            }
            return result;
        }
        catch (Exception ex)
        {
            ReportException(ex);
        }
        return -9;
    }

    internal static void PLCLR_Delete(i32 w)
    {
        // Converts the 1-based handle to a list index. An out-of-range or already cleared handle
        // is ignored without error.
        w--;
        if (PLCLRInstanceData.instances != null && w >= 0 && w < PLCLRInstanceData.instances.Count)
        {
            if (PLCLRInstanceData.instances[w] != null)
            {
                // The slot is set to null rather than removed, so indexes and handles of the other
                // instances stay valid, and PLCLR_New can reuse the slot.
                PLCLRInstanceData.instances[w] = null;
            }
        }
    }

    /// <summary>
    /// Return values: 5 for an invalid or deleted handle, 3 when the chosen owner-setting helper
    /// reports failure, and 0 otherwise. A nonzero use_as_child selects SetChildOwner; 0 selects
    /// SetWindowOwner.
    /// </summary>
    internal unsafe static i32 PLCLR_SetOwner(i32 w, HWND__* hwnd, i32 use_as_child)
    {
        int result;
        w--;
        if (PLCLRInstanceData.instances != null && w >= 0 && w < PLCLRInstanceData.instances.Count && PLCLRInstanceData.instances[w] != null)
        {
            object instance = PLCLRInstanceData.instances[w];
            if (use_as_child != 0)
            {
                if (SetChildOwner(instance, hwnd) != 0)
                {
                    result = 3;
                    return result;
                }
            }
            else
            {
                if (SetWindowOwner(instance, hwnd) != 0)
                {
                    result = 3;
                    return result;
                }
            }
            result = 0;
        }
        else
        {
            result = 5;
        }
        return result;
    }

    /// <summary>
    /// Invokes a public method by name. Null is returned when the method does not exist, when it
    /// returns null, or when it throws, in which case ReportException is called first. The caller
    /// cannot tell these cases apart.
    /// </summary>
    internal static object ExecMethod(object instance, string method_name, object[] @params)
    {
        object result = null;
        try
        {
            Type type = instance.GetType();
            MethodInfo method = type.GetMethod(method_name);
            if (method != null)
            {
                result = method.Invoke(instance, @params);
            }
        }
        catch (Exception ex)
        {
            ReportException(ex);
        }
        return result;
    }

    /// <summary>
    /// Same pattern as ExecMethod, but for a public property read through its getter. A missing
    /// property, a null value and an exception all give null.
    /// </summary>
    internal static object GetObjectProperty(object instance, string property_name)
    {
        object result = null;
        try
        {
            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(property_name);
            if (property != null)
            {
                result = property.GetValue(instance, null);
            }
        }
        catch (Exception ex)
        {
            ReportException(ex);
        }
        return result;
    }

    /// <summary>
    /// Return values: 0 on success, 4 when the property is not found, 7 when SetParam cannot store
    /// the value, 9 on an exception, and 5 for an invalid handle. The value is written into plparam
    /// under the property's own name and declared type, not its runtime type.
    /// </summary>
    internal unsafe static i32 PLCLR_GetProperty(i32 w, i8* property_name, PLDLLParam* plparam)
    {
        int result;

        PropertyInfo? property = null;
        object? value = null;
        result = 5;
        w--;

        if (PLCLRInstanceData.instances != null && w >= 0 && w < PLCLRInstanceData.instances.Count && PLCLRInstanceData.instances[w] != null)
        {
            object instance = PLCLRInstanceData.instances[w];
            try
            {
                Type type = instance.GetType();
                property = type.GetProperty(ToManagedString(property_name));
                if (property != null)
                {
                    value = property.GetValue(instance, null);
                    if (SetParam(plparam, property.Name, property.PropertyType, 0, value, 1) == 0)
                    {
                        result = 0;
                    }
                    else
                    {
                        result = 7;
                    }
                }
                else
                {
                    result = 4;
                }
                return result;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                result = 9;
                return result;
            }
        }
        result = 5;
        return result;
    }

    /// <summary>
    /// Return values follow PLCLR_GetProperty. GetParam converts plparam to the property's declared
    /// type, and a null result is reported as 7. Because of that, this method can never set a
    /// property to null.
    /// </summary>
    internal unsafe static i32 PLCLR_SetProperty(i32 w, i8* property_name, PLDLLParam* plparam)
    {
        int result;

        PropertyInfo? ppty = null;
        object? value = null;
        result = 5;
        w--;

        if (PLCLRInstanceData.instances != null && w >= 0 && w < PLCLRInstanceData.instances.Count && PLCLRInstanceData.instances[w] != null) {
            object instance = PLCLRInstanceData.instances[w];
            try
            {
                Type type = instance.GetType();
                ppty = type.GetProperty(ToManagedString(property_name));
                if (ppty != null)
                {
                    value = GetParam(ppty.Name, ppty.PropertyType, 0, plparam);
                    if (value != null)
                    {
                        ppty.SetValue(instance, value, null);
                        result = 0;
                    }
                    else
                    {
                        result = 7;
                    }
                }
                else
                {
                    result = 4;
                }
                return result;
            } 
            catch (Exception ex)
            {
                ReportException(ex);
                result = 9;
                return result;
            }
        }
        result = 5;
        return result;
    }

    /// <summary>
    /// Return values: 0 on success, 3 when the method is not found, 7 when arguments cannot be
    /// built or the return value cannot be stored, 9 on an exception, and 5 for an invalid handle.
    /// The method is found by name only.
    /// </summary>
    internal unsafe static i32 PLCLR_CallMethod(i32 w, i8* method_name, PLRoutineInfo* routine, PLDLLParam* presult)
    {
        int result;
        MethodInfo? method = null;
        object[]? args = null;
        object? value = null;
        ParameterInfo[]? parameters = null;
        result = 5;
        w--;

        if (PLCLRInstanceData.instances != null && w >= 0 && w < PLCLRInstanceData.instances.Count && PLCLRInstanceData.instances[w] != null) {
            object instance = PLCLRInstanceData.instances[w];
            try
            {
                method = instance.GetType().GetMethod(ToManagedString(method_name));
                if (method != null)
                {
                    parameters = method.GetParameters();
                    // AssignIoArrayParams builds the argument array from routine, following the
                    // method's ParameterInfo list. When it returns null, ClearParams(routine) runs
                    // before returning 7.
                    args = AssignIoArrayParams(parameters, routine, 0);
                    if (args == null)
                    {
                        ClearParams(routine);
                        result = 7;
                        return result;
                    }

                    value = method.Invoke(instance, args);
                    result = 0;
                    // A null return value, or a null presult, skips SetParam and counts as
                    // success. ConvertReturnParams then copies arguments, which may be ref/out
                    // values changed by the call, back into routine. If SetParam fails, that
                    // copy-back does not happen.
                    if (value != null && presult != null && SetParam(presult, "Return", method.ReturnType, 0, value, 1) != 0)
                    {
                        result = 7;
                    } else {
                        ConvertReturnParams(parameters, args, routine, 0);
                    } 
                }
                else
                {
                    result = 3;
                }
                return result;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                result = 9;
                return result;
            }
        }
        result = 5;
        return result;
    }

    /// <summary>
    /// Return values: 11 when any of the three embedded assemblies fails to load, 2 when the
    /// license class is missing from the last one, and 0 once the license object is created. The
    /// loads run in the order 34, 32, 33, and the first failure stops the sequence.
    /// </summary>
    internal static int PLCLR_Init()
    {
        if (PLCLRInstanceData.instances == null)
        {
            PLCLRInstanceData.Init();
        }

        Assembly assembly;
        Type type;

        assembly = LoadEmbeddedAssembly(34);

        if (assembly == null)
        {
           return 11;
        }

        assembly = LoadEmbeddedAssembly(32);
        if (assembly == null)
        {
            return 11;
        }

        assembly = LoadEmbeddedAssembly(33);
        if (assembly == null)
        {
            return 11;
        }

        // The license class is looked up only in the assembly from the third load, and its public
        // parameterless constructor creates PLCLRInstanceData.pllicense. The user-key functions
        // below depend on that object.
        type = assembly.GetType(PLCLRInstanceData.PLLicenseClass);
        if (type != null)
        {
            ConstructorInfo constructorInfo = type.GetConstructor(System.Type.EmptyTypes);
            PLCLRInstanceData.pllicense = constructorInfo.Invoke(new object[0]);
            return 0;
        }
        return 2;
    }

    /// <summary>
    /// All three native strings are converted even when a method uses only some of them. A nonzero
    /// from_file calls LoadLicenseFile, otherwise LoadLicenseText is called. A true result maps to
    /// 0 and anything else to 1.
    /// </summary>
    internal unsafe static i32 PLCLR_UserKeyLoad(i8* path, i8* pass, i8* pkey, i32 from_file)
    {
        object[] parameters;
        bool validFile;

        string finalpath = new(path);
        string finalpass = new(pass);
        string finalpkey = new(pkey);

        parameters = new object[] { finalpath, finalpass, finalpkey };
        if (from_file != 0)
        {
            validFile = (bool)ExecMethod(PLCLRInstanceData.pllicense, "LoadLicenseFile", parameters);
        }
        else
        {
            validFile = (bool)ExecMethod(PLCLRInstanceData.pllicense, "LoadLicenseText", parameters);
        }

        return validFile ? 0 : 1;
    }

    /// <summary>
    /// Return values: 4 when GetUserKeyContent finds nothing, 7 when SetParam cannot store the
    /// content, and 0 otherwise. The content's runtime type, not a declared type, chooses the
    /// SetParam conversion.
    /// </summary>
    internal unsafe static i32 PLCLR_UserKeyLookup(i8* name, PLDLLParam* plparam)
    {
        object content;
        int result;

        content = GetUserKeyContent(name);

        if (content != null)
        {
            string finalname = new(name);
            if (SetParam(plparam, finalname, content.GetType(), 0, content, 1) == 0)
            {
                result = 0;
            }
            else
            {
                result = 7;
            }
        }
        else
        {
            result = 4;
        }
        return result;
    }

    /// <summary>
    /// Returns 1 only when the license object's Valid property reads back as true. A missing
    /// property, a null value or an exception, which GetObjectProperty reports, all give 0.
    /// </summary>
    internal static i32 PLCLR_UserKeyValid()
    {
        bool validLicense = false;
        object result = GetObjectProperty(PLCLRInstanceData.pllicense, "Valid");
        if (result != null)
        {
            validLicense = (bool)result;
        }
        return validLicense ? 1 : 0;
    }

    /// <summary>
    /// Always throws. The exception wraps both the exception that broke module loading and the one
    /// raised while cleaning up after it.
    /// </summary>
    internal static void HandleNestedException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    /// <summary>
    /// Both HandleException overloads always throw ModuleLoadException and never return normally.
    /// </summary>
    internal static void HandleException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void HandleException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void AddEventHandler(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // True only for DllMain reason codes above 1. Reason codes 0 and 1 return false.
        return __scrt_native_dllmain_reason > 1u;
    }

    [SecuritySafeCritical]
    internal unsafe static i32 EmptyCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsDomainInitialization()
    {
        // Initialization is needed if per-process data exists but is not yet initialized. It is
        // also needed if native data exists, is not initialized, and native startup has not begun.
        // Native data whose startup is already under way does not trigger it.
        return (HasPerProcessData() && !perProcessInitialized)
            || (HasNativeData() && !nativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleInitialized()
    {
        return moduleInitialized;
    }

    internal static void ResetExitRegistered()
    {
        exitRegistered = 0;
    }

    internal static void ResetUnloadGuard()
    {
        unloadGuard = 0;
    }

    internal static void ResetUnloadRequested()
    {
        unloadRequested = false;
    }

    internal static void ResetProgressStartup()
    {
        progressStartup = Progress.NotStarted;
    }

    internal static void ResetProgressCurrent()
    {
        progressCurrent = Progress.NotStarted;
    }

    internal static void ResetProgressShutdown()
    {
        progressShutdown = Progress.NotStarted;
    }

    internal static void ResetProgressPending()
    {
        progressPending = Progress.NotStarted;
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* LanguageSupportAddress)
    {
        // The message is stored before the real work, so a failure inside
        // InitializeDefaultDomainData is reported with this text through the shared handle.
        SetErrorMessage((NativeBuffer8*)LanguageSupportAddress, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomainData();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void RegisterProcessUnloadEvent(LanguageSupport* LanguageSupportAddress)
    {
        // Same pattern: set the error text first, then subscribe ProcessUnloadHandler with the
        // module uninitializer.
        SetErrorMessage((NativeBuffer8*)LanguageSupportAddress, "The C++ module failed to load during registration for the unload events.\n");
        AddEventHandler(new EventHandler(ProcessUnloadHandler));
    }

    [SecurityCritical]
    internal static void RaiseModuleUnloadReferenceCountEvent()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks, then clears the initialization flags. _cexit and the reset of the
    /// native startup state happen only when this module owns native startup, so a module that did
    /// not start the CRT does not tear it down. Returns 0.
    /// </summary>
    [SecurityCritical]
    internal unsafe static i32 UninitializeModuleDomainData(void* cookie)
    {
        _exit_callback();
        perProcessInitialized = false;
        if (nativeStartupOwned)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            nativeStartupOwned = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void ProcessUnloadHandler(object sender, EventArgs e)
    {
        // Two gates. Nothing happens unless exit handling was registered, and Interlocked.Exchange
        // lets only the first caller through even if the event fires several times or on several
        // threads.
        if (exitRegistered != 0 && Interlocked.Exchange(ref unloadGuard, 1) == 0)
        {
            // Every unload decrements the reference count and raises the reference-count event.
            // Only the unload that brings the count to 0 runs dynamic uninitialization.
            bool lastReference = Interlocked.Decrement(ref moduleReferenceCount) == 0;
            RaiseModuleUnloadReferenceCountEvent();
            if (lastReference)
            {
                ExecDynamicUninitialization();
            }
        }
    }

    /// <summary>
    /// Rolls back the reference taken in InitializeLanguageSupport after a failed load. Any
    /// exception during the rollback is rethrown by HandleNestedException, paired with the original
    /// exception. A non-CLS exception is passed on as null.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void MixedEntryPointHelper(LanguageSupport* LanguageSupportAddress, Exception innerException)
    {
        try
        {
            bool lastReference = Interlocked.Decrement(ref moduleReferenceCount) == 0;
            RaiseModuleUnloadReferenceCountEvent();
            if (lastReference)
            {
                ExecDynamicUninitialization();
            }
        }
        catch (Exception ex)
        {
            HandleNestedException(innerException, ex);
        }
        catch
        {
            HandleNestedException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the handle in place and returns the same address, so the call can be chained.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* AllocateLanguageSupport(LanguageSupport* LanguageSupportAddress)
    {
        AllocateLanguageSupportHandle((NativeBuffer8*)LanguageSupportAddress);
        return LanguageSupportAddress;
    }

    [SecurityCritical]
    internal unsafe static void ReleaseLanguageSupport(LanguageSupport* LanguageSupportAddress)
    {
        ReleaseLanguageSupportHandle((NativeBuffer8*)LanguageSupportAddress);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void InitializeLanguageSupport(LanguageSupport* LanguageSupportAddress)
    {
        // Records whether the reference count was incremented, so the catch blocks undo the
        // increment only if it actually happened.
        bool referenceAdded = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((NativeBuffer8*)LanguageSupportAddress, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the flag are set inside the finally of an empty try under a
            // constrained region. That keeps them from being split by a thread abort, which would
            // leave the count and the flag out of step.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref moduleReferenceCount);
                referenceAdded = true;
            }
            // If InitializeModuleCore throws, the catch below undoes the reference and raises
            // ModuleLoadException. The message is whatever text the shared handle holds at that
            // moment.
            InitializeModuleCore(LanguageSupportAddress);
        }
        catch (Exception ex)
        {
            if (referenceAdded)
            {
                MixedEntryPointHelper(LanguageSupportAddress, ex);
            }
            HandleException(GetErrorMessage((NativeBuffer8*)LanguageSupportAddress), ex);
        }
        catch
        {
            if (referenceAdded)
            {
                MixedEntryPointHelper(LanguageSupportAddress, null);
            }
            HandleException(GetErrorMessage((NativeBuffer8*)LanguageSupportAddress), null);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static string GetErrorMessage(NativeBuffer8* handle)
    {
        // The first 8 bytes of the buffer hold a GCHandle stored as a long.
        // AllocateLanguageSupportHandle must have run first, and ReleaseLanguageSupportHandle must
        // not have run yet.
        IntPtr intPtr = new IntPtr(*(long*)handle);
        GCHandle gcHandle = (GCHandle)intPtr;
        return (string)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static NativeBuffer8* SetErrorMessage(NativeBuffer8* handle, string errorMessage)
    {
        IntPtr intPtr = new IntPtr(*(long*)handle);
        GCHandle gcHandle = (GCHandle)intPtr;
        // Replaces the handle's target in place. The handle value stored in the buffer stays the
        // same, so later GetErrorMessage calls see the new text.
        gcHandle.Target = errorMessage;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void ReleaseLanguageSupportHandle(NativeBuffer8* handle)
    {
        IntPtr intPtr = new IntPtr(*(long*)handle);
        GCHandle gcHandle = (GCHandle)intPtr;
        // After Free, the buffer is zeroed so the stale handle value is not kept in the buffer.
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static NativeBuffer8* AllocateLanguageSupportHandle(NativeBuffer8* handle)
    {
        // The handle starts with a null target. GetErrorMessage returns null until SetErrorMessage
        // stores a string.
        IntPtr value = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)value;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetEncodedValue()
    {
        // A null address returns null rather than building a GCHandle from zero.
        if (gcHandleAddress != null)
        {
            IntPtr ptr = new IntPtr(gcHandleAddress);
            return (ValueType)GCHandle.FromIntPtr(ptr);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void SetEncodedValue(object value)
    {
        gcHandleAddress = null;
        SetIntPtrEncodedValue(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static bool HasEncodedValue()
    {
        // Any non-null result from GetCurrentEncodedValue counts as present.
        if (GetCurrentEncodedValue() == null)
        {
            return false;
        }
        return true;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void InitializeTlsValue()
    {
        // On the first entry an object is stored and the depth restarts at 0. Each entry then adds
        // 1, so matched Increment/Decrement pairs return to 0.
        if (!HasEncodedValue())
        {
            SetEncodedValue(new object());
            nativeDepth = 0;
        }

        nativeDepth++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void DecrementTlsInitValue()
    {
        nativeDepth--;
        // Only the call that brings the depth to 0 runs ExitThreadCallback. Nested exits just
        // decrement. For example, two entries give depth 2, and only the second exit triggers the
        // callback.
        if (nativeDepth == 0)
        {
            ExitThreadCallback();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static bool IncrementTlsInitValue()
    {
        InitializeTlsValue();
        // Returns whether an encoded value exists after initialization. The at-exit setup
        // functions use this to decide whether to allocate.
        return HasEncodedValue();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void DecrementTlsValue()
    {
        DecrementTlsInitValue();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static i32 _initatexit_m()
    {
        // Returns 1 only when the table was set up, and 0 otherwise. The 256-byte block holds 32
        // entries of 8 bytes, so the recorded size is 32. Begin and end start equal, which means
        // the table is empty.
        i32 result = 0;
        if (IncrementTlsInitValue())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend = __onexitbegin;
            __exit_list_size = 32uL;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static i32 _initatexit_app_domain()
    {
        // Same allocation as _initatexit_m, but for the per-domain table. It returns 1 even when
        // IncrementTlsInitValue returns false and nothing is allocated.
        if (IncrementTlsInitValue())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal unsafe static ModuleHandle GetModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> GetDynamicToken(delegate*<void*> methodToken)
    {        
        // The pointer value passed in is a metadata token, not a callable address. Its low 32 bits
        // are resolved against this module's handle to a method handle, and that method's function
        // pointer is returned.
        return (delegate*<void*>)GetModuleHandle().ResolveMethodHandle((int)(long)methodToken).GetFunctionPointer().ToPointer();
    }
}
