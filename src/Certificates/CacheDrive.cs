/*
 * Keeps a local disk cache in front of a remote drive. Reads are served from cached byte ranges
 * that background chunk downloads fill, and writes go only to the cache until a background upload
 * thread sends them back. All state lives in cacheFiles, keyed by local cache path and guarded by
 * SyncRoot. Thread-pool callbacks (DownloadCallback, UploadFile, UploadPart) report back through
 * flags on CacheFile and CacheRequest, which the waiting loops poll every 20 ms. Start must run
 * first: it creates the worker connections, loads entries already on disk and launches UploadLoop,
 * while Stop sets the flag that ends the loop and cancels running uploads. Several CacheFile
 * members are used for other things than their names say: MinOffset holds file attributes,
 * MaxOffset a revision, Revision the conflict or retry state, Failed that an upload is queued or
 * running, Busy that the file is local-only, and a request's Loaded that it was aborted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DriveBase = Certificates.RemoteDrive;

namespace Certificates
{
    class CacheDrive : RemoteDrive
    {
        /// <summary>
        /// Background thread running UploadLoop. It is set back to null when the loop ends, and
        /// Start only creates a new one while it is null.
        /// </summary>
        private System.Threading.Thread uploadThread;
        /// <summary>
        /// Extra drive connections used for parallel downloads and whole-file uploads. The InUse
        /// flag, changed under SyncRoot by AcquireWorker and ReleaseWorker, marks a worker as
        /// taken.
        /// </summary>
        private List<RemoteDrive> workers = new List<RemoteDrive>();
        /// <summary>
        /// Cache entries keyed by the full local cache path (CacheDirectory plus the local form of
        /// the remote relative path), not by the remote name.
        /// </summary>
        private Dictionary<string, CacheFile> cacheFiles = new Dictionary<string, CacheFile>();
        /// <summary>
        /// Negative lookup cache filled by CanCreateFile. It maps a cache path to the time until
        /// which the remote is assumed not to have that file.
        /// </summary>
        private Dictionary<string, DateTime> missingFiles = new Dictionary<string, DateTime>();
        /// <summary>
        /// Files handed to the thread pool by UploadLoop and not yet finished. Its size caps
        /// concurrent uploads, and CACHE_STATUS reports its members as UPDATING.
        /// </summary>
        private List<CacheFile> uploadingFiles = new List<CacheFile>();
        /// <summary>
        /// Wildcard patterns taken from CacheOnlyFiles. Matching files get Busy set and are never
        /// picked for upload.
        /// </summary>
        private string[] localOnlyPatterns = new string[0];
        /// <summary>
        /// Set once by Stop. UploadLoop, PrepareForUploading, UploadLargeFile and UploadPart check
        /// it to end or cancel their work.
        /// </summary>
        private bool stopped;

        /// <summary>
        /// Part size for multipart uploads and for download chunks: 5 * 1024 * 1024 = 5,242,880
        /// bytes. Files below it are uploaded in one request.
        /// </summary>
        public const long MultipartChunkSize = 5242880L;
        /// <summary>
        /// Code carried by CngException when an upload is cancelled because the file changed or the
        /// drive stopped. The catch blocks log these as cancels instead of counting a failed
        /// attempt.
        /// </summary>
        public const int AbortErrorCode = 1000;

        /// <summary>
        /// Sizes the process-wide thread pool to the most upload and download threads the profile
        /// allows. For example, 2 upload files × 4 threads + 3 download files × 2 threads = 14. It
        /// then forces at least one connection, turns on the base cache flag, parses the local-only
        /// patterns and makes sure the cache directory exists. The constructor subscribes only this
        /// drive's own TransferCompleted.
        /// </summary>
        public CacheDrive(DriveContext context, Sftp.ConnectionProfile profile) : base(context, profile)
        {
            if (Profile.Values.ContainsKey("KeyboardPassword"))
            { Profile.Values.Remove("KeyboardPassword"); }
            int maxThreads = (profile.CacheConcurrentUploadFilesMax * profile.CacheConcurrentUploadThreadsPerFile + profile.CacheConcurrentDownloadFilesMax * profile.CacheConcurrentDownloadThreadsPerFile);
            ThreadPool.SetMaxThreads(maxThreads, maxThreads);
            if (base.ConnectionCount == 0) { ConnectionCount = 1; }
            base.UseCache = true;
            localOnlyPatterns = ByteArrayHelper.Split(Profile.CacheOnlyFiles, ",", true, false);
            if (!Directory.Exists(profile.CacheDirectory))
            { FolderUtil.CreateDirectory(profile.CacheDirectory); }
            base.TransferCompleted += new DriveBase.TransferEventHandler(OnTransferCompleted);
        }

        /// <summary>
        /// Must be called before other use. It connects, tops the worker list up to
        /// CacheConcurrentDownloadFilesMax idle connections, rebuilds cacheFiles from what is on
        /// disk and starts the upload thread, all under SyncRoot.
        /// </summary>
        public override void Start()
        {
            lock (base.SyncRoot)
            {
                base.Start();

                while (workers.Count < base.Profile.CacheConcurrentDownloadFilesMax)
                {
                    RemoteDrive worker = new RemoteDrive(base.Context, base.Profile);
                    worker.Start();
                    worker.InUse = false;
                    workers.Add(worker);
                }

                // Breadth-first walk of the cache directory, with scanFiles used as a queue.
                // Folders whose path ends in ".metadata" are not entered, so only data files
                // become entries.
                List<string> scanFiles = new List<string>();
                if (Directory.Exists(base.Profile.CacheDirectory))
                { scanFiles.Add(base.Profile.CacheDirectory); }
                while (scanFiles.Count > 0)
                {
                    string path = scanFiles[0];
                    scanFiles.RemoveAt(0);

                    foreach (string directory in Directory.GetDirectories(path))
                    {
                        if (!directory.EndsWith(".metadata"))
                        { scanFiles.Add(directory); }
                    }

                    foreach (string file in Directory.GetFiles(path))
                    {
                        // Each file found becomes an entry loaded from disk. Busy marks the
                        // local-only ones so that UploadLoop never picks them.
                        cacheFiles[file] = new CacheFile(file, this);
                        cacheFiles[file].Busy = IsLocalOnlyFile(file);
                    }
                }

                // A second Start does not launch a second upload thread while the first one is
                // still running.
                if (uploadThread == null)
                {
                    uploadThread = new System.Threading.Thread(UploadLoop);
                    uploadThread.IsBackground = true;
                    uploadThread.Start();
                }
            }
        }

        /// <summary>
        /// Pauses the main connection and each worker only when it is not connected; connected ones
        /// keep running.
        /// </summary>
        public override void Pause()
        {
            lock (base.SyncRoot)
            {
                if (!IsConnected())
                { base.Pause(); }

                for (int i = workers.Count - 1; i >= 0; i--)
                {
                    DriveBase worker = workers[i];
                    if (!worker.IsConnected())
                    { worker.Pause(); }
                }
            }
        }

        /// <summary>
        /// The order matters: base.Stop and the stopped flag come first so that the upload thread
        /// and running uploads see the flag. Workers are then stopped and dropped in reverse order,
        /// which keeps the indexes valid while RemoveAt shrinks the list.
        /// </summary>
        public override void Stop()
        {
            lock (base.SyncRoot)
            {
                base.Stop();
                stopped = true;

                for (int i = workers.Count - 1; i >= 0; i--)
                {
                    workers[i].Stop();
                    workers.RemoveAt(i);
                }

                // Stopping closes every entry; DeleteFiles removes the local copies of unmodified
                // ones only, and then the folders left empty.
                foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                { entry.Value.DeleteFiles(); }

                // After the table is cleared, the walk removes subfolders of CacheDirectory that
                // were left empty.
                cacheFiles.Clear();
                CleanupEmptyFolders(Profile.CacheDirectory);
            }
        }

        /// <summary>
        /// After the base handling, a non-directory gets a cache entry if it has none and receives
        /// the current file info as metadata. Entries with metadata are the ones ListDirectory adds
        /// and DeleteFile treats as created locally.
        /// </summary>
        public override void OnFileCreated(string fileName, long attributes, bool isDirectory)
        {
            base.OnFileCreated(fileName, attributes, isDirectory);

            if (!isDirectory)
            {
                SaveState info = GetFileInfoByPath(fileName);
                string file = GetCachePath(fileName);
                lock (SyncRoot)
                {
                    // Clearing the marker makes CanCreateFile ask the remote again instead of
                    // reporting the file as missing for the rest of its one-second window.
                    if (missingFiles.ContainsKey(file))
                    { missingFiles.Remove(file); }

                    CacheFile cacheFile = GetCacheFile(file);
                    // MinOffset carries the file attributes passed at creation. SetFileTimes
                    // replaces them, and the uploads pass it on to FinishUpload and
                    // OnFileCreated.
                    cacheFile.MinOffset = attributes;
                    cacheFile.SetMetadata(info);
                }
            }
        }

        /// <summary>
        /// Merges files that so far exist only in the cache into a remote listing. Their metadata
        /// is gathered under the lock, the remote listing runs without it, and the results are
        /// merged under the lock again.
        /// </summary>
        public override void ListDirectory(string directory, string pattern, ref List<string> files, ref List<string> folders, ref List<string> others)
        {
            List<SaveState> createNFiles = new List<SaveState>();
            lock (SyncRoot)
            {
                foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                {
                    if (entry.Value.HasMetadata)
                    {
                        string path = "";
                        string name = "";
                        SplitPath(GetRelativePath(entry.Key), out path, out name);
                        // Only entries in exactly this directory whose name matches the pattern
                        // are added.
                        if (path == directory && WildcardMatcher.IsMatch(name, pattern))
                        {
                            createNFiles.Add((SaveState)entry.Value.Metadata);
                            LogFileDebug(entry.Key, "Added NFileInfo for locally created file");
                        }
                    }
                }
            }

            base.ListDirectory(directory, pattern, ref files, ref folders, ref others);

            lock (SyncRoot)
            {
                // Each locally created file is registered in the drive's info table through
                // AddFileInfo, and its full path (Comment + Title) is taken out of the plain file
                // list.
                for (int i = 0; i < createNFiles.Count; i++)
                {
                    AddFileInfo(createNFiles[i].Comment, createNFiles[i].Title, createNFiles[i]);
                    string path = createNFiles[i].Comment + createNFiles[i].Title;
                    if (files.Contains(path))
                    { files.Remove(path); }
                }

                // Walks backwards so that RemoveAt does not shift entries still to be checked. A
                // trailing '/' is trimmed before splitting, so the name part is what gets tested
                // against the pattern.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    string path = "";
                    string name = "";
                    SplitListingPath(files[i].TrimEnd('/'), out path, out name);
                    if (!WildcardMatcher.IsMatch(name, pattern))
                    { files.RemoveAt(i); }
                }
            }
        }

        /// <summary>
        /// Removes the cache entry first, after its transfers are stopped and waited for. A file
        /// that only existed locally (it has metadata and IsUnloaded is true) never reaches the
        /// remote delete. Every other case, including files with no cache entry, ends in
        /// base.DeleteFile.
        /// </summary>
        public override void DeleteFile(string fileName)
        {
            lock (SyncRoot)
            {
                string path = GetCachePath(fileName);
                if (cacheFiles.ContainsKey(path))
                {
                    AbortTransfer(cacheFiles[path]);
                    bool createLocally = cacheFiles[path].HasMetadata;
                    bool localOnly = cacheFiles[path].IsUnloaded;

                    cacheFiles[path].Commit();
                    cacheFiles[path].DeleteFiles();
                    cacheFiles.Remove(path);

                    if (createLocally)
                    {
                        LogFileDebug(path, "Deleted locally created cache file");
                        // The locally registered file info is dropped as well, so later listings
                        // stop showing the file.
                        SaveState info = GetFileInfoByPath(fileName);
                        if (info != null)
                        { RemoveFileInfo(info.Comment, info.Title); }
                        if (localOnly)
                        { return; }
                    }
                }
            }

            base.DeleteFile(fileName);
        }

        /// <summary>
        /// Resizes only the cache entry, after its running transfers are stopped and waited for.
        /// The remote copy is not touched here.
        /// </summary>
        public override void SetFileSize(SaveState fileInfo, long size)
        {
            lock (SyncRoot)
            {
                string path = RemoteToCachePath(fileInfo.Comment + fileInfo.Title);
                CacheFile cacheFile = GetCacheFile(path);
                AbortTransfer(cacheFile);
                cacheFile.Resize(size);
            }
        }

        /// <summary>
        /// The revision is stored in the entry's MaxOffset, which uploads later pass on to
        /// FinishUpload.
        /// </summary>
        public override void SetFileRevision(string directory, string name, long revision)
        {
            lock (SyncRoot)
            {
                string path = RemoteToCachePath(directory + name);
                CacheFile cacheFile = GetCacheFile(path);
                cacheFile.MaxOffset = revision;
            }
        }

        /// <summary>
        /// For files with metadata (created locally), the times go into both the entry and its
        /// metadata, and the method returns without a remote call. For other files GetCacheFile
        /// still creates an entry, and the call goes on to base.SetFileTimes.
        /// </summary>
        public override void SetFileTimes(string fileName, DateTime accessTime, DateTime writeTime, DateTime checkTime, long attributes)
        {
            lock (SyncRoot)
            {
                string path = "";
                string name = "";
                SplitPath(fileName, out path, out name);

                string cpath = RemoteToCachePath(path + name);
                CacheFile cacheFile = GetCacheFile(cpath);
                SaveState info = (SaveState)cacheFile.Metadata;
                if (info != null)
                {
                    if (FolderUtil.IsValidTime(accessTime))
                    {
                        cacheFile.LastAccess = accessTime;
                        // Each valid time is converted to UTC and passed through FolderUtil's tick
                        // and second helpers before it is stored in the metadata. A time that
                        // FolderUtil.IsValidTime rejects leaves the old value in place.
                        info.CreatedAt = FolderUtil.SecondsToDateTime(FolderUtil.TicksToSeconds(accessTime.ToUniversalTime().Ticks));
                    }

                    if (FolderUtil.IsValidTime(writeTime))
                    {
                        cacheFile.LastWrite = writeTime;
                        info.UpdatedAt = FolderUtil.SecondsToDateTime(FolderUtil.TicksToSeconds(writeTime.ToUniversalTime().Ticks));
                    }

                    if (FolderUtil.IsValidTime(checkTime))
                    {
                        cacheFile.LastCheck = checkTime;
                        info.ExpiresAt = FolderUtil.SecondsToDateTime(FolderUtil.TicksToSeconds(checkTime.ToUniversalTime().Ticks));
                    }

                    // The attributes given replace the stored ones. Zero or negative means "no
                    // change".
                    if (attributes > 0)
                    { cacheFile.MinOffset = attributes; }

                    return;
                }
            }

            base.SetFileTimes(fileName, accessTime, writeTime, checkTime, attributes);
        }

        /// <summary>
        /// Reads go through the cache only if an entry exists; with CacheEnabledForRead on, one is
        /// created first. Reads at offset zero of up to 262,144 bytes take a quick path, and every
        /// other read waits for chunk downloads into the cache.
        /// </summary>
        public override void ReadFile(string fileName, long offset, byte[] buffer, int count, ref int read)
        {
            lock (SyncRoot)
            {
                string file = GetCachePath(fileName);
                if (Profile.CacheEnabledForRead)
                { GetCacheFile(file); }

                if (cacheFiles.ContainsKey(file))
                {
                    CacheFile cacheFile = cacheFiles[file];

                    // Quick path: if the whole range is already cached it is served from disk.
                    // Otherwise it is read straight from the remote on this connection, and the
                    // bytes received are stored in the cache.
                    if (offset == 0 && count <= 262144)
                    {
                        if (!TryReadCached(cacheFile, offset, buffer, count, ref read))
                        {
                            base.ReadFile(fileName, offset, buffer, count, ref read);
                            lock (SyncRoot)
                            {
                                // buffer is reassigned to a trimmed copy only inside this method,
                                // so FillMissingRanges gets exactly the bytes read, for example
                                // 1,000 of a 4,096-byte buffer. The caller's buffer already holds
                                // the data.
                                if (buffer.Length != read)
                                { buffer = ByteArrayHelper.SubArray(buffer, 0, read); }

                                LogFileDebug(cacheFile.DataPath, "do_ReadFile: download range: [" + offset + ", " + (offset + read) + "] success");

                                cacheFile.FillMissingRanges(offset, buffer);
                                LogFileInfo(cacheFile.DataPath, "Downloaded successfully (size: " + cacheFile.Length + " range: [" + offset + ", " + (offset + read) + "]).");
                            }
                        }

                        return;
                    }
                    else
                    {
                        // Streaming path: the old error is cleared and downloads ending at or
                        // before offset are aborted. Small neighbours may be preloaded, chunks
                        // from the one holding offset are queued, and the call blocks until the
                        // range is cached or a download error is thrown.
                        cacheFile.LastError = null;
                        AbortDownloads(cacheFile, offset); // Remove the unaccessed part
                        if (cacheFile.Length < Profile.CachePreDownloadSmallFileSizeLimit)
                        { PreloadSmallFiles(cacheFile); }

                        PreloadParts(cacheFile, offset); //Preload next parts
                        WaitDownloadDataReady(cacheFile, offset, count); //Wait downloaded tasks

                        cacheFile.ReadRange(offset, buffer, count, ref read);
                        return;
                    }
                }
            }

            // No cache entry: plain remote read.
            base.ReadFile(fileName, offset, buffer, count, ref read);
        }

        /// <summary>
        /// Writes only touch the cache. Transfers of the file are stopped and waited for first,
        /// then the bytes go in and all count bytes are reported as written. UploadLoop sends the
        /// change later.
        /// </summary>
        public override void WriteFile(string fileName, long offset, byte[] buffer, int count, ref int written, bool flush)
        {
            lock (SyncRoot)
            {
                string file = GetCachePath(fileName);
                CacheFile cacheFile = GetCacheFile(file);
                AbortTransfer(cacheFile);
                cacheFile.WriteRange(offset, buffer, count);
                written = count;
            }
        }

        public override void OnFileClosed(string fileName, bool modified, bool deleteOnClose, bool isDirectory)
        {
            base.OnFileClosed(fileName, modified, deleteOnClose, isDirectory);

            lock (SyncRoot)
            {
                string path = GetCachePath(fileName);
                if (cacheFiles.ContainsKey(path))
                {
                    // A closed file is treated as up to date. UploadLoop then sends it without the
                    // upload delay when small, and expiry applies while it stays unmodified.
                    cacheFiles[path].UpToDate = true;
                }
            }
        }

        /// <summary>
        /// Keeps the workers' file info in step with this drive's, then treats the cache entry as
        /// current: its downloads are aborted and it is marked UpToDate.
        /// </summary>
        public override void OnFileUpdated(SaveState fileInfo)
        {
            base.OnFileUpdated(fileInfo);

            // Visible entries stop here; neither the workers nor the cache see the update.
            if (fileInfo.Visible) { return; }
            for (int i = 0; i < workers.Count; i++)
            { workers[i].OnFileUpdated(fileInfo); }
            lock (SyncRoot)
            {
                string path = RemoteToCachePath(fileInfo.Comment + fileInfo.Title);
                if (cacheFiles.ContainsKey(path))
                {
                    CacheFile cacheFile = cacheFiles[path];
                    AbortDownloads(cacheFile, long.MaxValue);
                    cacheFile.UpToDate = true;

                    // Revision 1 is the conflict state set on a precondition error. An unmodified
                    // entry in that state is dropped together with its local files.
                    if (!cacheFile.Modified && cacheFile.Revision == 1)
                    {
                        LogFileDebug(cacheFile.DataPath, "Clean up the readonly and conflicted file.");
                        cacheFile.DeleteFiles();
                        cacheFiles.Remove(cacheFile.DataPath);
                    }
                }
            }
        }

        /// <summary>
        /// Moves cache entries along with the remote file. Moved entries are flagged Verified so
        /// UploadLoop holds them back, and the finally block clears the flag even if the move
        /// throws.
        /// </summary>
        public override void MoveFile(string oldDirectory, string oldName, string newDirectory, string newName)
        {
            lock (SyncRoot)
            {
                List<CacheFile> cachedFiles = new List<CacheFile>();
                try
                {
                    string path = RemoteToCachePath(oldDirectory + oldName);
                    string path2 = RemoteToCachePath(newDirectory + newName);

                    // Renaming a directory moves every cache entry whose key lies under the old
                    // path.
                    if (Directory.Exists(path))
                    {
                        LogFileDebug(path, "Renaming cache directory from '" + path + "' to '" + path2 + "'.");

                        foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                        {
                            if (entry.Key.StartsWith(path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                            { cachedFiles.Add(entry.Value); }
                        }
                    }
                    else
                    {
                        string locPath = GetRelativePath(path2);
                        SaveState info = GetFileInfoByPath(locPath);
                        // An existing destination that is not Visible is deleted first through
                        // DeleteFile, which takes SyncRoot again on the same thread; C# locks
                        // allow this. Errors from that delete are ignored.
                        if (info != null && !info.Visible)
                        {
                            LogFileDebug(path2, "OnRenameOrMoveFile: Destination file exists, deleting it");
                            try
                            { DeleteFile(locPath); }
                            catch (Exception)
                            { }
                        }

                        LogFileDebug(path, "Renameing cache file from '" + path + "' to '" + path2 + "'.");
                        if (cacheFiles.ContainsKey(path))
                        { cachedFiles.Add(cacheFiles[path]); }
                    }

                    foreach (CacheFile cachedFile in cachedFiles)
                    { cachedFile.Verified = true; }
                    // Waits for queued uploads and downloads of the moved entries to stop before
                    // any path changes.
                    AbortTransfers(cachedFiles);

                    // The remote move only runs when the source has no modified local copy. A
                    // modified copy is just re-keyed, and its content reaches the new path through
                    // a later upload.
                    if (!cacheFiles.ContainsKey(path) || !cacheFiles[path].Modified)
                    {
                        base.MoveFile(oldDirectory, oldName, newDirectory, newName);
                        // For a Visible entry, the listing under the new path is invalidated.
                        if (GetFileInfo(oldDirectory, oldName).Visible)
                        { InvalidateListing(newDirectory + newName + "/", "*"); }
                    }

                    for (int i = 0; i < cachedFiles.Count; i++)
                    {
                        string oPath = cachedFiles[i].DataPath;
                        // The new key keeps the part below the old path. For example, old path
                        // C:\cache\a, new path C:\cache\b and entry C:\cache\a\x.txt give
                        // C:\cache\b\x.txt; for a single file the suffix is empty.
                        string nPath = path2 + cachedFiles[i].DataPath.Substring(path.Length);
                        // A failed MoveTo keeps the file at its old path and key.
                        cachedFiles[i].MoveTo(nPath);
                        cacheFiles.Remove(oPath);

                        // The entry is stored again under its DataPath after MoveTo, and Busy is
                        // recomputed because the new name may match different local-only patterns.
                        cacheFiles[cachedFiles[i].DataPath] = cachedFiles[i];
                        cachedFiles[i].Busy = IsLocalOnlyFile(cachedFiles[i].DataPath);
                    }
                }
                finally
                {
                    foreach (CacheFile cachedFile in cachedFiles)
                    { cachedFile.Verified = false; }
                }
            }
        }

        /// <summary>
        /// Called for each listed remote entry. If a cache entry's length differs from the listed
        /// size, a modified entry wins and its length is written into the file info's Serial. An
        /// unmodified entry is thrown away instead.
        /// </summary>
        public override void ValidateFileSize(string directory, string name, bool isDirectory, long size, string permissions, bool isLink)
        {
            base.ValidateFileSize(directory, name, isDirectory, size, permissions, isLink);

            // The "." and ".." entries are skipped.
            if (name == "." || name == "..")
            { return; }
            string path = GetListingPath();
            string file = RemoteToCachePath(path + name);
            lock (SyncRoot)
            {
                if (cacheFiles.ContainsKey(file))
                {
                    CacheFile cacheFile = cacheFiles[file];
                    if (cacheFile.Length == size)
                    { return; }

                    if (cacheFile.Modified)
                    {
                        LogFileDebug(cacheFile.DataPath, "Local modified cache file exists, but size is different, fix the file length as the local cache's size");
                        GetFileInfoByPath(GetRelativePath(file)).Serial = cacheFile.Length;
                        return;
                    }

                    LogFileDebug(cacheFile.DataPath, "Local readonly cache file exists, but size is different, destroy the local cache file");
                    cacheFile.DeleteFiles();
                    cacheFiles.Remove(file);
                }
            }
        }

        /// <summary>
        /// Checks the cache before asking the remote. A modified local copy counts as existing and
        /// its length is reported; an unmodified copy is discarded. A "not found" answer from the
        /// last second returns false without a remote call.
        /// </summary>
        protected override bool CanCreateFile(string directory, string name, bool overwrite)
        {
            string fileName = RemoteToCachePath(directory + name);
            lock (SyncRoot)
            {
                if (cacheFiles.ContainsKey(fileName))
                {
                    CacheFile cacheFile = cacheFiles[fileName];

                    if (cacheFile.Modified)
                    {
                        LogFileDebug(cacheFile.DataPath, "Local modified cache file exists.");
                        GetFileInfo(directory, name).Serial = cacheFile.Length;
                        return true;
                    }
                    else
                    {
                        LogFileDebug(cacheFile.DataPath, "Local readonly cache file exists, destroy the local cache file");
                        cacheFile.DeleteFiles();
                        lock (SyncRoot)
                        {
                            cacheFiles.Remove(fileName);
                        }
                    }
                }

                // Until the stored time the cached miss stands; after it, the marker is dropped
                // and the remote is asked again.
                if (missingFiles.ContainsKey(fileName))
                {
                    if (missingFiles[fileName] > DateTime.Now)
                    {
                        LogFileDebug(fileName, "cache test file " + fileName + " not exist");
                        return false;
                    }
                    else
                    {
                        missingFiles.Remove(fileName);
                        LogFileDebug(fileName, "cache test file " + fileName + " remove cache");
                    }
                }
            }

            bool found = base.CanCreateFile(directory, name, overwrite);
            if (!found)
            {
                lock (SyncRoot)
                {
                    // For example, a miss at 10:00:00.200 keeps answering false until
                    // 10:00:01.200.
                    DateTime expires = DateTime.Now.AddSeconds(1);
                    LogFileDebug(fileName, "Created cache test file " + fileName);
                    missingFiles[fileName] = expires;
                }
            }

            return found;
        }

        /// <summary>
        /// Handles text commands. Each command returns an empty string except CACHE_STATUS, which
        /// returns a report.
        /// </summary>
        public override string HandleCommand(string command)
        {
            lock (SyncRoot)
            {
                switch (command)
                {
                    case "FORCE_SYNC":
                        LogCache("Syncing local changes (user initiated).");
                        // FORCE_SYNC moves the Timestamp of each modified entry back by
                        // CacheFileUploadDelay seconds, so UploadLoop's delay test passes on its
                        // next pass. Entries that are conflicted, out of retries or local-only are
                        // still skipped there.
                        foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                        {
                            if (entry.Value.Modified)
                            { entry.Value.Timestamp = DateTime.Now.AddSeconds(-base.Profile.CacheFileUploadDelay); }
                        }
                        break;
                    case "CACHE_STATUS":
                        {
                            // Report format: the first line is the sum of GetModifiedBytes over
                            // MODIFIED and UPDATING entries, followed by one "STATE path" line per
                            // entry, joined with \r\n, e.g. "150\r\nUPDATING
                            // C:\cache\a.txt\r\nMODIFIED C:\cache\b.txt". Local-only entries are
                            // left out, Revision 1 and 2 entries add no bytes, and an empty report
                            // is "".
                            long prepared = 0;
                            List<string> statuses = new List<string>();

                            foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                            {
                                if (entry.Value.Modified && !entry.Value.Busy)
                                {
                                    if (entry.Value.Revision != 0)
                                    {
                                        if (entry.Value.Revision == 1)
                                        { statuses.Add("CONFLICTED " + entry.Key); }

                                        if (entry.Value.Revision == 2)
                                        { statuses.Add("RETRYEXCEEDDED " + entry.Key); }

                                        continue;
                                    }

                                    if (uploadingFiles.Contains(entry.Value))
                                    {
                                        statuses.Add("UPDATING " + entry.Key);
                                        prepared += entry.Value.GetModifiedBytes();
                                    }
                                    else
                                    {
                                        statuses.Add("MODIFIED " + entry.Key);
                                        prepared += entry.Value.GetModifiedBytes();
                                    }
                                }
                            }

                            return (statuses.Count == 0) ? "" : prepared + "\r\n" + string.Join("\r\n", statuses.ToArray());
                        }
                    default:
                        if (command.StartsWith("CLEAN_CACHE "))
                        {
                            // "CLEAN_CACHE " followed by a remote-style path discards that path's
                            // local entry and files without uploading; paths with no entry are
                            // ignored.
                            string path = command.Substring("CLEAN_CACHE ".Length);
                            string cPath = GetCachePath(path);
                            if (cacheFiles.TryGetValue(cPath, out var cachedFile))
                            {
                                cachedFile.Commit();
                                cachedFile.DeleteFiles();
                                cacheFiles.Remove(cachedFile.DataPath);
                                LogFileDebug(cPath, "Discarded the conflicted file successfully");
                            }
                        }
                        break;
                }
            }

            return "";
        }

        /// <summary>
        /// The total includes every worker's cache size, added to the base value.
        /// </summary>
        public override long GetCacheSize()
        {
            long size = base.GetCacheSize();
            for (int i = 0; i < workers.Count; i++)
            { size += workers[i].GetCacheSize(); }
            return size;
        }

        /// <summary>
        /// Same summing as GetCacheSize, for used space.
        /// </summary>
        public override long GetUsedSpace()
        {
            long size = base.GetUsedSpace();
            for (int i = 0; i < workers.Count; i++)
            { size += workers[i].GetUsedSpace(); }
            return size;
        }

        /// <summary>
        /// Creates an entry on first use, sized from the remote file info's Serial and marked
        /// local-only if its name matches. Callers hold SyncRoot.
        /// </summary>
        private CacheFile GetCacheFile(string path)
        {
            if (!cacheFiles.TryGetValue(path, out var cachedFile))
            {
                SaveState fileInfo = GetFileInfoByPath(GetRelativePath(path));
                if (!cacheFiles.ContainsKey(path))
                {
                    cachedFile = new CacheFile(path, fileInfo.Serial, this);
                    cachedFile.Busy = IsLocalOnlyFile(path);

                    LogFileDebug(path, "Created cache file (Size=" + fileInfo.Serial + ", LocalOnly=" + cachedFile.Busy + ")");
                    cacheFiles[path] = cachedFile;
                }
            }
            return cachedFile;
        }

        /// <summary>
        /// Turns an absolute remote path into its cache path by cutting RemoteRoot's length off the
        /// front, without comparing the prefix. For example, RemoteRoot "/root" and "/root/a/b.txt"
        /// give "/a/b.txt". A path shorter than RemoteRoot makes Substring throw, and "" is
        /// returned.
        /// </summary>
        private string RemoteToCachePath(string path)
        {
            try
            {
                path = path.Substring(RemoteRoot.Length);
            }
            catch (Exception)
            {
                return "";
            }

            return GetCachePath(path);
        }

        private string GetCachePath(string path)
        {
            return Path.Combine(Profile.CacheDirectory, FolderUtil.ToLocalPath(path));
        }

        /// <summary>
        /// The leading separator is dropped because Path.Combine returns a rooted second argument
        /// on its own, which would lose RemoteRoot.
        /// </summary>
        private string GetRemotePath(string cachePath)
        {
            string rPath = GetRelativePath(cachePath);
            if (rPath.StartsWith("/") || rPath.StartsWith("\\"))
            { rPath = rPath.Substring(1); }

            return Path.Combine(RemoteRoot, rPath);
        }

        /// <summary>
        /// Inverse of GetCachePath: cuts CacheDirectory's length off the front and converts the
        /// rest to remote form.
        /// </summary>
        private string GetRelativePath(string cachePath)
        {
            cachePath = cachePath.Substring(Profile.CacheDirectory.Length);
            return FolderUtil.ToRemotePath(cachePath);
        }

        /// <summary>
        /// Hands out the first idle worker. When all are busy, a new connection is started, kept in
        /// the list for good and marked in use. Only workers created here are subscribed to
        /// TransferCompleted.
        /// </summary>
        private RemoteDrive AcquireWorker()
        {
            lock (SyncRoot)
            {
                RemoteDrive worker = null;
                for (int i = 0; i < workers.Count; i++)
                {
                    if (!workers[i].InUse)
                    {
                        workers[i].InUse = true;
                        worker = workers[i];
                        return worker;
                    }
                }

                worker = new RemoteDrive(base.Context, Profile);
                worker.Start();
                workers.Add(worker);
                worker.InUse = true;
                worker.TransferCompleted += new DriveBase.TransferEventHandler(OnTransferCompleted);
                return worker;
            }
        }

        /// <summary>
        /// Pairs with AcquireWorker; DownloadCallback and UploadPart call it in finally blocks.
        /// </summary>
        private void ReleaseWorker(RemoteDrive worker)
        {
            lock (SyncRoot)
            {
                worker.InUse = false;
            }
        }

        /// <summary>
        /// Runs on the upload thread until stopped. Each pass, under SyncRoot, picks modified
        /// entries to upload, drops expired unmodified ones, then hands the uploads to the thread
        /// pool.
        /// </summary>
        private void UploadLoop()
        {
            List<CacheFile> uploadTasks = new List<CacheFile>();
            List<CacheFile> expired = new List<CacheFile>();

            while (!stopped)
            {
                lock (SyncRoot)
                {
                    expired.Clear();

                    DateTime now = DateTime.Now;
                    foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                    {
                        if (entry.Value.Modified)
                        {
                            // An entry is eligible when the drive is connected and the entry is
                            // not already queued (Failed serves as the queued flag). It must also
                            // have Revision 0, must not be held by MoveFile unless Locked, and
                            // must not be local-only.
                            if (IsConnected() && !entry.Value.Failed && entry.Value.Revision == 0 && (!entry.Value.Verified || entry.Value.Locked) && !entry.Value.Busy)
                            {
                                // Files still open (not UpToDate) or larger than
                                // CacheFileUploadDelayThreshold wait until CacheFileUploadDelay
                                // seconds after Timestamp. With a delay of 10 and Timestamp
                                // 12:00:00, such a file becomes eligible just after 12:00:10.
                                // Locked entries skip the wait.
                                if (!entry.Value.UpToDate || entry.Value.Length > base.Profile.CacheFileUploadDelayThreshold)
                                {
                                    if (!entry.Value.Locked && entry.Value.Timestamp.AddSeconds(base.Profile.CacheFileUploadDelay) >= now)
                                    { continue; }
                                }

                                // Set before dispatch so later passes skip the entry; UploadFile's
                                // finally clears it.
                                entry.Value.Failed = true;
                                uploadTasks.Add(entry.Value);
                            }
                        }
                        else if (entry.Value.UpToDate)
                        {
                            if (entry.Value.Timestamp.AddSeconds(base.Profile.CacheFileDeleteDelay) < now)
                            { expired.Add(entry.Value); }
                        }
                    }

                    bool idle = (expired.Count == 0 && uploadTasks.Count == 0);

                    for (int i = 0; i < expired.Count; i++)
                    {
                        CacheFile file = expired[i];
                        LogFileDebug(file.DataPath, "Cache expired. (Last Active Time: " + file.Timestamp.ToString("MM/dd/yyyy HH:mm:ss") + ")");
                        file.DeleteFiles();
                        cacheFiles.Remove(file.DataPath);
                    }

                    while (uploadTasks.Count > 0)
                    {
                        // Upload slots are capped by CacheConcurrentUploadFilesMax; the loop polls
                        // in 20 ms steps until UploadFile frees one.
                        while (uploadingFiles.Count >= Profile.CacheConcurrentUploadFilesMax)
                        {
                            PlatformUtil.WaitWithTimeout(base.SyncRoot, 20);
                        }

                        // The file is added to uploadingFiles before queueing, so the next slot
                        // check already counts it.
                        uploadingFiles.Add(uploadTasks[0]);
                        ThreadPool.QueueUserWorkItem(UploadFile, uploadTasks[0]);
                        uploadTasks.RemoveAt(0);
                    }

                    // Only passes with nothing to do pause; other passes loop again at once.
                    if (idle)
                    { PlatformUtil.WaitWithTimeout(base.SyncRoot, 20); }
                }
            }

            // Clearing the field lets a later Start launch a new thread.
            uploadThread = null;
        }

        /// <summary>
        /// Thread-pool work item for one file. Locked entries get an empty remote object, files
        /// under 5,242,880 bytes a single request, and larger ones a multipart upload. Errors set
        /// the entry's state instead of propagating.
        /// </summary>
        private void UploadFile(object state)
        {
            CacheFile file = (CacheFile)state;
            try
            {
                if (!IsConnected())
                {
                    LogFileDebug(file.DataPath, "Not connected, pause uploading file");
                    // Returns without counting an attempt; the finally block still clears Failed
                    // and resets Timestamp, so the file is picked again later.
                    return;
                }

                if (file.Locked)
                { CreateEmptyFile(file); }
                else if (file.Length < CacheDrive.MultipartChunkSize)
                { UploadSmallFile(file); }
                else
                { UploadLargeFile(file); }
            }
            catch (Exception ex)
            {
                // A precondition error from the remote marks the entry conflicted (Revision 1).
                // UploadLoop then no longer picks it, and CACHE_STATUS shows it as CONFLICTED.
                if (ex.Message.Contains("PreconditionFailed") || ex.Message.Contains("Precondition Failed"))
                { file.Revision = 1; }

                if (ex is CngException cngException && cngException.GetCode() == CacheDrive.AbortErrorCode)
                {
                    LogFileInfo(GetRelativePath(file.DataPath), "Canceling file uploading");
                }
                else
                {
                    LogFileDebug(file.DataPath, "Error while uploading file: " + ex.Message);
                    // Attempts count only while connected, so a lost connection uses up no
                    // retries. Once AttemptCount exceeds CacheMaxUploadRetries the entry gets
                    // Revision 2 and is not uploaded again; with a limit of 3, the attempt that
                    // raises the count to 4 sets it.
                    if (IsConnected())
                    {
                        file.AttemptCount++;
                        if (file.AttemptCount > base.Profile.CacheMaxUploadRetries)
                        { file.Revision = 2; }
                    }
                }
            }
            finally
            {
                lock (SyncRoot) //remove file from upload list
                {
                    // Always runs: it frees the upload slot, clears the queued flag and restarts
                    // the upload delay from now.
                    file.Failed = false;
                    uploadingFiles.Remove(file);
                    file.Timestamp = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Creates a zero-length remote object for a Locked entry and stores the returned creation
        /// time and size in its metadata before discarding it. Locked is cleared in finally even on
        /// failure. Errors are only logged, so UploadFile counts no attempt.
        /// </summary>
        private void CreateEmptyFile(CacheFile file)
        {
            LogFileDebug(file.DataPath, "CreateEmptyFile: Creating empty file");
            lock (SyncRoot)
            {
                string lPath = GetRemotePath(file.DataPath);

                try
                {
                    SplitPath(lPath, out var path, out var name);
                    DateTime createTime = DateTime.MinValue;
                    long size = 0;

                    CreateRemoteFile(path, name, 0, false, ref createTime, ref size);

                    ((SaveState)file.Metadata).CreatedAt = createTime;
                    ((SaveState)file.Metadata).Checksum = size;
                    file.DiscardMetadata();

                    LogFileDebug(file.DataPath, "CreateEmptyFile: Created empty file successfully");
                }
                catch (Exception ex)
                {
                    LogFileDebug(file.DataPath, "CreateEmptyFile: Creation of empty file failed with the error: " + ex.Message);
                }
                finally
                {
                    file.Locked = false;
                }
            }
        }

        /// <summary>
        /// Gets the whole file local before it is read for upload. The ranges CollectBlocks reports
        /// are downloaded with at most CacheConcurrentDownloadThreadsPerFile requests at once, then
        /// it waits for all of them. It returns the blocks, throws the abort CngException when
        /// Retrying or stopped shows at a check, rethrows a download error, or returns null when
        /// cancelled during a wait.
        /// </summary>
        private List<CacheBlock> PrepareForUploading(CacheFile file)
        {
            lock (SyncRoot)
            {
                List<ByteRange> ranges = new List<ByteRange>();
                List<CacheBlock> blocks = file.CollectBlocks(ranges);

                if (file.Retrying) { throw new CngException(AbortErrorCode, "Aborting upload because the file was changed during upload"); }
                if (stopped) { throw new CngException(AbortErrorCode, "Aborting upload because the drive was stopped"); }

                file.LastError = null;
                bool aborted = false;
                // Each range gets its own download task; the inner loop first waits for a free
                // request slot.
                for (int i = 0; i < ranges.Count && !aborted; i++)
                {
                    while (file.Requests.Count >= Profile.CacheConcurrentDownloadThreadsPerFile)
                    {
                        if (file.Retrying || stopped)
                        {
                            aborted = true; //User aborted
                            break;
                        }

                        PlatformUtil.WaitWithTimeout(SyncRoot, 20);
                        if (file.LastError != null)
                        {
                            // Found error
                            LogFileDebug(file.DataPath, "PrepareForUploading: " + file.LastError.Message);
                            aborted = true;
                            break;
                        }
                    }

                    if (!aborted)
                    { AddDownloadTask(file, ranges[i].Start, (int)ranges[i].Length); }
                }

                while (!aborted && file.Requests.Count > 0)
                {
                    if (file.Retrying || stopped)
                    {
                        aborted = true; //User aborted
                        break;
                    }

                    PlatformUtil.WaitWithTimeout(SyncRoot, 20);
                    if (file.LastError != null)
                    {
                        // Found error
                        LogFileDebug(file.DataPath, "PrepareForUploading: " + file.LastError.Message);
                        aborted = true;
                        break;
                    }
                }

                if (!aborted)
                {
                    if (file.Retrying) { throw new CngException(AbortErrorCode, "Aborting upload because the file was changed during upload"); }
                    if (stopped) { throw new CngException(AbortErrorCode, "Aborting upload because the drive was stopped"); }

                    return blocks;
                }

                Exception error = null;
                if (file.Retrying)
                {
                    LogFileDebug(file.DataPath, "Uploading aborted");
                }
                else if (stopped)
                {
                    LogFileDebug(file.DataPath, "Aborting upload because drive was stopped");
                }
                else
                {
                    error = file.LastError;
                }

                // On any abort, the remaining downloads are cancelled and waited for before
                // returning or rethrowing.
                AbortDownloads(file, long.MaxValue);
                if (error != null)
                { throw error; }

                return null;
            }
        }

        /// <summary>
        /// Uploads the whole file as one request from offset 0 to its length, run on this thread. A
        /// null from PrepareForUploading means cancelled and ends the upload quietly.
        /// </summary>
        private void UploadSmallFile(CacheFile file)
        {
            LogFileDebug(file.DataPath, "The current file is small, uploading it immediately.");
            lock (SyncRoot)
            {
                if (PrepareForUploading(file) == null)
                { return; }

                CacheRequest request = new CacheRequest(GetRemotePath(file.DataPath), file);
                request.Offset = 0;
                request.Size = file.Length;
                UploadPart(request);
                // UploadPart leaves its error in the request; UploadFile counts it (a conflict or a
                // retry), as CheckCompletedTasks does for the parts of a large file.
                if (request.Error != null)
                { throw request.Error; }
            }
        }

        /// <summary>
        /// Multipart upload: clean blocks are skipped, and each dirty block i is sent as a part at
        /// chunk i, with at most CacheConcurrentUploadThreadsPerFile parts in flight on the thread
        /// pool. After every part completes, FinishUpload commits with the stored times, attributes
        /// (MinOffset), revision (MaxOffset) and length.
        /// </summary>
        private void UploadLargeFile(CacheFile file)
        {
            List<CacheRequest> tasks = new List<CacheRequest>();

            LogFileDebug(file.DataPath, "The current file is large, starting a multi-part upload.");
            List<CacheBlock> blocks = PrepareForUploading(file);
            if (blocks == null)
            { return; }

            string remotePath = GetRemotePath(file.DataPath);
            string uploadId = "";

            int i;
            try
            {
                LogFileInfo(remotePath, "Started multipart upload (id: " + uploadId + ").");
                for (i = 0; i < blocks.Count; i++)
                {
                    if (!blocks[i].IsDirty)
                    {
                        if (file.Retrying || stopped) { break; }

                        LogFileInfo(remotePath, "Copied part successfully (part: " + (i + 1) + " size: " + blocks[i].Size + ").");
                    }
                }

                lock (SyncRoot)
                {
                    for (i = 0; i < blocks.Count; i++)
                    {
                        if (!blocks[i].IsDirty)
                        { continue; }

                        while (tasks.Count >= base.Profile.CacheConcurrentUploadThreadsPerFile)
                        {
                            PlatformUtil.WaitWithTimeout(SyncRoot, 20);
                            // CheckCompletedTasks rethrows the first part error it finds, which
                            // leaves this loop and reaches the catch below.
                            CheckCompletedTasks(tasks);
                            if (file.Retrying || stopped) //User aborted upload
                            { break; }
                        }

                        if (file.Retrying || stopped) //User aborted upload
                        { break; }

                        CacheRequest request = new CacheRequest(remotePath, file);
                        request.Label = uploadId;
                        // Size is an end offset: block 2 holding 1,000,000 bytes gives Offset
                        // 10,485,760 and Size 11,485,760.
                        request.Offset = CacheDrive.MultipartChunkSize * i;
                        request.Size = request.Offset + blocks[i].Size;
                        tasks.Add(request);
                        ThreadPool.QueueUserWorkItem(UploadPart, request);
                    }

                    while (tasks.Count > 0)
                    {
                        PlatformUtil.WaitWithTimeout(SyncRoot, 20);
                        CheckCompletedTasks(tasks);

                        if (file.Retrying || stopped) //User aborted upload
                        { break; }
                    }
                }

                // A cancel ends in the abort CngException, so UploadFile logs a cancel rather than
                // a failure.
                if (file.Retrying || stopped)
                {
                    if (file.Retrying)
                    { throw new CngException(AbortErrorCode, "Aborting upload because the file was changed during upload"); }
                    if (stopped)
                    { throw new CngException(AbortErrorCode, "Aborting upload because the drive was stopped"); }
                }
                else
                {
                    //Commits the upload.
                    FinishUpload(GetRelativePath(file.DataPath), file.LastAccess, file.LastWrite, file.LastCheck, file.MinOffset, file.MaxOffset, file.Length);

                    lock (SyncRoot)
                    {
                        file.Commit();
                    }

                    LogFileInfo(remotePath, "Completed multipart upload (id: " + uploadId + ").");
                }
            }
            catch (Exception ex)
            {
                // Logged, then rethrown for UploadFile to classify.
                LogFileInfo(remotePath, "Canceled multipart upload. (id: " + uploadId + " uploading part count: " + tasks.Count + ")");
                throw ex;
            }
        }

        /// <summary>
        /// Sends one range of the owner file. Whole-file requests (Offset 0 and Size equal to
        /// Length, as from UploadSmallFile) run on a worker and finish the upload themselves. Parts
        /// of a large file go through this drive's own connection and are finished by
        /// UploadLargeFile.
        /// </summary>
        private void UploadPart(object state)
        {
            CacheRequest request = (CacheRequest)state;
            // The buffer is Size - Offset bytes long because Size is an end offset.
            byte[] buffer = new byte[request.Size - request.Offset];
            LogFileDebug(request.OwnerFile.DataPath, "UploadCallback started");

            RemoteDrive worker = null;
            try
            {
                if (request.Offset == 0 && request.Size == request.OwnerFile.Length)
                { worker = AcquireWorker(); }

                if (request.OwnerFile.Retrying) { throw new CngException(AbortErrorCode, "Aborting upload because the file was changed during upload"); }
                if (stopped) { throw new CngException(AbortErrorCode, "Abort uploading because drive is stopped"); }

                bool isDirty = true;
                // For a whole-file request, a file that is one clean block is not written again,
                // only finished.
                if (worker != null)
                {
                    List<ByteRange> newDataRanges = new List<ByteRange>();
                    List<CacheBlock> blocks = request.OwnerFile.CollectBlocks(newDataRanges);
                    if (blocks.Count == 1)
                    { isDirty = blocks[0].IsDirty; }
                }

                if (isDirty)
                {
                    int written = 0;
                    int length = (int)(request.Size - request.Offset);

                    lock (SyncRoot)
                    { request.OwnerFile.ReadRaw(request.Offset, buffer, 0, buffer.Length); }

                    // A zero-length file has no bytes to write, so it is created through
                    // OnFileCreated with the attributes kept in MinOffset.
                    if (length > 0)
                    {
                        if (worker != null)
                        { worker.WriteFile(GetRelativePath(request.OwnerFile.DataPath), request.Offset, buffer, length, ref written, false); }
                        else
                        { base.WriteFile(GetRelativePath(request.OwnerFile.DataPath), request.Offset, buffer, length, ref written, false); }
                    }
                    else
                    {
                        if (worker != null)
                        { worker.OnFileCreated(GetRelativePath(request.OwnerFile.DataPath), request.OwnerFile.MinOffset, false); }
                        else
                        { base.OnFileCreated(GetRelativePath(request.OwnerFile.DataPath), request.OwnerFile.MinOffset, false); }
                    }
                }

                if (request.Offset == 0 && request.Size == request.OwnerFile.Length)
                {
                    worker.FinishUpload(GetRelativePath(request.OwnerFile.DataPath), request.OwnerFile.LastAccess, request.OwnerFile.LastWrite, request.OwnerFile.LastCheck, request.OwnerFile.MinOffset, request.OwnerFile.MaxOffset, request.OwnerFile.Length);
                    request.OwnerFile.Commit();
                }
            }
            catch (Exception ex)
            {
                // A cancel is only logged. Any other error is stored in request.Error, where
                // UploadSmallFile or CheckCompletedTasks rethrows it.
                if (ex is CngException && ((CngException)ex).GetCode() == AbortErrorCode)
                {
                    LogFileInfo(GetRelativePath(request.OwnerFile.DataPath), "Canceled file upload");
                }
                else
                {
                    request.Error = ex;
                    LogFileDebug(request.OwnerFile.DataPath, "UploadCallback: Error: " + ex.Message);
                }
            }
            finally
            {
                if (worker != null)
                { ReleaseWorker(worker); }

                // Completed is set last, after the worker is released; it is the flag the waiting
                // loops poll.
                request.Completed = true;
            }

            LogFileDebug(request.OwnerFile.DataPath, "UploadCallback finished");
        }

        /// <summary>
        /// Handles TransferCompleted from this drive and from workers created by AcquireWorker. On
        /// success (status 0), the matching entry records the transfer offset and size as its block
        /// baseline. Its cache path is built from the sender's current directory plus the reported
        /// name.
        /// </summary>
        private void OnTransferCompleted(object sender, int status, string operation, string fileName, long size)
        {
            if (status != 0)
            { return; }
            lock (SyncRoot)
            {
                DriveBase drive = (DriveBase)sender;
                string path = RemoteToCachePath(drive.GetCurrentDirectory() + fileName);
                if (cacheFiles.ContainsKey(path))
                {
                    cacheFiles[path].SetBlockBaseline(drive.GetTransferOffset(), size);
                }
            }
        }

        /// <summary>
        /// Marks each locally created, non-local-only entry Locked. For a modified entry this skips
        /// UploadLoop's delay and the Verified hold, and UploadFile sends Locked entries to
        /// CreateEmptyFile. It then waits in 20 ms steps until each entry has lost its metadata.
        /// </summary>
        private void ForceCreateObjects()
        {
            lock (SyncRoot)
            {
                List<CacheFile> pending = new List<CacheFile>();
                foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
                {
                    if (entry.Value.HasMetadata && !entry.Value.Busy)
                    {
                        entry.Value.Locked = true;
                        pending.Add(entry.Value);
                    }
                }

                LogCache("ForceCreateObjects: Waiting for objects to be created: " + pending.Count);

                while (pending.Count > 0)
                {
                    PlatformUtil.WaitWithTimeout(SyncRoot, 20);

                    for (int i = pending.Count - 1; i >= 0; i--)
                    {
                        if (!pending[i].HasMetadata)
                        { pending.RemoveAt(i); }
                    }
                }

                LogCache("ForceCreateObjects: Finished waiting for objects to be created");
            }
        }

        /// <summary>
        /// Scans backwards so that RemoveAt keeps the indexes valid. A finished request with an
        /// error throws at once, leaving the remaining requests in the list; otherwise the method
        /// returns how many were removed.
        /// </summary>
        private int CheckCompletedTasks(List<CacheRequest> tasks)
        {
            int completed = 0;

            for (int i = tasks.Count - 1; i >= 0; i--)
            {
                CacheRequest request = tasks[i];
                if (request.Completed)
                {
                    if (request.Error != null)
                    { throw request.Error; }

                    tasks.RemoveAt(i);
                    completed++;
                }
            }

            return completed;
        }

        /// <summary>
        /// Depth-first: children are cleaned before their parent is tested, so a chain of empty
        /// folders goes in one call. A folder is deleted when it has no files and either no
        /// subfolders or one whose path ends in "/.metadata". The starting directory itself is
        /// never deleted, and an error ends the walk at its level and is logged.
        /// </summary>
        private void CleanupEmptyFolders(string directory)
        {
            try
            {
                foreach (string subDirectory in Directory.GetDirectories(directory))
                {
                    CleanupEmptyFolders(subDirectory);

                    string[] files = Directory.GetFiles(subDirectory);
                    string[] directories = Directory.GetDirectories(subDirectory);
                    if (files.Length == 0 && (directories.Length == 0 || (directories.Length == 1 && directories[0].EndsWith("/.metadata"))))
                    {
                        Directory.Delete(subDirectory, true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogCache("Failed to clean up the cache folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops all transfers of the given files and blocks until they end. Each Timestamp is
        /// reset, which restarts the upload delay, and queued uploads (Failed) get Retrying, which
        /// the upload code turns into the abort CngException. Downloads are flagged through
        /// AbortDownloadTask. The wait ends once each upload has cleared Failed and each download
        /// is Completed.
        /// </summary>
        private void AbortTransfers(List<CacheFile> files)
        {
            lock (SyncRoot)
            {
                //Abort Downloading
                List<CacheFile> caches = new List<CacheFile>();
                List<CacheRequest> tasks = new List<CacheRequest>();
                for (int i = 0; i < files.Count; i++)
                {
                    files[i].Timestamp = DateTime.Now;
                    if (files[i].Failed)
                    {
                        caches.Add(files[i]);
                        files[i].Retrying = true;
                    }

                    for (int j = 0; j < files[i].Requests.Count; j++)
                    {
                        tasks.Add(files[i].Requests[j]);
                        AbortDownloadTask(files[i].Requests[j]);
                    }
                }

                while (caches.Count > 0 || tasks.Count > 0)
                {
                    PlatformUtil.WaitWithTimeout(SyncRoot, 20);
                    for (int i = caches.Count - 1; i >= 0; i--)
                    {
                        if (!caches[i].Failed)
                        { caches.RemoveAt(i); }
                    }

                    for (int i = tasks.Count - 1; i >= 0; i--)
                    {
                        if (tasks[i].Completed)
                        { tasks.RemoveAt(i); }
                    }
                }
            }
        }

        /// <summary>
        /// Single-file form of AbortTransfers.
        /// </summary>
        private void AbortTransfer(CacheFile file)
        {
            lock (SyncRoot)
            {
                List<CacheFile> files = new List<CacheFile>();
                files.Add(file);
                AbortTransfers(files);
            }
        }

        /// <summary>
        /// Same level and "[Cache]" tag as LogFileDebug, with no path.
        /// </summary>
        public void LogCache(string message)
        { Log(4, "[Cache] " + message); }

        public void LogFileDebug(string path, string message)
        { Log(4, "[Cache] [" + path + "] " + message); }

        /// <summary>
        /// Logs at level 3 without the "[Cache]" tag; used for download and upload progress lines.
        /// </summary>
        public void LogFileInfo(string path, string message)
        { Log(3, "[" + path + "] " + message); }

        /// <summary>
        /// Thread-pool work item that downloads one request's range on a worker and stores it in
        /// the cache. A request aborted before it starts returns without reading; the finally block
        /// still marks it Completed and removes it from the file's Requests.
        /// </summary>
        private void DownloadCallback(object state)
        {
            CacheRequest request = (CacheRequest)state;
            LogFileDebug(request.OwnerFile.DataPath, "DownloadCallback: download range: [" + request.Offset + ", " + request.Size + "]");

            RemoteDrive worker = null;
            try
            {
                worker = AcquireWorker();
                if (request.Loaded)
                {
                    LogFileDebug(request.OwnerFile.DataPath, "DownloadCallback: download range: [" + request.Offset + ", " + request.Size + "] was aborted");
                    return;
                }

                int read = 0;
                int length = (int)(request.Size - request.Offset);

                byte[] temp = new byte[length];
                worker.ReadFile(GetRelativePath(request.OwnerFile.DataPath), request.Offset, temp, length, ref read);
                LogFileDebug(request.OwnerFile.DataPath, "DownloadCallback: download range: [" + request.Offset + ", " + request.Size + "] success");

                lock (SyncRoot)
                { request.OwnerFile.FillMissingRanges(request.Offset, temp); }
                LogFileInfo(request.FilePath, "Downloaded successfully (size: " + request.OwnerFile.Length + " range: [" + request.Offset + ", " + request.Size + "]).");
            }
            catch (Exception ex)
            {
                // A precondition error marks the entry conflicted, as in UploadFile.
                if (ex.Message.Contains("PreconditionFailed") || ex.Message.Contains("Precondition Failed"))
                { request.OwnerFile.Revision = 1; }

                LogFileDebug(request.OwnerFile.DataPath, "DownloadCallback: download range: [" + request.Offset + ", " + request.Size + "] failed with error: " + ex.Message);
                // WaitDownloadDataReady and PrepareForUploading poll LastError to stop waiting and
                // rethrow.
                request.OwnerFile.LastError = ex;
                return;
            }
            finally
            {
                if (worker != null)
                { ReleaseWorker(worker); }
                lock (SyncRoot) //remove request from download list
                {
                    request.Completed = true;
                    request.OwnerFile.Requests.Remove(request);
                }
            }

            LogFileDebug(request.OwnerFile.DataPath, "DownloadCallback: download range: [" + request.Offset + ", " + request.Size + "] finished ");
        }

        /// <summary>
        /// Queues a download of [offset, offset + length) without checking for overlap. Size is the
        /// end offset: offset 5,242,880 and length 1,000 give Size 5,243,880. The request goes into
        /// file.Requests before it is queued, so the per-file limits already count it.
        /// </summary>
        private void AddDownloadTask(CacheFile file, long offset, int length)
        {
            CacheRequest request = new CacheRequest(GetRemotePath(file.DataPath), file);
            request.Offset = offset;
            request.Size = offset + length;
            LogFileDebug(file.DataPath, "AddDownloadTask: creating new task to download the range: [" + request.Offset + ", " + request.Size + "]");

            file.Requests.Add(request);
            ThreadPool.QueueUserWorkItem(DownloadCallback, request);
        }

        /// <summary>
        /// Returns false if the range is fully cached, or if it lies inside the span from the first
        /// queued request's start to the last one's end. That span is compared as a whole, not
        /// request by request.
        /// </summary>
        private bool ShouldDownload(CacheFile file, long offset, int length)
        {
            if (file.GetRanges(offset, length).Count == 0)
            {
                LogFileDebug(file.DataPath, "AddDownloadTask: The specified range has been downloaded: " + file.Requests.Count);
                return false;
            }

            if (file.Requests.Count > 0 && offset >= file.Requests[0].Offset && offset + length <= file.Requests[file.Requests.Count - 1].Size)
            {
                LogFileDebug(file.DataPath, "AddDownloadTask: The specified range is being downloaded");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Queues chunk-aligned downloads from the chunk holding offset toward the end of the file
        /// until the per-file request limit is reached, skipping chunks that ShouldDownload
        /// rejects. For example, offset 12,000,000 starts at 10,485,760 (chunk 2), and for a
        /// 12,500,000-byte file that last chunk is 2,014,240 bytes.
        /// </summary>
        private void PreloadParts(CacheFile file, long offset)
        {
            //Preload next parts
            if (file.Requests.Count >= Profile.CacheConcurrentDownloadThreadsPerFile)
            { return; }

            long partOffset = (offset / MultipartChunkSize) * MultipartChunkSize;
            while ((file.Requests.Count < Profile.CacheConcurrentDownloadThreadsPerFile) && (partOffset < file.Length))
            {
                int length = (int)Math.Min(MultipartChunkSize, file.Length - partOffset);
                if (ShouldDownload(file, partOffset, length))
                { AddDownloadTask(file, partOffset, length); }

                partOffset += length;
            }
        }

        private void PreloadSmallFiles(CacheFile file)
        {
            // Free download slots are CacheConcurrentDownloadFilesMax minus the entries with
            // active requests; with a maximum of 4 and one busy entry, 3 remain.
            int cacheCount = Profile.CacheConcurrentDownloadFilesMax;
            foreach (KeyValuePair<string, CacheFile> entry in cacheFiles)
            { if (entry.Value.Requests.Count > 0) { cacheCount--; } }

            if (cacheCount <= 0)
            { return; }

            List<string> candidates = new List<string>();
            string directory = "";
            string name = "";
            SplitPath(GetRelativePath(file.DataPath), out directory, out name);

            List<SaveState> entries = GetDirectoryEntries(directory);

            int i = 0;
            // Finds this file's position in the directory entries; only the entries after it are
            // considered. If the name is not found, i ends at Count and nothing is preloaded.
            for (; i < entries.Count && !entries[i].Title.Equals(name); i++)
            {
                continue;
            }

            int checkedCount = 0;
            for (int j = i + 1; j < entries.Count && checkedCount < base.Profile.CachePreDownloadSmallFileCount; j++)
            {
                // Only non-empty files below CachePreDownloadSmallFileSizeLimit count toward
                // CachePreDownloadSmallFileCount; files already cached count but are not added.
                if (entries[j].Serial < Profile.CachePreDownloadSmallFileSizeLimit && entries[j].Serial != 0)
                {
                    string path = RemoteToCachePath(entries[j].Comment + entries[j].Title);
                    if (!cacheFiles.ContainsKey(path))
                    { candidates.Add(path); }
                    checkedCount++;

                    if (candidates.Count == cacheCount)
                    { break; }
                }
            }

            for (i = 0; i < candidates.Count; i++)
            {
                CacheFile smallFile = GetCacheFile(candidates[i]);
                // The Timestamp is set 15 seconds ahead, which pushes back the preloaded entry's
                // expiry.
                smallFile.Timestamp = DateTime.Now.AddSeconds(15);
                AddDownloadTask(smallFile, 0, (int)smallFile.Length);
                LogFileDebug(smallFile.DataPath, "Preloading small file content (file size: " + smallFile.Length + ")");
            }
        }

        /// <summary>
        /// Blocks until every byte of [offset, offset + count) is cached. In each 20 ms round, a
        /// download error is rethrown after all downloads are aborted. While fewer requests than
        /// the per-file limit are queued, downloads are topped up from the end of the last queued
        /// request, or from the first missing range when none is queued.
        /// </summary>
        private void WaitDownloadDataReady(CacheFile file, long offset, int count)
        {
            lock (SyncRoot)
            {
                LogFileDebug(file.DataPath, "Reading range: [" + offset + ", " + (offset + count) + "]");
                while (true)
                {
                    List<ByteRange> ranges = file.GetRanges(offset, count);
                    if (ranges.Count == 0)
                    {
                        LogFileDebug(file.DataPath, "Range: [" + offset + ", " + (offset + count) + "] read complete");
                        break;
                    }

                    if (file.LastError != null)
                    {
                        Exception ex = file.LastError;
                        AbortDownloads(file, long.MaxValue);

                        throw ex;
                    }

                    if (file.Requests.Count < Profile.CacheConcurrentDownloadThreadsPerFile)
                    {
                        LogFileDebug(file.DataPath, "WaitDownloadDataReady: Trying to add download tasks, current download task count is " + file.Requests.Count);
                        //Add download task
                        if (file.Requests.Count > 0)
                        { PreloadParts(file, file.Requests[file.Requests.Count - 1].Size); }
                        else
                        { PreloadParts(file, ranges[0].Start); }
                    }

                    PlatformUtil.WaitWithTimeout(SyncRoot, 20);
                }
            }
        }

        /// <summary>
        /// Reads from the cache only when nothing in the range is missing; otherwise read stays
        /// unchanged and false is returned.
        /// </summary>
        private bool TryReadCached(CacheFile file, long offset, byte[] buffer, int count, ref int read)
        {
            if (file.GetRanges(offset, count).Count == 0)
            {
                file.ReadRange(offset, buffer, count, ref read);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Aborts requests whose end (Size) is at or before endOffset, so long.MaxValue aborts them
        /// all. A read at 10,485,760 aborts the chunks ending at 5,242,880 and 10,485,760. The
        /// method waits until each aborted request is Completed, then clears LastError.
        /// </summary>
        private void AbortDownloads(CacheFile file, long endOffset)
        {
            List<CacheRequest> aborted = new List<CacheRequest>();
            for (int i = 0; i < file.Requests.Count; i++)
            {
                if (file.Requests[i].Size <= endOffset)
                {
                    AbortDownloadTask(file.Requests[i]);
                    aborted.Add(file.Requests[i]);
                }
            }

            while (aborted.Count > 0)
            {
                for (int i = aborted.Count - 1; i >= 0; i--)
                {
                    if (aborted[i].Completed)
                    { aborted.RemoveAt(i); }
                }

                PlatformUtil.WaitWithTimeout(SyncRoot, 20);
            }

            file.LastError = null;
        }

        /// <summary>
        /// Only sets the Loaded flag. DownloadCallback checks it before reading, so a read already
        /// in progress still finishes.
        /// </summary>
        private void AbortDownloadTask(CacheRequest request)
        {
            LogFileDebug(request.OwnerFile.DataPath, "Abort downloading task: range [" + request.Offset + ", " + request.Size + "]");
            request.Loaded = true;
        }

        /// <summary>
        /// Splits a remote-style path and looks up this drive's info for it.
        /// </summary>
        private SaveState GetFileInfoByPath(string fileName)
        {
            string path = "";
            string name = "";
            SplitPath(fileName, out path, out name);

            return GetFileInfo(path, name);
        }

        /// <summary>
        /// Matches only the file name part, case-insensitively, against each CacheOnlyFiles
        /// pattern; with no patterns the answer is false.
        /// </summary>
        public bool IsLocalOnlyFile(string path)
        {
            if (localOnlyPatterns.Length != 0)
            {
                string fileName = Path.GetFileName(GetRelativePath(path));
                for (int i = 0; i < localOnlyPatterns.Length; i++)
                {
                    if (WildcardMatcher.IsMatchIgnoreCase(fileName, localOnlyPatterns[i], true))
                    { return true; }
                }
            }

            return false;
        }
    }
}
