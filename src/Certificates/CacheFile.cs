/*
 * Keeps a sparse local copy of a file on disk, split into 5 MiB blocks whose byte ranges are
 * tracked as Missing, Filled or Dirty, and saves that map to a hidden .metadata sidecar file. A
 * CacheFile starts unloaded, with no blocks and no open streams, and PrepareBlocks builds the
 * block map and opens both streams the first time they are needed. Downloaded bytes go through
 * FillMissingRanges, which writes only still-missing spans and marks them Filled, while local
 * writes and resizes mark spans Dirty; Commit later turns dirty blocks into Filled ones. Most
 * mutating methods end in SaveMetadata, which rewrites the whole sidecar so the data file and its
 * map stay in step. CacheBlock holds one block's ordered range list, and ByteRange is a single
 * half-open span with its kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Certificates {
    class CacheFile {
        public const int FormatVersion = 1;
        public const int StateNone = 0; 
        public const int MarkFilled = 1;
        public const int MarkDirty = 2;
        
        public const string MetadataFolder = ".metadata";
        public const string MetadataExtension = ".meta";

        /// <summary>
        /// Block granularity for the range map: 5242880 bytes is 5 MiB, so byte offset p belongs to
        /// block p / BlockSize; for example, offset 11 MiB falls in block 2.
        /// </summary>
        const long BlockSize = 5242880;
        
        string _dataPath = "", _metadataPath = "";
        /// <summary>
        /// Starts true and is cleared by every resize, write and read; nothing here sets it back
        /// except the UpToDate setter.
        /// </summary>
        bool _upToDate = true;
        long _length;
        /// <summary>
        /// True while local changes are uncommitted; it is persisted in the sidecar, and it also
        /// stops DeleteFiles from removing the files.
        /// </summary>
        bool _modified;
        DateTime _timestamp = DateTime.Now;
        CacheDrive _drive;
        Exception _lastError = null;
        /// <summary>
        /// SaveMetadata serializes this through a SaveState cast, so whatever is stored here must
        /// be a SaveState whenever the map is saved.
        /// </summary>
        object _metadata = null;
        bool _locked = false;
        long _minOffset = 0, _maxOffset = 0;
        DateTime _lastAccess = DateTime.MinValue;
        DateTime _lastWrite = DateTime.MinValue;
        DateTime _lastCheck = DateTime.MinValue;
        int _revision;
        bool _failed, _retrying;
        /// <summary>
        /// A null list means unloaded: there is no block map and there are no open streams.
        /// PrepareBlocks loads the file and DeleteFiles unloads it.
        /// </summary>
        List<CacheBlock> _blocks = null;
        FileStream _dataStream, _metadataStream;
        public bool Verified;
        public int AttemptCount;
        public bool Busy;
        public List<CacheRequest> Requests = new List<CacheRequest>();
        
        /// <summary>
        /// 获取本地文件完整路径
        /// </summary>
        public string DataPath { get { return _dataPath; } }
        public bool Modified { get { return _modified; } }
        public bool UpToDate {
            get { return _upToDate; }
            set { _upToDate = value; }
        }
        /// <summary>
        /// 获取或设置本地文件的最后修改时间
        /// </summary>
        public DateTime Timestamp {
            get { return _timestamp; }
            set { _timestamp = value; }
        }
        /// <summary>
        /// 文件长度
        /// </summary>
        public long Length { get { return _length; } }
        public bool HasMetadata { get { return _metadata != null; } }
        public object Metadata { get { return _metadata; } }
        public bool Locked {
            get { return _locked; }
            set { _locked = value; }
        }
        public bool Retrying {
            get { return _retrying; }
            set { _retrying = value; }
        }
        public bool Failed {
            get { return _failed; }
            // Setting Failed to either value also ends any retry in progress.
            set {
                _failed = value;
                _retrying = false;
            }
        }
        public Exception LastError {
            get { return _lastError; }
            set { _lastError = value; }
        }
        public int Revision {
            get { return _revision; }
            // Persists the revision at once; while the file is unloaded SaveMetadata returns
            // early, so the value lives only in memory until the next save.
            set {
                _revision = value;
                SaveMetadata();
            }
        }
        public bool IsUnloaded { get { return _blocks == null; } }
        public long MinOffset {
            get { return _minOffset; }
            set { _minOffset = value; }
        }
        public long MaxOffset {
            get { return _maxOffset; }
            set { _maxOffset = value; }
        }
        public DateTime LastAccess {
            get { return _lastAccess; }
            set { _lastAccess = value; }
        }
        public DateTime LastWrite {
            get { return _lastWrite; }
            set { _lastWrite = value; }
        }
        public DateTime LastCheck {
            get { return _lastCheck; }
            set { _lastCheck = value; }
        }
        
        /// <summary>
        /// Creates an unloaded entry from a caller-supplied length and touches no files; blocks and
        /// streams appear on the first PrepareBlocks.
        /// </summary>
        public CacheFile(string path, long length, CacheDrive drive) {
            _dataPath = path;
            _drive = drive;
            _length = length;
            _metadataPath = GetMetadataPath(_dataPath);
        }
        /// <summary>
        /// Loads an existing cache entry: the length comes from the data file on disk, and the
        /// range map, flags and saved state come from the sidecar, which must exist and be
        /// non-empty.
        /// </summary>
        public CacheFile(string path, CacheDrive drive) {
            _dataPath = path;
            _drive = drive;
            _length = new FileInfo(path).Length;
            _metadataPath = GetMetadataPath(_dataPath);
            // Opens both streams with OpenOrCreate, so a missing sidecar becomes an empty file and
            // then fails the empty check below.
            PrepareBlocks();

            byte[] data = null;
            // The sidecar is already open read-write through OpenStreams, so this second read
            // handle must share Write, and the earlier handle must share Read, or the open fails.
            using (FileStream stream = new FileStream(_metadataPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | FileShare.Delete)) {
                data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
            }
            try {
                ByteBuffer3 bin = new ByteBuffer3(data);
                if (bin.GetLength() == 0) {
                    throw new CngException("Metadata file is empty: " + _metadataPath);
                }
                // Field order mirrors SaveMetadata: format byte (ignored), modified flag,
                // timestamp ticks, an unused string, revision byte, saved-state flag with its
                // blob, then the block count and each block's ranges.
                bin.ReadByte();
                _modified = bin.ReadByte() == 1;
                _timestamp = new DateTime(bin.ReadUInt64());
                bin.ReadStringDefault();
                _revision = bin.ReadByte();
                if (bin.ReadByte() == 1) {
                    _metadata = SaveState.FromBytes(bin.ReadBlob());
                }
                int count = bin.ReadUInt32();
                // The all-Missing blocks that PrepareBlocks built from the disk length are thrown
                // away in favour of the stored map.
                _blocks.Clear();
                for (int iA = 0; iA < count; iA++) {
                    _blocks.Add(CacheBlock.ReadFrom(bin));
                }
            } catch (Exception ex) {
                // Any parse failure leaves the object unloaded with no file handles held, and is
                // rethrown as a CngException that carries the inner message.
                try { _dataStream.Close(); } catch (Exception) { }
                try { _metadataStream.Close(); } catch (Exception) { }
                _dataStream = _metadataStream = null;
                _blocks = null;
                throw new CngException("Unexpected cache file structure: " + ex.Message);
            }
        }
        /// <summary>
        /// Accepts local changes as the new baseline. It does nothing when the file is unmodified;
        /// otherwise it drops the saved state and turns each dirty block into one Filled range of
        /// the same size with a zero baseline, then persists the map with a fresh timestamp.
        /// </summary>
        public void Commit() {
            if (!_modified) return;
            _modified = false;
            _metadata = null;
            if (_blocks != null) {
                for (int iA = 0; iA < _blocks.Count; iA++) {
                    if (_blocks[iA].IsDirty) {
                        _blocks[iA] = new CacheBlock(_blocks[iA].Size, ByteRange.Filled);
                    }
                }
            }
            _timestamp = DateTime.Now;
            SaveMetadata();
        }
        /// <summary>
        /// Drops the saved state in memory. The sidecar is rewritten only for a zero-length file,
        /// which is then also treated as unmodified; otherwise the change waits for the next save.
        /// </summary>
        public void DiscardMetadata() {
            if (!HasMetadata) return;
            _metadata = null;
            _timestamp = DateTime.Now;
            if (Length == 0) {
                _modified = false;
                SaveMetadata();
            }
        }
        /// <summary>
        /// Grows or shrinks the data file and block map to exactly length bytes and marks the file
        /// modified. For example, going from 7 MiB to 12 MiB tops the 2 MiB last block up to 5 MiB,
        /// dirtying the new 3 MiB, then appends one dirty 2 MiB block.
        /// </summary>
        public void Resize(long length) {
            if (_length == length) return;
            // Blocks and the data stream must exist before SetLength and the block edits.
            PrepareBlocks();
            _dataStream.SetLength(length);

            if (_length < length) {
                if (_blocks.Count > 0) {
                    CacheBlock last = _blocks[_blocks.Count - 1];
                    // A partial last block is filled first so that every block except the last
                    // stays exactly BlockSize, which the offset / BlockSize indexing elsewhere
                    // relies on.
                    if (last.Size < BlockSize) {
                        int addLen = (int)Math.Min(length - _length, BlockSize - last.Size);
                        last.Size += addLen;
                        last.MarkDirty(last.Size - addLen, addLen);
                        _length += addLen;
                    }
                }
                while (_length < length) {
                    int iAddLen = (int)Math.Min(length - _length, BlockSize);
                    CacheBlock block = new CacheBlock(iAddLen, ByteRange.Dirty);
                    _blocks.Add(block);
                    _length += iAddLen;
                }
            }else {
                // Shrinking trims from the end: 12 MiB to 6 MiB drops the 2 MiB block, then cuts
                // the 5 MiB block to 1 MiB. A difference equal to the last block's size removes
                // that block whole.
                while (_length > length) {
                    CacheBlock last = _blocks[_blocks.Count - 1];
                    if (_length - length < last.Size) {
                        last.Size -= (int)(_length - length);
                        _length = length;
                    } else {
                        _blocks.RemoveAt(_blocks.Count - 1);
                        _length -= last.Size;
                    }
                }
            }
            _length = length;
            _modified = true;
            _upToDate = false;
            _timestamp = DateTime.Now;
            SaveMetadata();
        }
        /// <summary>
        /// Writes local data as Dirty. It first grows the file when the write ends past the current
        /// length, so that MarkRange finds a block for every byte, then persists the map.
        /// </summary>
        public void WriteRange(long position, byte[] data, int count) {
            if (position + count > _length) 
                Resize(position + count);
            PrepareBlocks();
            _dataStream.Seek(position, System.IO.SeekOrigin.Begin);
            _dataStream.Write(data, 0, count);
            MarkRange(position, count, ByteRange.Dirty);

            _modified = true;
            _upToDate = false;
            _timestamp = DateTime.Now;
            SaveMetadata();
        }
        public void ReadRange(long position, byte[] buffer, int count, ref int read) {
            // Reads are clamped to the file end; a position at or past the end yields a count of
            // zero.
            if (position + count > _length) 
                count = (int)Math.Max(0, _length - position);
            PrepareBlocks();
            _dataStream.Seek(position, System.IO.SeekOrigin.Begin);
            read = _dataStream.Read(buffer, 0, count);
            // A read never changes the range map, so metadata is not saved, but UpToDate is still
            // cleared and the timestamp refreshed.
            _upToDate = false;
            _timestamp = DateTime.Now;
        }
        /// <summary>
        /// Only repaths when the blocks are unloaded; streams are closed before moving because they
        /// hold the files open, and a failed move restores the old paths and streams and rethrows.
        /// </summary>
        public void MoveTo(string path) {
            string metadataPath = GetMetadataPath(path);

            string oldDataPath = _dataPath, oldMetadataPath = _metadataPath;
            _dataPath = path; _metadataPath = metadataPath;

            // EnsureFolders creates the target folders. If the sidecar move fails, the data file
            // is moved back to its old path before the old paths are restored and the streams
            // reopened; after success the streams reopen at the new paths.
            if (_blocks != null) {
                try { _dataStream.Close(); } catch (Exception) { }
                try { _metadataStream.Close(); } catch (Exception) { }

                EnsureFolders();
                try { File.Move(oldDataPath, _dataPath); } catch (Exception) {
                    _dataPath = oldDataPath; _metadataPath = oldMetadataPath;
                    OpenStreams();
                    throw;
                }
                try { File.Move(oldMetadataPath, _metadataPath); } catch (Exception) {
                    File.Move(_dataPath, oldDataPath);
                    _dataPath = oldDataPath; _metadataPath = oldMetadataPath;
                    OpenStreams();
                    throw;
                }

                OpenStreams();
            }
        }
        /// <summary>
        /// Stores the saved state and reuses WriteRange with a zero count. That writes no bytes and
        /// marks no ranges, but it loads the file, sets Modified, clears UpToDate and persists the
        /// sidecar along with this state.
        /// </summary>
        public void SetMetadata(object metadata) {
            _metadata = metadata;
            WriteRange(0, ConfigurableProvider.EmptyBytes, 0);
        }
        /// <summary>
        /// Unloads the file. The data file and the sidecar are deleted from disk only when there
        /// are no uncommitted changes; a modified file keeps both on disk.
        /// </summary>
        public void DeleteFiles() {
            if (_blocks != null) {
                try {
                    _dataStream.Close();
                } catch (Exception) { }
                try {
                    _metadataStream.Close();
                } catch (Exception) { }

                if (!Modified) {
                    try {
                        File.Delete(_dataPath);
                    } catch (Exception) { }
                    try {
                        File.Delete(_metadataPath);
                    } catch (Exception) { }
                }
                _dataStream = _metadataStream = null;

                _blocks.Clear();
                _blocks = null;
            }
        }
        /// <summary>
        /// 将二进制写入到本地文件中，同时更新缓存
        /// </summary>
        public void FillMissingRanges(long position, byte[] data) {
            PrepareBlocks();

            string scached = "";
            // Writes only the spans of [position, position + data.Length) that are still Missing,
            // so Dirty local edits and already Filled bytes are kept. For example, position 0 with
            // 100 bytes and a missing span [40, 60) writes data[40..60) at offset 40.
            List<ByteRange> missings = GetRanges(position, data.Length);
            if (missings.Count == 0) {
                _drive.LogFileDebug(_dataPath, "WriteLocalFile: Data already exists in range: [" + position + ", " + (position + data.Length) + "].");
                return;
            }
            for (int iA = 0; iA < missings.Count; iA++) {
                ByteRange range = missings[iA];
                // range.Start is an absolute file offset, so subtracting position gives the
                // matching index into data.
                int dataOffset = (int)(range.Start - position);
                _dataStream.Seek(range.Start, SeekOrigin.Begin);
                _dataStream.Write(data, dataOffset, (int)(range.Length));
                MarkRange(range.Start, range.Length, ByteRange.Filled);

                scached += string.Format("[{0}, {1})", range.Start, range.End);
            }
            _drive.LogFileDebug(_dataPath, "WriteLocalFile: Following ranges have been filled: " + scached);
            _timestamp = DateTime.Now;
            SaveMetadata();
        }
        /// <summary>
        /// Unlike ReadRange, this neither clamps nor loads: the streams must already be open, and
        /// the number of bytes actually read is not reported.
        /// </summary>
        public void ReadRaw(long position, byte[] buffer, int offset, int count) {
            _dataStream.Seek(position, System.IO.SeekOrigin.Begin);
            _dataStream.Read(buffer, offset, count);
        }
        /// <summary>
        /// Adds up, over dirty blocks only, each block's size minus its baseline; the blocks must
        /// be loaded.
        /// </summary>
        public long GetModifiedBytes() {
            long total = 0;
            for (int iA = 0; iA < _blocks.Count; iA++) {
                total += _blocks[iA].GetModifiedSize();
            }
            return total;
        }
        /// <summary>
        /// Picks the block containing position; for example, position 11 MiB sets the baseline of
        /// block 2. The blocks must be loaded and position must be below the length.
        /// </summary>
        public void SetBlockBaseline(long position, long baseline) {
            int sectorIndex = (int)(position / BlockSize);
            _blocks[sectorIndex].SetBaseline(baseline);
        }
        /// <summary>
        /// 返回数据尚未填充的区块
        /// </summary>
        public List<ByteRange> GetRanges(long position, long length) {
            // While unloaded nothing is known locally, so the whole requested span is reported as
            // missing.
            List<ByteRange> result = new List<ByteRange>();
            if (_blocks == null) {
                result.Add(new ByteRange(position, position + length));
                return result;
            }
            long from = position;
            long to = position + length;
            int blockIndex = (int)(from / BlockSize);
            // Block start of the first touched block; e.g. position 6 MB gives blockIndex 1, thisStart 5
            // MB.
            long thisStart = blockIndex * BlockSize;
            // Walks the span block by block, clipping it to block-relative offsets. For example,
            // position 4 MiB with length 2 MiB queries block 0 for [4 MiB, 5 MiB) and block 1 for
            // [0, 1 MiB); the span must lie within the file.
            while (from < to) {
                CacheBlock block = _blocks[blockIndex];

                long localFrom = 0;
                long localEnd = BlockSize;
                if (localFrom + thisStart < from)
                    localFrom = from - thisStart;
                if (localEnd + thisStart > to)
                    localEnd = to - thisStart;

                ByteRange[] missingRanges = block.GetRangesAt(localFrom, localEnd, thisStart);
                result.AddRange(missingRanges);

                from = thisStart + localEnd;
                blockIndex++;
                thisStart += BlockSize;
            }
            return result;
        }
        /// <summary>
        /// Builds a skeleton map with one range per block: blocks without dirty bytes become wholly
        /// Missing and dirty blocks wholly Dirty. For each dirty block, its still-Missing spans, in
        /// file offsets, are appended to the caller's ranges list.
        /// </summary>
        public List<CacheBlock> CollectBlocks(List<ByteRange> ranges) {
            List<CacheBlock> blocks = new List<CacheBlock>();
            if (_blocks == null) return blocks;
            for (int iA = 0; iA < _blocks.Count; iA++) {
                if (!_blocks[iA].IsDirty) {
                    blocks.Add(new CacheBlock(_blocks[iA].Size, ByteRange.Missing));
                } else {
                    blocks.Add(new CacheBlock(_blocks[iA].Size, ByteRange.Dirty));
                    ByteRange[] missingRanges = _blocks[iA].GetRangesAt(0, _blocks[iA].Size, iA * BlockSize);
                    ranges.AddRange(missingRanges);
                }
            }
            return blocks;
        }
        /// <summary>
        /// The sidecar sits in a .metadata subfolder beside the data file, with .meta appended to
        /// the name; for example, C:\cache\a.bin maps to C:\cache\.metadata\a.bin.meta.
        /// </summary>
        string GetMetadataPath(string path) {
            string directory = Path.GetDirectoryName(path);
            string file = Path.GetFileName(path);
            return Path.Combine(directory, MetadataFolder + "\\" + file + MetadataExtension);
        }
        /// <summary>
        /// Creates any missing parent folder for either file, and marks the metadata folder hidden
        /// when it is created here.
        /// </summary>
        void EnsureFolders() {
            string dataFolder = Path.GetDirectoryName(_dataPath);
            string metadataFolder = Path.GetDirectoryName(_metadataPath);
            if (!Directory.Exists(dataFolder)){
                FolderUtil.CreateDirectory(dataFolder);
            }
            if (!Directory.Exists(metadataFolder)){
                FolderUtil.CreateDirectory(metadataFolder).Attributes |= System.IO.FileAttributes.Hidden;
            }
        }
        /// <summary>
        /// Both files are opened read-write with OpenOrCreate and shared for reading only, so other
        /// handles can read them but not write them while the file is loaded.
        /// </summary>
        void OpenStreams() {
            _dataStream = new FileStream(_dataPath, System.IO.FileMode.OpenOrCreate, FileAccess.ReadWrite, System.IO.FileShare.Read);
            _metadataStream = new FileStream(_metadataPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
        }
        /// <summary>
        /// Lazy load that most stream-using methods call first. It builds an all-Missing map for
        /// the current length (12 MiB gives blocks of 5, 5 and 2 MiB), then creates the folders and
        /// opens the streams; once loaded it does nothing.
        /// </summary>
        void PrepareBlocks() {
            if (_blocks == null) {
                _drive.LogFileDebug(_dataPath, "Prepare the cache file for write: File length =" + _length);
                _blocks = new List<CacheBlock>();
                long offset = 0;
                while (offset < _length) {
                    int size = (int)Math.Min(_length - offset, BlockSize);
                    _blocks.Add(new CacheBlock(size, ByteRange.Missing));
                    offset += size;
                }
                EnsureFolders();
                OpenStreams();
            }
        }
        /// <summary>
        /// Splits an absolute span at block boundaries and marks each piece at its block-relative
        /// offset; kinds other than Filled or Dirty mark nothing but still advance.
        /// </summary>
        void MarkRange(long position, long length, int kind) {
            long from = position, to = position + length;
            while (from < to) {
                int blockIndex = (int)(from / BlockSize);
                CacheBlock section = _blocks[blockIndex];
                int subFrom = (int)(from - blockIndex * BlockSize);
                int subLen = (int)(
                    (blockIndex + 1) * BlockSize > to ? to - from : BlockSize - subFrom
                    );
                if (kind == ByteRange.Filled)
                    section.MarkFilled(subFrom, subLen);
                else if (kind == ByteRange.Dirty)
                    section.MarkDirty(subFrom, subLen);

                from += subLen;
            }
        }
        /// <summary>
        /// Rewrites the whole sidecar from offset 0 and truncates it to the new size so a shorter
        /// record leaves no stale tail; does nothing while unloaded.
        /// </summary>
        void SaveMetadata() {
            if (_metadataStream == null) return;

            ByteBuffer3 buffer = new ByteBuffer3(256, true);
            buffer.WriteByteValue(1);
            buffer.WriteByteValue(_modified ? 1 : 0);
            buffer.WriteUInt64(_timestamp.Ticks);
            buffer.WriteString("");
            buffer.WriteByteValue(_revision);

            buffer.WriteByteValue(HasMetadata ? 1 : 0);
            if (HasMetadata) {
                byte[] dec = ((SaveState)_metadata).ToBytes();
                buffer.WriteBlob(dec);
            }

            buffer.WriteUInt32(_blocks.Count);
            for (int i = 0; i < _blocks.Count; i++)
                _blocks[i].WriteTo(buffer);

            byte[] data = buffer.ToArray();
            _metadataStream.Seek(0, System.IO.SeekOrigin.Begin);
            _metadataStream.Write(data, 0, data.Length);
            _metadataStream.SetLength(data.Length);
            _metadataStream.Flush();
        }
    }

    /// <summary>
    /// Tracks one block as a linked list of contiguous ranges in block-relative offsets, running
    /// from 0 to Size, each tagged Missing, Filled or Dirty. The baseline is kept only in memory;
    /// WriteTo does not write it.
    /// </summary>
    class CacheBlock {
        long _baseline = 0;
        LinkedList<ByteRange> _ranges = new LinkedList<ByteRange>();
        public CacheBlock(int size, int kind) {
            _ranges.AddFirst(new ByteRange(0, size, kind));
        }
        /// <summary>
        /// Leaves the list empty so that ReadFrom can fill it from the sidecar.
        /// </summary>
        private CacheBlock() { }

        /// <summary>
        /// 获取或设置当前的已保存数据长度
        /// </summary>
        public int Size {
            get { return (int)_ranges.Last.Value.End; }
            // Growing appends a Dirty range, or extends a trailing Dirty one, after dropping a
            // zero-length last range. Shrinking removes ranges that start past the new end and
            // cuts the last one, so a range starting exactly at the new end remains with zero
            // length.
            set {
                if (_ranges.Last.Value.End == value)
                    return;
                int end = value;
                ByteRange last = _ranges.Last.Value;
                if (last.End < end) {
                    if (last.Kind != ByteRange.Dirty) {
                        if (last.Length == 0)
                            _ranges.RemoveLast();
                        _ranges.AddLast(new ByteRange(last.End, end, ByteRange.Dirty));
                    } else {
                        last.End = end;
                    }
                }else {
                    while (_ranges.Last.Value.Start > end) {
                        _ranges.RemoveLast();
                    }
                    _ranges.Last.Value.End = end;
                }
            }
        }
        public bool IsDirty {
            get {
                for (var iter = _ranges.First; iter != null; iter = iter.Next) {
                    if (iter.Value.Kind == ByteRange.Dirty) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 获取本段中没有填充数据的区块，使用相对本段起始点计算的地址，相对地址为参数from/to
        /// </summary>
        /// <param name="from">相对位置</param>
        /// <param name="to">结束位置</param>
        /// <param name="baseOffset">本段在整个文件数据中的起始点</param>
        public ByteRange[] GetRangesAt(long from, long to, long baseOffset) {
            List<ByteRange> result = new List<ByteRange>();
            for (var iter = _ranges.First; iter != null; iter = iter.Next) {
                if (iter.Value.Kind != ByteRange.Missing) continue;
                if (to <= iter.Value.Start || from >= iter.Value.End) continue;
                result.Add(new ByteRange(iter.Value.Start + baseOffset, iter.Value.End + baseOffset));
            }

            if(result.Count > 0) {
                from += baseOffset;
                to += baseOffset;

                int last = result.Count - 1;
                if (result[0].Start < from) {
                    result[0].Start = from;
                }
                if (result[last].End > to) {
                    result[last].End = to;
                }
            }

            return result.ToArray();
        }
        public void MarkDirty(int from, int length) {
            SetRange(from, length, ByteRange.Dirty);
        }
        public void MarkFilled(int from, int length) {
            SetRange(from, length, ByteRange.Filled);
        }
        /// <summary>
        /// Overwrites the span with one range of the given kind, splitting a boundary range of
        /// another kind and removing every range in between. For example, Missing [0,100), Filled
        /// [100,200), Missing [200,300) set Dirty from 50 for 200 bytes ends as Missing [0,50),
        /// Dirty [50,250), Missing [250,300). The span must lie within the block.
        /// </summary>
        void SetRange(int from, int length, int kind) {
            int to = from + length;

            // fiter becomes the first range ending after from and titer the last range starting
            // before to: the nodes the span touches at each end.
            var fiter = _ranges.First;
            while (fiter.Value.End <= from)
                fiter = fiter.Next;
            var titer = _ranges.Last;
            while (titer.Value.Start >= to)
                titer = titer.Previous;

            //拆成 [xxx][已填充][xxx] 或者 [已填充][xx]
            if (fiter.Value.Kind != kind && fiter.Value.Start < from) {
                _ranges.AddBefore(fiter, new ByteRange(fiter.Value.Start, from, fiter.Value.Kind));
                fiter.Value.Start = from;
            }
            if (titer.Value.Kind != kind && titer.Value.End > to) {
                _ranges.AddAfter(titer, new ByteRange(to, titer.Value.End, titer.Value.Kind));
                titer.Value.End = to;
            }

            // fiter now covers the whole target, so the nodes after it up to and including titer
            // are removed; a boundary range of the same kind is absorbed rather than split.
            fiter.Value.End = titer.Value.End;
            fiter.Value.Kind = kind;
            fiter = fiter.Next;
            titer = titer.Next;
            while (fiter != titer) {
                var next = fiter.Next;
                _ranges.Remove(fiter);
                fiter = next;
            }
        }
        /// <summary>
        /// Reads the range count, then Start, End and Kind for each range, matching WriteTo; the
        /// baseline is not stored, so it starts at 0.
        /// </summary>
        public static CacheBlock ReadFrom(ByteBuffer3 buffer) {
            CacheBlock block = new CacheBlock();
            int count = buffer.ReadUInt32();
            for (int i = 0; i < count; i++) {
                block._ranges.AddLast(new ByteRange(buffer.ReadUInt32(), buffer.ReadUInt32(), buffer.ReadByte()));
            }
            return block;
        }
        public void WriteTo(ByteBuffer3 buffer) {
            buffer.WriteUInt32(_ranges.Count);
            for (var iter = _ranges.First; iter != null; iter = iter.Next) {
                buffer.WriteUInt32Value(iter.Value.Start);
                buffer.WriteUInt32Value(iter.Value.End);
                buffer.WriteByteValue(iter.Value.Kind);
            }
        }
        public void SetBaseline(long value) {
            _baseline = value;
        }
        /// <summary>
        /// A dirty 5 MiB block with a 3 MiB baseline reports 2 MiB; a block with no dirty range
        /// reports 0.
        /// </summary>
        public long GetModifiedSize() { return IsDirty ? Size - _baseline : 0; }
    }
    /// <summary>
    /// A half-open span [Start, End) with a kind code; the two-argument constructor makes a Missing
    /// range.
    /// </summary>
    class ByteRange {
        public const int Missing = 0;
        public const int Filled = 1;
        public const int Dirty = 2;
        public long Start = -1;
        public long End = -1;
        public int Kind;
        public long Length { get { return End - Start; } }

        public ByteRange(long from, long to, int kind) {
            this.Start = from;
            this.End = to;
            this.Kind = kind;
        }
        public ByteRange(long from, long to) : this(from, to, Missing) { }
    }
}
