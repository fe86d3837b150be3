/*
 * Tests how Module1 translates between PLDLLParam values and .NET types, using text literals such
 * as table(...) and labels(...). MakeParam fills a parameter from a literal, and GetParam converts
 * it to a requested type, giving null when it cannot. SetParam writes a value back in the literal
 * form chosen by the parameter's type field, and ShowParam renders the result as a literal for
 * comparison.
 */
using System;
using System.Collections.Generic;
using Xunit;

public unsafe class ParamTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so Init runs before every one.
    /// </summary>
    public ParamTests()
    {
        Module1.PLCLR_Init();
    }

    static PLDLLParam* Param(string literal)
    {
        PLDLLParam* p = (PLDLLParam*)Module1.AllocateArray((ulong)sizeof(PLDLLParam));
        if (literal == null)
        {
            // Type -1 leaves the parameter open, so SetParam may choose its kind.
            p->type = -1;
        }
        else
        {
            Module1.MakeParam(p, literal);
        }
        return p;
    }

    static object Get<T>(string literal) => Module1.GetParam("p", typeof(T), 0, Param(literal));

    static string Set<T>(T value, int kind = -1)
    {
        PLDLLParam* p = Param(null);
        p->type = kind;
        Assert.Equal(0, Module1.SetParam(p, "p", typeof(T), 0, value, 1));
        return Module1.ShowParam(p);
    }

    /// <summary>
    /// Entry 6 of the type map supplies the colour type, whose values are read here through
    /// dynamic.
    /// </summary>
    static readonly Type Color = Module1.BuildParamTypeMap()[6].managed_type;

    [Fact]
    public void NumbersTakeTheNearestIntegerAndBoolIsNonzero()
    {
        Assert.Equal(2.6, Get<double>("2.6"));
        // 2.6 rounds to 3 and -2.6 rounds to -3. A negative value has no uint form, so -1 gives
        // null.
        Assert.Equal(3, Get<int>("2.6"));
        Assert.Equal(3u, Get<uint>("2.6"));
        Assert.Equal(-3L, Get<long>("-2.6"));
        // Bool is true for any nonzero value, even 0.5.
        Assert.Equal(true, Get<bool>("0.5"));
        Assert.Equal(false, Get<bool>("0"));
        Assert.Null(Get<uint>("-1"));
        Assert.Equal("7", Set(7u));
        Assert.Equal("1", Set(true));
    }

    [Fact]
    public void TextColourAndDatesGoBothWays()
    {
        Assert.Equal("a text", Get<string>("\"a text\""));
        Assert.Equal("\"a text\"", Set("a text"));

        // 16744449 is 0xFF8001: red sits in the high byte (255), green next (128) and blue lowest
        // (1).
        dynamic colour = Module1.GetParam("c", Color, 0, Param("16744449"));
        Assert.Equal((255, 128, 1), ((int)colour.R, (int)colour.G, (int)colour.B));
        PLDLLParam* p = Param("0");
        Assert.Equal(0, Module1.SetParam(p, "c", Color, 0, (object)colour, 0));
        Assert.Equal("16744449", Module1.ShowParam(p));

        var date = new DateTime(2026, 12, 11, 9, 30, 0);
        // The whole part counts days, and the fraction 0.3958333 is 9.5 of 24 hours, the 09:30
        // time. With kind 2 (text) the same value goes out as an ISO string instead.
        Assert.Equal(date, Get<DateTime>("46367.395833333336"));
        Assert.Equal("46367.395833333336", Set(date, 0));
        Assert.Equal(date, Get<DateTime>("\"2026-12-11T09:30:00\""));
        Assert.Equal("\"2026-12-11T09:30:00\"", Set(date, 2));
        var offset = new DateTimeOffset(date, TimeSpan.FromHours(2));
        Assert.Equal(offset, Get<DateTimeOffset>("\"2026-12-11T09:30:00+02:00\""));
        // As text, the offset comes back with seven fraction digits; as a number (kind 0), it
        // still round-trips to an equal value.
        Assert.Equal("\"2026-12-11T09:30:00.0000000+02:00\"", Set(offset, 2));
        Assert.Equal(offset, Get<DateTimeOffset>(Set(offset, 0)));
    }

    [Fact]
    public void ArraysTablesAndListsOfNumbersGoBothWays()
    {
        // A one-dimensional target takes the first column of a table, rounded for integers (1.5
        // becomes 2); a jagged array takes whole rows.
        Assert.Equal(new[] { 1.5, 3 }, Get<double[]>("table(1.5 2; 3 4)"));
        Assert.Equal(new[] { 2u, 3u }, Get<uint[]>("table(1.5 2; 3 4)"));
        Assert.Equal(new[] { true, false }, Get<bool[]>("table(1; 0)"));
        Assert.Equal(new[] { new[] { 1.5, 2 }, new[] { 3.0, 4 } }, Get<double[][]>("table(1.5 2; 3 4)"));
        Assert.Equal(new List<int> { 2, 3 }, Get<List<int>>("table(1.5 2; 3 4)"));
        // array(...) fills a one-dimensional target directly, with each element rounded or tested
        // for nonzero.
        Assert.Equal(new[] { 1, 0, 2 }, Get<int[]>("array(1.4 0 2)"));
        Assert.Equal(new[] { 1L, 0, 2 }, Get<long[]>("array(1.4 0 2)"));
        Assert.Equal(new[] { true, false, true }, Get<bool[]>("array(1.4 0 2)"));

        // An open one-dimensional value is written as a one-column table, and kind 1 asks for
        // array form instead. The short row of a jagged array is padded with 0.
        Assert.Equal("table(5; 6)", Set(new[] { 5, 6 }));
        Assert.Equal("array(5 6)", Set(new[] { 5, 6 }, 1));
        Assert.Equal("table(1 2; 3 0)", Set(new[] { new[] { 1.0, 2 }, new[] { 3.0 } }));
        Assert.Equal("table(7; 8)", Set(new List<long> { 7, 8 }));

        PLDLLParam* table = Param("table(1 2; 3 4)");
        // IntPtr gives the raw table data laid out row by row, so index 2 holds 3. SetParam copies
        // that memory into a table of the same shape.
        var data = (IntPtr)Module1.GetParam("t", typeof(IntPtr), 0, table);
        Assert.Equal(3.0, ((double*)data)[2]);
        PLDLLParam* copy = Param("table(0 0; 0 0)");
        Assert.Equal(0, Module1.SetParam(copy, "t", typeof(IntPtr), 0, data, 0));
        Assert.Equal("table(1 2; 3 4)", Module1.ShowParam(copy));
    }

    [Fact]
    public void TextListsAndLabelListsGoBothWays()
    {
        Assert.Equal(new[] { "a", "b c" }, Get<string[]>("list(\"a\" \"b c\")"));
        Assert.Equal(new[] { "x", "y" }, Get<string[]>("labels(x y)"));
        // Labels map to 1-based positions: string keys give the position, and int keys give the
        // label.
        Assert.Equal(new Dictionary<string, int> { ["x"] = 1, ["y"] = 2 }, Get<Dictionary<string, int>>("labels(x y)"));
        Assert.Equal(new Dictionary<int, string> { [1] = "x", [2] = "y" }, Get<Dictionary<int, string>>("labels(x y)"));

        // Output follows position order whatever the insertion order, and position 0 is refused
        // with a nonzero result.
        Assert.Equal("labels(x y)", Set(new Dictionary<string, int> { ["y"] = 2, ["x"] = 1 }));
        Assert.Equal("labels(x y)", Set(new Dictionary<int, string> { [2] = "y", [1] = "x" }));
        PLDLLParam* p = Param(null);
        Assert.NotEqual(0, Module1.SetParam(p, "d", typeof(Dictionary<int, string>), 0, new Dictionary<int, string> { [0] = "x" }, 1));
    }

    [Fact]
    public void TheTranslatorIsChosenByKindAndOnlyAResultMayLeaveItOpen()
    {
        string[] texts = { "a", "b" };
        // Open (-1) and kind 5 both give a quoted text list, while kind 3 gives labels. A DateTime
        // with no time part comes out as a whole day number.
        Assert.Equal("list(\"a\" \"b\")", Set(texts));
        Assert.Equal("list(\"a\" \"b\")", Set(texts, 5));
        Assert.Equal("labels(a b)", Set(texts, 3));
        Assert.Equal("46367", Set(new DateTime(2026, 12, 11)));
        // An open parameter, and text that only looks like a number, both give null for double.
        Assert.Null(Get<double>(null));
        Assert.Null(Get<double>("\"2.5\""));
        PLDLLParam* p = Param("\"2.5\"");
        // With final argument 0, a parameter already holding text refuses a double.
        Assert.NotEqual(0, Module1.SetParam(p, "p", typeof(double), 0, 2.5, 0));
    }

    [Fact]
    public void CallsWriteOutArgumentsBackAndRefuseWhatDoesNotFit()
    {
        int sample = ObjectTests.New("Example.Sample");
        // Values is filled first; the two arguments start as 2 and 0.
        Assert.Equal(0, Module1.PLCLR_SetProperty(sample, ObjectTests.Native("Values"), Param("array(1 2 3.5)")));
        PLRoutineInfo routine = new PLRoutineInfo { count = 2, @params = (PLDLLParam*)Module1.AllocateArray((ulong)sizeof(PLDLLParam) * 2) };
        Module1.MakeParam(routine.@params, "2");
        Module1.MakeParam(routine.@params + 1, "0");
        PLDLLParam* result = Param(null);

        // Total returns 3 and writes 13 back into its second argument.
        Assert.Equal(0, Module1.PLCLR_CallMethod(sample, ObjectTests.Native("Total"), &routine, result));
        Assert.Equal("3", Module1.ShowParam(result));
        Assert.Equal("13", Module1.ShowParam(routine.@params + 1));

        routine.count = 1;
        // With only one argument Total does not fit and gives 7. Totals gives 3, the Rates
        // property gives 4, and text for Rate gives 7.
        Assert.Equal(7, Module1.PLCLR_CallMethod(sample, ObjectTests.Native("Total"), &routine, result));
        Assert.Equal("0", Module1.ShowParam(routine.@params));
        Assert.Equal(3, Module1.PLCLR_CallMethod(sample, ObjectTests.Native("Totals"), &routine, result));
        Assert.Equal(4, Module1.PLCLR_GetProperty(sample, ObjectTests.Native("Rates"), result));
        Assert.Equal(7, Module1.PLCLR_SetProperty(sample, ObjectTests.Native("Rate"), Param("\"not a number\"")));
    }
}
