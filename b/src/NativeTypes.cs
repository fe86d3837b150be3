/*
 * Declares value types whose memory layout matches native C++ types, so managed and native code
 * can share the same bytes. Most of them expose one private field under an explicit Size, so
 * managed code sees them only as blocks of that many bytes. LabelUser, PLDLLParam and
 * PLRoutineInfo have public fields and pointers instead: a PLRoutineInfo points to its call's
 * PLDLLParam array, and a PLDLLParam may point to a LabelUser. The offsets assume 8-byte pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std {
        /// <summary>
        /// The 24-byte Size, not the single long field, sets how much memory each of these
        /// exception types takes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 24)]
        [NativeCppClass]
        internal struct exception
            {	// base of all library exceptions
        private long value;
}

        [StructLayout(LayoutKind.Sequential, Size = 24)]
        [NativeCppClass]
        internal struct bad_cast
            {
        private long value;
}
}

namespace b {
		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct LanguageSupport
			{	// base of COM support classes
		private long value;
}
}

		/// <summary>
		/// Each NativeBufferN reserves exactly N bytes whatever its field holds; 35 and 43 are not
		/// multiples of eight, so Size alone fixes the length.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Size = 32)]
		[UnsafeValueType]
		[NativeCppClass]
		internal struct NativeBuffer32
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 35)]
		[UnsafeValueType]
		[NativeCppClass]
		internal struct NativeBuffer35
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 36)]
		[NativeCppClass]
		[UnsafeValueType]
		internal struct NativeBuffer36
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 43)]
		[UnsafeValueType]
		[NativeCppClass]
		internal struct NativeBuffer43
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 20)]
		[NativeCppClass]
		internal struct NativeBuffer20
			{
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 12)]
		[NativeCppClass]
		internal struct NativeBuffer12
			{
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct AttRefFieldLabelUser
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 40)]
		[NativeCppClass]
		internal struct DLLClassNameList
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct HINSTANCE__
			{	// handle (4 byte)
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct HRSRC__
			{	// handle (4 byte)
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 4)]
		[NativeCppClass]
		internal struct HWND__
			{	// handle (4 byte)
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct ICLRRuntimeHost
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct ICorRuntimeHost
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct IUnknown
			{	// base of COM interface hierarchy
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[NativeCppClass]
		internal unsafe struct LabelUser
			{	// label list: count names, label n (from 1) named names[n - 1]
		/// <summary>
		/// count sits at offset 0 and unused at 4, which puts the names pointer on an 8-byte
		/// boundary at offset 8. Example: with count 3 the names run from names[0] to names[2], and
		/// label 2 is named names[1].
		/// </summary>
		public int count;
		public int unused;
		public sbyte** names;
}

		[StructLayout(LayoutKind.Sequential, Size = 88)]
		[NativeCppClass]
		internal unsafe struct PLDLLParam
			{	// type: 0 value, 1 param array, 2 text, 3 label list, 4 table, 5 list; -1 left open by the host
		/// <summary>
		/// The fields give these offsets: type 0, count 4, value 8, text 16, data 24, rows 32,
		/// columns 36, rows_used 40, unused 44, labels 48, list 56. They end at 64, so 24 bytes are
		/// reserved up to the 88-byte Size.
		/// </summary>
		public int type;
		public int count;          // param array and list length
		public double value;
		public sbyte* text;
		/// <summary>
		/// If every row holds columns cells, cell (r, c) sits at data[r * columns + c]: in a
		/// 3-column table, row 1 column 2 is data[5].
		/// </summary>
		public double* data;       // param array; table cells, row after row
		public int rows;
		public int columns;
		public int rows_used;
		public int unused;
		public LabelUser* labels;
		public sbyte** list;
}

		[StructLayout(LayoutKind.Sequential, Size = 56)]
		[NativeCppClass]
		internal unsafe struct PLRoutineInfo
			{
		public int count;          // params of the call
		public int unused;
		public PLDLLParam* @params;
}

		[StructLayout(LayoutKind.Sequential, Size = 5264)]
		[NativeCppClass]
		[UnsafeValueType]
		internal struct StateRecord
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[NativeCppClass]
		internal struct _EXCEPTION_POINTERS
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[UnsafeValueType]
		[NativeCppClass]
		internal struct _GUID
			{	//  GUID (Globally Unique Identifier)
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[NativeCppClass]
		[UnsafeValueType]
		internal struct __s_GUID
			{
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[NativeCppClass]
		internal struct __std_exception_data
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 36)]
		[NativeCppClass]
		[UnsafeValueType]
		internal struct _s__RTTIBaseClassDescriptor
			{	// BaseClassDescriptor type descriptor
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 20)]
		[NativeCppClass]
		internal struct _s__RTTIClassHierarchyDescriptor
			{	// ClassHierarchyDescriptor type descriptor
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 36)]
		[NativeCppClass]
		internal struct _s__RTTICompleteObjectLocator2
			{	// CompleteObjectLocator type descriptor
		private int value;
}

		[StructLayout(LayoutKind.Sequential, Size = 8)]
		[NativeCppClass]
		internal struct NativeBuffer8
			{
		private long value;
}

		[StructLayout(LayoutKind.Sequential, Size = 16)]
		[NativeCppClass]
		[UnsafeValueType]
		internal struct tagRECT
			{	// rectangle
		private int value;
}
