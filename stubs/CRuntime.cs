// Stand-in for the MSVC C runtime's native parts of the mixed-mode module: process entry, security cookie,
// operator new/delete, array allocation and the fiber id.
using System;
using System.Linq;
using System.Runtime.InteropServices;

using u32 = System.UInt32;
using u64 = System.UInt64;
using i8 = System.SByte;

internal partial class Module1
{
    internal static u64 __security_cookie;

    internal static partial u32 WinMainCRTStartup()
    {
        __security_init_cookie();
        string commandLine = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        IntPtr lpszCmdParam = Marshal.StringToHGlobalAnsi(commandLine);
        u32 result;
        unsafe
        {
            // Here the instance handle is null, where the C runtime passes the module base; the
            // show command is fixed, not read from startup info.
            result = (u32)WinMain(null, null, (i8*)lpszCmdParam, 10);
        }
        Marshal.FreeHGlobal(lpszCmdParam);
        return result;
    }

    internal static partial void __security_init_cookie()
    {
        if (__security_cookie == 0)
            __security_cookie = (u64)Random.Shared.NextInt64(1, long.MaxValue);
    }

    internal unsafe static partial void* @new(u64 p0) => NativeMemory.Alloc((nuint)Math.Max(p0, 1));

    internal unsafe static partial void delete(void* p0, u64 p1) => NativeMemory.Free(p0);

    internal unsafe static partial void* AllocateArray(u64 p0) => NativeMemory.AllocZeroed((nuint)Math.Max(p0, 1));

    internal unsafe static partial void FreeArray(void* p0, u64 p1) => NativeMemory.Free(p0);

    internal unsafe static partial void* _getFiberPtrId() => (void*)(IntPtr)Environment.CurrentManagedThreadId;
}
