using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Sftp;

namespace Certificates
{
	/// <summary>
	/// One folder of an SFTP server (the profile's RemoteRoot) as a drive: every file operation goes
	/// to the server over SftpFileSession connections, and the directory listings are kept in a
	/// listing cache (FileCache) for CacheInfoValidityTime seconds.
	/// Paths: file names handed in are drive paths ("/dir/file"); directories of the listing cache,
	/// and the Comment (directory) and Title (name) of its SaveState entries, are remote directories
	/// that begin with RemoteRoot and end with "/". SplitPath turns either kind of path into that pair.
	/// A SaveState entry holds: Visible = directory, Serial = size, CreatedAt / UpdatedAt / ExpiresAt
	/// = creation / last write / last access time (UTC), Checksum = file id, Locked = read-only,
	/// Archived = neither file nor directory, Label = the server's long listing line.
	/// </summary>
	class RemoteDrive
	{
		public delegate void TransferEventHandler(object sender, int status, string operation, string fileName, long size);

		/// <summary>
		/// Raised for each block written to the server: status 0, the file's name in
		/// GetCurrentDirectory(), and the bytes written at GetTransferOffset().
		/// </summary>
		public event TransferEventHandler TransferCompleted;

		public readonly object SyncRoot = new object();

		/// <summary>How many SFTP connections Start opens (at least one).</summary>
		public int ConnectionCount;

		/// <summary>Set by the cache drive: new files are kept locally until they are uploaded.</summary>
		public bool UseCache;

		/// <summary>Set while a cache drive hands this drive out as a worker.</summary>
		public bool InUse;

		private readonly ConnectionProfile profile;
		private readonly DriveContext context;
		private readonly FileCache listings = new FileCache();
		private readonly List<string> staleListings = new List<string>();
		private readonly object pool = new object();
		private readonly List<SftpFileSession> connections = new List<SftpFileSession>();
		private readonly List<SftpFileSession> idleConnections = new List<SftpFileSession>();
		private string listingPath = "";
		private string currentDirectory = "";
		private long transferOffset;
		private long bytesReceived;
		private long bytesSent;

		public RemoteDrive(DriveContext context, ConnectionProfile profile)
		{
			this.context = context;
			this.profile = profile;
		}

		public ConnectionProfile Profile
		{
			get { return profile; }
		}

		public DriveContext Context
		{
			get { return context; }
		}

		/// <summary>The profile's RemoteRoot on the server: Start reads "~" as the login folder and "~/name" as a folder in it.</summary>
		public string RemoteRoot
		{
			get { return context.RemoteRoot ?? profile.RemoteRoot; }
		}

		#region Connections

		/// <summary>Opens the drive's connections to the server.</summary>
		public virtual void Start()
		{
			lock (pool)
			{
				while (connections.Count < Math.Max(1, ConnectionCount))
				{
					SftpFileSession connection = Connect();
					connections.Add(connection);
					idleConnections.Add(connection);
				}
			}
			string root = profile.RemoteRoot;
			if (context.RemoteRoot == null && (root == "~" || root.StartsWith("~/", StringComparison.Ordinal)))
				context.RemoteRoot = ResolvePath(".").TrimEnd('/') + root.Substring(1);
		}

		/// <summary>Closes the connections; each one connects again when it is next used.</summary>
		public virtual void Pause()
		{
			lock (pool)
			{
				foreach (SftpFileSession connection in connections)
					Disconnect(connection);
			}
		}

		/// <summary>Closes the connections and drops them.</summary>
		public virtual void Stop()
		{
			lock (pool)
			{
				foreach (SftpFileSession connection in connections)
					Disconnect(connection);
				connections.Clear();
				idleConnections.Clear();
				Monitor.PulseAll(pool);
			}
		}

		public bool IsConnected()
		{
			lock (pool)
			{
				if (connections.Count == 0)
					return false;
				foreach (SftpFileSession connection in connections)
				{
					if (!connection.IsConnected())
						return false;
				}
				return true;
			}
		}

		/// <summary>Connects again the connections that were lost; true when all are up.</summary>
		public bool Reconnect()
		{
			lock (pool)
			{
				foreach (SftpFileSession connection in idleConnections)
				{
					if (!connection.IsConnected())
						connection.Connect();
				}
			}
			return IsConnected();
		}

		/// <summary>Sends a request on each idle connection, so that no server or firewall drops it.</summary>
		public void KeepAlive()
		{
			lock (pool)
			{
				foreach (SftpFileSession connection in idleConnections)
				{
					if (connection.IsConnected())
						connection.FileExistsRemote(RootDirectory());
				}
			}
		}

		/// <summary>
		/// Runs one operation on an idle connection, waiting for one when all are busy. A connection
		/// that was lost connects again on its next request.
		/// </summary>
		private T Use<T>(Func<SftpFileSession, T> operation)
		{
			SftpFileSession connection;
			lock (pool)
			{
				while (idleConnections.Count == 0)
				{
					if (connections.Count == 0)
						throw new CryptoException(1, "The drive is not connected.");
					Monitor.Wait(pool);
				}
				connection = idleConnections[idleConnections.Count - 1];
				idleConnections.RemoveAt(idleConnections.Count - 1);
			}
			try
			{
				return operation(connection);
			}
			finally
			{
				lock (pool)
				{
					if (connections.Contains(connection))
						idleConnections.Add(connection);
					Monitor.PulseAll(pool);
				}
			}
		}

		private void Use(Action<SftpFileSession> operation)
		{
			Use<bool>(connection => { operation(connection); return true; });
		}

		#endregion

		#region The SFTP client

		/// <summary>
		/// One SFTP connection of the drive: the server's host key is decided by the drive's context
		/// (the trusted key of host:port, or the context's prompt).
		/// </summary>
		private class DriveConnection : SftpFileSession
		{
			private readonly RemoteDrive drive;

			public DriveConnection(RemoteDrive drive) : base(drive, new object())
			{
				this.drive = drive;
			}

			protected internal override void OnHostKeyVerify(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept)
			{
				accept[0] = drive.context.AcceptHostKey(drive.profile.Host + ":" + drive.profile.Port, fingerprint);
			}

			/// <summary>A keyboard-interactive question (none when the server only shows instructions) is answered by the drive's context.</summary>
			protected internal override void OnInteractivePrompt(string name, string instructions, string prompt, string[] response, bool echo)
			{
				if (prompt.Length > 0)
					response[0] = drive.context.Answer(prompt);
			}
		}

		/// <summary>
		/// SSH login modes by the profile's AuthType (password, public key, keyboard-interactive,
		/// multi-factor, Pageant, security key, password and one-time code).
		/// </summary>
		private static readonly int[] AuthModes = { 2, 3, 4, 1, 3, 3, 4 };
		private const int KeyboardInteractive = 4;

		private SftpFileSession Connect()
		{
			DriveConnection connection = new DriveConnection(this);
			connection.SetRemoteHost(profile.Host);
			connection.SetRemotePort(profile.Port);
			connection.SetUserName(profile.Username);
			int mode = profile.AuthType >= 0 && profile.AuthType < AuthModes.Length ? AuthModes[profile.AuthType] : 2;
			connection.SetAuthMode(mode);
			// A keyboard-interactive login gives the stored password to the server's password prompt
			// (OnInteractivePrompt): with a password set, the client would log in by password first.
			if (mode != KeyboardInteractive)
				connection.SetPassword(context.Password);
			// Pageant's keys only (the client refuses this off Windows).
			if (profile.AuthType == AppSettings.AuthType_Pageant)
				connection.Config("EnablePageantAuth=2");
			// A security-key login (or a multi-factor one with a security-key account) signs with the
			// profile's key on the token: its text, as SecurityKeyForm gives it, as store type 20.
			if (profile.AuthType == AppSettings.AuthType_SecurityToken || (profile.AuthType == AppSettings.AuthType_Multifactor && profile.SecurityKeyAccount.Length > 0))
				connection.SetClientKey(new CertificateHandle2(20, profile.SecurityKeyName, context.SecurityKeyPin, "*"));
			// The profile's key file (or certificate store) for public-key login, as the tunnels set theirs.
			else if (profile.CertStore.Length > 0)
				connection.SetClientKey(new CertificateHandle2(profile.CertStoreType, profile.CertStore, context.CertStorePassword, profile.CertSubject));
			// The profile's proxy (its types as AppSettings.PROXY_TYPE_NAMES, the client's firewall types) and file-name charset.
			if (profile.ProxyType > 0)
			{
				SessionState proxy = new SessionState();
				proxy.SetType(profile.ProxyType);
				proxy.SetHost(profile.ProxyHost);
				proxy.SetPort(profile.ProxyPort);
				proxy.SetUser(profile.ProxyUsername);
				proxy.SetPassword(profile.ProxyPassword);
				connection.SetFirewall(proxy);
			}
			if (profile.Charset.Length > 0)
				connection.SetEncoding(profile.Charset);
			if (profile.SshKeepAliveInterval > 0)
				connection.Config("SSHKeepAliveInterval=" + profile.SshKeepAliveInterval);
			if (profile.SshKeepAliveCountMax > 0)
				connection.Config("SSHKeepAliveCountMax=" + profile.SshKeepAliveCountMax);
			// Paths are used as given: no round trip to resolve each one.
			connection.SetResolveRemotePath(false);
			connection.Connect();
			return connection;
		}

		private static void Disconnect(SftpFileSession connection)
		{
			try
			{
				if (connection.IsConnected())
					connection.Disconnect();
			}
			catch (CryptoException)
			{
			}
		}

		/// <summary>The entries of a remote directory, without "." and "..".</summary>
		private List<SaveState> ListRemote(string directory)
		{
			return Use(connection =>
			{
				connection.SetRemotePath(directory);
				connection.SetRemoteFile("");
				connection.ListDirectory();
				List<SaveState> entries = new List<SaveState>();
				foreach (object item in connection.GetDirectoryEntries())
				{
					DirectoryEntryInfo entry = (DirectoryEntryInfo)item;
					string name = entry.GetFileName();
					if (name == "." || name == "..")
						continue;
					SaveState info = NewInfo(directory, name, entry.IsDirectory(), entry.GetSize(), ParseListingTime(entry.GetFileTime()));
					info.Label = entry.GetLongName();
					info.Archived = entry.IsLink();
					entries.Add(info);
				}
				return entries;
			});
		}

		/// <summary>A remote file's information (following links), or null when it does not exist; the SFTP attributes count milliseconds since 1970.</summary>
		private SaveState StatRemote(string path)
		{
			return Use(connection =>
			{
				if (!connection.FileExistsRemote(path))
					return null;
				connection.SetRemoteFile(path);
				IStringSink attributes = connection.GetFileProperties();
				string directory, name;
				SplitListingPath(path, out directory, out name);
				return NewInfo(directory, name, attributes.IsDirectory, attributes.Size, FolderUtil.SecondsToDateTime(attributes.ModifiedTime / 1000));
			});
		}

		/// <summary>Sets a remote file's size, or its times (those given as valid), on the server; the SFTP attributes count milliseconds since 1970.</summary>
		private void SetRemoteAttributes(string directory, string name, long size, DateTime writeTime, DateTime accessTime)
		{
			Use(connection =>
			{
				IStringSink attributes = new IStringSink();
				if (size >= 0)
					attributes.SetSize(size);
				if (FolderUtil.IsValidTime(writeTime))
					attributes.SetModifiedTime(FolderUtil.TicksToSeconds(writeTime.ToUniversalTime().Ticks) * 1000);
				if (FolderUtil.IsValidTime(accessTime))
					attributes.SetAccessTime(FolderUtil.TicksToSeconds(accessTime.ToUniversalTime().Ticks) * 1000);
				connection.SetRemotePath(directory);
				connection.SetRemoteFile(name);
				connection.SetFileProperties(attributes);
				connection.SetRemoteFileProperties();
			});
		}

		/// <summary>The full remote path of a remote folder given relative to the login folder ("." is the home).</summary>
		public string ResolvePath(string path)
		{
			return Use(connection =>
			{
				connection.SetResolveRemotePath(true);
				try
				{
					connection.SetRemotePath(path);
					return connection.GetRemotePath();
				}
				finally
				{
					connection.SetResolveRemotePath(false);
				}
			});
		}

		/// <summary>Total and free bytes of the server's file system under RemoteRoot (0 when the server cannot tell).</summary>
		public void GetVolumeSpace(out long total, out long free)
		{
			long[] space = Use(connection =>
			{
				connection.SetRemotePath(RootDirectory());
				connection.Config("GetSpaceInfo");
				return new long[] {
					long.Parse(connection.Config("TotalSpace"), CultureInfo.InvariantCulture),
					long.Parse(connection.Config("FreeSpace"), CultureInfo.InvariantCulture) };
			});
			total = space[0];
			free = space[1];
		}

		#endregion

		#region Paths and the listing cache

		/// <summary>RemoteRoot as a directory ending in "/".</summary>
		private string RootDirectory()
		{
			return RemoteRoot.TrimEnd('/') + "/";
		}

		/// <summary>
		/// Splits a drive path ("/dir/file"), or a remote path that begins with RemoteRoot, into the
		/// remote directory (ending in "/") and the name.
		/// </summary>
		public void SplitPath(string fileName, out string directory, out string name)
		{
			string path = fileName.Replace('\\', '/');
			string root = RemoteRoot.TrimEnd('/');
			if (root.Length == 0 || !(path == root || path.StartsWith(root + "/", StringComparison.Ordinal)))
				path = root + "/" + path.TrimStart('/');
			SplitListingPath(path, out directory, out name);
		}

		/// <summary>Splits a remote path at its last "/".</summary>
		public void SplitListingPath(string path, out string directory, out string name)
		{
			int slash = path.LastIndexOf('/');
			directory = path.Substring(0, slash + 1);
			name = path.Substring(slash + 1);
		}

		/// <summary>The remote directory whose listing is being read (during ValidateFileSize).</summary>
		public string GetListingPath()
		{
			return listingPath;
		}

		/// <summary>The remote directory of the last block read or written.</summary>
		public string GetCurrentDirectory()
		{
			return currentDirectory;
		}

		/// <summary>The file position of the last block read or written.</summary>
		public long GetTransferOffset()
		{
			return transferOffset;
		}

		private static SaveState NewInfo(string directory, string name, bool isDirectory, long size, DateTime time)
		{
			SaveState info = new SaveState();
			info.Comment = directory;
			info.Title = name;
			info.Visible = isDirectory;
			info.Serial = size;
			info.CreatedAt = info.UpdatedAt = info.ExpiresAt = time;
			info.Checksum = (directory + name).GetHashCode();
			return info;
		}

		/// <summary>Listing times come formatted as MM/dd/yyyy HH:mm:ss, local time.</summary>
		private static DateTime ParseListingTime(string text)
		{
			DateTime time;
			if (DateTime.TryParseExact(text, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time))
				return time.ToUniversalTime();
			return DateTime.UtcNow;
		}

		public SaveState GetFileInfo(string directory, string name)
		{
			return listings.GetEntry(directory, name);
		}

		public void AddFileInfo(string directory, string name, SaveState info)
		{
			listings.SetEntry(directory, name, info);
		}

		public void RemoveFileInfo(string directory, string name)
		{
			listings.RemoveEntryFromDirectory(directory, name);
		}

		/// <summary>Drops the cached entries of a directory whose names match the pattern, and lists it again when next asked.</summary>
		public void InvalidateListing(string directory, string pattern)
		{
			foreach (SaveState info in listings.GetEntries(directory))
			{
				if (WildcardMatcher.IsMatchIgnoreCase(info.Title, pattern, true))
					RemoveFileInfo(directory, info.Title);
			}
			MarkStale(directory);
		}

		public List<SaveState> GetDirectoryEntries(string directory)
		{
			return listings.GetEntries(directory);
		}

		private void MarkStale(string directory)
		{
			lock (staleListings)
			{
				if (!staleListings.Contains(directory))
					staleListings.Add(directory);
			}
		}

		/// <summary>Whether a directory's cached listing is missing, marked stale or older than CacheInfoValidityTime.</summary>
		private bool NeedsListing(string directory)
		{
			lock (staleListings)
			{
				if (staleListings.Contains(directory))
					return true;
			}
			return !listings.ContainsDirectory(directory) || listings.IsDirectoryExpired(directory, profile.CacheInfoValidityTime);
		}

		/// <summary>
		/// Reads a directory from the server into the listing cache: entries gone from the server are
		/// dropped, each listed entry goes through ValidateFileSize, and entries whose size changed
		/// since the last listing go to OnFileUpdated.
		/// </summary>
		private void RefreshListing(string directory)
		{
			List<SaveState> entries = ListRemote(directory);
			Dictionary<string, SaveState> byName = new Dictionary<string, SaveState>();
			foreach (SaveState info in entries)
				byName[info.Title] = info;
			List<string> added = new List<string>(), changed = new List<string>(), removed = new List<string>();
			if (entries.Count == 0)
				listings.RemoveDirectory(directory);
			listings.DiffDirectory(directory, byName, ref added, ref changed, ref removed);
			foreach (string path in removed)
			{
				string parent, name;
				SplitListingPath(path, out parent, out name);
				RemoveFileInfo(parent, name);
			}
			lock (staleListings)
				staleListings.Remove(directory);
			listingPath = directory;
			foreach (SaveState info in entries)
			{
				AddFileInfo(directory, info.Title, info);
				ValidateFileSize(directory, info.Title, info.Visible, info.Serial, info.Label, info.Archived);
			}
			foreach (string path in changed)
			{
				string parent, name;
				SplitListingPath(path, out parent, out name);
				SaveState info = GetFileInfo(parent, name);
				if (info != null)
					OnFileUpdated(info);
			}
		}

		/// <summary>
		/// The information of a file or directory given by its drive path, or null when it does not
		/// exist: from the listing cache while the directory's listing is valid, else from the server.
		/// </summary>
		public SaveState LookupFile(string fileName)
		{
			if (fileName.Trim('/', '\\').Length == 0)
			{
				return NewInfo(RootDirectory(), "", true, 0, DateTime.UtcNow);
			}
			string directory, name;
			SplitPath(fileName, out directory, out name);
			if (!NeedsListing(directory))
				return GetFileInfo(directory, name);
			return CanCreateFile(directory, name, false) ? GetFileInfo(directory, name) : null;
		}

		#endregion

		#region File operations

		/// <summary>
		/// Lists a remote directory (from the server when its cached listing is not valid) and adds
		/// the remote paths of the entries matching the pattern: files, folders (ending in "/"), and
		/// others (neither).
		/// </summary>
		public virtual void ListDirectory(string directory, string pattern, ref List<string> files, ref List<string> folders, ref List<string> others)
		{
			if (NeedsListing(directory))
				RefreshListing(directory);
			foreach (SaveState info in GetDirectoryEntries(directory))
			{
				if (!WildcardMatcher.IsMatchIgnoreCase(info.Title, pattern, true))
					continue;
				string path = info.Comment + info.Title;
				if (info.Archived)
					others.Add(path);
				else if (info.Visible)
					folders.Add(path + "/");
				else
					files.Add(path);
			}
		}

		/// <summary>
		/// Checks a listed entry: a link's size and kind are those of its target (a link whose target
		/// is gone stays neither file nor directory); an entry its owner cannot write is read-only.
		/// </summary>
		public virtual void ValidateFileSize(string directory, string name, bool isDirectory, long size, string permissions, bool isLink)
		{
			SaveState info = GetFileInfo(directory, name);
			if (info == null)
				return;
			if (isLink)
			{
				SaveState target = StatRemote(directory + name);
				info.Archived = target == null;
				if (target != null)
				{
					info.Visible = target.Visible;
					info.Serial = target.Serial;
				}
			}
			info.Locked = permissions != null && permissions.Length > 2 && permissions[2] != 'w';
		}

		/// <summary>Whether the file exists on the server; when it does, its information goes to the listing cache.</summary>
		protected virtual bool CanCreateFile(string directory, string name, bool overwrite)
		{
			SaveState info = StatRemote(directory + name);
			if (info == null)
				return false;
			AddFileInfo(directory, name, info);
			return true;
		}

		/// <summary>
		/// For a caching drive: the server's revision of a file (its modification time, SFTP servers
		/// keep no other; 0 when the file is gone) against the one its cached copy holds. With check, a
		/// revision held that the server's copy no longer has fails with "Precondition Failed", which
		/// the cache drive marks as a conflict. With hold, the server's revision becomes the one held
		/// and goes to SetFileRevision; without, the one held is dropped.
		/// </summary>
		private void CheckRevision(string directory, string name, bool check, bool hold)
		{
			if (!profile.CacheEnable)
				return;
			SaveState info = StatRemote(directory + name);
			long revision = info == null ? 0 : info.UpdatedAt.Ticks;
			Dictionary<string, long> held = context.Revisions;
			lock (held)
			{
				long known;
				if (check && held.TryGetValue(directory + name, out known) && known != revision)
					throw new CryptoException("Precondition Failed: " + directory + name + " was changed on the server.");
				if (hold)
					held[directory + name] = revision;
				else
					held.Remove(directory + name);
			}
			if (hold)
				SetFileRevision(directory, name, revision);
		}

		/// <summary>A read from the start of a file takes the server's copy as it is; a later read continues that copy.</summary>
		public virtual void ReadFile(string fileName, long offset, byte[] buffer, int count, ref int read)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			if (offset == 0 || profile.EnableReadConflictDetection)
				CheckRevision(directory, name, offset > 0, true);
			byte[] block = new byte[count];
			int total = 0;
			Use(connection =>
			{
				while (total < count)
				{
					int n = connection.ExecuteCommand(directory, name, offset + total, count - total, block);
					if (n <= 0)
						break;
					Array.Copy(block, 0, buffer, total, n);
					total += n;
				}
			});
			read = total;
			currentDirectory = directory;
			transferOffset = offset;
			Interlocked.Add(ref bytesReceived, total);
		}

		/// <summary>An upload's copy must still hold the server's revision before it writes; its writes change that revision.</summary>
		public virtual void WriteFile(string fileName, long offset, byte[] buffer, int count, ref int written, bool flush)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			CheckRevision(directory, name, profile.EnableWriteConflictDetection, false);
			Use(connection => connection.SendFileData(directory, name, offset, count, buffer));
			written = count;
			Interlocked.Add(ref bytesSent, count);
			SaveState info = GetFileInfo(directory, name);
			if (info != null && offset + count > info.Serial)
				info.Serial = offset + count;
			lock (SyncRoot)
			{
				currentDirectory = directory;
				transferOffset = offset;
				if (TransferCompleted != null)
					TransferCompleted(this, 0, "upload", name, count);
			}
		}

		/// <summary>
		/// Creates a file or directory. A directory, or a file of a drive that does not cache, is
		/// created on the server at once; a new file of a caching drive is only listed until the cache
		/// uploads it.
		/// </summary>
		public virtual void OnFileCreated(string fileName, long attributes, bool isDirectory)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			if (isDirectory || !UseCache)
			{
				DateTime created = DateTime.MinValue;
				long fileId = 0;
				CreateRemoteFile(directory, name, (int)attributes, isDirectory, ref created, ref fileId);
			}
			else
			{
				AddFileInfo(directory, name, NewInfo(directory, name, false, 0, DateTime.UtcNow));
			}
		}

		/// <summary>Creates an empty file (or a directory) on the server and lists it.</summary>
		public void CreateRemoteFile(string directory, string name, int attributes, bool isDirectory, ref DateTime createTime, ref long fileId)
		{
			Use(connection =>
			{
				if (isDirectory)
					connection.MakeDirectory(directory + name);
				else
					connection.DownloadFile(directory + name);
			});
			createTime = DateTime.UtcNow;
			SaveState info = NewInfo(directory, name, isDirectory, 0, createTime);
			AddFileInfo(directory, name, info);
			fileId = info.Checksum;
		}

		/// <summary>Deletes a file, or an empty directory, on the server.</summary>
		public virtual void DeleteFile(string fileName)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			SaveState info = GetFileInfo(directory, name) ?? LookupFile(fileName);
			bool isDirectory = info != null && info.Visible;
			Use(connection =>
			{
				if (isDirectory)
					connection.RemoveDirectory(directory + name);
				else
					connection.DeleteFile(directory + name);
			});
			RemoveFileInfo(directory, name);
		}

		/// <summary>
		/// Renames or moves a file or directory on the server (with ForceRename, an existing target
		/// file is deleted first). The old entry stays listed for the caller; both directories are
		/// listed again when next asked.
		/// </summary>
		public virtual void MoveFile(string oldDirectory, string oldName, string newDirectory, string newName)
		{
			if (profile.ForceRename)
			{
				SaveState target = StatRemote(newDirectory + newName);
				if (target != null && !target.Visible)
					Use(connection => connection.DeleteFile(newDirectory + newName));
			}
			Use(connection =>
			{
				connection.SetRemotePath(oldDirectory);
				connection.SetRemoteFile(oldName);
				connection.RenameFile(newDirectory + newName);
			});
			SaveState info = GetFileInfo(oldDirectory, oldName);
			if (info != null)
			{
				SaveState moved = NewInfo(newDirectory, newName, info.Visible, info.Serial, info.UpdatedAt);
				moved.CreatedAt = info.CreatedAt;
				moved.ExpiresAt = info.ExpiresAt;
				moved.Locked = info.Locked;
				AddFileInfo(newDirectory, newName, moved);
				if (info.Visible)
					listings.RemoveDirectory(oldDirectory + oldName + "/");
			}
			MarkStale(oldDirectory);
			MarkStale(newDirectory);
		}

		/// <summary>Cuts or extends a file on the server.</summary>
		public virtual void SetFileSize(SaveState fileInfo, long size)
		{
			SetRemoteAttributes(fileInfo.Comment, fileInfo.Title, size, DateTime.MinValue, DateTime.MinValue);
			fileInfo.Serial = size;
		}

		/// <summary>The revision of a file that a read or an upload took from the server, for the cache drive; nothing here.</summary>
		public virtual void SetFileRevision(string directory, string name, long revision)
		{
		}

		/// <summary>Sets the times of a file on the server (those given as valid; SFTP keeps the write and access times).</summary>
		public virtual void SetFileTimes(string fileName, DateTime creationTime, DateTime writeTime, DateTime accessTime, long attributes)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			if (FolderUtil.IsValidTime(writeTime) || FolderUtil.IsValidTime(accessTime))
				SetRemoteAttributes(directory, name, -1, writeTime, accessTime);
			SaveState info = GetFileInfo(directory, name);
			if (info == null)
				return;
			if (FolderUtil.IsValidTime(creationTime))
				info.CreatedAt = creationTime.ToUniversalTime();
			if (FolderUtil.IsValidTime(writeTime))
				info.UpdatedAt = writeTime.ToUniversalTime();
			if (FolderUtil.IsValidTime(accessTime))
				info.ExpiresAt = accessTime.ToUniversalTime();
		}

		/// <summary>
		/// Ends an upload of the cache drive: the server's file is cut or extended to the uploaded
		/// length, its times go to the server, its listed size is the uploaded length, and its new
		/// revision is the one the copy holds. (The copy's revision was checked before the upload
		/// wrote, as SFTP has no conditional write.)
		/// </summary>
		public void FinishUpload(string fileName, DateTime creationTime, DateTime writeTime, DateTime accessTime, long attributes, long revision, long length)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			SetRemoteAttributes(directory, name, length, DateTime.MinValue, DateTime.MinValue);
			SetFileTimes(fileName, creationTime, writeTime, accessTime, attributes);
			SaveState info = GetFileInfo(directory, name);
			if (info != null)
				info.Serial = length;
			CheckRevision(directory, name, false, true);
		}

		/// <summary>The last handle of a file is closed: a file deleted on close leaves the listing; a written one gets its write time.</summary>
		public virtual void OnFileClosed(string fileName, bool modified, bool deleteOnClose, bool isDirectory)
		{
			string directory, name;
			SplitPath(fileName, out directory, out name);
			if (deleteOnClose)
				RemoveFileInfo(directory, name);
			else if (modified && !isDirectory)
			{
				SaveState info = GetFileInfo(directory, name);
				if (info != null)
					info.UpdatedAt = DateTime.UtcNow;
			}
		}

		/// <summary>The server's copy of a listed file changed since the last listing.</summary>
		public virtual void OnFileUpdated(SaveState fileInfo)
		{
		}

		/// <summary>Commands of the drive (the cache drive answers CACHE_STATUS, FORCE_SYNC, CLEAN_CACHE); none here.</summary>
		public virtual string HandleCommand(string command)
		{
			return "";
		}

		/// <summary>Bytes read from the server.</summary>
		public virtual long GetCacheSize()
		{
			return Interlocked.Read(ref bytesReceived);
		}

		/// <summary>Bytes written to the server.</summary>
		public virtual long GetUsedSpace()
		{
			return Interlocked.Read(ref bytesSent);
		}

		public void Log(int level, string message)
		{
			Logger.Log(level, "[" + profile.Name + "] " + message);
		}

		#endregion
	}
}
