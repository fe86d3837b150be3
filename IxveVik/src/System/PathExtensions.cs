/*
 * Resolves paths against the executing assembly's directory rather than the current working
 * directory.
 */
using System.IO;
using System.Reflection;

namespace System
{
    public static class PathExtensions
    {
        public static string ResolveBaseDirectory(this string path)
        {
            return Path.GetFullPath(Path.Combine(GetBaseDirectory(), path));
        }

        public static string GetBaseDirectory()
        {
            // CodeBase is a URI, so its path is unescaped before use.
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }
    }
}
