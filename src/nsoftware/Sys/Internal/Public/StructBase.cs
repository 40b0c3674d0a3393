using System.Runtime.InteropServices;
using System.ComponentModel;
using Authentication;

namespace nsoftware.Sys.Internal.Public
{/// <summary>
    /// Base class for structures. It is internal and doesn't need to be used by components.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class StructBase : System.IDisposable
    {
        /// <summary>
        /// Default byte limit used by ReadCString when only a head pointer is given.
        /// </summary>
        internal const int MAX_STRING_LENGTH= 256;

        /// <summary>
        /// A null structure converts to a zero pointer, so native calls receive a null argument.
        /// </summary>
        public static implicit operator System.IntPtr(StructBase obj)
        {
            if (obj == null) return System.IntPtr.Zero;
            return obj.p;
        }

        /// <summary>
        /// Negative value indicates the absence of this field.
        /// </summary>
        protected virtual int posStructSize
        {
            // Subclasses override this with the offset of their size field, which the constructors
            // fill in automatically.
            get { return -1; }
        }

        /// <summary>
        /// The exact byte size of the structure.
        /// </summary>
        protected virtual int Size
        {
            // With the default of zero, the buffer allocates zero bytes and all clipped reads and
            // writes become no-ops.
            get { return 0; }
        }

        internal StructBase() : this(false,true){}

        protected static System.PlatformID osPlatform = System.Environment.OSVersion.Platform;
        protected static System.Version osVersion = System.Environment.OSVersion.Version;
        internal System.IntPtr p = System.IntPtr.Zero;
        private bool wordBounded;
        private bool ansi = true;
        /// <summary>
        /// One byte per char on Win32Windows platforms, otherwise the runtime's default character
        /// size.
        /// </summary>
        protected static int CHAR_WIDTH = osPlatform == System.PlatformID.Win32Windows? 1: System.Runtime.InteropServices.Marshal.SystemDefaultCharSize;
        protected static int PTR_SIZE = System.IntPtr.Size;

        /// <summary>
        /// Allocates dwSize bytes for the structure and, when the size field exists, stamps dwSize
        /// into it so callers need not.
        /// </summary>
        internal StructBase(bool wordBounded, bool ansi)
        {
            this.wordBounded = wordBounded;
            this.ansi = ansi;

            ReAlloc();

            //Write the size to the dwSize member... unless the structure size is not defined
            if (posStructSize > -1) System.Runtime.InteropServices.Marshal.WriteInt32(p, posStructSize, dwSize);
        }


        internal StructBase(System.IntPtr ptr) : this(false,true, ptr){}

        /// <summary>
        /// Wraps memory supplied by the caller without allocating. The size field is still written
        /// into that memory, and Dispose passes this pointer to the same release call as owned
        /// buffers.
        /// </summary>
        internal StructBase(bool wordBounded, bool ansi, System.IntPtr ptr)
        {
            this.wordBounded = wordBounded;
            this.ansi = ansi;
            p = ptr;

            //Write the size to the dwSize member... unless the structure size is not defined
            if (posStructSize > -1) System.Runtime.InteropServices.Marshal.WriteInt32(ptr, posStructSize, dwSize);
        }


        /// <summary>
        /// Destructor to ensure internal buffer is freed when garbage is collected.
        /// </summary>
        ~StructBase()
        {
            // The finalizer runs the same release as Dispose, so memory not disposed is still
            // handed back on collection.
            Dispose();
        }

        /// <summary>Clean up the memory occupied by the structure.</summary>
        public virtual void Dispose()
        {
	        MemoryApi.FreeBlock(ref p);
        }

        /// <summary>
        /// The total byte size of the buffer associated with this structure. This is suitable to use for window messages like WM_NOTIFYMCN_GETDAYSTATE where the size needs to be specified.
        /// </summary>
        public virtual int dwSize
        {
            get
            {
                //dwSize can be 0 to ensure nothing is written in underlying memory
                if (!wordBounded) return Size;

                //dwSize must be a DWORD-aligned integer; we truncate remainder and add 4 bytes
                int size = Size;
                // Rounds up to a multiple of 4. Size 10 gives 8 + 4 = 12, and Size 12 stays 12.
                return (size / sizeof(uint)) * sizeof(uint) + (size % sizeof(uint) == 0 ? 0: 4);
            }
        }


        internal void ReAlloc()
        {
            ReAlloc(dwSize);
        }


        /// <summary>
        /// The old buffer is released before the new allocation, so contents are not preserved.
        /// </summary>
        internal void ReAlloc(int size)
        {
	        MemoryApi.FreeBlock(ref p);
	        p = MemoryApi.AllocZeroed(size);
        }


        /// <summary>
        /// Writes the given string, truncated to the required length, to the memory location of the structure.
        /// </summary>
        /// <param name="value">The value to set.</param>
        /// <param name="offset">The offset from the pointer to write the string.</param>
        /// <param name="length">Limiting byte length of the string. </param>
        protected void WriteCString(int offset, string value, int length)
        {
            // Clips the write to the structure end. With Size 64, offset 60 and length 10, at most
            // 4 bytes are written.
            if (offset + length > Size) length = Size - offset;
            if (length == 0) return; //Setting a zero-length (C-String)... pointless

            // Never copies past the end of the string.
            // Chars that fit in the byte limit, keeping room for the terminator.
            int chars = (ansi ? length : length / CHAR_WIDTH) - 1;
            if (chars < 0) return;
            length = System.Math.Min(value.Length, chars);
            System.IntPtr ptr = new System.IntPtr(((System.Int64)p)+offset);

            if (ansi) {
                // The ANSI path keeps only the low byte of each char.
                for (int i = 0; i < length; i++)
                    System.Runtime.InteropServices.Marshal.WriteByte(ptr, i, (byte)value[i]);
                //Zero out byte length+1 to close string.
                System.Runtime.InteropServices.Marshal.WriteByte(ptr, length, 0);
            } else {
                System.Runtime.InteropServices.Marshal.Copy(value.ToCharArray(),0,ptr,length);
                // Converts the char count to a byte offset so the terminator lands right after the
                // copied text.
                length *= CHAR_WIDTH;
                switch (CHAR_WIDTH)
                {
                    case 1:
                        //Zero out byte length+1 to close string.
                        System.Runtime.InteropServices.Marshal.WriteByte(ptr, length, 0); break;
                    case 2:
                        //Zero out byte length+2 to close string.
                        System.Runtime.InteropServices.Marshal.WriteInt16(ptr, length, 0); break;
                }
            }
        }
        protected string ReadCString(System.IntPtr head)
        {
            return ReadCString(head, MAX_STRING_LENGTH);
        }
        protected string ReadCString(System.IntPtr head, int length)
        {
            return (ansi)? ReadCHARString(head, length): ReadWCHARString(head, length);
        }
        protected string ReadCString(int offset, int length)
        {
            return ReadCString(offset, length, ansi);
        }
        protected string ReadCString(int offset, int length, bool ansi)
        {
            // Same end clipping as WriteCString. Nothing is read when no room remains.
            if (offset + length > Size) length = Size - offset;
            if (length == 0) return "";

            System.IntPtr ptr = new System.IntPtr(((System.Int64)p) + offset);
            return (ansi) ? ReadCHARString(ptr, length) : ReadWCHARString(ptr, length);
        }
        protected string ReadCHARString(System.IntPtr head, int length)
        {
            int i;
            // Stops at the first zero byte. Without one, exactly length bytes are decoded as
            // ASCII.
            for (i = 0; i < length; i++)
            {
                if (System.Runtime.InteropServices.Marshal.ReadByte(head, i) == 0)
                {
                    length = i;
                    break;
                }
            }

            byte[] b = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(head, b, 0, length);
            return System.Text.Encoding.ASCII.GetString(b, 0, b.Length);
        }
        protected string ReadWCHARString(System.IntPtr head, int length)
        {
            // length is in bytes and is scanned in CHAR_WIDTH steps. Finding a zero sets length,
            // which also ends the loop.
            for (int i = 0; i < length; i+= CHAR_WIDTH)
            {
                switch (CHAR_WIDTH)
                {
                    case 1:
                        if (System.Runtime.InteropServices.Marshal.ReadByte(head, i) == 0) length = i;
                        break;
                    case 2:
                        if (System.Runtime.InteropServices.Marshal.ReadInt16(head, i) == 0) length = i;
                        break;
                }
            }

            // Turns the byte count back into a char count. With CHAR_WIDTH 2, 10 bytes give 5
            // chars.
            char[] b = new char[length/ CHAR_WIDTH];
            System.Runtime.InteropServices.Marshal.Copy(head, b, 0, b.Length);
            return new string(b);
        }


        // <summary>
        // Reads a pointer string.
        // </summary>
        // <param name="offset">The offset from the pointer to read the string from.</param>
        // <returns>The string at the pointer address.</returns>
        protected string ReadPCHARString(int offset)
        {
            // The ansi flag is swapped only for this read so the shared reader decodes narrow
            // text, then set back.
            bool ansi = this.ansi;
            this.ansi = true;
            string returnValue = ReadCString(ReadIntPtr(offset));
            this.ansi = ansi;
            return returnValue;
        }
        protected string ReadPWCHARString(int offset)
        {
            bool ansi = this.ansi;
            // Same swap as ReadPCHARString, here selecting the wide decoder.
            this.ansi = false;
            string returnValue = ReadCString(ReadIntPtr(offset));
            this.ansi = ansi;
            return returnValue;
        }

        // <summary>
        // Reads a buffer of specified length from the given memory location.
        // </summary>

        protected static byte[] ReadBString(System.IntPtr head, int length)
        {
            byte[] b = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(head, b, 0, length);
            return b;
        }


        // <summary>
        // Writes bytes
        // </summary>
        // <param name="value">The bytes to set.</param>

        protected static void WriteBString(System.IntPtr head, byte[] value)
        {
            WriteBString(head, value, 0, value.Length);
        }
        protected static void WriteBString(System.IntPtr head, byte[] value, int offset, int length)
        {
            System.Runtime.InteropServices.Marshal.Copy(value, offset, head, length);
        }

        protected void WriteBString(int offset, byte[] value, int length)
        {
            if(offset + length > Size) length = Size - offset;
            if (length == 0) return;

            length = System.Math.Min(value.Length, length);
            System.IntPtr ptr = new System.IntPtr(((System.Int64)p) + offset);
            System.Runtime.InteropServices.Marshal.Copy(value, 0, ptr, length);
        }


        // <summary>
        // Reads a buffer of specified length from the given memory location.
        // </summary>
        // <param name="offset">The offset from the pointer to read the bytes from.</param>
        // <param name="length">Number of bytes to read.</param>
        protected byte[] ReadBString(int offset, int length)
        {
            if(offset + length > Size) length = Size - offset;
            if (length == 0) return new byte[0];

            System.IntPtr ptr = new System.IntPtr(((System.Int64)p) + offset);
            byte[] b = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(ptr, b, 0, length);
            return b;
        }


        // <summary>
        // Locates a field within the memory of the structure and returns a pointer to it.
        // <param name="offset">The offset where the structure resides.</param>
        // <param name="size">The anticipated size of structure.</param>
        // <returns>The pointer to the structure.</returns>
        // </summary>
        protected System.IntPtr ReadStruct(int offset, int size)
        {
            // Unlike the string and byte readers, this throws instead of clipping when the range
            // passes the end.
            if (offset + size > Size) throw new System.Exception("Cannot read structure: offset plus length is out of bounds.");
            return new System.IntPtr(((System.Int64)p) + offset);
        }


        protected void WriteIntPtr(int offset, System.IntPtr ptr)
        {
            // The pointer is stored as PTR_SIZE little-endian bytes, which is 4 in a 32-bit
            // process and 8 in a 64-bit one.
            this.WriteLong(offset, ptr.ToInt64(), PTR_SIZE);
        }
        protected System.IntPtr ReadIntPtr(int offset)
        {
            // Assembled from PTR_SIZE bytes without sign extension.
            return new System.IntPtr(this.ReadLong(offset, PTR_SIZE));
        }
        protected void WriteByte(int offset, byte value)
        {
            WriteByte(p, offset, value);
        }
        protected byte ReadByte(int offset)
        {
            return ReadByte(p, offset);
        }
        protected void WriteInt16(int offset, short value)
        {
            WriteInt16(p, offset, value);
        }
        protected short ReadInt16(int offset)
        {
            return ReadInt16(p, offset);
        }
        protected void WriteInt32(int offset, int value)
        {
            WriteInt32(p, offset, value);
        }
        protected int ReadInt32(int offset)
        {
            return ReadInt32(p, offset);
        }
        protected void WriteInt64(int offset, System.Int64 value)
        {
            this.WriteLong(offset, value, 8);
        }
        protected System.Int64 ReadInt64(int offset)
        {
            return this.ReadLong(offset, 8);
        }
        protected void WriteLong(int offset, System.Int64 value, int length)
        {
            WriteLong(p,offset, value, length);
        }
        protected System.Int64 ReadLong(int offset, int length)
        {
            return ReadLong(p, offset, length);
        }
        protected static void WriteIntPtr(System.IntPtr p, int offset, System.IntPtr ptr)
        {
            WriteLong(p, offset, ptr.ToInt64(), PTR_SIZE);
        }
        protected static System.IntPtr ReadIntPtr(System.IntPtr p, int offset)
        {
            return new System.IntPtr(ReadLong(p, offset, PTR_SIZE));
        }
        protected static void WriteByte(System.IntPtr p, int offset, byte value)
        {
            System.Runtime.InteropServices.Marshal.WriteByte(p, offset, value);
        }
        protected static byte ReadByte(System.IntPtr p, int offset)
        {
            return System.Runtime.InteropServices.Marshal.ReadByte(p, offset);
        }
        protected static void WriteInt16(System.IntPtr p, int offset, short value)
        {
            System.Runtime.InteropServices.Marshal.WriteInt16(p, offset, value);
        }
        protected static short ReadInt16(System.IntPtr p, int offset)
        {
            return System.Runtime.InteropServices.Marshal.ReadInt16(p, offset);
        }
        protected static void WriteInt32(System.IntPtr p, int offset, int value)
        {
            System.Runtime.InteropServices.Marshal.WriteInt32(p, offset, value);
        }
        protected static int ReadInt32(System.IntPtr p, int offset)
        {
            return System.Runtime.InteropServices.Marshal.ReadInt32(p, offset);
        }
        /// <summary>
        /// Little-endian. Value 0x0102 with length 2 writes 02 then 01. Higher bytes beyond length
        /// are dropped.
        /// </summary>
        protected static void WriteLong(System.IntPtr p, int offset, System.Int64 value, int length)
        {
            for(int i = 0; i < length; i++)
            {
                WriteByte(p, offset + i, (byte)value);
                value >>= 8;
            }
        }
        protected static System.Int64 ReadLong(System.IntPtr p, int offset, int length)
        {
            System.Int64 value = 0;
            // Reads from the highest byte down, so bytes 02 01 yield 0x0102. Four bytes FF FF FF
            // FF give 0xFFFFFFFF, not -1.
            for (int i = length-1; i > -1; i--)
            {
                value = (value << 8) | ReadByte(p, offset+i);
            }
            return value;
        }
    }
}
