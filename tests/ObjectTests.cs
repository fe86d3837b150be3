/*
 * Drives object handles through Module1. PLCLR_New loads a class from the Example.dll beside the
 * tests and returns a handle, and PLCLR_Delete frees that handle. Failures surface as negative
 * handles, error codes and UserMessage lines on the console, which Captured collects so the tests
 * can assert on them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ObjectTests
{
    internal static sbyte* Native(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    internal static int New(string className) => Module1.PLCLR_New(Native(Path.Combine(AppContext.BaseDirectory, "Example.dll")), Native(className));

    /// <summary>
    /// Console.Out is restored in finally, so a failing assertion inside action does not leave
    /// later tests writing into this StringWriter.
    /// </summary>
    internal static string Captured(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// Handles are 1-based: handle 1 is slot 0 of the instances list.
    /// </summary>
    internal static object Instance(int handle) => PLCLRInstanceData.instances[handle - 1];

    [Fact]
    public void NewHandsTheEngineToInitPLEngineAndDeleteFreesTheHandleForReuse()
    {
        Module1.PLCLR_Init();
        int sample = New("Example.Sample");
        int plain = New("Example.Plain");
        Assert.Equal("Planimate.Engine.PLEngineCore", PLCLRInstanceData.plengine.GetType().FullName);
        // Sample exposes HasEngine, which shows whether New handed it the engine.
        Assert.Equal(true, Instance(sample).GetType().GetProperty("HasEngine").GetValue(Instance(sample)));
        Assert.Equal("Example.Plain", Instance(plain).GetType().FullName);

        Module1.PLCLR_Delete(sample);
        Assert.Equal("Example.Plain", Instance(plain).GetType().FullName);
        PLDLLParam value = new PLDLLParam { type = -1 };
        // A deleted handle answers 5 instead of reaching another object.
        Assert.Equal(5, Module1.PLCLR_GetProperty(sample, Native("Id"), &value));
        // The freed slot is reused, so the next New returns the same handle number.
        Assert.Equal(sample, New("Example.Plain"));
    }

    [Fact]
    public void NewGivesMinusOneForAMissingDllWithAMessageAndMinusTwoForAMissingClass()
    {
        Module1.PLCLR_Init();
        // -1 marks a DLL that cannot be loaded, and the printed message also lists the loaded
        // assemblies.
        string output = Captured(() => Assert.Equal(-1, Module1.PLCLR_New(Native("/no/such/Missing.dll"), Native("Example.Sample"))));
        Assert.Contains("UserMessage: Could not load file or assembly '/no/such/Missing.dll'", output);
        Assert.Contains("Loaded assemblies:", output);
        Assert.Equal(-2, New("Example.Nothing"));
    }

    [Fact]
    public void AnExceptionInACallReachesTheUserAsItsInnerMessage()
    {
        Module1.PLCLR_Init();
        int sample = New("Example.Sample");
        PLRoutineInfo* routine = (PLRoutineInfo*)Module1.AllocateArray((ulong)sizeof(PLRoutineInfo));
        // Code 9 reports the exception, and the printed text is the message Fail raised.
        string output = Captured(() => Assert.Equal(9, Module1.PLCLR_CallMethod(sample, Native("Fail"), routine, null)));
        Assert.Equal("UserMessage: Sample failed\n", output);
    }
}
