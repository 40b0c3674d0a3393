/*
 * Serves a drive's file reads and writes from a local cache folder and uploads local changes back
 * to the remote side from a background loop. Reads fill the cache by downloading block-sized
 * ranges on pool threads, and writes only touch the cache. SyncLoop picks dirty cache files and
 * queues handleUpload, which creates an empty file, uploads a small file in one call, or uploads
 * the changed 5 MB parts of a large one. Every shared collection and cache-file flag is read and
 * changed under the _RIb lock, and waits are polled with ThreadHelper._zwb on that lock. A pool of
 * worker drives, claimed through _87A, carries whole-file uploads and block downloads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace App.Crypto.Support
{
	/// <summary>
	/// <para>This class manages the files cached locally for the drive. Reads of remote files are served from cached blocks, which are downloaded on demand.</para>
	/// <para>Local changes are written to the cache and uploaded in the background, either at once for small files or in parts for large ones.</para>
	/// <para>A modified cache file is never removed by cache expiry; it stays until it has been uploaded.</para>
	/// </summary>
	internal class FileCacheDrive : DriveBase
	{
		/// <summary>
		/// The size, in bytes, of a cache block and of an upload part.
		/// </summary>
		public const long BlockSize = 5242880L; // 5MB

		/// <summary>
		/// Error code of an upload that was canceled.
		/// </summary>
		public const int CancelErrorCode = 1000;

		/// <summary>
		/// Values kept in CacheFile.Version; SyncLoop only queues files in StateNormal, so a
		/// conflicted file or one past its retry limit is never uploaded again by the loop.
		/// </summary>
		private const int StateNormal = 0;
		private const int StateConflicted = 1;
		private const int StateRetryExceeded = 2;

		/// <summary>
		/// Runs SyncLoop; Start creates it only when null, and SyncLoop sets it back to null when
		/// it exits.
		/// </summary>
		private Thread syncThread;
		/// <summary>
		/// Set only by Shutdown; it ends SyncLoop and makes running uploads and preparations throw
		/// the cancel error.
		/// </summary>
		private bool stopped;
		//all subordinate uploader
		private List<DriveBase> workers = new List<DriveBase>();

		/// <summary>
		/// Every known cache file, keyed by its full local path under the cache folder.
		/// </summary>
		private Dictionary<string, CacheFile> cacheFiles = new Dictionary<string, CacheFile>();
		/// <summary>
		/// Negative existence results: local path mapped to the time until which CheckExistence
		/// answers false without asking the remote side.
		/// </summary>
		private Dictionary<string, DateTime> missingFiles = new Dictionary<string, DateTime>();
		/// <summary>
		/// Files handed to handleUpload and not yet finished; SyncLoop keeps at most _Jkd._Bjb of
		/// them and CACHE_STATUS reports them as UPDATING.
		/// </summary>
		private List<CacheFile> uploadingFiles = new List<CacheFile>();
		/// <summary>
		/// Name patterns from the configuration; matching files get NeedsRefresh, which keeps them
		/// out of uploads and status.
		/// </summary>
		private string[] localOnlyPatterns = new string[0];

		public FileCacheDrive(DriveContext context, CacheConfig config) : base(context, config)
		{
			if (_Jkd._jT.ContainsKey("KeyboardPassword")) _Jkd._jT.Remove("KeyboardPassword");
			// Sizes the process-wide thread pool for the worst case: _Bjb uploads times _oZb parts
			// each, plus _dI workers times _zXc downloads each; with 2, 3, 4 and 5 that is 2*3 +
			// 4*5 = 26 threads.
			int maxThreads = config._Bjb * config._oZb + config._dI * config._zXc;
			ThreadPool.SetMaxThreads(maxThreads, maxThreads);
			if(_Q5 == 0) _Q5=1;
			_4qB = true;
			// Splits the comma-separated pattern setting into the local-only pattern list used by
			// IsLocalOnlyFile.
			localOnlyPatterns = TextUtilities._72B(_Jkd._OjB, ",", true, false);
			if (!Directory.Exists(config._B0C))
			{
				FileSystemHelper._v2B(config._B0C);
			}

			// Progress events of this drive go to onDataUploading, which updates the block
			// baseline of the matching cache file.
			_dj += new StorageProvider.ChangeHandler(onDataUploading);
		}

		public override void Start()
		{
			DriveBase temp;
			List<string> directoryList;
			string pathTemp;
			string[] files;
			string[] dirs;


			// Holding the lock keeps uploads and reads from touching cacheFiles while it is
			// rebuilt from disk.
			lock (_RIb)
			{
				base.Start();
				// Tops the worker list up to _dI drives, each started and marked free (_87A false)
				// so getUploader can claim it.
				while (this.workers.Count < this._Jkd._dI)
				{
					temp = new DriveBase(this._Eb, this._Jkd);
					temp.Start();
					temp._87A = false;
					this.workers.Add(temp);
				}

				directoryList = new List<string>();
				if (Directory.Exists(this._Jkd._B0C))
				{
					directoryList.Add(_Jkd._B0C);
				}
				//add all the local cached file and put into the dictionary
				while (directoryList.Count > 0)
				{
					pathTemp = directoryList[0];
					directoryList.RemoveAt(0);

					dirs = Directory.GetDirectories(pathTemp);
					for (int i = 0; i < dirs.Length; i++)
					{
						if (!dirs[i].EndsWith(".metadata"))
						{
							directoryList.Add(dirs[i]);
						}
					}

					files = Directory.GetFiles(pathTemp);
					for (int i = 0; i < files.Length; i++)
					{
						// Every file left on disk becomes a cache entry again, so changes not yet
						// uploaded are picked up by SyncLoop after a restart.
						cacheFiles[files[i]] = new CacheFile(files[i], this);
						cacheFiles[files[i]].NeedsRefresh = IsLocalOnlyFile(files[i]);
					}
				}
				// The sync thread is created once; a second Start call only re-registers files.
				if (syncThread == null)
				{
					syncThread = new Thread(SyncLoop);
					syncThread.IsBackground = true;
					syncThread.Start();
				}
			}
		}

		public override void Suspend()
		{
			lock (_RIb)
			{
				// The base drive is suspended only when _GA() returns false; each worker is
				// checked the same way, newest first.
				if (!this._GA())
				{
					base.Suspend();
				}
				var count = workers.Count;
				for (var i = count - 1; i >= 0; i--)
				{
					var uploader = this.workers[i];
					if (!uploader._GA())
					{
						uploader.Suspend();
					}
				}
			}
		}
		public override void Shutdown()
		{
			lock (_RIb)
			{
				base.Shutdown();
				// Setting this flag stops SyncLoop on its next pass and makes uploads in progress
				// abort with CancelErrorCode.
				stopped = true;
				var count = workers.Count;
				// Workers are shut down and removed from the end so the indexes of the remaining
				// ones stay valid.
				for (var i = count - 1; i >= 0; i--)
				{
					var uploader = this.workers[i];
					uploader.Shutdown();
					workers.RemoveAt(i);
				}
				// Shutdown closes every cache file; Delete removes only files with no unsaved
				// changes, so modified ones stay on disk.
				foreach (var item in cacheFiles)
				{
					item.Value.Delete();
				}

				cacheFiles.Clear();
				// Removes cache directories left empty after the files were closed.
				CleanUpCacheFolderRecursively(_Jkd._B0C);
			}
		}


		public override void UpdateAttributes(string cloudFilePath, long createTime, bool changeTime)
		{
			base.UpdateAttributes(cloudFilePath, createTime, changeTime);

			// Only a call with changeTime false updates the cache: the negative existence entry is
			// dropped, a cache object is created if needed, and createTime and the remote metadata
			// are stored on it.
			if (!changeTime)
			{
				var cloudFile = CloudFileByPath(cloudFilePath);
				var localfilepath = LocalFilePathByCloudFilePath_1(cloudFilePath);
				lock (_RIb)
				{
					if (missingFiles.ContainsKey(localfilepath))
					{
						missingFiles.Remove(localfilepath);
					}
					var cacheObject = getCacheObject(localfilepath);
					cacheObject.ReadOffset = createTime;
					cacheObject.SetMetadata(cloudFile);
				}
			}
		}

		/// <summary>
		/// <para>Lists the children of a directory, adding the files that were created locally and have not been uploaded yet.</para>
		/// </summary>
		public override void ListChildren(string cloudDirPath, string localdirpath, ref List<string> list, ref List<string> list2, ref List<string> list3)
		{
			// Files with metadata in the cache are the ones created locally; they are collected
			// before the base listing so they can be merged into its result.
			var createdFiles = new List<RemoteFileInfo>();
			//local created file wasn't upload
			lock (_RIb)
			{
				foreach (var localFilePath in cacheFiles.Keys)
				{
					if (cacheFiles[localFilePath].HasMetadata)
					{
						var localDirPath = "";
						var fileName = "";

						_Fx(CloudFilePathByLocalFilePath_1(localFilePath), out localDirPath, out fileName);
						// Only locally created files in the listed directory whose names match the
						// localdirpath pattern are added.
						if (localDirPath == cloudDirPath && PathMatcher._07A(fileName ,localdirpath))
						{
							createdFiles.Add((RemoteFileInfo)cacheFiles[localFilePath].Metadata);
							LogFileCacheMessage(localFilePath, "Added NFileInfo for locally created file");
						}
					}
				}
			}
			base.ListChildren(cloudDirPath, localdirpath, ref list, ref list2, ref list3);

			lock (_RIb)
			{
				for (int i = 0; i < createdFiles.Count; i++)
				{
					// Each locally created file goes through _caB, and its path is taken out of
					// list so it is not reported twice.
					_caB(createdFiles[i]._1, createdFiles[i]._WDb, createdFiles[i]);
					var cloudfile = createdFiles[i]._1 + createdFiles[i]._WDb;
					if(list.Contains(cloudfile))
						list.Remove(cloudfile);
				}
				// Walks backwards because entries are removed; any name that does not match the
				// pattern after trailing slashes are trimmed is dropped.
				for (var i = list.Count - 1; i >= 0; i--)
				{
					string temp1, temp2;
					_GrB(list[i].TrimEnd(new char[] { '/' }), out temp1, out temp2);
					if (!PathMatcher._07A(temp2, localdirpath))
					{
						list.RemoveAt(i);
					}
				}
			}
		}

		public override void DeleteFile(string cloudFilePath)
		{
			string localFilePath;
			bool isModified, writeModified;
			RemoteFileInfo file;

			lock (_RIb)
			{
				// A cached file is waited on, committed and deleted before the remote delete so no
				// upload or download still uses it.
				localFilePath = LocalFilePathByCloudFilePath_1(cloudFilePath);
				if (cacheFiles.ContainsKey(localFilePath))
				{
					RemoveCacheObject(cacheFiles[localFilePath]);
					// Both flags are read before Delete and Remove, because the entry is gone
					// afterwards.
					isModified = cacheFiles[localFilePath].HasMetadata;
					writeModified = cacheFiles[localFilePath].HasNoBlocks;
					cacheFiles[localFilePath].CommitChanges();

					cacheFiles[localFilePath].Delete();
					cacheFiles.Remove(localFilePath);
					// For a locally created file, the remote entry, if there is one, is passed to
					// _wMA; when the file also had no blocks, the remote delete is skipped.
					if (isModified)
					{
						LogFileCacheMessage(localFilePath, "Deleted locally created cache file");
						file = CloudFileByPath(cloudFilePath);
						if (file != null)
						{
							_wMA(file._1, file._WDb);
						}
						if (writeModified)
						{
							return;
						}
					}
				}
			}
			base.DeleteFile(cloudFilePath);
		}

		public override void TruncateFile(RemoteFileInfo file, long size)
		{
			// The path is built with the prefix-stripping mapping, so a path outside _uab maps to
			// an empty string.
			var localFilePath = LocalFilePathByCloudFilePath(file._1 + file._WDb);
			lock (_RIb)
			{
				var obj = getCacheObject(localFilePath);
				// Running transfers are waited on first so they cannot write past the new length;
				// no base call is made here, so the length lives only in the cache until the file
				// is uploaded.
				RemoveCacheObject(obj);
				obj.SetLength(size);
			}
		}

		public override void SetRevision(string cloudDirPath, string name, long size)
		{
			var localFilePath = LocalFilePathByCloudFilePath((cloudDirPath + name));
			lock (_RIb)
			{
				var obj = getCacheObject(localFilePath);
				// Only the cache object is updated; the value reaches the remote side through _Gjd
				// when the file is uploaded.
				obj.WriteOffset = size;
			}
		}

		public override void SetFileTimes(string cloudFilePath, DateTime creationTime, DateTime modificationTime, DateTime accessTime, long size)
		{
			lock (_RIb)
			{
				var localdirpath = "";
				var localfilename = "";
				_Fx(cloudFilePath, out localdirpath, out localfilename);
				var localFilePath = LocalFilePathByCloudFilePath((localdirpath + localfilename));
				var obj = getCacheObject(localFilePath);
				// With metadata present the times stay in the cache and the base call is skipped;
				// without metadata the method falls through to base.SetFileTimes.
				var file = (RemoteFileInfo)obj.Metadata;
				if (file != null)
				{
					// Each time is stored only when FileSystemHelper._eGb accepts it; it is kept
					// both on the cache object and, converted from UTC ticks, in the metadata.
					if (FileSystemHelper._eGb(creationTime))
					{
						obj.LastFetched = creationTime;
						file._Aac = FileSystemHelper._Bbc(FileSystemHelper._6wA(creationTime.ToUniversalTime().Ticks));
					}
					if (FileSystemHelper._eGb(modificationTime))
					{
						obj.LastVerified = modificationTime;
						file._RvA = FileSystemHelper._Bbc(FileSystemHelper._6wA(modificationTime.ToUniversalTime().Ticks));
					}
					if (FileSystemHelper._eGb(accessTime))
					{
						obj.LastRequested = accessTime;
						file._9lC = FileSystemHelper._Bbc(FileSystemHelper._6wA(accessTime.ToUniversalTime().Ticks));
					}
					// A size of zero or less leaves ReadOffset unchanged.
					if (size > 0)
						obj.ReadOffset = size;
					return;
				}
			}
			base.SetFileTimes(cloudFilePath, creationTime, modificationTime, accessTime, size);
		}

		public override void ReadFile(string cloudFilePath, long startPosition, byte[] buffer, int bufferSize, ref int ioBytesHaveRead)
		{
			string localFilePath;
			CacheFile obj;

			lock (_RIb)
			{
				localFilePath = LocalFilePathByCloudFilePath_1(cloudFilePath);
				// With _1VB set, every read first creates a cache entry, so the file goes through
				// the cached path below.
				if (_Jkd._1VB)
					getCacheObject(localFilePath);
				if (cacheFiles.ContainsKey(localFilePath))
				{
					obj = cacheFiles[localFilePath];
					// Small reads from the start of the file are answered from the cache when
					// fully present; otherwise the range is read straight from the remote side and
					// then written into the missing parts of the cache, with no block scheduling.
					if (startPosition == 0 && bufferSize <= 262144) //256k
					{
						if (!checkCacheFileTokenSync(obj, startPosition, buffer, bufferSize, ref ioBytesHaveRead))
						{
							base.ReadFile(cloudFilePath, startPosition, buffer, bufferSize, ref ioBytesHaveRead);
							lock (_RIb)
							{
								if (buffer.Length != ioBytesHaveRead) buffer = TextUtilities._ltb(buffer, 0, ioBytesHaveRead);
								LogFileCacheMessage(obj.FilePath, "do_ReadFile: download range: [" + startPosition + ", " + (startPosition + ioBytesHaveRead) + "] success");
								obj.WriteMissingRanges(startPosition, buffer);
								LogFileMessage(obj.FilePath, string.Concat("Downloaded successfully (size: ", obj.Length, " range: [", startPosition, ", ", (startPosition + ioBytesHaveRead), "])."));
							}
						}
						return;
					}

					// A larger read first waits out downloads that end at or before the start,
					// preloads neighbours for a small file, schedules block downloads from the
					// start position, waits until the whole range is local, then reads from the
					// cache.
					obj.LastException = null;
					writeWaitToDisk(obj, startPosition);
					// Only files smaller than _NnA trigger preloading of the following small files
					// in the same directory.
					if (obj.Length < _Jkd._NnA)
					{
						prepareCalculateForReading(obj);
					}
					CacheSchedule(obj, startPosition);
					readWaitToMemory(obj, startPosition, bufferSize);
					obj.ReadAt(startPosition, buffer, bufferSize, ref ioBytesHaveRead);
					return;
				}
			}
			// Files with no cache entry are read straight from the base drive.
			base.ReadFile(cloudFilePath, startPosition, buffer, bufferSize, ref ioBytesHaveRead);
		}

		public override void WriteFile(string cloudFilePath, long startPosition, byte[] buffer, int length, ref int bytesWritten, bool doAppend)
		{
			string localFilePath;
			CacheFile obj;

			lock (_RIb)
			{
				localFilePath = LocalFilePathByCloudFilePath_1(cloudFilePath);
				// Writes go only into the cache; the entry is created if missing, running
				// transfers are waited on, and SyncLoop uploads the change later.
				obj = getCacheObject(localFilePath);
				RemoveCacheObject(obj);
				obj.WriteRange(startPosition, buffer, length);
				// Reports the full length as written, since the cache write throws instead of
				// writing less.
				bytesWritten = length;
			}
		}

		public override void ReleaseFile(string cloudFilePath, bool doOpen, bool doCreate, bool doClose)
		{
			base.ReleaseFile(cloudFilePath, doOpen, doCreate, doClose);
			lock (_RIb)
			{
				var localFilePath = LocalFilePathByCloudFilePath_1(cloudFilePath);
				if (cacheFiles.ContainsKey(localFilePath))
				{
					// Marks the file as open again so SyncLoop delays its upload and cache expiry
					// skips it.
					cacheFiles[localFilePath].IsClean = false;
				}
			}
		}

		public override void CloseFile(RemoteFileInfo file)
		{
			base.CloseFile(file);

			// A file info with _7KA set is only closed on the base drive.
			if (file._7KA)
				return;
			for (var i = 0; i < workers.Count; i++)
			{
				workers[i].CloseFile(file);
			}
			lock (_RIb)
			{
				var str = LocalFilePathByCloudFilePath(file._1 + file._WDb);
				if (cacheFiles.ContainsKey(str))
				{
					var obj = cacheFiles[str];
					// Waits for every download of the file before marking it closed.
					writeWaitToDisk(obj, long.MaxValue);
					obj.IsClean = true;
					// A closed conflicted file with no pending changes has nothing to keep, so its
					// cache copy is deleted.
					if (!obj.IsDirty && (obj.Version == StateConflicted))
					{
						LogFileCacheMessage(obj.FilePath, "Clean up the readonly and conflicted file.");
						obj.Delete();
						cacheFiles.Remove(obj.FilePath);
					}
				}
			}
		}

		public override void MoveFile(string sourceDirPath, string sourceFileName, string targetDirPath, string targetFileName)
		{
			lock (_RIb)
			{
				// Holds every cache file that is moved; the finally block clears their IsRemote
				// flag even when the move throws.
				var collection = new List<CacheFile>();
				try
				{
					string item, localFilePath2, cloudFilePath2;
					RemoteFileInfo file2;
					item = LocalFilePathByCloudFilePath(sourceDirPath + sourceFileName);
					localFilePath2 = LocalFilePathByCloudFilePath(targetDirPath + targetFileName);

					#region move a directory in the cache.
					// When the source maps to a cache directory, every cached file below it moves
					// with it.
					if (Directory.Exists(item))
					{
						LogFileCacheMessage(item, "Renaming cache directory from '" + item + "' to '" + localFilePath2 + "'.");
						var dirPrefix = item.TrimEnd('\\', '/');
						foreach (var item3 in cacheFiles)
						{
							// This is a prefix match on the local path followed by a separator, so
							// it takes every cached file below the directory.
							if (item3.Key.StartsWith(dirPrefix + "\\") || item3.Key.StartsWith(dirPrefix + "/")) collection.Add(item3.Value);
						}
					}
					#endregion
					#region move a file in the cache.
					else
					{
						// An existing target file is deleted first; a failure there is ignored and
						// the move goes on.
						cloudFilePath2 = CloudFilePathByLocalFilePath_1(localFilePath2);
						file2 = CloudFileByPath(cloudFilePath2);
						if (file2 != null && !file2._7KA)
						{
							LogFileCacheMessage(localFilePath2, "OnRenameOrMoveFile: Destination file exists, deleting it");
							try
							{
								DeleteFile(cloudFilePath2);
							}
							catch(Exception){
							}
						}
						LogFileCacheMessage(item, "Renameing cache file from '" + item + "' to '" + localFilePath2 + "'.");
						if (cacheFiles.ContainsKey(item)) collection.Add(cacheFiles[item]);
					}
					#endregion

					// IsRemote keeps SyncLoop from queuing these files (unless pinned) while they
					// are moved, and WaitForTasksEnd stops their uploads and downloads.
					foreach (var source in collection)
					{
						source.IsRemote = true;
					}
					WaitForTasksEnd(collection);
					// The remote move runs only when the source has no cache entry or that entry
					// has no unsaved changes; a dirty file is moved only in the cache and is
					// uploaded under its new path later.
					if (!cacheFiles.ContainsKey(item) || !cacheFiles[item].IsDirty)
					{
						base.MoveFile(sourceDirPath, sourceFileName, targetDirPath, targetFileName);
						// When the moved item reports _7KA, _gFd is called on the target path with
						// a trailing slash and "*".
						if (_PWA(sourceDirPath, sourceFileName)._7KA)
						{
							_gFd(targetDirPath + targetFileName + "/", "*");
						}
					}

					for (var i = 0; i < collection.Count; i++)
					{
						var oldPath = collection[i].FilePath;
						// Keeps the part of the path below the source; moving C:\c\a to C:\c\b
						// turns C:\c\a\x.txt into C:\c\b\x.txt, and a single file has an empty
						// remainder.
						var path = localFilePath2 + collection[i].FilePath.Substring(item.Length);
						// A failed MoveTo keeps the file at its old path and key.
						collection[i].MoveTo(path);
						// The dictionary key is taken from FilePath after MoveTo, and the
						// local-only flag is checked again because the name may have changed.
						cacheFiles.Remove(oldPath);
						cacheFiles[collection[i].FilePath] = collection[i];
						collection[i].NeedsRefresh = IsLocalOnlyFile(collection[i].FilePath);
					}
				}
				finally
				{
					foreach (var c in collection)
					{
						c.IsRemote= false;
					}
				}
			}
		}

		public override void OnFileFound(string dirPath, string fileName, bool isDir, long size, string creationTime, bool isHidden)
		{
			base.OnFileFound(dirPath, fileName, isDir, size, creationTime, isHidden);
			// The "." and ".." entries of a listing are ignored.
			if ((fileName == ".") || (fileName == ".."))
			{
				return;
			}
			var localDirPath = _wlc();
			var item = LocalFilePathByCloudFilePath(localDirPath + fileName);
			lock (_RIb)
			{
				if (cacheFiles.ContainsKey(item))
				{
					var obj = cacheFiles[item];
					// Matching sizes need nothing; on a mismatch a dirty file wins and its cached
					// length replaces the listed size, while a clean copy is stale and is
					// discarded.
					if (obj.Length == size) return;
					if (obj.IsDirty)
					{
						LogFileCacheMessage(obj.FilePath, "Local modified cache file exists, but size is different, fix the file length as the local cache's size");
						var file = CloudFileByPath(CloudFilePathByLocalFilePath_1(item));
						file._Xf = obj.Length;
					}
					else
					{
						LogFileCacheMessage(obj.FilePath, "Local readonly cache file exists, but size is different, destroy the local cache file");
						obj.Delete();
						cacheFiles.Remove(item);
					}
				}
				return;
			}
		}

		protected override bool CheckExistence(string fileDirPath, string fileName, bool isDir)
		{
			var item = LocalFilePathByCloudFilePath(fileDirPath + fileName);

			lock (_RIb)
			{
				if (cacheFiles.ContainsKey(item))
				{
					var obj = cacheFiles[item];
					// A dirty cache file exists by definition and is answered without asking the
					// remote side; a clean copy is dropped so the remote check decides.
					if (obj.IsDirty)
					{
						LogFileCacheMessage(obj.FilePath, "Local modified cache file exists.");
						return true;
					}
					else
					{
						LogFileCacheMessage(obj.FilePath, "Local readonly cache file exists, destroy the local cache file");
						obj.Delete();
						lock (_RIb)
						{
							cacheFiles.Remove(item);
						}
					}
				}
				if (missingFiles.ContainsKey(item))
				{
					// A negative answer is reused until its time runs out, then removed so the
					// remote side is asked again.
					if (missingFiles[item] > DateTime.Now)
					{
						LogFileCacheMessage(item, "cache test file " + item + " not exist");
						return false;
					}
					missingFiles.Remove(item);
					LogFileCacheMessage(item, "cache test file " + item + " remove cache");
				}
			}

			var originalforceable = base.CheckExistence(fileDirPath, fileName, isDir);
			if (!originalforceable)
			{
				lock (_RIb)
				{
					// Remembers a negative remote answer for one second to avoid repeated lookups
					// of the same missing file.
					var time = DateTime.Now.AddSeconds(1);
					LogFileCacheMessage(item, "Created cache test file " + item);
					missingFiles[item] = time;
				}
			}
			return originalforceable;
		}

		/// <summary>
		/// <para>Gets called from outside to control the cache (eg. syncing cached files, reporting their state, discarding a cached file)</para>
		/// </summary>
		public override string ProcessCommand(string op)
		{
			lock (_RIb)
			{
				switch (op)
				{
					case ("FORCE_SYNC"):
					{
						//to force syncing local changes
						LogCacheMessage("Syncing local changes (user initiated).");

						foreach (var item in cacheFiles)
						{
							if (item.Value.IsDirty)
							{
								// Moves the last-change time of each dirty file back by the upload
								// delay _0dc, so SyncLoop's time check passes on its next pass.
								item.Value.LastModified = DateTime.Now.AddSeconds(-_Jkd._0dc);
							}
						}
						return "";
					}
					case ("CACHE_STATUS"):
					{
						// Reply format: the total dirty byte count of normal files, then one line
						// per file; two modified files with 100 and 50 dirty bytes give "150",
						// "MODIFIED a" and "MODIFIED b" joined by CR LF, while conflicted and
						// retry-exceeded files add no bytes.
						long totalChangedSize = 0;
						List<string> lines = new List<string>();
						foreach (var item in cacheFiles)
						{
							if (item.Value.IsDirty && !item.Value.NeedsRefresh)
							{
								if (item.Value.Version == StateNormal)
								{
									if (uploadingFiles.Contains(item.Value))
									{
										//this file is uploading
										lines.Add("UPDATING " + item.Key);
										totalChangedSize += item.Value.GetDirtyByteCount();
									}
									else
									{
										lines.Add("MODIFIED " + item.Key);
										totalChangedSize += item.Value.GetDirtyByteCount();
									}
								}
								else if (item.Value.Version == StateConflicted)
								{
									lines.Add("CONFLICTED " + item.Key);
								}
								else if (item.Value.Version == StateRetryExceeded)
								{
									lines.Add("RETRYEXCEEDDED " + item.Key);
								}
							}
						}

						// An empty string means nothing is pending.
						return lines.Count == 0 ? "" : totalChangedSize + "\r\n" + string.Join("\r\n", lines.ToArray());
					}
					default:
					{
						if (op.StartsWith("CLEAN_CACHE "))
						{
							// The rest of the command is a cloud path; its cache copy is committed
							// and deleted, and an unknown path is ignored.
							String cloudFilePath = op.Substring("CLEAN_CACHE ".Length);
							string localFilePath = LocalFilePathByCloudFilePath_1(cloudFilePath);
							CacheFile obj;
							if (cacheFiles.TryGetValue(localFilePath, out obj))
							{
								obj.CommitChanges();
								obj.Delete();
								cacheFiles.Remove(obj.FilePath);
								LogFileCacheMessage(localFilePath, "Discarded the conflicted file successfully");
							}
						}
						return "";
					}
				}
			}
		}

		public override long GetTotalBytes()
		{
			// Sums the base drive and every worker.
			long cacheSize = base.GetTotalBytes();
			var count = this.workers.Count;
			for (var i = 0; i < count; i++)
			{
				cacheSize += this.workers[i].GetTotalBytes();
			}
			return cacheSize;
		}

		public override long GetCachedBytes()
		{
			long cacheSize = base.GetCachedBytes();
			var count = this.workers.Count;
			for (var i = 0; i < count; i++)
			{
				cacheSize += this.workers[i].GetCachedBytes();
			}
			return cacheSize;
		}

		private CacheFile getCacheObject(string localFilePath)
		{
			// Returns the existing entry, or creates one sized from the remote file info; this
			// assumes CloudFileByPath finds the file, since its size is read without a check.
			if (!cacheFiles.TryGetValue(localFilePath, out CacheFile result))
			{
				RemoteFileInfo file = CloudFileByPath(CloudFilePathByLocalFilePath_1(localFilePath));
				if (!cacheFiles.ContainsKey(localFilePath))
				{
					result = new CacheFile(localFilePath, file._Xf, this);
					result.NeedsRefresh = IsLocalOnlyFile(localFilePath);
					LogFileCacheMessage(localFilePath, "Created cache file (Size=" + file._Xf + ", LocalOnly=" + result.NeedsRefresh + ")");
					cacheFiles[localFilePath] = result;
				}
			}
			return result;
		}

		private string LocalFilePathByCloudFilePath(string cloudfilepath)
		{
			try
			{
				// Strips the _uab root by length: with _uab "/root", "/root/a/b.txt" becomes
				// "/a/b.txt"; a path shorter than the root makes Substring throw and an empty
				// string comes back.
				cloudfilepath = cloudfilepath.Substring(_Jkd._uab.Length);
			}
			catch (Exception)
			{
				return "";
			}
			return LocalFilePathByCloudFilePath_1(cloudfilepath);
		}

		private string LocalFilePathByCloudFilePath_1(string path)
		{
			// Converts the cloud path with _hIc and FileSystemHelper._ESc and puts it under the
			// cache folder _B0C.
			path = _hIc(path, '\\');
			return Path.Combine(_Jkd._B0C, FileSystemHelper._ESc(path));
		}

		private string CloudFilePathByLocalFilePath(string localfilepath)
		{
			string cloudfilepath = CloudFilePathByLocalFilePath_1(localfilepath);
			// A leading separator is dropped because Path.Combine returns the second path alone
			// when it is rooted, which would lose the _uab prefix.
			if (cloudfilepath.StartsWith("/") || cloudfilepath.StartsWith("\\"))
			{
				cloudfilepath = cloudfilepath.Substring(1);
			}
			return Path.Combine(_Jkd._uab, cloudfilepath);
		}

		private string CloudFilePathByLocalFilePath_1(string path)
		{
			// Assumes the path lies under the cache folder and cuts that prefix off by length.
			path = path.Substring(this._Jkd._B0C.Length);
			return FileSystemHelper._8XC(path);
		}

		private DriveBase getUploader()
		{
			DriveBase uploader = null;
			lock (_RIb)
			{
				uploader = null;
				// Claims the first free worker by setting _87A; when all are busy, a new worker is
				// started, added, subscribed to progress events and returned already claimed, so
				// the pool grows under load.
				for (int i = 0; i < workers.Count; i++)
				{
					if (!workers[i]._87A)
					{
						workers[i]._87A = true;
						uploader = workers[i];
						return uploader;
					}
				}
				uploader = new DriveBase(_Eb, _Jkd);
				uploader.Start();

				workers.Add(uploader);
				uploader._87A = true;
				uploader._dj += new StorageProvider.ChangeHandler(onDataUploading);
			}

			return uploader;
		}

		private void releaseUploader(DriveBase uploader)
		{
			lock (_RIb)
			{
				// Frees the worker for the next getUploader call; it stays in the pool.
				uploader._87A = false;
			}
		}

		/// <summary>
		/// this func controls the upload task of the cached file.
		/// </summary>
		private void SyncLoop()
		{
			// Files picked during a pass; they are queued in the same pass, so the list is empty
			// again at the end.
			var creatingObjects = new List<CacheFile>();
			var releasingObjects = new List<CacheFile>();
			while (!stopped)
			{
				lock (_RIb)
				{
					//select the cache object that has been modified but not been uploaded, then start uploading.
					releasingObjects.Clear();
					DateTime now = DateTime.Now;
					foreach (var item in cacheFiles)
					{
						if (item.Value.IsDirty)
						{
							// A dirty file is queued only when _GA() is true, it is not already
							// queued, its state is normal, it is not being moved (unless pinned)
							// and it is not local-only.
							if (this._GA() && !item.Value.IsFullyCached && item.Value.Version == StateNormal && (!item.Value.IsRemote || item.Value.IsPinned) && !item.Value.NeedsRefresh)
							{
								// A closed file no larger than _qJA is uploaded at once; an open
								// or larger one waits until _0dc seconds have passed since its
								// last change, and a pinned file never waits.
								if (!item.Value.IsClean || (item.Value.Length > _Jkd._qJA))
								{
									if (!item.Value.IsPinned)
									{
										var time = item.Value.LastModified;
										if (!(time.AddSeconds(_Jkd._0dc) < now))
										{
											continue;
										}
									}
								}
								// This flag marks the file as queued or uploading so later passes
								// skip it; handleUpload clears it when done.
								item.Value.IsFullyCached = true;//until this cache object is uploaded
								creatingObjects.Add(item.Value);
							}
						}
						else if (item.Value.IsClean)
						{
							var time = item.Value.LastModified;
							if (time.AddSeconds(this._Jkd._pCd) < now)
							{
								releasingObjects.Add(item.Value);
							}
						}
					}

					// True when the pass found nothing, so the loop pauses 20 ms instead of
					// spinning.
					bool flag = releasingObjects.Count == 0 && creatingObjects.Count == 0;

					for (var i = 0; i < releasingObjects.Count; i++)
					{
						var obj = releasingObjects[i];
						LogFileCacheMessage(obj.FilePath, "Cache expired. (Last Active Time: " + obj.LastModified.ToString("MM/dd/yyyy HH:mm:ss") + ")");
						obj.Delete();
						cacheFiles.Remove(obj.FilePath);
					}

					while (creatingObjects.Count > 0)
					{
						// Keeps at most _Jkd._Bjb uploads running, pausing until handleUpload
						// removes finished ones.
						while (uploadingFiles.Count >= _Jkd._Bjb)
							ThreadHelper._zwb(_RIb, 20);

						uploadingFiles.Add(creatingObjects[0]);
						ThreadPool.QueueUserWorkItem(new WaitCallback(handleUpload), creatingObjects[0]);
						creatingObjects.RemoveAt(0);
					}

					if (flag)
						ThreadHelper._zwb(_RIb, 20);
				}
			}

			syncThread = null;
		}

		/// <summary>
		/// Upload thread's callback
		/// </summary>
		private void handleUpload(object o)
		{
			var obj = (CacheFile)o;
			try
			{
				// When _GA() is false the upload is skipped; the finally block still clears the
				// flags, so SyncLoop tries again after the delay.
				if (!this._GA())
				{
					LogFileCacheMessage(obj.FilePath, "Not connected, pause uploading file");
					return;
				}
				//create empty file;
				if (obj.IsPinned)
				{
					CreateEmptyFile(obj);
				}
				else if (obj.Length < BlockSize)// upload directly when file.size < 5M
				{
					PutSmallFile(obj);
				}
				else//multi-part upload.
				{
					PutLargeFile(obj);
				}
			}
			catch (Exception ex)
			{
				// A failed precondition is recognized by the message text and marks the file
				// conflicted, which stops further uploads.
				if (ex.Message.Contains("PreconditionFailed") || ex.Message.Contains("Precondition Failed"))
					obj.Version = StateConflicted;
				// A cancel is only logged and does not count as a failure.
				if ((ex is CacheFormatException ex2) && (ex2._Qo() == CancelErrorCode))
				{
					LogFileMessage(CloudFilePathByLocalFilePath_1(obj.FilePath), "Canceling file uploading");
				}
				else
				{
					LogFileCacheMessage(obj.FilePath, "Error while uploading file: " + ex.Message);
					if (this._GA())
					{
						// Priority counts failed attempts while _GA() is true; once it passes _fIB
						// the file is parked as retry-exceeded.
						obj.Priority++;
						if (obj.Priority > _Jkd._fIB)
						{
							obj.Version = StateRetryExceeded;
						}
					}
				}
			}
			finally
			{
				lock (_RIb)
				{
					// Clearing the flags and setting LastModified to now makes the next try wait
					// for the upload delay and lets WaitForTasksEnd finish.
					obj.IsFullyCached = false;
					uploadingFiles.Remove(obj);
					obj.LastModified = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// Creates an empty remote file for the cache file instead of uploading its content.
		/// </summary>
		private void CreateEmptyFile(CacheFile obj)
		{
			LogFileCacheMessage(obj.FilePath, "CreateEmptyFile: Creating empty file");
			lock (_RIb)
			{
				var cloudFilePath = CloudFilePathByLocalFilePath(obj.FilePath);
				try
				{
					var localdirpath = "";
					var localfilename = "";

					_Fx(cloudFilePath, out localdirpath, out localfilename);
					var modTime = DateTime.MinValue;
					long length = 0;
					// Creates the remote file with length zero through _Ahc and copies the
					// returned time and length into the file's metadata.
					_Ahc(localdirpath, localfilename, 0L, false, ref modTime, ref length);
					var file = (RemoteFileInfo)obj.Metadata;

					file._Aac = modTime;
					file._7Wb = length;

					obj.ClearMetadata();
					LogFileCacheMessage(obj.FilePath, "CreateEmptyFile: Created empty file successfully");
				}
				catch (Exception ex)
				{
					LogFileCacheMessage(obj.FilePath, "CreateEmptyFile: Creation of empty file failed with the error: " + ex.Message);
				}
				finally
				{
					// The pinned flag is cleared even when creation fails, so the next upload of
					// this file uses the size-based path.
					obj.IsPinned = false;
				}
			}
		}

		private List<CacheBlock> PrepareForUploading(CacheFile cacheObject)
		{
			lock (_RIb)
			{
				var tasks = new List<ByteRange>();
				// SnapshotBlocks returns the file's blocks and fills tasks with ranges to download
				// before uploading; if the file was changed meanwhile or the drive stopped, the
				// upload is canceled at once.
				var waits = cacheObject.SnapshotBlocks(tasks);
				if (cacheObject.IsStale)
				{
					throw new CacheFormatException(CancelErrorCode, "Aborting upload because the file was changed during upload");
				}
				if (stopped)
				{
					throw new CacheFormatException(CancelErrorCode, "Aborting upload because the drive was stopped");
				}
				cacheObject.LastException = null;
				var aborted = false;
				// Starts a download for each range, keeping at most _zXc requests per file and
				// giving up on a change, a stop or a download error.
				for (int i = 0; i < tasks.Count && !aborted; i++)
				{
					while (cacheObject.Requests.Count >= _Jkd._zXc)
					{
						if (cacheObject.IsStale || stopped)
						{
							aborted = true;
							break;
						}
						ThreadHelper._zwb(_RIb, 20);
						if (cacheObject.LastException != null)
						{
							LogFileCacheMessage(cacheObject.FilePath, "PrepareForUploading: " + cacheObject.LastException.Message);
							aborted = true;
							break;
						}
					}
					if (aborted)
					{
						break;
					}
					AddDownloadTask(cacheObject, tasks[i].Start, (int)tasks[i].Length);
				}
				// Waits until every download has ended so the whole file is local before any byte
				// is sent.
				while (!aborted && cacheObject.Requests.Count > 0)
				{
					if (cacheObject.IsStale || stopped)
					{
						aborted = true;
						break;
					}
					ThreadHelper._zwb(_RIb, 20);
					if (cacheObject.LastException != null)
					{
						LogFileCacheMessage(cacheObject.FilePath, "PrepareForUploading: " + cacheObject.LastException.Message);
						aborted = true;
					}
				}
				// The checks are repeated because a change or stop can happen while waiting.
				if (!aborted)
				{
					if (cacheObject.IsStale)
					{
						throw new CacheFormatException(CancelErrorCode, "Aborting upload because the file was changed during upload");
					}
					if (stopped)
					{
						throw new CacheFormatException(CancelErrorCode, "Aborting upload because the drive was stopped");
					}
					return waits;
				}

				Exception error = null;
				if (cacheObject.IsStale)
				{
					LogFileCacheMessage(cacheObject.FilePath, "Uploading aborted");
				}
				else if (stopped)
				{
					LogFileCacheMessage(cacheObject.FilePath, "Aborting upload because drive was stopped");
				}
				else
				{
					error = cacheObject.LastException;
				}
				// On abort, downloads still running are stopped and waited out; a download error
				// is rethrown, while a change or stop returns null and the caller ends quietly.
				writeWaitToDisk(cacheObject, long.MaxValue);
				if (error != null)
				{
					throw error;
				}
				return null;
			}
		}

		private void PutSmallFile(CacheFile cacheObject)
		{
			LogFileCacheMessage(cacheObject.FilePath, "The current file is small, uploading it immediately.");
			List<CacheBlock> waits;
			lock (_RIb)
			{
				waits = PrepareForUploading(cacheObject);
				if (waits == null)
					return;
				var dirpath = CloudFilePathByLocalFilePath(cacheObject.FilePath);
				// One item covering the whole file, for example Offset 0 and Length 1000 for a
				// 1000-byte file, so handleBigUpload takes its whole-file path with its own
				// worker.
				var Obj = new CacheItem(dirpath, cacheObject);
				Obj.Offset = 0L;
				Obj.Length = cacheObject.Length;
				handleBigUpload(Obj);
				// handleBigUpload keeps errors on the item instead of throwing, so they are
				// rethrown here for handleUpload.
				if (Obj.LastError != null)
					throw Obj.LastError;
			}
		}

		private void PutLargeFile(CacheFile cacheObject)
		{
			LogFileCacheMessage(cacheObject.FilePath, "The current file is large, starting a multi-part upload.");
			var waitingParts = PrepareForUploading(cacheObject);
			if (waitingParts == null)
				return;
			var fileName = CloudFilePathByLocalFilePath(cacheObject.FilePath);
			var uploadId = "";
			var list2 = new List<CacheItem>();
			try
			{
				LogFileMessage(fileName, "Started multipart upload (id: " + uploadId + ").");
				var aborted = false;
				// Parts without modified ranges are not sent again and are only logged as copied;
				// this pass also stops early on a change or stop.
				for (int i = 0; i < waitingParts.Count; i++)
				{
					if (!waitingParts[i].HasModifiedRanges)
					{
						if (cacheObject.IsStale || stopped)
						{
							aborted = true;
							break;
						}
						LogFileMessage(fileName, string.Concat("Copied part successfully (part: ", (i + 1), " size: ", waitingParts[i].Size, ")."));
					}
				}

				if (!aborted)
				{
					lock (_RIb)
					{
						for (int i = 0; i < waitingParts.Count && !aborted; i++)
						{
							if (waitingParts[i].HasModifiedRanges)
							{
								// At most _oZb parts upload at once; RemoveFinishedTasks drops
								// finished ones and rethrows the first part error it finds.
								while (!aborted && list2.Count >= _Jkd._oZb)
								{
									ThreadHelper._zwb(_RIb, 20);
									RemoveFinishedTasks(list2);
									aborted = cacheObject.IsStale || stopped;
								}
								if (aborted || cacheObject.IsStale || stopped)
								{
									aborted = true;
									break;
								}
								var Obj = new CacheItem(fileName, cacheObject);
								Obj.Description = uploadId;
								// Length holds the end offset: part 2 with Size 1,000,000 gives
								// Offset 10,485,760 and Length 11,485,760.
								Obj.Offset = (BlockSize * i);
								Obj.Length = Obj.Offset + waitingParts[i].Size;
								list2.Add(Obj);
								ThreadPool.QueueUserWorkItem(new WaitCallback(handleBigUpload), Obj);
							}
						}

						while (!aborted && list2.Count > 0)
						{
							ThreadHelper._zwb(_RIb, 20);
							RemoveFinishedTasks(list2);
							aborted = cacheObject.IsStale || stopped;
						}
					}
				}

				// A change or stop during the parts ends the upload with the cancel error;
				// otherwise _Gjd is called with the file's times and sizes and the changes are
				// committed.
				if (cacheObject.IsStale || stopped)
				{
					if (cacheObject.IsStale)
					{
						throw new CacheFormatException(CancelErrorCode, "Aborting upload because the file was changed during upload");
					}
					if (stopped)
					{
						throw new CacheFormatException(CancelErrorCode, "Aborting upload because the drive was stopped");
					}
				}
				else
				{
					_Gjd(CloudFilePathByLocalFilePath_1(cacheObject.FilePath), cacheObject.LastFetched, cacheObject.LastVerified, cacheObject.LastRequested, cacheObject.ReadOffset, cacheObject.WriteOffset, cacheObject.Length);
					lock (_RIb)
					{
						cacheObject.CommitChanges();
					}
					LogFileMessage(fileName, "Completed multipart upload (id: " + uploadId + ").");
				}
			}
			catch (Exception e)
			{
				// Logs how many parts were still tracked, then rethrows for handleUpload.
				LogFileMessage(fileName, string.Concat("Canceled multipart upload. (id: ", uploadId, " uploading part count: ", list2.Count, ")"));
				throw e;
			}
		}

		//Upload task.
		private void handleBigUpload(object obj)
		{
			var nf = (CacheItem)obj;
			// Length is an end offset, so the buffer holds Length minus Offset bytes.
			var Data = new byte[nf.Length - nf.Offset];
			LogFileCacheMessage(nf.Cache.FilePath, "UploadCallback started");

			DriveBase uploader = null;
			try
			{
				// Only an item covering the whole file gets its own worker; part items of a large
				// file are written through the base drive.
				if (nf.Offset == 0L && nf.Length == nf.Cache.Length)
				{
					uploader = getUploader();
				}
				if (nf.Cache.IsStale)
				{
					throw new CacheFormatException(CancelErrorCode, "Aborting upload because the file was changed during upload");
				}
				if (stopped)
				{
					throw new CacheFormatException(CancelErrorCode, "Abort uploading because drive is stopped");
				}
				var dirty = true;
				if (uploader != null)
				{
					// For a whole-file item of a single unmodified block there is nothing new to
					// send, so the data write is skipped.
					var list = new List<ByteRange>();
					var source = nf.Cache.SnapshotBlocks(list);
					if (source.Count == 1)
						dirty = source[0].HasModifiedRanges;
				}
				if (dirty)
				{
					var bufferSize = 0;
					var num2 = (int)(nf.Length - nf.Offset);
					lock (_RIb)
					{
						nf.Cache.ReadRange(nf.Offset, Data, 0, Data.Length);
					}
					// An empty file has no data to write, so only its attributes are updated.
					if (num2 > 0)
					{
						if (uploader != null)
						{
							uploader.WriteFile(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), nf.Offset, Data, num2, ref bufferSize, false);
						}
						else
						{
							base.WriteFile(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), nf.Offset, Data, num2, ref bufferSize, false);
						}
					}
					else if (uploader != null)
					{
						uploader.UpdateAttributes(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), nf.Cache.ReadOffset, false);
					}
					else
					{
						base.UpdateAttributes(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), nf.Cache.ReadOffset, false);
					}
				}

				// A whole-file item finishes the upload here with _Gjd and the commit; for parts,
				// PutLargeFile does this after all of them.
				if (nf.Offset == 0L && nf.Length == nf.Cache.Length)
				{
					uploader._Gjd(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), nf.Cache.LastFetched, nf.Cache.LastVerified, nf.Cache.LastRequested, nf.Cache.ReadOffset, nf.Cache.WriteOffset, nf.Cache.Length);
					nf.Cache.CommitChanges();
				}
			}
			catch (Exception e)
			{
				// A cancel is not stored in LastError, so RemoveFinishedTasks and PutSmallFile do
				// not rethrow it.
				if ((e is CacheFormatException && ((CacheFormatException)e)._Qo() == CancelErrorCode))
				{
					LogFileMessage(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), "Canceled file upload");
				}
				else
				{
					nf.LastError = e;
					LogFileCacheMessage(nf.Cache.FilePath, "UploadCallback: Error: " + e.Message);
				}
			}
			finally
			{
				if (uploader != null)
				{
					releaseUploader(uploader);
				}
				// IsPending signals that the item has ended, whether it succeeded, failed or was
				// canceled.
				nf.IsPending = true;
			}
			LogFileCacheMessage(nf.Cache.FilePath, "UploadCallback finished");
		}

		private void onDataUploading(object sender, int eventCode, string dirPath, string name, long eventArg)
		{
			// Only event code 0 is handled; the sender's path _NxC() plus the name is mapped to a
			// cache file, which gets _yOB() and the event value as its block baseline.
			if (eventCode != 0) return;
			lock (_RIb)
			{
				var uploader = (StorageProvider)sender;
				var localFilePath = LocalFilePathByCloudFilePath(uploader._NxC() + name);
				if (cacheFiles.ContainsKey(localFilePath))
				{
					var obj = cacheFiles[localFilePath];
					obj.SetBlockBaseline(uploader._yOB(), eventArg);
				}
			}
		}

		//Removing finished upload tasks, rethrowing the error of a failed one.
		private int RemoveFinishedTasks(List<CacheItem> al)
		{
			var count = 0;
			// Walks backwards so removals do not skip items; a finished item with an error throws
			// before the list changes further.
			for (int i = al.Count - 1; i >= 0; i--)
			{
				var item = al[i];
				if (item.IsPending)
				{
					if (item.LastError != null)
					{
						throw item.LastError;
					}
					al.RemoveAt(i);
					count++;
				}
			}
			return count;
		}

		private void CleanUpCacheFolderRecursively(string path)
		{
			try
			{
				var dirs = Directory.GetDirectories(path);
				foreach (var dir in dirs)
				{
					// Children are cleaned first, so a directory emptied by that cleanup can be
					// removed in the same pass.
					CleanUpCacheFolderRecursively(dir);

					var files = Directory.GetFiles(dir);
					var subfolders = Directory.GetDirectories(dir);
					if (files.Length == 0)
					{
						// A directory is removed when it has no files and either no subfolders or
						// only one whose path ends in "/.metadata"; any exception ends the whole
						// cleanup and is only logged.
						if (subfolders.Length == 0 || (subfolders.Length == 1 && subfolders[0].EndsWith("/.metadata")))
						{
							Directory.Delete(dir, true);
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogCacheMessage("Failed to clean up the cache folder: " + ex.Message);
			}
		}

		/// <summary>
		/// <para>Marks the running uploads of the files as stale, aborts their download tasks and waits until all of them have ended.</para>
		/// </summary>
		private void WaitForTasksEnd(List<CacheFile> files)
		{
			lock (_RIb)
			{
				var list = new List<CacheFile>();
				var list2 = new List<CacheItem>();
				for (int i = 0; i < files.Count; i++)
				{
					// The time is reset so SyncLoop waits the full delay before queuing these
					// files again and cache expiry skips them.
					files[i].LastModified = DateTime.Now;
					// Files in an upload are marked stale, which makes that upload throw the
					// cancel error at its next check.
					if (files[i].IsFullyCached)
					{
						list.Add(files[i]);
						files[i].IsStale = true;
					}
					for (var j = 0; j < files[i].Requests.Count; j++)
					{
						list2.Add(files[i].Requests[j]);
						AbortTask(files[i].Requests[j]);
					}
				}
				// Polls every 20 ms until every marked upload has cleared its flag and every
				// aborted download has ended.
				while (list.Count > 0 || list2.Count > 0)
				{
					ThreadHelper._zwb(_RIb, 20);
					for (int i = list.Count - 1; i >= 0; i--)
					{
						if (!list[i].IsFullyCached)
						{
							list.RemoveAt(i);
						}
					}
					for (int i = list2.Count - 1; i >= 0; i--)
					{
						if (list2[i].IsPending)
						{
							list2.RemoveAt(i);
						}
					}
				}
			}
		}

		private void RemoveCacheObject(CacheFile obj)
		{
			lock (_RIb)
			{
				// Waits out the uploads and downloads of the one file; the entry itself stays in
				// cacheFiles.
				var list = new List<CacheFile>();
				list.Add(obj);
				WaitForTasksEnd(list);
			}
		}
		#region log functions
		public void LogCacheMessage(string approchName)
		{
			_tuC(4, "[Cache] " + approchName);
		}

		public void LogFileCacheMessage(string fileName, string msg)
		{
			_tuC(4, "[Cache] [" + fileName + "] " + msg);
		}

		public void LogFileMessage(string path, string msg)
		{
			_tuC(3, "[" + path + "] " + msg);
		}
		#endregion

		private void DataDownloading(object o)
		{
			var nf = (CacheItem)o;
			LogFileCacheMessage(nf.Cache.FilePath, "DownloadCallback: download range: [" + nf.Offset + ", " + nf.Length + "]");
			DriveBase uploader = null;
			try
			{
				// A worker is claimed before the abort check; the finally block releases it, marks
				// the item ended and drops it from the file's requests, even on error or abort.
				uploader = getUploader();
				if (nf.IsComplete)
				{
					LogFileCacheMessage(nf.Cache.FilePath, "DownloadCallback: download range: [" + nf.Offset + ", " + nf.Length + "] was aborted");
					return;
				}
				var ioBytesHaveRead = 0;
				var num2 = (int)(nf.Length - nf.Offset);
				var Data = new byte[num2];
				uploader.ReadFile(CloudFilePathByLocalFilePath_1(nf.Cache.FilePath), nf.Offset, Data, num2, ref ioBytesHaveRead);
				LogFileCacheMessage(nf.Cache.FilePath, "DownloadCallback: download range: [" + nf.Offset + ", " + nf.Length + "] success");
				lock (_RIb)
				{
					// Only ranges still missing are written, so data written locally in the
					// meantime is not overwritten by the download.
					nf.Cache.WriteMissingRanges(nf.Offset, Data);
				}
				LogFileMessage(nf.Path, string.Concat("Downloaded successfully (size: ", nf.Cache.Length, " range: [", nf.Offset, ", ", nf.Length, "])."));
			}
			catch (Exception ex)
			{
				// A failed precondition marks the file conflicted; the error is kept on the cache
				// file so readers and upload preparation stop waiting and rethrow it.
				if (ex.Message.Contains("PreconditionFailed") || ex.Message.Contains("Precondition Failed"))
					nf.Cache.Version = StateConflicted;
				LogFileCacheMessage(nf.Cache.FilePath, "DownloadCallback: download range: [" + nf.Offset + ", " + nf.Length + "] failed with error: " + ex.Message);
				nf.Cache.LastException = ex;
				return;
			}
			finally
			{
				if (uploader != null)
				{
					releaseUploader(uploader);
				}
				lock (_RIb)
				{
					nf.IsPending = true;
					nf.Cache.Requests.Remove(nf);

				}
			}
			LogFileCacheMessage(nf.Cache.FilePath, "DownloadCallback: download range: [" + nf.Offset + ", " + nf.Length + "] finished ");
		}

		private void AddDownloadTask(CacheFile cacheObject, long start, int length)
		{
			var cloudFilePath = CloudFilePathByLocalFilePath(cacheObject.FilePath);
			var obj = new CacheItem(cloudFilePath, cacheObject);
			obj.Offset = start;
			// Length is the end offset: start 10,485,760 and length 2,097,152 give [10,485,760,
			// 12,582,912].
			obj.Length = start + length;
			LogFileCacheMessage(cacheObject.FilePath, "AddDownloadTask: creating new task to download the range: [" + obj.Offset + ", " + obj.Length + "]");
			// Requests are appended in scheduling order, which BlockNeedDownload relies on when it
			// reads the first and last ones.
			cacheObject.Requests.Add(obj);
			ThreadPool.QueueUserWorkItem(new WaitCallback(DataDownloading), obj);
		}

		private bool BlockNeedDownload(CacheFile cacheObject, long start, int length)
		{
			var list = cacheObject.GetRangesFor(start, length);
			if (list.Count == 0)
			{
				LogFileCacheMessage(cacheObject.FilePath, "AddDownloadTask: The specified range has been downloaded: " + cacheObject.Requests.Count);
				return false;
			}
			// A range inside the span from the first request's start to the last request's end
			// counts as being downloaded; with requests [0, 5242880] and [5242880, 10485760], a
			// read at 1,000,000 of 4096 bytes is not scheduled again.
			if ((cacheObject.Requests.Count > 0) && ((start >= cacheObject.Requests[0].Offset) && ((start + length) <= cacheObject.Requests[cacheObject.Requests.Count - 1].Length)))
			{
				LogFileCacheMessage(cacheObject.FilePath, "AddDownloadTask: The specified range is being downloaded");
				return false;
			}
			return true;
		}

		private void CacheSchedule(CacheFile cacheObject, long start)
		{
			if (cacheObject.Requests.Count >= _Jkd._zXc)
				return;

			// Rounds the start down to a block boundary: start 12,000,000 gives block 2 at
			// 10,485,760; for a file of 12,582,912 bytes the last block is 2,097,152 bytes long.
			var pagenumInAdvance = start / BlockSize;
			long adr = pagenumInAdvance * BlockSize;

			// Schedules blocks one after another until the file has _zXc requests or the end of
			// the file is reached.
			while (cacheObject.Requests.Count < _Jkd._zXc && adr < cacheObject.Length)
			{
				var length = (int)Math.Min(BlockSize, (cacheObject.Length - adr));
				if (BlockNeedDownload(cacheObject, adr, length))
				{
					AddDownloadTask(cacheObject, adr, length);
				}
				adr += length;
			}
		}

		private void prepareCalculateForReading(CacheFile cacheObject)
		{
			// The preload budget is _dI minus the number of cache files that already have
			// downloads; with none left, nothing is preloaded.
			var count = _Jkd._dI;
			foreach (var item in cacheFiles)
			{
				if (item.Value.Requests.Count > 0)
				{
					count--;
				}
			}
			if (count <= 0)
			{
				return;
			}
			var list = new List<string>();

			string parDirPath = "", fileName = "";
			_Fx(CloudFilePathByLocalFilePath_1(cacheObject.FilePath), out parDirPath, out fileName);

			var list2 = _V7b(parDirPath);
			int index = 0;
			// Finds the current file in the directory listing; the files after it are the
			// candidates.
			while (index < list2.Count && !list2[index]._WDb.Equals(fileName))
			{
				index++;
			}
			for (int i = 0, j = index + 1; j < list2.Count && i < _Jkd._gQb; j++)
			{
				// Only non-empty files below _NnA are preloaded; at most _gQb such files are
				// looked at, and already cached ones use up a look without a download.
				if ((list2[j]._Xf >= _Jkd._NnA || list2[j]._Xf == 0L))
					continue;
				var localFilePath = LocalFilePathByCloudFilePath(list2[j]._1 + list2[j]._WDb);
				if (!cacheFiles.ContainsKey(localFilePath))
				{
					list.Add(localFilePath);
				}
				i++;
				if (list.Count == count) break;
			}

			for (int i = 0; i < list.Count; i++)
			{
				var obj = getCacheObject(list[i]);
				// The last-change time is set 15 seconds ahead so cache expiry does not drop the
				// preloaded file before it is read.
				obj.LastModified = DateTime.Now.AddSeconds(15);
				AddDownloadTask(obj, 0, (int)obj.Length);
				LogFileCacheMessage(obj.FilePath, "Preloading small file content (file size: " + obj.Length + ")");
			}
		}

		private void readWaitToMemory(CacheFile cacheObject, long start, int length)
		{
			lock (_RIb)
			{
				LogFileCacheMessage(cacheObject.FilePath, "Reading range: [" + start + ", " + (start + length) + "]");
				// Polls until the whole range is local, rethrowing a download error after stopping
				// the file's remaining downloads.
				while (true)
				{
					List<ByteRange> list = cacheObject.GetRangesFor(start, length);
					if (list.Count == 0)
					{
						LogFileCacheMessage(cacheObject.FilePath, "Range: [" + start + ", " + (start + length) + "] read complete");
						return;
					}
					if (cacheObject.LastException != null)
					{
						var ex = cacheObject.LastException;
						writeWaitToDisk(cacheObject, long.MaxValue);
						throw ex;
					}
					if (cacheObject.Requests.Count < _Jkd._zXc)
					{
						LogFileCacheMessage(cacheObject.FilePath, "WaitDownloadDataReady: Trying to add download tasks, current download task count is " + cacheObject.Requests.Count);
						// With downloads running, scheduling continues after the end of the last
						// one; with none, it starts at the first missing range.
						if (cacheObject.Requests.Count > 0)
						{
							CacheSchedule(cacheObject, cacheObject.Requests[cacheObject.Requests.Count - 1].Length);
						}
						else
						{
							CacheSchedule(cacheObject, list[0].Start);
						}
					}
					ThreadHelper._zwb(_RIb, 20);
				}
			}
		}

		private bool checkCacheFileTokenSync(CacheFile obj, long position, byte[] bufferInSameAddr, int length, ref int ioReadBytes)
		{
			// True only when the whole range is already cached and has been read; otherwise the
			// caller reads from the remote side.
			var list = obj.GetRangesFor(position, length);
			if (list.Count == 0)
			{
				obj.ReadAt(position, bufferInSameAddr, length, ref ioReadBytes);
				return true;
			}
			return false;
		}

		// aborts the download tasks that end at or before the position and waits until they have finished.
		private void writeWaitToDisk(CacheFile obj, long position)
		{
			var list = new List<CacheItem>();
			for (int i = 0; i < obj.Requests.Count; i++)
			{
				// Length is an end offset, so this picks tasks ending at or before the position;
				// long.MaxValue picks all of them.
				if (obj.Requests[i].Length <= position)
				{
					AbortTask(obj.Requests[i]);
					list.Add(obj.Requests[i]);
				}
			}
			while (list.Count > 0)
			{
				for (int i = list.Count - 1; i >= 0; i--)
				{
					if (list[i].IsPending)
					{
						list.RemoveAt(i);
					}
				}
				ThreadHelper._zwb(_RIb, 20);
			}
			// The error is cleared because the tasks it came from have now ended.
			obj.LastException = null;
		}

		private void AbortTask(CacheItem nf)
		{
			LogFileCacheMessage(nf.Cache.FilePath, string.Concat("Abort downloading task: range [", nf.Offset, ", ", nf.Length, "]"));
			// Only sets the flag; DataDownloading checks it before transferring, so a download
			// already past that check still runs to the end.
			nf.IsComplete = true;
		}

		private RemoteFileInfo CloudFileByPath(string cloudFilePath)
		{
			string dirpath = "";
			string filename = "";
			_Fx(cloudFilePath, out dirpath, out filename);
			return _PWA(dirpath, filename);
		}

		/// <summary>
		/// Returns whether the file name matches one of the configured local-only patterns.
		/// </summary>
		public bool IsLocalOnlyFile(string localFilePath)
		{
			if (localOnlyPatterns.Length > 0)
			{
				// Matches only the file name, taken from the cloud form of the path, against each
				// pattern in order; the first match returns true.
				string name = System.IO.Path.GetFileName(CloudFilePathByLocalFilePath_1(localFilePath));
				for (int i = 0; i < localOnlyPatterns.Length; i++)
				{
					if (PathMatcher._ADb(name, localOnlyPatterns[i], true))
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
