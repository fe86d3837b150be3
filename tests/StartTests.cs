using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

public class StartTests
{
    internal static string RunModel(string model)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, model);
        var run = Process.Start(new ProcessStartInfo("dotnet", "b.dll \"" + path + "\"") { RedirectStandardOutput = true, WorkingDirectory = System.AppContext.BaseDirectory });
        string output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return output;
    }

    [Fact]
    public void MainRunsTheModelAndReportsALineItCannotParse()
    {
        string output = RunModel("UserKeyValid\nUserKeyLookpu Expiry\nUserKeyValid # still runs\n");
        Assert.Contains("line 2: cannot run", output);
        Assert.EndsWith("UserKeyValid = 0\n", output);
    }

    static string order = "";
    static void First() => order += "1";
    static void Second() => order += "2";
    static void Third() => order += "3";

    unsafe static void Register(ref delegate*<void>* end, delegate*<void> function)
    {
        var last = (delegate*<void>*)Module1.DecodePointer(end);
        *last = function;
        end = (delegate*<void>*)Module1.EncodePointer(last + 1);
    }

    [Fact]
    public unsafe void StartUpSetsUpTheExitListsAndUnloadRunsThemInReverse()
    {
        b.LanguageSupport languageSupport;
        Module1.InitializeLanguageSupport(Module1.AllocateLanguageSupport(&languageSupport));
        Module1.ReleaseLanguageSupport(&languageSupport);
        Assert.True(Module1.IsModuleInitialized());
        Assert.Equal(1, Module1.exitRegistered);
        Assert.Equal(Progress.Finished, Module1.progressStartup);

        Register(ref Module1.__onexitend, &First);
        Register(ref Module1.__onexitend_app_domain, &Second);
        Register(ref Module1.__onexitend_app_domain, &Third);
        Module1.ProcessUnloadHandler(null, null);

        Assert.Equal("321", order);
        Assert.False(Module1.IsModuleInitialized());
        Assert.Equal(0UL, Module1.__exit_list_size);
    }
}
