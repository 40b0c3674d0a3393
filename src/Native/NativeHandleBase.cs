using System;

namespace Native
{
	/// <summary>
	/// nsoftware.Sys.Internal.Public.StructBase (a structure held in native memory) under the names
	/// that its subclasses in App.Security use. The size that a subclass overrides under one of its
	/// names is the base's Size.
	/// </summary>
	internal class NativeHandleBase : nsoftware.Sys.Internal.Public.StructBase
	{
		internal NativeHandleBase() : base(false, true) {}

		internal NativeHandleBase(bool wordBounded, bool ansi) : base(wordBounded, ansi) {}

		internal NativeHandleBase(bool wordBounded, bool ansi, IntPtr ptr) : base(wordBounded, ansi, ptr) {}

		internal static int PointerSize { get { return PTR_SIZE; } }

		internal static int _eUC { get { return PTR_SIZE; } }

		internal static int CharSize { get { return CHAR_WIDTH; } }

		internal static IntPtr GetPointer(nsoftware.Sys.Internal.Public.StructBase s) { return s; }

		protected static int StringEncoding { get { return MAX_STRING_LENGTH; } }

		protected IntPtr BufferPointer { get { return p; } }

		protected IntPtr _bVA { get { return p; } }

		protected override int Size { get { return StructSize; } }

		protected virtual int StructSize { get { return BufferSize; } }

		protected virtual int BufferSize { get { return RecordSize; } }

		protected virtual int RecordSize { get { return 0; } }

		protected void Allocate(int size) { ReAlloc(size); }

		protected void _5UA(int size) { ReAlloc(size); }

		protected IntPtr GetFieldPointer(int offset, int size) { return ReadStruct(offset, size); }

		protected long ReadInteger(int offset, int size) { return ReadLong(offset, size); }

		protected int _OH(int offset) { return ReadInt32(offset); }

		protected int _rqA(int offset) { return ReadInt32(offset); }

		protected IntPtr _8A(int offset) { return ReadIntPtr(offset); }

		protected string ReadString(int offset, int length) { return ReadCString(offset, length); }

		protected string _Z2(int offset, int length) { return ReadCString(offset, length); }

		protected string _2GB(int offset, int length, bool ansi) { return ReadCString(offset, length, ansi); }

		protected void WriteString(int offset, string value, int length) { WriteCString(offset, value, length); }

		protected string ReadUnicodeStringPointer(int offset) { return ReadPWCHARString(offset); }

		protected string ReadStringPointer(int offset) { return ReadPCHARString(offset); }

		protected uint ReadUInt32(int offset) { return (uint)ReadLong(offset, 4); }

		protected byte[] ReadBytes(int offset, int length) { return ReadBString(offset, length); }

		protected void _QlB(int offset, byte[] value, int length) { WriteBString(offset, value, length); }

		protected static byte[] CopyBytes(IntPtr head, int length) { return ReadBString(head, length); }

		protected static void CopyBytesTo(IntPtr head, byte[] value) { WriteBString(head, value); }

		protected static void WriteInt32At(IntPtr head, int offset, int value) { WriteInt32(head, offset, value); }
	}
}
