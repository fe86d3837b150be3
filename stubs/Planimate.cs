// Stand-in for the Planimate engine, the native host of the bridge: PLWinMain runs a model file (one PLCLR routine call
// a line, see README) and prints what each call gives back; the host functions the bridge calls (messages, UI mutex,
// text and file-name helpers, param allocation in the layouts of NativeTypes.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

using i32 = System.Int32;
using i8 = System.SByte;

internal partial class Module1
{
    static readonly object uiMutex = new object();

    internal unsafe static partial i32 PLWinMain(HINSTANCE__* p0, i8* p1)
    {
        string path = new string(p1).Trim().Trim('"');
        if (!File.Exists(path))
        {
            Console.WriteLine("No model: " + path);
            return 1;
        }
        string[] lines = File.ReadAllLines(path);
        for (int n = 0; n < lines.Length; n++)
        {
            string line = Regex.Match(lines[n], "^(\"[^\"]*\"|[^\"#])*").Value.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            try
            {
                Console.WriteLine(RunModelLine(Tokens(line)));
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.WriteLine("line " + (n + 1) + ": cannot run \"" + line + "\": " + ex.Message);
            }
        }
        return 0;
    }

    static string[] Tokens(string line)
    {
        return Regex.Matches(line, "\"[^\"]*\"|\\w+\\([^)]*\\)|\\S+").Select(m => m.Value).ToArray();
    }

    static string Unquote(string token)
    {
        return token.Length >= 2 && token[0] == '"' && token[^1] == '"' ? token[1..^1] : token;
    }

    static double Number(string token)
    {
        return double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    unsafe static string RunModelLine(string[] t)
    {
        string call = t[0];
        PLDLLParam* p = (PLDLLParam*)AllocateArray((ulong)sizeof(PLDLLParam));
        p->type = -1;
        switch (call)
        {
            case "Init":
                return "Init = " + PLCLR_Init();
            case "New":
                return "New = " + PLCLR_New(ToNativeString(t[1]), ToNativeString(t[2]));
            case "Delete":
                PLCLR_Delete((i32)Number(t[1]));
                return "Delete " + t[1];
            case "SetOwner":
                return "SetOwner = " + PLCLR_SetOwner((i32)Number(t[1]), (HWND__*)(IntPtr)long.Parse(t[2]), (i32)Number(t[3]));
            case "SetProperty":
                MakeParam(p, t[3]);
                return "SetProperty = " + PLCLR_SetProperty((i32)Number(t[1]), ToNativeString(t[2]), p);
            case "GetProperty":
                p->type = t.Length > 3 ? (i32)Number(t[3]) : -1;
                return "GetProperty = " + PLCLR_GetProperty((i32)Number(t[1]), ToNativeString(t[2]), p) + "  " + t[2] + " = " + ShowParam(p);
            case "CallMethod":
                PLRoutineInfo* routine = (PLRoutineInfo*)AllocateArray((ulong)sizeof(PLRoutineInfo));
                routine->count = t.Length - 3;
                routine->@params = (PLDLLParam*)AllocateArray((ulong)(sizeof(PLDLLParam) * Math.Max(1, routine->count)));
                for (int i = 0; i < routine->count; i++)
                {
                    MakeParam(routine->@params + i, t[3 + i]);
                }
                string shown = "CallMethod = " + PLCLR_CallMethod((i32)Number(t[1]), ToNativeString(t[2]), routine, p);
                if (p->type != -1)
                {
                    shown += "  Return = " + ShowParam(p);
                }
                for (int i = 0; i < routine->count; i++)
                {
                    shown += "  arg" + (i + 1) + " = " + ShowParam(routine->@params + i);
                }
                return shown;
            case "UserKeyLoad":
                if (t[1] != "file" && t[1] != "text")
                {
                    throw new FormatException("file or text expected");
                }
                i32 loaded = PLCLR_UserKeyLoad(ToNativeString(Unquote(t[2])), ToNativeString(Unquote(t[3])), ToNativeString(Unquote(t[4])), t[1] == "file" ? 1 : 0);
                return "UserKeyLoad = " + loaded + (loaded != 0 ? "  ErrorDetail = " + GetObjectProperty(PLCLRInstanceData.pllicense, "ErrorDetail").ToString().TrimEnd() : "");
            case "UserKeyValid":
                return "UserKeyValid = " + PLCLR_UserKeyValid();
            case "UserKeyLookup":
                return "UserKeyLookup = " + PLCLR_UserKeyLookup(ToNativeString(t[1]), p) + "  " + t[1] + " = " + ShowParam(p);
        }
        throw new FormatException("unknown call " + call);
    }

    // Builds a param from its literal: 2.5, "text", array(1 2), table(1 2; 3 4), labels(a b), list("a" "b").
    internal unsafe static void MakeParam(PLDLLParam* p, string token)
    {
        Match m = Regex.Match(token, "^(\\w+)\\((.*)\\)$");
        if (token.StartsWith("\""))
        {
            p->type = 2;
            p->text = ToNativeString(Unquote(token));
        }
        else if (!m.Success)
        {
            p->type = 0;
            p->value = Number(token);
        }
        else
        {
            string[] items = Tokens(m.Groups[2].Value.Replace(";", " ; "));
            string[] values = items.Where(s => s != ";").ToArray();
            switch (m.Groups[1].Value)
            {
                case "array":
                    AllocateParamArray(p, values.Length);
                    for (int i = 0; i < values.Length; i++) p->data[i] = Number(values[i]);
                    break;
                case "table":
                    i32 rows = items.Count(s => s == ";") + 1;
                    PLAllocateTable(p, rows, values.Length / rows);
                    for (int i = 0; i < values.Length; i++) p->data[i] = Number(values[i]);
                    PL_UpdateTDRowsUsed(p);
                    break;
                case "labels":
                    PLAllocateLabels(p, values.Length);
                    for (int i = 0; i < values.Length; i++) p->labels->names[i] = ToNativeString(values[i]);
                    break;
                case "list":
                    AllocateParamList(p, values.Length);
                    for (int i = 0; i < values.Length; i++) p->list[i] = ToNativeString(Unquote(values[i]));
                    break;
                default:
                    throw new FormatException("unknown param " + token);
            }
        }
    }

    internal unsafe static string ShowParam(PLDLLParam* p)
    {
        Func<double, string> num = d => d.ToString(CultureInfo.InvariantCulture);
        Func<IntPtr, string> text = s => s == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(s);
        switch (p->type)
        {
            case 0:
                return num(p->value);
            case 1:
                return "array(" + string.Join(" ", Enumerable.Range(0, p->count).Select(i => num(p->data[i]))) + ")";
            case 2:
                return "\"" + text((IntPtr)p->text) + "\"";
            case 3:
                return "labels(" + string.Join(" ", Enumerable.Range(0, p->labels->count).Select(i => text((IntPtr)p->labels->names[i]))) + ")";
            case 4:
                return "table(" + string.Join("; ", Enumerable.Range(0, p->rows_used).Select(r => string.Join(" ", Enumerable.Range(0, p->columns).Select(c => num(p->data[r * p->columns + c]))))) + ")";
            case 5:
                return "list(" + string.Join(" ", Enumerable.Range(0, p->count).Select(i => "\"" + text((IntPtr)p->list[i]) + "\"")) + ")";
        }
        return "(none)";
    }

    internal unsafe static partial void UserMessage(i8* p0)
    {
        Console.WriteLine("UserMessage: " + new string(p0));
    }

    internal unsafe static partial void warn(i8* p0)
    {
        Console.WriteLine("warn: " + new string(p0));
    }

    internal unsafe static partial void PLDLL_ACQUIMutex()
    {
        Monitor.Enter(uiMutex);
    }

    internal unsafe static partial void PLDLL_RELUIMutex()
    {
        Monitor.Exit(uiMutex);
    }

    internal unsafe static partial i8* ut_strdup(i8* p0)
    {
        int length = new ReadOnlySpan<byte>(p0, int.MaxValue).IndexOf((byte)0) + 1;
        i8* copy = (i8*)NativeMemory.Alloc((nuint)length);
        Buffer.MemoryCopy(p0, copy, length, length);
        return copy;
    }

    // Cuts the file name off a path in place, leaving its folder with the trailing separator.
    internal unsafe static partial i8* FILE_StripTrailingName(i8* p0)
    {
        string path = new string(p0);
        p0[path.LastIndexOfAny(new[] { '/', '\\' }) + 1] = 0;
        return p0;
    }

    internal unsafe static partial i32 FILE_IsAbsolutePath(i8* p0)
    {
        return Path.IsPathRooted(new string(p0)) ? 1 : 0;
    }

    internal unsafe static partial i8* FILE_AddNameToPath(i8* p0, i8* p1)
    {
        return ToNativeString(Path.Combine(new string(p0), new string(p1)));
    }

    unsafe static void FreeParam(PLDLLParam* p)
    {
        NativeMemory.Free(p->data);
        NativeMemory.Free(p->list);
        if (p->labels != null)
        {
            DestroyLabelUser(p->labels);
            NativeMemory.Free(p->labels);
        }
        p->data = null;
        p->list = null;
        p->labels = null;
    }

    internal unsafe static partial i32 PLAllocateTable(PLDLLParam* p0, i32 p1, i32 p2)
    {
        FreeParam(p0);
        p0->type = 4;
        p0->data = (double*)NativeMemory.AllocZeroed((nuint)Math.Max(1, p1 * p2), sizeof(double));
        p0->rows = p1;
        p0->columns = p2;
        p0->rows_used = 0;
        return 0;
    }

    internal unsafe static partial i32 AllocateParamArray(PLDLLParam* p0, i32 p1)
    {
        FreeParam(p0);
        p0->type = 1;
        p0->data = (double*)NativeMemory.AllocZeroed((nuint)Math.Max(1, p1), sizeof(double));
        p0->count = p1;
        return 0;
    }

    internal unsafe static partial i32 AllocateParamList(PLDLLParam* p0, i32 p1)
    {
        FreeParam(p0);
        p0->type = 5;
        p0->list = (i8**)NativeMemory.AllocZeroed((nuint)Math.Max(1, p1), (nuint)sizeof(i8*));
        p0->count = p1;
        return 0;
    }

    internal unsafe static partial i32 PLAllocateLabels(PLDLLParam* p0, i32 p1)
    {
        FreeParam(p0);
        p0->type = 3;
        p0->labels = (LabelUser*)NativeMemory.AllocZeroed((nuint)sizeof(LabelUser));
        p0->labels->count = p1;
        p0->labels->names = (i8**)NativeMemory.AllocZeroed((nuint)Math.Max(1, p1), (nuint)sizeof(i8*));
        return 0;
    }

    internal unsafe static partial i32 PL_UpdateTDRowsUsed(PLDLLParam* p0)
    {
        p0->rows_used = p0->rows;
        return p0->rows_used;
    }

    internal unsafe static partial LabelUser* CopyLabelUser(LabelUser* p0, LabelUser* p1)
    {
        DestroyLabelUser(p0);
        p0->count = p1->count;
        p0->names = (i8**)NativeMemory.AllocZeroed((nuint)Math.Max(1, p1->count), (nuint)sizeof(i8*));
        for (int i = 0; i < p1->count; i++)
        {
            p0->names[i] = p1->names[i] == null ? null : ut_strdup(p1->names[i]);
        }
        return p0;
    }

    internal unsafe static partial void DestroyLabelUser(LabelUser* p0)
    {
        for (int i = 0; i < p0->count && p0->names != null; i++)
        {
            NativeMemory.Free(p0->names[i]);
        }
        NativeMemory.Free(p0->names);
        p0->names = null;
        p0->count = 0;
    }

    // The host's procedures that a .NET class may call back, by number.
    internal unsafe static partial void* PL_GetProc(i32 p0)
    {
        void*[] procs = { (delegate*<i8*, void>)&UserMessage, (delegate*<i8*, void>)&warn };
        return p0 >= 0 && p0 < procs.Length ? procs[p0] : null;
    }
}
