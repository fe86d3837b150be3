using System;
using System.Reflection;

using i32 = System.Int32;
using i8 = System.SByte;

internal partial class Module1
{
    internal unsafe static Assembly SearchAssemblies(i8* dll_name, bool x) => throw new NotImplementedException();
    internal unsafe static i32 SetChildOwner(object instance, HWND__* owner) => throw new NotImplementedException();
    internal unsafe static i32 SetParam(PLDLLParam* p, string name, Type type, i32 index, object value, i32 result) => throw new NotImplementedException();
    internal unsafe static object GetParam(string name, Type type, i32 index, PLDLLParam* p) => throw new NotImplementedException();
    internal unsafe static object[] AssignIoArrayParams(ParameterInfo[] pinfo, PLRoutineInfo* routine, i32 offset) => throw new NotImplementedException();
    internal unsafe static void ConvertReturnParams(ParameterInfo[] pinfo, object[] args, PLRoutineInfo* routine, i32 offset) => throw new NotImplementedException();
    internal unsafe static void ClearParams(PLRoutineInfo* routine) => throw new NotImplementedException();
    internal static Assembly LoadEmbeddedAssembly(i32 id) => throw new NotImplementedException();
    internal unsafe static object GetUserKeyContent(i8* name) => throw new NotImplementedException();
}
