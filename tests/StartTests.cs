/*
 * Runs the built program b end to end on the example model and checks what it prints, then tests
 * start-up and unload of Module1 directly. Exit functions go into two lists whose end pointers are
 * stored encoded, and ProcessUnloadHandler runs them and leaves the module uninitialised. The
 * tests share static state (PLCLRInstanceData, Console.Out, order), so parallel runs are turned
 * off.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    // Runs the program b, as the README starts it, on a model; returns what it printed.
    internal static string RunModel(string modelPath)
    {
        // The path is quoted so that a path with spaces stays one argument; the working directory
        // is the test output folder.
        var run = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "b"), "\"" + modelPath + "\"") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
        string output = run.StandardOutput.ReadToEnd();
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the child
        // process.
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return output;
    }

    [Fact]
    public void MainRunsTheExampleModel()
    {
        string output = RunModel("examples/model.txt");
        Assert.Contains("Init = 0\nUserKeyLoad = 1  ErrorDetail = Licence violations encountered:\n - The licence is not signed\nUserKeyValid = 0\nUserKeyLookup = 0  Company = \"\"\n", output);
        Assert.Contains("line 6: cannot run \"UserKeyLookpu Company\"", output);
        Assert.Contains("New = 1\nNew = 2\nDelete 1\nNew = 1\nGetProperty = 0  Title = \"plain\"\nGetProperty = 0  Id = 2\n", output);
        Assert.Contains("GetProperty = 0  Start = 46367.395833333336\nSetProperty = 0\nGetProperty = 0  Colour = 16744448", output);
        Assert.Contains("GetProperty = 0  Values = table(1; 2; 3.5)\nSetProperty = 0\nGetProperty = 0  Codes = labels(low mid high)", output);
        Assert.Contains("CallMethod = 0  Return = 3  arg1 = 2  arg2 = 13", output);
        Assert.Contains("SetProperty = 7\nUserMessage: Sample failed\nCallMethod = 9\nUserMessage: Could not load file or assembly", output);
        Assert.EndsWith("New = -1\nNew = -2\nSetOwner = 5\n", output);
    }

    static string order = "";
    static void First() => order += "1";
    static void Second() => order += "2";
    static void Third() => order += "3";

    unsafe static void Register(ref delegate*<void>* end, delegate*<void> function)
    {
        // The end pointer is kept encoded: decode it, store the function in the free slot, then
        // re-encode the advanced pointer.
        var last = (delegate*<void>*)Module1.DecodePointer(end);
        *last = function;
        end = (delegate*<void>*)Module1.EncodePointer(last + 1);
    }

    [Fact]
    public unsafe void StartUpSetsUpTheExitListsAndUnloadRunsThemInReverse()
    {
        b.LanguageSupport languageSupport;
        // Language-support set-up registers exit handling once and marks start-up as Finished.
        Module1.InitializeLanguageSupport(Module1.AllocateLanguageSupport(&languageSupport));
        Module1.ReleaseLanguageSupport(&languageSupport);
        Assert.True(Module1.IsModuleInitialized());
        Assert.Equal(1, Module1.exitRegistered);
        Assert.Equal(Progress.Finished, Module1.progressStartup);

        Register(ref Module1.__onexitend, &First);
        Register(ref Module1.__onexitend_app_domain, &Second);
        Register(ref Module1.__onexitend_app_domain, &Third);
        Module1.ProcessUnloadHandler(null, null);

        // The app-domain list runs first and each list runs from its last entry, giving 3, 2, then
        // 1.
        Assert.Equal("321", order);
        Assert.False(Module1.IsModuleInitialized());
        Assert.Equal(0UL, Module1.__exit_list_size);
    }
}
