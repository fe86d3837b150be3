/*
 * Finds .NET assemblies by DLL name, first among those already recorded and otherwise by loading
 * the file, and reports load failures to the user with the list of loaded assemblies. It also
 * embeds a WPF window in a native host window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;

using i32 = System.Int32;
using u32 = System.UInt32;
using i8 = System.SByte;

internal partial class Module1
{
    // loaded_only: look only among the assemblies already loaded, never load the DLL from disk.
    internal unsafe static Assembly SearchAssemblies(i8* dll_name, bool loaded_only)
    {
        string name = Path.GetFileNameWithoutExtension(ToManagedString(dll_name));
        // Matching uses the simple name with no folder or extension, so both Tools.dll and
        // lib\Tools.dll look for an assembly named Tools.
        Assembly result = PLCLRInstanceData.assemblies.FirstOrDefault(a => a.GetName().Name == name);
        if (result != null || loaded_only)
        {
            return result;
        }
        i8* path;
        // A relative name is resolved against the folder of the running executable, taken from
        // GetModuleFileNameA(null), not against the current directory.
        if (FILE_IsAbsolutePath(dll_name) != 0)
        {
            path = dll_name;
        }
        else
        {
            i8* program = stackalloc i8[260];
            GetModuleFileNameA(null, program, 260);
            path = FILE_AddNameToPath(FILE_StripTrailingName(program), dll_name);
        }
        try
        {
            result = Assembly.LoadFrom(ToManagedString(path));
            PLCLRInstanceData.LogAssembly(result);
        }
        catch (Exception ex)
        {
            // A failed load is reported and null is returned.
            ReportException(ex);
        }
        return result;
    }

    internal static void ReportException(Exception ex)
    {
        // Unwraps one level, so the user sees the exception that a reflected call actually threw.
        if (ex is TargetInvocationException && ex.InnerException != null)
        {
            ex = ex.InnerException;
        }
        string message = ex.Message;
        // Only for load and type errors, where the recorded assembly list helps find a missing or
        // mismatched assembly.
        if ((ex is FileLoadException || ex is FileNotFoundException || ex is BadImageFormatException || ex is TypeLoadException) && PLCLRInstanceData.assemblies != null)
        {
            message += "\nLoaded assemblies:\n" + string.Join("\n", PLCLRInstanceData.assemblies.Select(DescribeAssembly));
        }
        ShowUserMessage(message);
    }

    // Makes the WPF window a child of the host's window, filling its client area.
    internal unsafe static i32 SetChildOwner(object instance, HWND__* owner)
    {
        Window window = (Window)instance;
        WindowInteropHelper helper = new(window);
        helper.EnsureHandle();

        HWND__* handle = (HWND__*)(void*)helper.Handle;
        u32 style = (u32)GetWindowLongA(handle, -16);
        // The value read into style gains bit 0x40000000 and loses bit 0x80000000 before it is
        // written back, ahead of SetParent.
        SetWindowLongA(handle, -16, (i32)((style | 0x40000000u) & ~0x80000000u));
        SetParent(handle, owner);

        tagRECT rect;
        GetClientRect(owner, &rect);
        i32* bounds = (i32*)&rect;
        // tagRECT is read as left, top, right, bottom. A client rect of 0,0,800,600 places the
        // window at 0,0 with size 800 by 600.
        MoveWindow(handle, 0, 0, bounds[2] - bounds[0], bounds[3] - bounds[1], 1);
        // The window is shown only when the owner is already visible.
        if (IsWindowVisible(owner) != 0)
        {
            window.Show();
        }
        return 0;
    }
}
