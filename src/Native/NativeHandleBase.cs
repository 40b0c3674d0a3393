using System;

namespace Native
{
	/// <summary>
	/// nsoftware.Sys.Internal.Public.StructBase (a structure held in native memory) under the names
	/// that its subclass App.Security.WsaData uses. The size that a subclass overrides as BufferSize
	/// is the base's Size.
	/// </summary>
	internal class NativeHandleBase : nsoftware.Sys.Internal.Public.StructBase
	{
		internal static int PointerSize { get { return PTR_SIZE; } }

		internal static int CharSize { get { return CHAR_WIDTH; } }

		internal static IntPtr GetPointer(nsoftware.Sys.Internal.Public.StructBase s) { return s; }

		protected static int StringEncoding { get { return MAX_STRING_LENGTH; } }

		protected override int Size { get { return BufferSize; } }

		protected virtual int BufferSize { get { return 0; } }

		protected string ReadString(int offset, int length) { return ReadCString(offset, length); }

		protected void WriteString(int offset, string value, int length) { WriteCString(offset, value, length); }
	}
}
