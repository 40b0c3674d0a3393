namespace Collections
{
	/// <summary>Array copy and clock of the Sftp folders: FileSystem.StreamUtil under their names.</summary>
	internal class ArrayUtil : FileSystem.StreamUtil
	{
		internal static void Copy(System.Array source, int sourceIndex, System.Array destination, int destinationIndex, int length)
		{
			CopyArray(source, sourceIndex, destination, destinationIndex, length);
		}

		internal static void _WtC(System.Array source, int sourceIndex, System.Array destination, int destinationIndex, int length)
		{
			CopyArray(source, sourceIndex, destination, destinationIndex, length);
		}

		internal static long CurrentTimeMillis() { return CurrentMillis(); }

		internal static long _fS() { return CurrentMillis(); }

		internal static System.IO.StreamReader _fAB(System.IO.Stream stream, string encodingName)
		{
			return CreateReaderByName(stream, encodingName);
		}
	}

	internal class BufferOps : ArrayUtil { }
}

namespace FileSystem
{
	internal class ArrayHelper : StreamUtil
	{
		internal static void _5lB(System.Array source, int sourceIndex, System.Array destination, int destinationIndex, int length)
		{
			CopyArray(source, sourceIndex, destination, destinationIndex, length);
		}
	}
}

namespace ArrayHelpers
{
	internal class ByteBuffer : FileSystem.StreamUtil
	{
		internal static long _Atb() { return CurrentMillis(); }
	}
}
