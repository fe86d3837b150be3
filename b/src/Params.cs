/*
 * Translates between the host's params and .NET values. GetParam reads the param at an index and
 * SetParam writes one; both pick a ParamTypeMap from PLCLRInstanceData.typetable through
 * FindTranslator and switch on its translator number. When no case applies or a SystemException is
 * thrown, GetParam warns and returns null, and SetParam warns and returns 1. For a method call,
 * AssignIoArrayParams builds the argument array and ConvertReturnParams writes by-ref and array
 * arguments back afterwards. ClearParams empties a routine's params in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

using i32 = System.Int32;

// Planimate's colour number is 0xRRGGBB; its date value is an OLE automation date (days from 1899-12-30, UTC for a
// DateTimeOffset). Texts of dates are in the invariant culture, written as ISO 8601.
internal partial class Module1
{
    // The map entry for the param's kind and the .NET type; a result param whose kind is left open (-1) takes the
    // first entry for the type.
    internal static ParamTypeMap FindTranslator(Type type, i32 kind, bool open)
    {
        // Generic types are matched on their open definition too, so an entry for List<> serves
        // List<int>.
        Type generic = type.IsGenericType ? type.GetGenericTypeDefinition() : null;
        // The first matching entry in table order wins. Without open, a kind of -1 matches only an
        // entry whose pldll_type is itself -1.
        return PLCLRInstanceData.typetable.FirstOrDefault(m => (m.managed_type == type || m.managed_type == generic) && (m.pldll_type == kind || open && kind == -1));
    }

    unsafe static string Text(sbyte* s)
    {
        // A null pointer reads as an empty string, so the text translators never return null.
        return s == null ? "" : new string(s);
    }

    unsafe static double[] Column(PLDLLParam* p)
    {
        // Takes only the first column: with 2 columns and 3 rows used, it reads data[0], data[2]
        // and data[4].
        return Enumerable.Range(0, p->rows_used).Select(r => p->data[r * p->columns]).ToArray();
    }

    static object FromDouble(double value, Type type)
    {
        // For bool, any non-zero value is true. Other non-double types are rounded first with
        // Math.Round, which rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. A value out of
        // range throws OverflowException, which the callers catch.
        return type == typeof(bool) ? value != 0 : type == typeof(double) ? value : Convert.ChangeType(Math.Round(value), type);
    }

    static Array Numbers(double[] values, Type type)
    {
        // type is the element type, so the array is typed, for example an int[] from doubles.
        Array array = Array.CreateInstance(type, values.Length);
        for (int i = 0; i < values.Length; i++)
        {
            array.SetValue(FromDouble(values[i], type), i);
        }
        return array;
    }

    internal unsafe static object GetParam(string name, Type type, i32 index, PLDLLParam* plparam)
    {
        PLDLLParam* p = plparam + index;
        // With no matching entry, map is null, no case matches, and control falls through to the
        // warning.
        ParamTypeMap map = FindTranslator(type, p->type, false);
        try
        {
            switch (map?.translator)
            {
                case 0: case 1: case 2: case 3: case 4:
                    return FromDouble(p->value, type);
                case 5:
                    return Text(p->text);
                case 6:
                    // The value is truncated to an int and split into bytes: 0x336699 gives R
                    // 0x33, G 0x66 and B 0x99.
                    i32 colour = (i32)p->value;
                    return Color.FromRgb((byte)(colour >> 16), (byte)(colour >> 8), (byte)colour);
                case 7:
                    return DateTime.FromOADate(p->value);
                case 8:
                    return new DateTimeOffset(DateTime.FromOADate(p->value), TimeSpan.Zero);
                case 9:
                    return DateTime.Parse(Text(p->text), CultureInfo.InvariantCulture);
                case 10:
                    return DateTimeOffset.Parse(Text(p->text), CultureInfo.InvariantCulture);
                case 11: case 12: case 13: case 14:
                    // type must be an array type; these translators read the first column of the
                    // table.
                    return Numbers(Column(p), type.GetElementType());
                case 15: case 16: case 17: case 18:
                    // These translators read count doubles from a flat array.
                    return Numbers(new Span<double>(p->data, p->count).ToArray(), type.GetElementType());
                case 19:
                    // Builds one double[] per used row, each as wide as the table.
                    return Enumerable.Range(0, p->rows_used).Select(r => new Span<double>(p->data + r * p->columns, p->columns).ToArray()).ToArray();
                case 20:
                    // Hands over the host's own storage without copying; the pointer stays valid
                    // only while the host keeps that param.
                    return (IntPtr)p->data;
                case 21:
                    return Enumerable.Range(0, p->count).Select(i => Text(p->list[i])).ToArray();
                case 22:
                    // Maps each label name to its 1-based position; a repeated name makes
                    // ToDictionary throw, which ends in the warning.
                    return Enumerable.Range(0, p->labels->count).ToDictionary(i => Text(p->labels->names[i]), i => i + 1);
                case 23:
                    return Enumerable.Range(0, p->labels->count).ToDictionary(i => i + 1, i => Text(p->labels->names[i]));
                case 24:
                    return Enumerable.Range(0, p->labels->count).Select(i => Text(p->labels->names[i])).ToArray();
                case 25:
                    // type needs a parameterless constructor; each element is converted to its
                    // first generic argument.
                    IList list = (IList)Activator.CreateInstance(type);
                    foreach (double value in Column(p))
                    {
                        list.Add(FromDouble(value, type.GetGenericArguments()[0]));
                    }
                    return list;
            }
        }
        catch (SystemException)
        {
        }
        // Reached both when no case matched and when conversion threw a SystemException such as a
        // format, cast, overflow or index error; other exceptions propagate.
        warn(ToNativeString("PLCLR: cannot translate " + name + " to " + type.Name));
        return null;
    }

    unsafe static void SetTable(PLDLLParam* p, double[][] rows)
    {
        // The width is that of the longest row, and shorter rows fill only their leading cells. An
        // empty input allocates a 0 by 0 table.
        i32 columns = rows.Length == 0 ? 0 : rows.Max(r => r.Length);
        PLAllocateTable(p, rows.Length, columns);
        for (int r = 0; r < rows.Length; r++)
        {
            rows[r].CopyTo(new Span<double>(p->data + r * columns, columns));
        }
        // rows_used is updated only after all rows have been copied in.
        PL_UpdateTDRowsUsed(p);
    }

    unsafe static void SetLabels(PLDLLParam* p, string[] names)
    {
        PLAllocateLabels(p, names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            // Null names are written as empty strings.
            p->labels->names[i] = ToNativeString(names[i] ?? "");
        }
    }

    // Label n named by the label whose code is n.
    unsafe static void SetLabels(PLDLLParam* p, (int code, string name)[] labels)
    {
        // The array is as long as the highest code, so gaps stay null and become empty names:
        // {1:"a", 3:"c"} gives "a", "", "c". A code of 0 or below throws IndexOutOfRangeException.
        string[] names = new string[labels.Length == 0 ? 0 : labels.Max(l => l.code)];
        foreach (var label in labels)
        {
            names[label.code - 1] = label.name;
        }
        SetLabels(p, names);
    }

    unsafe static void SetText(PLDLLParam* p, string text)
    {
        p->type = 2;
        p->text = ToNativeString(text);
    }

    internal unsafe static i32 SetParam(PLDLLParam* plparam, string name, Type type, i32 index, object value, i32 is_result)
    {
        PLDLLParam* p = plparam + index;
        // Only a result param may have its kind left open.
        ParamTypeMap map = FindTranslator(type, p->type, is_result != 0);
        try
        {
            Func<double[]> doubles = () => ((IEnumerable)value).Cast<object>().Select(v => Convert.ToDouble(v)).ToArray();
            switch (map?.translator)
            {
                case 0: case 1: case 2: case 3: case 4:
                    p->type = 0;
                    p->value = Convert.ToDouble(value);
                    return 0;
                case 5:
                    SetText(p, (string)value);
                    return 0;
                case 6:
                    Color colour = (Color)value;
                    p->type = 0;
                    // Packs the colour the reverse way of GetParam: R 0x33, G 0x66, B 0x99 gives
                    // 0x336699.
                    p->value = colour.R << 16 | colour.G << 8 | colour.B;
                    return 0;
                case 7:
                    p->type = 0;
                    p->value = ((DateTime)value).ToOADate();
                    return 0;
                case 8:
                    p->type = 0;
                    // Converts to UTC first, so the offset is dropped and the instant is kept.
                    p->value = ((DateTimeOffset)value).UtcDateTime.ToOADate();
                    return 0;
                case 9:
                    // The sortable "s" form carries no offset.
                    SetText(p, ((DateTime)value).ToString("s", CultureInfo.InvariantCulture));
                    return 0;
                case 10:
                    // The round-trip "o" form keeps the offset, and GetParam's parse reads it
                    // back.
                    SetText(p, ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture));
                    return 0;
                case 11: case 12: case 13: case 14: case 25:
                    // Writes a one-column table, one row per element, which is the shape that
                    // Column reads back.
                    SetTable(p, doubles().Select(v => new[] { v }).ToArray());
                    return 0;
                case 15: case 16: case 17: case 18:
                    double[] array = doubles();
                    // The host array is reallocated to exactly the value's length.
                    AllocateParamArray(p, array.Length);
                    array.CopyTo(new Span<double>(p->data, array.Length));
                    return 0;
                case 19:
                    SetTable(p, (double[][])value);
                    return 0;
                case 20:
                    // Copies rows times columns doubles from the pointer into the existing storage
                    // without reallocating, so the source must hold at least that many.
                    new Span<double>((double*)(IntPtr)value, p->rows * p->columns).CopyTo(new Span<double>(p->data, p->rows * p->columns));
                    PL_UpdateTDRowsUsed(p);
                    return 0;
                case 21:
                    string[] texts = (string[])value;
                    AllocateParamList(p, texts.Length);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        p->list[i] = ToNativeString(texts[i] ?? "");
                    }
                    return 0;
                case 22:
                    // The dictionary value is the label code and the key is its name.
                    SetLabels(p, ((Dictionary<string, int>)value).Select(l => (l.Value, l.Key)).ToArray());
                    return 0;
                case 23:
                    SetLabels(p, ((Dictionary<int, string>)value).Select(l => (l.Key, l.Value)).ToArray());
                    return 0;
                case 24:
                    SetLabels(p, (string[])value);
                    return 0;
            }
        }
        catch (SystemException)
        {
        }
        warn(ToNativeString("PLCLR: cannot translate " + name + " from " + type.Name));
        // A non-zero result tells the caller the value was not written.
        return 1;
    }

    // A method's arguments from the routine's params, from offset on; null when they don't fit.
    internal unsafe static object[] AssignIoArrayParams(ParameterInfo[] pinfo, PLRoutineInfo* routine, i32 offset)
    {
        // The method must take exactly the params from offset on: with 5 params and offset 2, it
        // needs 3.
        if (routine->count - offset != pinfo.Length)
        {
            return null;
        }
        object[] args = new object[pinfo.Length];
        for (int i = 0; i < pinfo.Length; i++)
        {
            Type type = pinfo[i].ParameterType;
            if (pinfo[i].IsOut)
            {
                // Out arguments are left null for the method to fill.
                continue;
            }
            // A ref parameter is read as its element type.
            args[i] = GetParam(pinfo[i].Name, type.IsByRef ? type.GetElementType() : type, offset + i, routine->@params);
            if (args[i] == null)
            {
                // A single param that cannot be translated aborts the whole call.
                return null;
            }
        }
        return args;
    }

    // Writes out and ref arguments, and arrays, back to the routine's params.
    internal unsafe static void ConvertReturnParams(ParameterInfo[] pinfo, object[] args, PLRoutineInfo* routine, i32 offset)
    {
        for (int i = 0; i < pinfo.Length; i++)
        {
            Type type = pinfo[i].ParameterType;
            // Array arguments are written back even when not passed by ref, since the method may
            // have changed their contents. Null results are skipped.
            if ((type.IsByRef || type.IsArray) && args[i] != null)
            {
                // is_result is 0, so the param's existing kind must match a table entry.
                SetParam(routine->@params, pinfo[i].Name, type.IsByRef ? type.GetElementType() : type, offset + i, args[i], 0);
            }
        }
    }

    internal unsafe static void ClearParams(PLRoutineInfo* routine)
    {
        for (int i = 0; i < routine->count; i++)
        {
            PLDLLParam* p = routine->@params + i;
            p->value = 0;
            p->text = null;
            p->rows_used = 0;
            if (p->data != null)
            {
                // A param of type 4 spans rows times columns doubles; any other param spans count.
                // The storage is zeroed but stays allocated.
                new Span<double>(p->data, p->type == 4 ? p->rows * p->columns : p->count).Clear();
            }
            if (p->type == 5)
            {
                p->count = 0;
            }
            if (p->type == 3)
            {
                // A param of type 3 has its label names destroyed.
                DestroyLabelUser(p->labels);
            }
        }
    }
}
