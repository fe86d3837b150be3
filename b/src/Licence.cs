/*
 * Loads assemblies carried as numbered managed resources, and asks the licence object for a key's
 * value.
 */
using System.IO;
using System.Reflection;

using i32 = System.Int32;
using i8 = System.SByte;

internal partial class Module1
{
    // Loads the assembly that b carries as the managed resource named by its number.
    internal static Assembly LoadEmbeddedAssembly(i32 id)
    {
        using Stream stream = typeof(Module1).Assembly.GetManifestResourceStream(id.ToString());
        // A missing resource gives null, not an exception.
        if (stream == null)
        {
            return null;
        }
        // The buffer is sized from Stream.Length so the resource is read whole; ReadExactly throws
        // if the stream ends sooner.
        byte[] image = new byte[stream.Length];
        stream.ReadExactly(image);
        Assembly assembly = Assembly.Load(image);
        PLCLRInstanceData.LogAssembly(assembly);
        return assembly;
    }

    internal unsafe static object GetUserKeyContent(i8* name)
    {
        return ExecMethod(PLCLRInstanceData.pllicense, "GetKeyValue", new object[] { new string(name) });
    }
}
