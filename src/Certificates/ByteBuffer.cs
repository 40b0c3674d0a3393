/*
 * A growable byte buffer that keeps a backing array, which may be larger than its content, plus a
 * written length; only the first length bytes count as content. The Assign, Write and Append
 * methods fill it, calling EnsureCapacity to grow it by about a quarter beyond what is needed. The
 * Find and Index methods search the written region. The conversion helpers turn ranges back into
 * arrays, big-endian integers or strings, using encodingName, which WithEncoding can change on the
 * fly.
 */
using System;
using FileSystem;

namespace Certificates
{
    internal class ByteBuffer
    {
        /// <summary>
        /// Backing array. Its length is the capacity, and bytes past the written length are
        /// leftovers from earlier content.
        /// </summary>
        private byte[] buffer;
        private int length; // 已写入的长度
        private int initialCapacity; // 原始缓冲区大小，清理缓冲区时使用
        /// <summary>
        /// When set, every growth in EnsureCapacity is followed by a forced full garbage
        /// collection.
        /// </summary>
        private bool collectOnGrow = false;

        public void SetCollectOnGrow(bool value)
        {
            collectOnGrow = value;
        }


        internal ByteBuffer() : this(256)
        {
        }

        internal ByteBuffer(string text) :
            this(ByteArrayHelper.GetBytes(text))
        { }

        internal ByteBuffer(byte[] data) :
            this(data, 0, data.Length)
        {
        }

        /// <summary>
        /// The buffer starts at 256 bytes. Assign then copies into it when count is below 256;
        /// otherwise it swaps in a fresh array of exactly count bytes.
        /// </summary>
        internal ByteBuffer(byte[] data, int offset, int count) :
            this(256)
        {
            Assign(data, offset, count);
        }



        /// <summary>
        /// Field initializers run before any constructor body, so every instance starts with the
        /// default encoding's web name until WithEncoding replaces it.
        /// </summary>
        string encodingName = ByteArrayHelper.GetDefaultEncoding().WebName;

        internal ByteBuffer(int capacity)
        {
            buffer = new byte[capacity];
            initialCapacity = capacity;
        }

        public ByteBuffer WithEncoding(string encoding)
        {
            encodingName = encoding;
            return this;
        }


        /// <summary>
        /// Unlike Clear, this also drops a grown array and goes back to one of initialCapacity
        /// bytes. The old content is unreachable either way.
        /// </summary>
        public void Reset()
        {
            length = 0;
            if (buffer.Length != initialCapacity)
            {
                buffer = new byte[initialCapacity];
            }
        }

        /// <summary>
        /// Only the written length is reset; the array and its old bytes stay, so a later GetBuffer
        /// still shows them.
        /// </summary>
        public void Clear()
        {
            length = 0;
        }

        /// <summary>
        /// The new capacity is applied through Reset, which discards the current content.
        /// </summary>
        public void SetCapacity(int capacity)
        {
            initialCapacity = capacity;
            Reset();
        }

        /// <summary>
        /// Replaces the content rather than appending. The comparison is strict, so when count
        /// equals the array length a new array from CopyRange takes the place of the old one.
        /// </summary>
        public ByteBuffer Assign(byte[] data, int offset, int count)
        {
            if (buffer.Length > count)
            {
                Asn1Io.ArrayHelper.CopyArray(data, offset, buffer, 0, count);
            }
            else
            {
                buffer = ByteArrayHelper.CopyRange(data, offset, count);
            }
            length = count;
            return this;
        }

        public ByteBuffer AssignFirst(byte[] data, int count)
        {
            return Assign(data, 0, count);
        }

        public ByteBuffer AssignAll(byte[] data)
        {
            return AssignFirst(data, data.Length);
        }


        public ByteBuffer AssignText(string text)
        {
            return AssignAll(ByteArrayHelper.GetBytes(text, encodingName));
        }

        /// <summary>
        /// An empty buffer takes the data through AssignAll; a non-empty one appends to the written
        /// content.
        /// </summary>
        public ByteBuffer WriteBytes(byte[] data)
        {
            if (length != 0)
            {
                return Append(data);
            }

            return AssignAll(data);
        }

        public ByteBuffer WriteRange(byte[] data, int start, int end)
        {
            if (length != 0)
            {
                return AppendRange(data, start, end);
            }

            return Assign(data, start, end);
        }

        /// <summary>
        /// The other buffer is copied to an array before appending, so appending a buffer to itself
        /// reads a snapshot taken before any growth.
        /// </summary>
        public ByteBuffer AppendBuffer(ByteBuffer other)
        {
            Append(other.ToArray());
            return this;
        }

        /**
        * 以本缓冲区的编码对字符串进行编码并追加。
        */
        public ByteBuffer AppendText(string text)
        {
            return Append(ByteArrayHelper.GetBytes(text, encodingName));
        }

        public ByteBuffer Append(byte[] data)
        {
            return AppendRange(data, 0, data.Length);
        }

        /// <summary>
        /// start is inclusive and end exclusive, so count is end - start. A null array is ignored
        /// and returns the buffer unchanged.
        /// </summary>
        public ByteBuffer AppendRange(byte[] data, int start, int end)
        {
            if (data != null)
            {
                int count = end - start;
                EnsureCapacity(count);
                Asn1Io.ArrayHelper.CopyArray(data, start, buffer, length, count);
                length += count;
            }

            return this;
        }

        public ByteBuffer AppendInt(int value)
        {
            return Append(ByteArrayHelper.IntToBytes(value));
        }

        public ByteBuffer AppendIntWidth(int value, int width)
        {
            return Append(ByteArrayHelper.BigEndianBytes(value, width));
        }

        public ByteBuffer AppendLong(long value)
        {
            return Append(ByteArrayHelper.ToBigEndian(value, 8));
        }

        /// <summary>
        /// Makes sure there is room before writing at the current length, then advances the length
        /// by one.
        /// </summary>
        public ByteBuffer AppendByte(byte value)
        {
            EnsureCapacity(1);
            buffer[length++] = value;
            return this;
        }

        /// <summary>
        /// Shifts the tail left over the removed range. For example, with length 10 and range (2,
        /// 5), bytes 5..9 move to 2..6 and length becomes 7. Empty or out-of-range requests are
        /// ignored without error.
        /// </summary>
        public ByteBuffer RemoveRange(int start, int end)
        {
            if (0 <= start && start < end && end <= length)
            {
                Asn1Io.ArrayHelper.CopyArray(buffer, end, buffer, start, length - end);
                length -= end - start;
            }

            return this;
        }

        public ByteBuffer RemoveFrom(int start)
        {
            return RemoveRange(start, length);
        }

        /// <summary>
        /// Does nothing unless start lies inside the written content. An empty pattern never
        /// matches, so the loop ends at once.
        /// </summary>
        public ByteBuffer ReplaceFrom(byte[] pattern, byte[] replacement, int start)
        {
            if (0 <= start && start < length)
            {
                while (true)
                {
                    int found = FindIndexFrom(pattern, start);
                    if (found == -1)
                    {
                        break;
                    }

                    // Example: pattern of 2 bytes and replacement of 3 bytes found at 4. The tail
                    // moves from 6 to 7 and delta is 1; a shorter replacement gives a negative
                    // delta and the tail moves left.
                    int tailStart = found + pattern.Length;
                    int newTailStart = found + replacement.Length;
                    int delta = newTailStart - tailStart;
                    EnsureCapacity(delta);
                    Asn1Io.ArrayHelper.CopyArray(buffer, tailStart, buffer, newTailStart, length - tailStart);
                    Asn1Io.ArrayHelper.CopyArray(replacement, 0, buffer, found, replacement.Length);
                    // Scanning resumes after the inserted replacement, so a replacement that
                    // contains the pattern is not matched again.
                    start = found + replacement.Length;
                    length += delta;
                }
            }

            return this;
        }

        /**
        * 替换缓冲区中指定模式的所有匹配项。
        */
        public ByteBuffer ReplaceAll(byte[] pattern, byte[] replacement)
        {
            return ReplaceFrom(pattern, replacement, 0);
        }

        /// <summary>
        /// Grows to the required size plus a quarter. For example, length 250 plus 10 extra needs
        /// 260, so a 256-byte array becomes 325 bytes. Only the written bytes are carried over.
        /// </summary>
        private void EnsureCapacity(int extra)
        {
            int required = length + extra;
            if (buffer.Length < required)
            {
                byte[] grown = new byte[required + required / 4];
                Asn1Io.ArrayHelper.CopyArray(buffer, 0, grown, 0, length);
                buffer = grown;
                if (collectOnGrow)
                {
                    System.GC.Collect();
                }
            }
        }

        /// <summary>
        /// Only the written content is checked, so stale bytes past length never count toward a
        /// match.
        /// </summary>
        public bool StartsWith(byte[] prefix)
        {
            if (length < prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (buffer[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        public static bool ArrayStartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// i counts back from the end of both arrays, with 1 being the last byte.
        /// </summary>
        public static bool ArrayEndsWith(byte[] data, byte[] suffix)
        {
            if (data.Length < suffix.Length)
            {
                return false;
            }

            for (int i = 1; i <= suffix.Length; i++)
            {
                if (data[data.Length - i] != suffix[suffix.Length - i])
                {
                    return false;
                }
            }

            return true;
        }

        /**
        * 在缓冲区中从 start 开始向后搜索模式 pattern。
        */
        public static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            return IndexOfInRange(data, pattern, start, data.Length);
        }

        /**
        * 在缓冲区的一部分中搜索模式 pattern，从 start 开始到 end 为止。
        *
        * @param data 要搜索的缓冲区。
        * @param pattern 要搜索的模式。
        * @param start 搜索范围的起始位置。
        * @param end 搜索范围的终止位置（不包括），匹配必须完全位于该位置之前。
        *
        * @return 模式第一次出现的偏移量，未找到时返回 -1。
        */
        public static int IndexOfInRange(byte[] data, byte[] pattern, int start, int end)
        {
            // limit is the first start index where the pattern no longer fits before end. For
            // example, end 10 and a 3-byte pattern give limit 8, so the last candidate starts at 7
            // and covers 7..9.
            int limit = end - pattern.Length + 1;
            if (pattern.Length == 0 || limit < 0)
            {
                return -1;
            }

            byte first = pattern[0];
            // Each position is checked against the first byte, then the remaining bytes are
            // compared. The inner loop reaches pattern.Length only when every byte matched.
            for (int i = start; i < limit; i++)
            {
                if (data[i] == first)
                {
                    int j = 1;
                    for (; j < pattern.Length; j++)
                    {
                        if (data[i + j] != pattern[j])
                        {
                            break;
                        }
                    }

                    if (j == pattern.Length)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }


        public static int IndexOfBytes(byte[] data, byte[] pattern)
        {
            return IndexOfInRange(data, pattern, 0, data.Length);
        }

        /**
        * 在此缓冲区中搜索模式 pattern，从 start 开始到当前写入位置为止。
        */
        public int FindIndexFrom(byte[] pattern, int start)
        {
            return IndexOfInRange(buffer, pattern, start, length);
        }

        /**
        * 在此缓冲区中搜索模式 pattern，从 start 开始到 end 为止（不包括）。
        */
        public int FindIndexInRange(byte[] pattern, int start, int end)
        {
            return IndexOfInRange(buffer, pattern, start, end);
        }

        /**
        * 在此缓冲区中搜索模式 pattern，从 0 开始到当前写入位置为止。
        */
        public int FindIndex(byte[] pattern)
        {
            return IndexOfInRange(buffer, pattern, 0, length);
        }


        /**
        * 在缓冲区中反向查找模式。
        *
        * @param data 要搜索的缓冲区。
        * @param pattern 要搜索的模式。
        * @param start 反向搜索的起始位置（包括）。
        * @param stop 搜索停止的位置（不包括），-1 表示搜索到缓冲区开头。
        *
        * @return 找到的索引，未找到时返回 -1。
        */
        public static int LastIndexOfInRange(byte[] data, byte[] pattern, int start, int stop)
        {
            // Moves the starting point back so that a match beginning there still ends at the
            // given start. For example, start 9 and a 3-byte pattern begin scanning at 7.
            start -= pattern.Length - 1;
            if (start < 0)
            {
                return -1;
            }

            byte first = pattern[0];
            // stop is exclusive, so -1 lets the scan reach index 0.
            for (int i = start; i > stop; i--)
            {
                if (data[i] == first)
                {
                    int j = 1;
                    for (; j < pattern.Length; j++)
                    {
                        if (data[i + j] != pattern[j])
                        {
                            break;
                        }
                    }

                    if (j == pattern.Length)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /**
        * 在数组中反向查找模式，从数组的最后一个字节开始搜索。
        */
        public static int LastIndexOfBytes(byte[] data, byte[] pattern)
        {
            return LastIndexOfInRange(data, pattern, data.Length - 1, -1);
        }

        /**
        * 在此缓冲区中反向查找模式，从 start 位置（包括）开始搜索。
        */
        public int FindLastIndexFrom(byte[] pattern, int start)
        {
            // The scan starts from the given position, not from the written length, so bytes past
            // the length take part when start lies beyond it.
            return LastIndexOfInRange(buffer, pattern, start, -1);
        }

        /**
        * 在此缓冲区中反向查找模式，从已写入内容的最后一个字节开始搜索。
        */
        public int FindLastIndex(byte[] pattern)
        {
            return LastIndexOfInRange(buffer, pattern, length - 1, -1);
        }


        /**
        * 在 index 处以 4 字节大端形式写入整数 value。
        */
        public void WriteInt32At(int index, int value)
        {
            buffer[index + 3] = (byte)(value & 255);
            buffer[index + 2] = (byte)(value >> 8 & 255);
            buffer[index + 1] = (byte)(value >> 16 & 255);
            buffer[index] = (byte)(value >> 24 & 255);
        }

        /**
        * 读取 index 处以 4 字节大端形式存储的整数，与 WriteInt32At() 相对应。
        */
        public int ReadInt32At(int index)
        {
            // The bytes are combined most significant first, and the cast to int keeps the sign.
            // For example, FF FF FF FE reads back as -2.
            return (int)((((long)(buffer[index] & 255) << 8 | buffer[index + 1] & 255) << 8 | buffer[index + 2] & 255) << 8 | buffer[index + 3] & 255);
        }


        /**
        * 读取位于指定索引的字节。
        */
        public byte ByteAt(int index)
        {
            return buffer[index];
        }



        /**
        * 将此缓冲区已写入的内容复制到独立数组中。
        */
        public byte[] ToArray()
        {
            byte[] result = new byte[length];
            Asn1Io.ArrayHelper.CopyArray(buffer, 0, result, 0, length);
            return result;
        }

        /**
        * 获取包含缓冲区指定范围内容的独立数组。
        * @param start 开始索引（包括）。
        * @param end 结束索引（不包括）。
        */
        public byte[] Slice(int start, int end)
        {
            byte[] result = new byte[end - start];
            Asn1Io.ArrayHelper.CopyArray(buffer, start, result, 0, end - start);
            return result;
        }

        /**
        * 获取从 start 到已写入末尾的内容的独立数组。
        */
        public byte[] SliceFrom(int start)
        {
            return Slice(start, length);
        }

        /**
        * 返回此缓冲区中迄今为止已写入的长度。
        */
        public int GetLength()
        {
            return length;
        }

        /**
        * 返回内部缓冲区本身（不复制），其长度可能大于已写入的长度。
        * 有效字节数请使用 GetLength()。
        */
        public byte[] GetBuffer()
        {
            return buffer;
        }


        /// <summary>
        /// A null on either side gives false, even when both are null.
        /// </summary>
        public static bool ContentEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Negative offsets are treated as 0. When either side has fewer than count bytes from its
        /// offset, the result is false.
        /// </summary>
        public static bool RegionEquals(byte[] left, int leftOffset, byte[] right, int rightOffset, int count)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (leftOffset < 0)
            {
                leftOffset = 0;
            }

            if (rightOffset < 0)
            {
                rightOffset = 0;
            }

            if (left.Length - leftOffset < count || right.Length - rightOffset < count)
            {
                return false;
            }


            for (int i = 0; i < count; i++)
            {
                if (left[leftOffset + i] != right[rightOffset + i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Returns the position of the first candidate whose content equals value, or -1. A null
        /// value or null candidate never matches.
        /// </summary>
        public static int FindMatchingIndex(byte[] value, byte[][] candidates)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                if (ContentEquals(value, candidates[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /**
        * 将缓冲区中的字节数据作为字符串返回。
        */
        public string GetString()
        {
            // Unlike the methods below, this passes no encodingName, so it ignores WithEncoding.
            return ByteArrayHelper.GetString(buffer, 0, length);
        }

        /**
        * 以此缓冲区的编码将指定范围的字节数据作为字符串返回。
        */
        public string GetStringBetween(int start, int end)
        {
            return ByteArrayHelper.GetString(buffer, start, end - start, encodingName);
        }

        /**
        * 以此缓冲区的编码将全部已写入的字节数据作为字符串返回。
        */
        public string GetStringAll()
        {
            return ByteArrayHelper.GetString(buffer, 0, length, encodingName);
        }

    }
}
