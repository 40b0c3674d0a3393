using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App.Certificates;
using RemoteDrive = Certificates.RemoteDrive;
using SaveState = Certificates.SaveState;

namespace Sftp
{
	/// <summary>
	/// One drive of the program: the profile's remote folder (through a RemoteDrive, or a CacheDrive
	/// when the profile caches) mounted at the profile's mount point through the virtual-drive
	/// component, whose file-system events go to the drive. MainForm and DriveMountService name the
	/// same members differently; both namings are here.
	/// The component's methods carry a renamer's names; what each call does is noted where it is
	/// made (see stubs/drive/VirtualDriveCore.cs). So do the properties of its event data, whose
	/// slots follow the driver's order (for times: creation, last access, last write, change).
	/// </summary>
	internal class DriveSession
	{
		private const int ErrorFileNotFound = 2;
		private const int ErrorAccessDenied = 5;
		private const int AttributeReadOnly = 0x1;
		private const int AttributeDirectory = 0x10;
		private const int AttributeNormal = 0x80;
		private const int SectorSize = 512;
		/// <summary>The size reported for a volume whose server does not tell its space.</summary>
		private const long UnknownVolumeSize = 1L << 40;

		private readonly AppSettings settings;
		private readonly ConnectionProfile profile;
		private VirtualDriveComponent component;
		private RemoteDrive drive;
		private string mountPoint = "";
		private string homeDirectory = "";
		private readonly Dictionary<IntPtr, Queue<SaveState>> enumerations = new Dictionary<IntPtr, Queue<SaveState>>();
		private long lastEnumeration;
		private readonly HashSet<string> modifiedFiles = new HashSet<string>();

		public DriveSession(AppSettings settings, ConnectionProfile profile)
		{
			this.settings = settings;
			this.profile = profile;
		}

		#region Mounting

		/// <summary>Connects to the server and mounts the drive; false (and logged) on failure.</summary>
		public bool Mount()
		{
			if (IsMounted())
				return true;
			try
			{
				Certificates.DriveContext context = new Certificates.DriveContext(settings, profile);
				context.AnswerPrompt = AnswerPrompt;
				drive = profile.CacheEnable ? new Certificates.CacheDrive(context, profile) : new RemoteDrive(context, profile);
				drive.Start();
				component = new VirtualDriveComponent(ByteUtil.ToText(RegistryHelper.RuntimeKey));
				WireEvents();
				component.SetDriveGuid(AppConstants.ProductIdentifier);  // initialises for the product's driver
				component.ResetDrive();                                  // creates the storage
				component.SetTimeout(0);                                 // mounts the media
				mountPoint = ChooseMountPoint();
				component.SetFileSystemInfo(mountPoint, 0, 0);           // adds the mounting point
				homeDirectory = HomeInMount(drive.ResolvePath(profile.OpenSpecifiedFolder.Length > 0 ? profile.OpenSpecifiedFolder : "."));
				RegistryHelper.Log(3, "Drive " + profile.Name + " mounted at " + mountPoint + ".");
				return true;
			}
			catch (Exception e)
			{
				RegistryHelper.Log(1, "Failed to mount drive " + profile.Name + ": " + e.Message);
				Release();
				return false;
			}
		}

		/// <summary>Unmounts the drive; unless forced, a refusal of the driver leaves it mounted (false).</summary>
		public bool Unmount(bool force)
		{
			if (component != null)
			{
				try
				{
					component.SetSecurityOptions(0, mountPoint, 0, 0);  // removes the mounting point
					component.SetReadOnly(force);                       // unmounts the media
					component.SetDebugMode(force);                      // deletes the storage
				}
				catch (Exception e)
				{
					RegistryHelper.Log(1, "Failed to unmount drive " + profile.Name + ": " + e.Message);
					if (!force)
						return false;
				}
				RegistryHelper.Log(3, "Drive " + profile.Name + " unmounted.");
			}
			Release();
			return true;
		}

		/// <summary>Frees the component and the drive's connections.</summary>
		public void Release()
		{
			if (component != null)
			{
				component.Dispose();
				component = null;
			}
			if (drive != null)
			{
				try
				{
					drive.Stop();
				}
				catch (Exception e)
				{
					RegistryHelper.Log(2, "Drive " + profile.Name + ": " + e.Message);
				}
				drive = null;
			}
			enumerations.Clear();
		}

		public bool IsMounted()
		{
			return component != null && component.IsActive;
		}

		public bool IsMount()
		{
			return IsMounted();
		}

		/// <summary>The profile's mount point; "Last available" is the last drive letter not in use.</summary>
		private string ChooseMountPoint()
		{
			if (profile.DriveType == AppSettings.DriveType_Folder || profile.MountPoint != "Last available")
				return profile.MountPoint;
			List<string> used = new List<string>(nsoftware.core.Win32.GetUsedDriveLetters());
			for (char letter = 'Z'; letter > 'C'; letter--)
			{
				if (!used.Contains(letter + ":"))
					return letter + ":";
			}
			throw new CryptoException(ErrorAccessDenied, "No drive letter is free.");
		}

		private bool IsDriveLetter()
		{
			return mountPoint.Length == 2 && mountPoint[1] == ':';
		}

		/// <summary>A remote folder's local path inside the mount (the mount's root when it lies outside RemoteRoot).</summary>
		private string HomeInMount(string remotePath)
		{
			string root = drive.RemoteRoot.TrimEnd('/');
			string relative = "";
			if (remotePath.StartsWith(root + "/", StringComparison.Ordinal))
				relative = remotePath.Substring(root.Length).Trim('/');
			if (IsDriveLetter())
				return mountPoint + "\\" + relative.Replace('/', '\\');
			return Path.Combine(mountPoint, relative.Replace('/', Path.DirectorySeparatorChar));
		}

		#endregion

		#region The callers' queries

		public string GetName()
		{
			return profile.Name;
		}

		public string Label()
		{
			return GetName();
		}

		public string GetMountPath()
		{
			string point = mountPoint.Length > 0 ? mountPoint : profile.MountPoint;
			return point.Length == 2 && point[1] == ':' ? point + "\\" : point;
		}

		public string RootDir()
		{
			return GetMountPath();
		}

		public string GetHomeDirectory()
		{
			return homeDirectory.Length > 0 ? homeDirectory : GetMountPath();
		}

		public string GetHomeDir()
		{
			return GetHomeDirectory();
		}

		public ConnectionProfile GetProfile()
		{
			return profile;
		}

		public ConnectionProfile GetSmartDrive()
		{
			return profile;
		}

		/// <summary>Passes a command (CACHE_STATUS, FORCE_SYNC, CLEAN_CACHE path) to the drive and returns its answer.</summary>
		public string SendCommand(string command)
		{
			return drive == null ? "" : drive.HandleCommand(command);
		}

		public void SendInternalMessage(string command)
		{
			SendCommand(command);
		}

		/// <summary>Bytes the drive's connections received from and sent to the server so far.</summary>
		public void GetTransferredBytes(ref long received, ref long sent)
		{
			RemoteDrive current = drive;
			if (current == null)
				return;
			received = current.GetCacheSize();
			sent = current.GetUsedSpace();
		}

		public void SendKeepAlive()
		{
			try
			{
				if (drive != null)
					drive.KeepAlive();
			}
			catch (Exception e)
			{
				RegistryHelper.Log(2, "Keep-alive of drive " + profile.Name + " failed: " + e.Message);
			}
		}

		public bool IsConnected()
		{
			return drive != null && drive.IsConnected();
		}

		public bool Reconnect()
		{
			try
			{
				return drive != null && drive.Reconnect();
			}
			catch (Exception e)
			{
				RegistryHelper.Log(2, "Reconnecting drive " + profile.Name + " failed: " + e.Message);
				return false;
			}
		}

		#endregion

		#region Host key and login questions

		/// <summary>
		/// Connects to the server once, asking the user about a host key that is not the trusted one
		/// and storing the key accepted; false when the key is refused or the connection fails. A
		/// security-key login without a saved PIN first asks the PIN (and key) in the security-key
		/// dialog, and the profile takes them; false when the dialog is cancelled.
		/// </summary>
		public bool RequestHostKey()
		{
			if ((profile.AuthType == AppSettings.AuthType_SecurityToken || (profile.AuthType == AppSettings.AuthType_Multifactor && profile.SecurityKeyAccount.Length > 0))
				&& !profile.SecurityKeySavePin && !SecurityKeyForm.EditDrive(null, settings, profile))
				return false;
			Certificates.DriveContext context = new Certificates.DriveContext(settings, profile);
			context.ConfirmHostKey = ConfirmHostKey;
			context.AnswerPrompt = AnswerPrompt;
			RemoteDrive probe = new RemoteDrive(context, profile);
			try
			{
				probe.Start();
				return true;
			}
			catch (Exception e)
			{
				if (!context.HostKeyRejected)
					RegistryHelper.Log(1, "Failed to connect drive " + profile.Name + ": " + e.Message);
				return false;
			}
			finally
			{
				probe.Stop();
			}
		}

		/// <summary>
		/// As ConfiguredSshTunnel.OnHostKey: a changed key is shown as a warning, a new one for
		/// confirmation; a changed key accepted is added after the trusted one, a new one is stored.
		/// </summary>
		private bool ConfirmHostKey(string hostPort, string fingerprint)
		{
			string trusted = settings.GetTrustedSshHostKey(hostPort);
			if (!ByteUtil.IsNullOrEmpty(trusted))
			{
				string text = string.Format(LanguageLoader.Languages["TXT_SSHKeyNotMatchWarningText"], fingerprint);
				if (MessageBox.Show(text, LanguageLoader.Languages["TXT_SSHKeyNotMatchWarningTitle"], MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
					return false;
				settings.StoreTrustedSshHostKey(hostPort, trusted + "," + fingerprint, true);
			}
			else
			{
				string text = string.Format(LanguageLoader.Languages["TXT_SSHKeyConfirmText"], profile.Host, fingerprint);
				if (MessageBox.Show(text, LanguageLoader.Languages["TXT_SSHKeyConfirmTitle"], MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					return false;
				settings.StoreTrustedSshHostKey(hostPort, fingerprint, true);
			}
			return true;
		}

		/// <summary>
		/// A keyboard-interactive question the profile has no answer for (a one-time code), asked in
		/// the password prompt, titled with the server's prompt, where the program has a window; the
		/// service has none and answers nothing.
		/// </summary>
		private string AnswerPrompt(string prompt)
		{
			if (RegistryHelper.IsRunningAsService)
				return "";
			using (PasswordPromptForm form = new PasswordPromptForm())
			{
				form.Text = prompt;
				return form.ShowDialog() == DialogResult.OK ? form.Password : "";
			}
		}

		#endregion

		#region The component's file-system events

		private void WireEvents()
		{
			component.GetVolumeSize += OnGetVolumeSize;
			component.GetVolumeLabel += (sender, e) => e.ModuleName = profile.Name;
			component.GetVolumeId += (sender, e) => e.ProcessId = profile.Name.GetHashCode();
			component.GetFileInfo += OnGetFileInfo;
			component.EnumerateDirectory += OnEnumerateDirectory;
			component.CloseDirectoryEnumeration += OnCloseDirectoryEnumeration;
			component.IsDirectoryEmpty += (sender, e) => e.IsHandleValid = List(e.HandleName, "*").Count == 0;
			component.OpenFile += OnOpenFile;
			component.CreateFile += OnCreateFile;
			component.ReadFile += OnReadFile;
			component.WriteFile += OnWriteFile;
			component.SetFileSize += OnSetFileSize;
			component.SetFileAttributes += OnSetFileAttributes;
			component.RenameOrMoveFile += OnRenameOrMoveFile;
			component.CanFileBeDeleted += OnCanFileBeDeleted;
			component.DeleteFile += OnDeleteFile;
			component.CloseFile += OnCloseFile;
		}

		/// <summary>A path of the component ("\dir\file") as a drive path ("/dir/file").</summary>
		private static string DrivePath(string name)
		{
			return "/" + name.Replace('\\', '/').TrimStart('/');
		}

		private int Attributes(SaveState info)
		{
			int readOnly = info.Locked || profile.ReadOnly ? AttributeReadOnly : 0;
			if (info.Visible)
				return AttributeDirectory | readOnly;
			return readOnly != 0 ? readOnly : AttributeNormal;
		}

		/// <summary>The entries of a directory of the drive whose names match the mask, as the drive lists them.</summary>
		private List<SaveState> List(string directoryName, string mask)
		{
			string directory, name;
			drive.SplitPath(DrivePath(directoryName) + "/", out directory, out name);
			List<string> files = new List<string>(), folders = new List<string>(), others = new List<string>();
			drive.ListDirectory(directory, mask, ref files, ref folders, ref others);
			return drive.GetDirectoryEntries(directory).FindAll(info => Certificates.WildcardMatcher.IsMatchIgnoreCase(info.Title, mask, true));
		}

		private void OnGetVolumeSize(object sender, MemoryEventArgs e)
		{
			long total = 0, free = 0;
			if (profile.QueryAvailableSpace)
				drive.GetVolumeSpace(out total, out free);
			if (total <= 0)
				total = free = UnknownVolumeSize;
			e.MemoryUsed = total / SectorSize;   // total sectors
			e.MemoryLimit = free / SectorSize;   // available sectors
		}

		private void OnGetFileInfo(object sender, TraceEventArgs e)
		{
			SaveState info = drive.LookupFile(DrivePath(e.TraceName));
			e.IsCompleted = info != null;        // exists
			if (info == null)
				return;
			e.StartTime = info.CreatedAt;        // creation
			e.EndTime = info.ExpiresAt;          // last access
			e.CreatedTime = info.UpdatedAt;      // last write
			e.UpdatedTime = info.UpdatedAt;      // change
			e.StartTicks = info.Serial;          // size
			e.EndTicks = info.Serial;            // allocation size
			e.ElapsedTicks = info.Checksum;      // file id
			e.CpuTicks = Attributes(info);       // attributes
			e.UserName = info.Title;             // real name
		}

		private void OnEnumerateDirectory(object sender, FileEventArgs2 e)
		{
			Queue<SaveState> entries;
			lock (enumerations)
			{
				// IsHidden is the restart flag, Context the enumeration's context.
				if (e.IsHidden || e.Context == IntPtr.Zero || !enumerations.TryGetValue(e.Context, out entries))
				{
					enumerations.Remove(e.Context);
					entries = new Queue<SaveState>(List(e.FileName, e.FullPath));
					e.Context = (IntPtr)Interlocked.Increment(ref lastEnumeration);
					enumerations[e.Context] = entries;
				}
			}
			e.IsReadOnly = entries.Count > 0;        // file found
			if (entries.Count == 0)
				return;
			SaveState info = entries.Dequeue();
			e.Extension = info.Title;                // name
			e.CreatedUtc = info.CreatedAt;           // creation
			e.ModifiedUtc = info.ExpiresAt;          // last access
			e.AccessedUtc = info.UpdatedAt;          // last write
			e.ChangedUtc = info.UpdatedAt;           // change
			e.Length = info.Serial;                  // size
			e.AllocatedSize = info.Serial;           // allocation size
			e.CompressedSize = info.Checksum;        // file id
			e.Inode = Attributes(info);              // attributes
		}

		private void OnCloseDirectoryEnumeration(object sender, DirectoryEnumEventArgs e)
		{
			lock (enumerations)
				enumerations.Remove(e.HandleContext);  // the enumeration's context
		}

		private void OnOpenFile(object sender, ThroughputEventArgs e)
		{
			if (drive.LookupFile(DrivePath(e.ThroughputUnit)) == null)
				e.ThroughputErrors = ErrorFileNotFound;  // result
		}

		private void OnCreateFile(object sender, ImageEventArgs2 e)
		{
			if (profile.ReadOnly)
			{
				e.LoadFlags = ErrorAccessDenied;         // result
				return;
			}
			int attributes = e.MinorVersion;             // attributes
			drive.OnFileCreated(DrivePath(e.ImagePath), attributes, (attributes & AttributeDirectory) != 0);
		}

		private void OnReadFile(object sender, ImageLoadArgs e)
		{
			int count = (int)e.UnloadTime;               // bytes to read
			byte[] data = new byte[count];
			int read = 0;
			drive.ReadFile(DrivePath(e.FileName), e.LoadTime /* position */, data, count, ref read);
			Marshal.Copy(data, 0, e.BaseAddress, read);  // the driver's buffer
			e.Checksum = read;                           // bytes read
		}

		private void OnWriteFile(object sender, SocketArgs e)
		{
			if (profile.ReadOnly)
			{
				e.Flags = ErrorAccessDenied;             // result
				return;
			}
			int count = (int)e.ByteCount;                // bytes to write
			byte[] data = new byte[count];
			Marshal.Copy(e.SocketHandle, data, 0, count);  // the driver's buffer
			string path = DrivePath(e.HostName);
			int written = 0;
			drive.WriteFile(path, e.Sequence /* position */, data, count, ref written, false);
			e.Size = written;                            // bytes written
			lock (modifiedFiles)
				modifiedFiles.Add(path);
		}

		private void OnSetFileSize(object sender, RegistryArgs e)
		{
			string path = DrivePath(e.KeyName);
			SaveState info = drive.LookupFile(path);
			if (profile.ReadOnly || info == null)
			{
				e.Status = info == null ? ErrorFileNotFound : ErrorAccessDenied;  // result
				return;
			}
			drive.SetFileSize(info, e.StartTime /* size */);
			lock (modifiedFiles)
				modifiedFiles.Add(path);
		}

		private void OnSetFileAttributes(object sender, FileIoArgs e)
		{
			// creation, last write and last access times, and the attributes
			drive.SetFileTimes(DrivePath(e.FilePath), e.CreateTime, e.WriteTime, e.ReadTime, e.ByteCount);
		}

		private void OnRenameOrMoveFile(object sender, ThreadStartArgs e)
		{
			if (profile.ReadOnly)
			{
				e.Priority = ErrorAccessDenied;          // result
				return;
			}
			string oldDirectory, oldName, newDirectory, newName;
			drive.SplitPath(DrivePath(e.ThreadName), out oldDirectory, out oldName);     // the file's name
			drive.SplitPath(DrivePath(e.ThreadOwner), out newDirectory, out newName);    // its new name
			drive.MoveFile(oldDirectory, oldName, newDirectory, newName);
		}

		private void OnCanFileBeDeleted(object sender, CanDeleteEventArgs e)
		{
			SaveState info = drive.LookupFile(DrivePath(e.FileName));
			e.CanDelete = !profile.ReadOnly && info != null && (!info.Visible || List(e.FileName, "*").Count == 0);
		}

		private void OnDeleteFile(object sender, ServiceEventArgs e)
		{
			drive.DeleteFile(DrivePath(e.ServiceName));  // the file's name
		}

		private void OnCloseFile(object sender, CloseFileEventArgs e)
		{
			string path = DrivePath(e.FileName);
			bool modified;
			lock (modifiedFiles)
				modified = modifiedFiles.Remove(path);
			string directory, name;
			drive.SplitPath(path, out directory, out name);
			SaveState info = drive.GetFileInfo(directory, name);
			drive.OnFileClosed(path, modified, e.PendingDeletion, info != null && info.Visible);
		}

		#endregion
	}
}
