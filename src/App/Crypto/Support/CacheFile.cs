/*
 * Keeps a local copy of a file's bytes and a paired metadata record describing, per 5242880-byte
 * block, which ranges are empty, filled or changed locally. The object starts unopened; EnsureOpen
 * builds the CacheBlock list and opens both files, and a non-null block list marks the open state.
 * WriteRange and WriteMissingRanges split spans per block through MarkRange, then SaveMetadata
 * rewrites the record, which the loading constructor reads back in the same field order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace App.Crypto.Support {
    /// <summary>
    /// Local cache copy of a remote file. The data is split into blocks of 5 MB, and for each block the
    /// ranges that are missing, filled with downloaded data or modified locally are tracked. This state is
    /// kept in a paired metadata file inside a hidden .metadata folder next to the cache file.
    /// </summary>
    class CacheFile {
        // Supported Cache File State Information and Attributes
        public const string MetadataFolder = ".metadata"; // Directory where the metadata files are stored
        public const string MetaExtension = ".meta";     // Cache file metadata extension.
        public const int StateFilled = 1;              // Range holds data written from the server.
        public const int StatePlain = 0;              // Range holds no data yet.
        public const int StateLoaded = 1;
        public const int StateModified = 2;              // Range has been modified locally.

        private long _length;                      // Actual underlying cache file length in bytes.
        private bool _isDirty;                      // Set once data has been written to the cache file.
        private FileCacheDrive _drive;                      // Access to the logging class.
        private Exception _lastException;                // Information about exception during a previous request
        /// <summary>
        /// Stored as object, but SaveMetadata casts it to SerializedState, so only that type may be
        /// stored here.
        /// </summary>
        private object _metadata;
        private bool _isPinned;
        private long _readOffset;
        private long _writeOffset;
        private int _version;
        private bool _isFullyCached;
        private bool _isStale;
        private FileStream _dataStream;               // File stream where the file data is written
        private FileStream _metaStream;                // File stream where the cache file state information is kept
        private List<CacheBlock> _blocks;                // Blocks of the cache file, null while the file is not open
        public bool IsRemote;
        public int Priority = 0;
        public bool NeedsRefresh = false;
        private string _filePath = "";               // Actual cache file
        private string _metaPath = "";               // This is the cache file metadata file. It is normally hidden from the user. The file always ends with '.meta'
        /// <summary>
        /// WriteRange, ReadAt and SetLength set this false; only the IsClean setter makes it true
        /// again.
        /// </summary>
        private bool _isClean = true;
        private DateTime _lastModified = DateTime.Now;
        private DateTime _lastFetched = DateTime.MinValue;
        private DateTime _lastVerified = DateTime.MinValue;
        private DateTime _lastRequested = DateTime.MinValue;

        public List<CacheItem> Requests = new List<CacheItem>();

        /// <summary>
        /// Creates an unopened cache for a file expected to be r bytes long; nothing on disk is
        /// touched until a method calls EnsureOpen.
        /// </summary>
        public CacheFile( string path, long r, FileCacheDrive c) {
            _filePath = path; _drive = c; _length = r; _metaPath = GetMetadataPath(_filePath);
        }
        // Loads an existing cache file together with its metadata file
        public CacheFile(string path, FileCacheDrive c) {
            _filePath = path;
            _drive = c;
            _length = new FileInfo(path).Length;
            _metaPath = GetMetadataPath(_filePath);
            // EnsureOpen runs first so both files are open and _blocks exists; the plain blocks it
            // derives from the length are replaced by the saved ones below.
            EnsureOpen();

            byte[] b = null;
            // A second handle reads the whole record; its share flags must allow the read-write
            // _metaStream that EnsureOpen already holds, or the open fails.
            using (FileStream metaStream = new FileStream(_metaPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Write | FileShare.Delete)) {
                b = new byte[metaStream.Length];
                metaStream.Read(b, 0, b.Length);
            }
            try {
                BinaryBuffer h = new BinaryBuffer(b);
                if (h._q2c() == 0) {
                    throw new CacheFormatException("Metadata file is empty: " + _metaPath);
                }
                // Fields are read in SaveMetadata's order: the leading value and the string are
                // skipped, then come dirty flag, ticks, version, metadata flag with optional
                // bytes, block count and blocks.
                h._2wA();
                _isDirty = h._2wA() == 1;
                _lastModified = new DateTime(h._jId());
                h._uCA();
                _version = h._2wA();
                bool s = h._2wA() == 1;
                if (s) {
                    _metadata = SerializedState._NEb(h._LDb()); //Reads a byte[]
                }
                int e = h._4hB();
                _blocks.Clear();
                for (int i = 0; i < e; i++) {
                    _blocks.Add(CacheBlock.ReadBlock(h));
                }
            } catch (Exception x) {
                // Closes the handles EnsureOpen opened so neither file stays held after the
                // constructor throws; the empty-record case is caught here too and rewrapped.
                _dataStream.Close(); _metaStream.Close();
                _dataStream = (_metaStream = null); _blocks = null;
                throw new CacheFormatException("Unexpected cache file structure: " + x.Message);
            }
        }

        public string FilePath { get { return _filePath; } }// Returns the full path to the file that this cache refers to
        public bool IsDirty { get { return _isDirty; } } // Does cache file have any written data ?
        public bool IsClean { get { return _isClean; } set { _isClean = value; } }
        public DateTime LastModified { get { return _lastModified; } set { _lastModified = value; } }
        public long Length { get { return _length; } }   // Actual cache file length
        public bool HasMetadata { get { return _metadata != null; } }
        public object Metadata { get { return _metadata; } }
        public bool IsPinned { get { return _isPinned; } set { _isPinned = value; } }
        public bool IsStale { get { return _isStale; } set { _isStale = value; } }
        public bool IsFullyCached { get { return _isFullyCached; } set { _isFullyCached = value; _isStale = false; } }
        public Exception LastException { get { return _lastException; } set { _lastException = value; } }
        /// <summary>
        /// Setting Version saves the record at once; SaveMetadata does nothing while the file is
        /// unopened.
        /// </summary>
        public int Version { get { return _version; } set { _version = value; SaveMetadata(); } }
        public bool HasNoBlocks { get { return _blocks == null; } } // True while the block list is not loaded.
        public long ReadOffset { get { return _readOffset; } set { _readOffset = value; } }
        public long WriteOffset { get { return _writeOffset; } set { _writeOffset = value; } }
        // Times
        public DateTime LastFetched { get { return _lastFetched; } set { _lastFetched = value; } }
        public DateTime LastVerified { get { return _lastVerified; } set { _lastVerified = value; } }
        public DateTime LastRequested { get { return _lastRequested; } set { _lastRequested = value; } }

        public void CommitChanges() { // Marks all modified blocks as filled
            if (!_isDirty) {
                return;
            }
            // Each block holding any modified range is rebuilt as one filled range over its whole
            // size, plain gaps included, while other blocks keep their ranges.
            _isDirty = false;
            _metadata = null;
            if (_blocks != null) {
                for (int i = 0; i < _blocks.Count; i++) {
                    if (_blocks[i].HasModifiedRanges) {
                        _blocks[i] = new CacheBlock(_blocks[i].Size, 1);
                    }
                }
            }
            _lastModified = DateTime.Now;
            SaveMetadata();
        }

        public void ClearMetadata() {
            if (!HasMetadata) {
                return;
            }
            _metadata = null;
            _lastModified = DateTime.Now;
            // Only a zero-length file clears the dirty flag and saves here; otherwise the cleared
            // metadata is written by a later SaveMetadata.
            if (Length == 0) {
                _isDirty = false;
                SaveMetadata();
            }
        }

        public void SetLength(long r) {
            if (_length == r) {
                return;
            }
            EnsureOpen();
            _dataStream.SetLength(r);
            // Growing first fills the last block up to 5242880 bytes, then appends modified
            // blocks. Example: length 6000000 (blocks 5242880 and 757120) grown to 12000000 adds
            // 4485760 bytes to block 1, reaching 10485760, then a new block of 1514240.
            if (_length < r) {
                if (_blocks.Count > 0) {
                    CacheBlock o = _blocks[_blocks.Count - 1];
                    if (o.Size < 5242880) {
                        int e = (int)Math.Min(r - _length, (long)5242880 - o.Size);
                        o.Size += e;
                        o.MarkDirty(o.Size - e, e);
                        _length += e;
                    }
                }
                while (_length < r) {
                    int len = (int)Math.Min(r - _length, 5242880);
                    CacheBlock newSubFile = new CacheBlock(len, StateModified);
                    _blocks.Add(newSubFile);
                    _length += len;
                }
            }
            // Shrinking removes trailing blocks while the excess is at least their size, then
            // trims the last. Example: 12000000 to 5000000 removes 1514240 and 5242880, then trims
            // block 0 by 242880; an excess equal to a block's size removes it rather than leaving
            // it empty.
            while (_length > r) {
                CacheBlock j = _blocks[_blocks.Count - 1];
                if (_length - r < j.Size) {
                    j.Size -= (int)((long)_length - r);
                    _length = r;
                } else {
                    _blocks.RemoveAt(_blocks.Count - 1);
                    _length -= j.Size;
                }
            }
            _length = r;
            _isDirty = true;
            _isClean = false;
            _lastModified = DateTime.Now;
            SaveMetadata();
        }

        public void WriteRange(long a, byte[] b, int c) {
            EnsureOpen();
            _dataStream.Seek(a, SeekOrigin.Begin);
            _dataStream.Write(b, 0, c);
            // The span is marked modified block by block and the whole record is rewritten on
            // every call; a + c must stay within Length, since MarkRange indexes the block list
            // directly.
            MarkRange(a, c, StateModified);
            _isDirty = true;
            _isClean = false;
            _lastModified = DateTime.Now;
            SaveMetadata();
        }
        public void ReadAt(long a, byte[] b, int c, ref int d) {
            EnsureOpen();
            _dataStream.Seek(a, SeekOrigin.Begin);
            // d receives what FileStream.Read returned, which can be less than c near the end of
            // the file.
            d = _dataStream.Read(b, 0, c);
            _isClean = false;
            _lastModified = DateTime.Now;
        }

        // Moves the cache file and its metadata file to a new path
        public void MoveTo(string path) {
            // The new paths are stored first; when the block list is not loaded that is all that
            // happens, and no file on disk moves.
            string toMetaPath = GetMetadataPath( path);
            string currentFile = _filePath; string currentMetaPath = _metaPath;
            _filePath = path; _metaPath = toMetaPath;
            if (_blocks != null) {
                // Both handles are closed first because OpenStreams opened them without delete
                // sharing, which blocks File.Move; close errors are ignored.
                try {
                    _dataStream.Close();
                } catch (Exception)  { }

                try {
                    _metaStream.Close();
                }  catch (Exception) { }

                EnsureDirectories();
                try {
                    File.Move(currentFile, _filePath);
                }  catch (Exception) {
                    _filePath = currentFile; _metaPath = currentMetaPath;
                    OpenStreams();
                    throw;
                }

                try {
                    File.Move(currentMetaPath, _metaPath);
                }  catch (Exception) {
                    File.Move(_filePath, currentFile);
                    _filePath = currentFile; _metaPath = currentMetaPath;
                    OpenStreams();
                    throw;
                }
                OpenStreams();
            }
        }

        public void SetMetadata(object newMetadata ) {
            // Writing zero bytes at offset 0 changes no data or ranges but runs WriteRange's
            // bookkeeping: opening if needed, marking dirty and not clean, and saving the record
            // with the new metadata.
            _metadata = newMetadata; WriteRange(0L, EmptyData._r9, 0);
        }

        public  void Delete() {
            // Nothing happens when the block list is not loaded.
            if (_blocks != null) {
                try {
                    _dataStream.Close();
                }  catch (Exception)  { }

                try { _metaStream.Close(); } catch (Exception)  { }

                // A dirty cache keeps both files on disk; either way the object returns to its
                // unopened state.
                if (!IsDirty) { //cache file is empty...
                    try {
                        File.Delete(_filePath);
                    }  catch (Exception)  { }

                    try {
                        File.Delete(_metaPath);
                    }  catch (Exception) { }
                }
                _dataStream = (_metaStream = null);
                _blocks.Clear();
                _blocks = null;
            }
        }

        // Writes only the parts of the given data that are not yet present in the cache file
        public void WriteMissingRanges( long a, byte[] b) {
            EnsureOpen();
            string empty = "";
            // GetRangesFor yields only plain ranges inside [a, a + b.Length) at file offsets, so
            // filled or modified bytes are never overwritten here.
            List<ByteRange> list = GetRangesFor(a, (long)b.Length);
            if (list.Count == 0) {
                _drive.LogFileCacheMessage(_filePath, "WriteLocalFile: Data already exists in range: [" + a + ", " + (a + (long)b.Length) + "].");
                return;
            }
            for (int i = 0; i < list.Count; i++) {
                ByteRange o = list[i];
                // e is the position in b matching the range start. Example: a = 1000 with a
                // missing range [1200, 1300) writes b[200..300) at offset 1200.
                int e = (int)(o.Start - a);
                _dataStream.Seek(o.Start, SeekOrigin.Begin);
                _dataStream.Write(b, e, (int)o.Length);
                MarkRange(o.Start, o.Length, StateFilled);
                object obj = empty;
                empty = string.Concat( new object[] { obj, "[", o.Start, ", ", o.End, ")" });
            }
            _drive.LogFileCacheMessage(_filePath, "WriteLocalFile: Following ranges have been filled: " + empty);
            _lastModified = DateTime.Now;
            SaveMetadata();
        }
        public void ReadRange(long offset, byte[] data, int off, int len) {
            // Unlike ReadAt this does not call EnsureOpen, so the file must already be open, and
            // the count read is not returned.
            _dataStream.Seek(offset, SeekOrigin.Begin);
            _dataStream.Read(data, off, len);
        }

        public long GetDirtyByteCount() {
            // Sums Size minus baseline over blocks holding modified ranges; the block list must be
            // loaded.
            long num = 0L;
            for (int i = 0; i < _blocks.Count; i++) {
                num += _blocks[i].GetModifiedBytes();
            }
            return num;
        }
        public void SetBlockBaseline(long offset, long l1) {
            // Example: offset 6000000 divided by 5242880 selects block 1.
            int index = (int)(offset / 5242880L);
            _blocks[index].SetBaseline(l1);
        }
        public List<ByteRange> GetRangesFor(long k4, long b) {
            List<ByteRange> list = new List<ByteRange>();
            // When unopened, the whole request is reported as one missing range.
            if (_blocks == null) {
                list.Add(new ByteRange(k4, k4 + b));
                return list;
            }
            long j = k4;
            long num = k4 + b;
            // Walks block by block from the one holding k4, with num2 as that block's file offset
            // and the window clipped to the request. Example: k4 = 5000000, b = 1000000 asks block
            // 0 for [5000000, 5242880) and block 1 for [0, 757120). The request must end within
            // Length.
            int k3 = (int)(j / 5242880L);
            long num2 = k3 * 5242880L;
            while (j < num) {
                CacheBlock block = _blocks[k3];
                long start = 0L;
                long end = 5242880L;
                if (start + num2 < j) {
                    start = j - num2;
                }
                if (end + num2 > num) {
                    end = num - num2;
                }
                ByteRange[] ranges = block.GetRangesInWindow(start, end, num2);
                list.AddRange(ranges);
                j = num2 + end;
                k3++;
                num2 += 5242880L;
            }
            return list;
        }
        public List<CacheBlock> SnapshotBlocks( List<ByteRange> ranges) {
            // Builds a parallel list without touching _blocks: a block with modified ranges
            // becomes one all-modified block and its GetRangesInWindow result at file offsets is
            // appended to ranges; any other block becomes one all-plain block.
            List<CacheBlock> list = new List<CacheBlock>();
            if (_blocks == null) {
                return list;
            }
            for (int i = 0; i < _blocks.Count; i++) {
                if (!_blocks[i].HasModifiedRanges) {
                    list.Add(new CacheBlock(_blocks[i].Size, StatePlain));
                } else {
                    list.Add(new CacheBlock(_blocks[i].Size, StateModified));
                    ByteRange[] blockRanges = _blocks[i].GetRangesInWindow(0, _blocks[i].Size, (long)i * 5242880L);
                    ranges.AddRange(blockRanges);
                }
            }
            return list;
        }

        private string GetMetadataPath(string localFile) {
            string directoryName = Path.GetDirectoryName(localFile);
            string fileName = Path.GetFileName(localFile);
            return Path.Combine(directoryName, CacheFile.MetadataFolder + "\\" + fileName + CacheFile.MetaExtension);
        }

        private void EnsureDirectories() {
            string directoryName = Path.GetDirectoryName(_filePath);
            string directoryName2 = Path.GetDirectoryName(_metaPath);
            if (!Directory.Exists(directoryName)) {
                FileSystemHelper._v2B(directoryName);
            }
            // The metadata folder is marked hidden only when this call creates it.
            if (!Directory.Exists(directoryName2)) {
                DirectoryInfo directoryInfo = FileSystemHelper._v2B(directoryName2);
                directoryInfo.Attributes |= FileAttributes.Hidden;
            }
        }
        private void OpenStreams() {
            _dataStream = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            _metaStream = new FileStream(_metaPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        // Builds the block list and opens the cache file and its metadata file
        private void EnsureOpen() {
            // Example: a length of 12000000 yields blocks of 5242880, 5242880 and 1514240, all
            // plain.
            if (_blocks == null) {
                _drive.LogFileCacheMessage(_filePath, "Prepare the cache file for write: File length =" + _length);
                _blocks = new List<CacheBlock>();
                long num = 0L;
                while (num < _length) {
                    int num2 = (int)Math.Min(this._length - num, 5242880L);
                    _blocks.Add(new CacheBlock(num2, 0));
                    num += num2;
                }
                EnsureDirectories();
                OpenStreams();
            }
        }

        private void MarkRange(long a, long b, int c) {
            // Splits [a, a + b) at block edges. Example: a = 5000000, b = 500000 marks 242880
            // bytes at offset 5000000 of block 0, then 257120 bytes at offset 0 of block 1; other
            // states are skipped.
            long num = a;
            long num2 = a + b;
            while (num < num2) {
                int num3 = (int)(num / 5242880L);
                CacheBlock block = _blocks[num3];
                int c2 = (int)(num - num3 * 5242880L);
                int num4 = (int)(((long)(num3 + 1) * 5242880L > num2) ? (num2 - num) : (5242880L - c2));
                if (c == StateFilled) {
                    block.MarkFilled(c2, num4);
                } else {
                    if (c == StateModified) {
                        block.MarkDirty(c2, num4);
                    }
                }
                num += num4;
            }
        }

        private void SaveMetadata() {
            // Whenever _metaStream is set _blocks is too, since every path that drops the list
            // also nulls the streams.
            if (_metaStream == null) {
                return;
            }
            BinaryBuffer e = new BinaryBuffer(256, true);
            // Order must match the loading constructor: a leading 1, dirty flag, ticks, an empty
            // string, version, metadata flag with optional bytes, then block count and blocks.
            e._IGC(1);
            e._IGC(_isDirty ? 1 : 0);
            e._KgC(_lastModified.Ticks);
            e._LPb("");
            e._IGC(_version);
            e._IGC(HasMetadata ? 1 : 0);
            if (HasMetadata) {
                byte[] b = ((SerializedState)_metadata)._RS();
                e._WNc(b);
            }
            e._E7B(_blocks.Count);
            int i;
            for (i = 0; i < _blocks.Count; i++) {
                _blocks[i].SaveBlock(e);
            }
            byte[] array = e._OXA();
            // Truncating to the record's length leaves no stale bytes when the new record is
            // shorter.
            _metaStream.Seek(0L, SeekOrigin.Begin);
            _metaStream.Write(array, 0, array.Length);
            _metaStream.SetLength((long)array.Length);
            _metaStream.Flush();
        }
    }
}
