using System;
using System.IO;
using System.Linq;
using System.Reflection;

internal partial class Module1
{
    internal static void ReportException(Exception ex)
    {
        if (ex is TargetInvocationException && ex.InnerException != null)
        {
            ex = ex.InnerException;
        }
        string message = ex.Message;
        if ((ex is FileLoadException || ex is FileNotFoundException || ex is BadImageFormatException || ex is TypeLoadException) && PLCLRInstanceData.assemblies != null)
        {
            message += "\nLoaded assemblies:\n" + string.Join("\n", PLCLRInstanceData.assemblies.Select(DescribeAssembly));
        }
        ShowUserMessage(message);
    }
}
