/*
 * Drives the module's start-up and shutdown. Main sets up a LanguageSupport and hands off to
 * WinMainCRTStartup. InitializeModuleCore runs the domain-level and process-level steps while
 * marking progressStartup, and ExecDynamicUninitialization undoes the domain data while marking
 * progressShutdown. Functions registered for exit sit in native exit lists, one for the process
 * and one for the application domain, which RunExitList drains and frees. One GCHandle slot stores
 * a managed object under a native address until ExitThreadCallback frees it.
 */
using b;
using System;
using System.Runtime.InteropServices;
using System.Threading;

using i32 = System.Int32;
using u32 = System.UInt32;
using u64 = System.UInt64;

internal enum Progress
{
    NotStarted,
    Started,
    Finished
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

internal class ThisModule
{
}

internal class ModuleLoadException : Exception
{
    public ModuleLoadException(string message) : base(message) { }

    public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
}

internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    public Exception NestedException { get; }

    public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
        : base(message, innerException)
    {
        NestedException = nestedException;
    }
}

internal partial class Module1
{
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    internal static u32 __scrt_native_dllmain_reason = u32.MaxValue;
    internal static bool perProcessInitialized;
    internal static bool nativeInitialized;
    internal static bool nativeStartupOwned;
    internal static bool moduleInitialized;
    internal static i32 moduleReferenceCount;
    /// <summary>
    /// Both bounds of the process exit list are stored encoded and decoded by RunExitList before
    /// use. The end bound points one past the last slot, since the loop decrements it before
    /// reading.
    /// </summary>
    internal unsafe static delegate*<void>* __onexitbegin;
    internal unsafe static delegate*<void>* __onexitend;
    internal static u64 __exit_list_size;

    // The module has a process exit list and an exit list for its application domain.
    internal static bool HasPerProcessData() => true;

    internal static bool HasNativeData() => true;

    internal unsafe static void InitializeModuleCore(LanguageSupport* LanguageSupportAddress)
    {
        progressStartup = Progress.Started;
        // Domain set-up runs only when NeedsDomainInitialization asks for it. Inside it, the
        // default-domain step runs only in the default AppDomain, while the startup state and
        // flags are set in every domain that initialises.
        if (NeedsDomainInitialization())
        {
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                InitializeDefaultAppDomain(LanguageSupportAddress);
            }
            __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
            nativeInitialized = true;
            _initatexit_app_domain();
            perProcessInitialized = true;
        }
        // exitRegistered keeps RegisterProcessUnloadEvent to a single call across repeated
        // initialisations of the module.
        if (exitRegistered == 0)
        {
            RegisterProcessUnloadEvent(LanguageSupportAddress);
            exitRegistered = 1;
        }
        moduleInitialized = true;
        progressStartup = Progress.Finished;
    }

    internal static void InitializeDefaultDomainData()
    {
        _initatexit_m();
    }

    internal unsafe static void ExecDynamicUninitialization()
    {
        progressShutdown = Progress.Started;
        // Passes a null cookie, so uninitialisation does not depend on any caller state.
        UninitializeModuleDomainData(null);
        moduleInitialized = false;
        progressShutdown = Progress.Finished;
    }

    // Runs an exit list's functions in reverse order of registration, then frees the list.
    internal unsafe static void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end, ref u64 size)
    {
        if (size == 0)
        {
            return;
        }
        delegate*<void>* first = (delegate*<void>*)DecodePointer(begin);
        delegate*<void>* last = (delegate*<void>*)DecodePointer(end);
        // Walks from the last slot down to the first. For example, slots [A, B, null, C] run C,
        // skip the null, then B, then A. Each slot is nulled before its call, so a function that
        // re-enters the list is not run twice.
        while (--last >= first)
        {
            if (*last != null)
            {
                delegate*<void> function = *last;
                *last = null;
                function();
            }
        }
        // Frees the decoded start of the block, so the list must have been allocated with
        // Marshal.AllocHGlobal.
        Marshal.FreeHGlobal((IntPtr)first);
        // With both bounds reset to encoded null and size zero, a later call returns at the size
        // check.
        begin = end = (delegate*<void>*)EncodePointer(null);
        size = 0;
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(ref __onexitbegin, ref __onexitend, ref __exit_list_size);
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    internal unsafe static void SetIntPtrEncodedValue(object value)
    {
        // The handle keeps value reachable until ExitThreadCallback frees it; only the handle's
        // address is stored.
        gcHandleAddress = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));
    }

    internal unsafe static object GetCurrentEncodedValue()
    {
        // No stored handle gives null.
        return gcHandleAddress == null ? null : GCHandle.FromIntPtr((IntPtr)gcHandleAddress).Target;
    }

    internal unsafe static void ExitThreadCallback()
    {
        if (gcHandleAddress != null)
        {
            GCHandle.FromIntPtr((IntPtr)gcHandleAddress).Free();
            gcHandleAddress = null;
        }
    }

    internal unsafe static int Main()
    {
        LanguageSupport languageSupport;
        InitializeLanguageSupport(AllocateLanguageSupport(&languageSupport));
        // languageSupport lives on Main's stack, so it is released before WinMainCRTStartup runs.
        ReleaseLanguageSupport(&languageSupport);
        // The start-up routine's result becomes the process exit code.
        return (int)WinMainCRTStartup();
    }
}
