// Stand-in hand-over for WPF's PresentationCore, which cannot load on this machine: when PresentationCore can't be
// found, the runtime is handed stubs/PresentationCore.dll (System.Windows.Media.Color only).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static class WpfResolver
{
    [ModuleInitializer]
    internal static void Register()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            new AssemblyName(args.Name).Name == "PresentationCore"
                ? Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(WpfResolver).Assembly.Location), "stubs", "PresentationCore.dll"))
                : null;
    }
}
