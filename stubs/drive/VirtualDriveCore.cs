// Stand-in for the virtual-drive kernel driver and its library: Sftp.VirtualDriveCore, the engine
// under App.Certificates.VirtualDriveComponent, and IDriveCallbacks, the callbacks it calls on the
// component. No kernel and no FUSE: it keeps the driver's state (installed drivers, storage created,
// media mounted, mounting points, access rules, settings), and when its caller asks (Mount, List,
// GetFileInfo, Read, Write, SetFileSize, Rename, Delete, the volume queries) it sends the requests a
// driver sends for that operation to the component's Raise* callbacks, with the parameter slots laid
// out as the component reads them, and reads the results back.
//
// The component's method names were given by a renamer; what each call does follows the readable
// copy of the same component (its methods in the same order with the same parameters):
// ResetDrive creates the storage, SetDebugMode(force) deletes it, SetTimeout(timeout) mounts the
// media, SetReadOnly(force) unmounts it, SetFileSystemInfo adds a mounting point and
// SetSecurityOptions removes one, SetDriveGuid initialises with a product id, CopyDriveData and
// GetFileStatus install and uninstall the driver, GetFileCount and GetFileIdForName report the
// driver's status and version, CreateDrive/MountDrive add denied/granted processes and
// SetOwnerName/SetGroupName remove them, GetProperty is the configuration call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Sftp
{
	/// <summary>The component's callbacks that the driver calls, one per request kind.</summary>
	internal unsafe interface IDriveCallbacks
	{
		void RaiseMount(int eventId, IntPtr* parameters, int* lengths);
		void RaiseUnmount(int eventId, IntPtr* parameters, int* lengths);
		void RaiseGetVolumeSize(int eventId, IntPtr* parameters, int* lengths);
		void RaiseGetVolumeLabel(int eventId, IntPtr* parameters, int* lengths);
		void RaiseGetVolumeId(int eventId, IntPtr* parameters, int* lengths);
		void RaiseGetFileInfo(int eventId, IntPtr* parameters, int* lengths);
		void RaiseOpenFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseCreateFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseEnumerateDirectory(int eventId, IntPtr* parameters, int* lengths);
		void RaiseCloseDirectoryEnumeration(int eventId, IntPtr* parameters, int* lengths);
		void RaiseReadFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseWriteFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseSetFileSize(int eventId, IntPtr* parameters, int* lengths);
		void RaiseRenameOrMoveFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseCanFileBeDeleted(int eventId, IntPtr* parameters, int* lengths);
		void RaiseDeleteFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseCleanupFile(int eventId, IntPtr* parameters, int* lengths);
		void RaiseCloseFile(int eventId, IntPtr* parameters, int* lengths);
	}

	internal unsafe class VirtualDriveCore : IDisposable
	{
		/// <summary>A directory entry or file information as the component's handler reported it.</summary>
		public class Entry
		{
			public string Name;
			public long Size;
			public long Attributes;
			public DateTime Created, Accessed, Written;

			public bool IsDirectory
			{
				get { return (Attributes & FileAttributeDirectory) != 0; }
			}
		}

		public const int FileAttributeDirectory = 0x10;
		public const int FileAttributeNormal = 0x80;
		private const int ErrorAccessDenied = 5;
		private const int NameCapacity = 1024;

		/// <summary>Where the installed drivers are recorded: one product id a line, for every user.</summary>
		private static readonly string InstalledFile = Path.Combine("/var/lib/drive-stand-in", "installed");

		[ThreadStatic]
		private static int reportedError;

		private readonly IDriveCallbacks callbacks;
		private readonly object syncRoot;
		private readonly Dictionary<string, object> settings = new Dictionary<string, object>();
		private readonly ArrayList mountPoints = new ArrayList();
		private readonly ArrayList deniedProcesses = new ArrayList();
		private readonly ArrayList grantedProcesses = new ArrayList();
		private string runtimeLicense;
		private string productId = "";
		private bool created, active;
		private int openHandles;

		public VirtualDriveCore(IDriveCallbacks callbacks, object syncRoot, string runtimeLicense)
		{
			this.callbacks = callbacks;
			this.syncRoot = syncRoot;
			this.runtimeLicense = runtimeLicense;
		}

		#region Settings

		private T Get<T>(string name)
		{
			object value;
			return settings.TryGetValue(name, out value) ? (T)value : default(T);
		}

		private void Set(string name, object value)
		{
			settings[name] = value;
		}

		public void SetProductName(string value) { Set("ProductName", value); }
		public void SetBuildNumber(string value) { Set("BuildNumber", value); }
		public string GetRuntimeLicense() { return runtimeLicense; }
		public void SetRuntimeLicense(string value) { runtimeLicense = value; }
		public int GetCacheImplementation() { return Get<int>("CacheImplementation"); }
		public void SetCacheImplementation(int value) { Set("CacheImplementation", value); }
		public string GetFileSystemName() { return Get<string>("FileSystemName"); }
		public void SetFileSystemName(string value) { Set("FileSystemName", value); }
		public bool GetFireAllOpenCloseEvents() { return Get<bool>("FireAllOpenCloseEvents"); }
		public void SetFireAllOpenCloseEvents(bool value) { Set("FireAllOpenCloseEvents", value); }
		public bool GetFsctlEventsEnabled() { return Get<bool>("FsctlEventsEnabled"); }
		public void SetFsctlEventsEnabled(bool value) { Set("FsctlEventsEnabled", value); }
		public int GetMaxFileNameLength() { return Get<int>("MaxFileNameLength"); }
		public void SetMaxFileNameLength(int value) { Set("MaxFileNameLength", value); }
		public int GetMaxPathLength() { return Get<int>("MaxPathLength"); }
		public void SetMaxPathLength(int value) { Set("MaxPathLength", value); }
		public long GetMaxFileSize() { return Get<long>("MaxFileSize"); }
		public void SetMaxFileSize(long value) { Set("MaxFileSize", value); }
		public bool GetMetadataCacheEnabled() { return Get<bool>("MetadataCacheEnabled"); }
		public void SetMetadataCacheEnabled(bool value) { Set("MetadataCacheEnabled", value); }
		public int GetMetadataCacheSize() { return Get<int>("MetadataCacheSize"); }
		public void SetMetadataCacheSize(int value) { Set("MetadataCacheSize", value); }
		public bool GetNonexistentFilesCacheEnabled() { return Get<bool>("NonexistentFilesCacheEnabled"); }
		public void SetNonexistentFilesCacheEnabled(bool value) { Set("NonexistentFilesCacheEnabled", value); }
		public int GetNonexistentFilesCacheSize() { return Get<int>("NonexistentFilesCacheSize"); }
		public void SetNonexistentFilesCacheSize(int value) { Set("NonexistentFilesCacheSize", value); }
		public bool GetProcessAccessRestrictionsEnabled() { return Get<bool>("ProcessAccessRestrictionsEnabled"); }
		public void SetProcessAccessRestrictionsEnabled(bool value) { Set("ProcessAccessRestrictionsEnabled", value); }
		public bool GetParallelOperations() { return Get<bool>("ParallelOperations"); }
		public void SetParallelOperations(bool value) { Set("ParallelOperations", value); }
		public int GetEventThreadingMode() { return Get<int>("EventThreadingMode"); }
		public void SetEventThreadingMode(int value) { Set("EventThreadingMode", value); }
		public int GetCreationFlags() { return Get<int>("CreationFlags"); }
		public void SetCreationFlags(int value) { Set("CreationFlags", value); }
		public string GetCreationGuid() { return Get<string>("CreationGuid"); }
		public void SetCreationGuid(string value) { Set("CreationGuid", value); }
		public int GetDriveType() { return Get<int>("DriveType"); }
		public void SetDriveType(int value) { Set("DriveType", value); }
		public long GetTag() { return Get<long>("Tag"); }
		public void SetTag(long value) { Set("Tag", value); }
		public bool GetCaseSensitive() { return Get<bool>("CaseSensitive"); }
		public void SetCaseSensitive(bool value) { Set("CaseSensitive", value); }
		public bool GetUseIsDirectoryEmptyEvent() { return Get<bool>("UseIsDirectoryEmptyEvent"); }
		public void SetUseIsDirectoryEmptyEvent(bool value) { Set("UseIsDirectoryEmptyEvent", value); }
		public bool GetSupportsChangeTime() { return Get<bool>("SupportsChangeTime"); }
		public void SetSupportsChangeTime(bool value) { Set("SupportsChangeTime", value); }
		public bool GetSupportsCompression() { return Get<bool>("SupportsCompression"); }
		public void SetSupportsCompression(bool value) { Set("SupportsCompression", value); }
		public bool GetSupportsLastAccessTime() { return Get<bool>("SupportsLastAccessTime"); }
		public void SetSupportsLastAccessTime(bool value) { Set("SupportsLastAccessTime", value); }
		public bool GetSupportsOdx() { return Get<bool>("SupportsOdx"); }
		public void SetSupportsOdx(bool value) { Set("SupportsOdx", value); }
		public bool GetSupportsAlternateStreams() { return Get<bool>("SupportsAlternateStreams"); }
		public void SetSupportsAlternateStreams(bool value) { Set("SupportsAlternateStreams", value); }
		public bool GetSupportsQuotas() { return Get<bool>("SupportsQuotas"); }
		public void SetSupportsQuotas(bool value) { Set("SupportsQuotas", value); }
		public bool GetSupportsFileIds() { return Get<bool>("SupportsFileIds"); }
		public void SetSupportsFileIds(bool value) { Set("SupportsFileIds", value); }
		public bool GetSupportsHardLinks() { return Get<bool>("SupportsHardLinks"); }
		public void SetSupportsHardLinks(bool value) { Set("SupportsHardLinks", value); }
		public bool GetSupportsVolumeObjectId() { return Get<bool>("SupportsVolumeObjectId"); }
		public void SetSupportsVolumeObjectId(bool value) { Set("SupportsVolumeObjectId", value); }
		public bool GetSupportsReparsePoints() { return Get<bool>("SupportsReparsePoints"); }
		public void SetSupportsReparsePoints(bool value) { Set("SupportsReparsePoints", value); }
		public bool GetSupportsShortNames() { return Get<bool>("SupportsShortNames"); }
		public void SetSupportsShortNames(bool value) { Set("SupportsShortNames", value); }
		public bool GetSupportsAcls() { return Get<bool>("SupportsAcls"); }
		public void SetSupportsAcls(bool value) { Set("SupportsAcls", value); }

		public bool GetIsActive() { return active; }
		public bool GetIsCreated() { return created; }
		public int GetOpenHandleCount() { return openHandles; }
		public int GetOpenObjectCount() { return openHandles; }
		public IList GetDenyAccessRules() { return deniedProcesses; }
		public IList GetAllowAccessRules() { return grantedProcesses; }
		public IList GetMountPoints() { return mountPoints; }
		public IList GetOpenFileInfos() { return new ArrayList(); }

		/// <summary>The label the component copies into every event's data.</summary>
		public string GetInstanceLabel() { return Get<string>("ProductName") ?? ""; }

		/// <summary>A handler's error becomes the result of the request being delivered.</summary>
		public void ReportError(CryptoException e)
		{
			reportedError = e.GetCode() != 0 ? e.GetCode() : -1;
		}

		/// <summary>"name=value" sets a configuration value; "name" reads one.</summary>
		public string GetProperty(string text)
		{
			int eq = text.IndexOf('=');
			if (eq >= 0)
			{
				Set("Config:" + text.Substring(0, eq), text.Substring(eq + 1));
				return "";
			}
			return Get<string>("Config:" + text) ?? "";
		}

		#endregion

		#region Driver, storage, media and mounting points

		private static List<string> ReadInstalled()
		{
			return File.Exists(InstalledFile) ? new List<string>(File.ReadAllLines(InstalledFile)) : new List<string>();
		}

		/// <summary>Installs the driver from its cab file for a product; no restart is needed (0).</summary>
		public int CopyDriveData(string cabFile, string product, string installPath, int modules, int flags)
		{
			if (!File.Exists(cabFile))
				throw new CryptoException(2, "Cannot find the driver package " + cabFile);
			List<string> installed = ReadInstalled();
			if (!installed.Contains(product))
				installed.Add(product);
			Directory.CreateDirectory(Path.GetDirectoryName(InstalledFile));
			File.WriteAllLines(InstalledFile, installed.ToArray());
			return 0;
		}

		/// <summary>Uninstalls the driver of a product; no restart is needed (0).</summary>
		public int GetFileStatus(string cabFile, string product, string installedPath, int flags)
		{
			List<string> installed = ReadInstalled();
			if (installed.Remove(product))
				File.WriteAllLines(InstalledFile, installed.ToArray());
			return 0;
		}

		/// <summary>The driver's state for a product: 4 (running) when installed, else 0.</summary>
		public int GetFileCount(string product, int module)
		{
			return ReadInstalled().Contains(product) ? 4 : 0;
		}

		/// <summary>The installed driver's version (four 16-bit parts), or 0.</summary>
		public long GetFileIdForName(string product, int module)
		{
			return ReadInstalled().Contains(product) ? (22L << 48) | (8791L << 16) : 0;
		}

		/// <summary>Initialises the component for the product whose driver it uses.</summary>
		public void SetDriveGuid(string product)
		{
			productId = product ?? "";
		}

		/// <summary>Creates the storage; the product's driver must be installed.</summary>
		public void ResetDrive()
		{
			lock (syncRoot)
			{
				if (!ReadInstalled().Contains(productId))
					throw new CryptoException(1062, "The virtual drive driver is not installed.");
				if (created)
					throw new CryptoException(ErrorAccessDenied, "The storage is already created.");
				created = true;
			}
		}

		/// <summary>Deletes the storage; with media mounted only when forced.</summary>
		public void SetDebugMode(bool force)
		{
			if (active)
			{
				if (!force)
					throw new CryptoException(ErrorAccessDenied, "The storage has media mounted.");
				SetReadOnly(true);
			}
			lock (syncRoot)
			{
				mountPoints.Clear();
				created = false;
			}
		}

		/// <summary>Mounts the media: the drive becomes active and the component hears Mount.</summary>
		public void SetTimeout(int timeout)
		{
			if (!created)
				throw new CryptoException(ErrorAccessDenied, "The storage is not created.");
			if (active)
				return;
			using (Slots s = new Slots(1))
			{
				callbacks.RaiseMount(0, s.P, s.L);
				s.Check(0, "Mount");
			}
			active = true;
		}

		/// <summary>Unmounts the media: the component hears Unmount.</summary>
		public void SetReadOnly(bool force)
		{
			if (!active)
				return;
			using (Slots s = new Slots(1))
			{
				callbacks.RaiseUnmount(0, s.P, s.L);
				if (!force)
					s.Check(0, "Unmount");
			}
			active = false;
		}

		/// <summary>Adds a mounting point (a drive letter or a folder) to the created storage.</summary>
		public void SetFileSystemInfo(string mountPoint, int flags, long authenticationId)
		{
			lock (syncRoot)
			{
				if (!created)
					throw new CryptoException(ErrorAccessDenied, "The storage is not created.");
				if (!mountPoints.Contains(mountPoint))
					mountPoints.Add(mountPoint);
			}
		}

		/// <summary>Removes a mounting point, by name, or by index when no name is given.</summary>
		public void SetSecurityOptions(int index, string mountPoint, int flags, long authenticationId)
		{
			lock (syncRoot)
			{
				if (!string.IsNullOrEmpty(mountPoint))
					mountPoints.Remove(mountPoint);
				else if (index >= 0 && index < mountPoints.Count)
					mountPoints.RemoveAt(index);
			}
		}

		/// <summary>Whether a path is one of this drive's mounting points.</summary>
		public bool IsPathValid(string path)
		{
			return mountPoints.Contains(path);
		}

		public void CreateDrive(string process, int processId, bool children, int access) { deniedProcesses.Add(new AccessRule(process, processId, children, access)); }
		public void MountDrive(string process, int processId, bool children, int access) { grantedProcesses.Add(new AccessRule(process, processId, children, access)); }
		public void SetOwnerName(string process, int processId) { RemoveRule(deniedProcesses, process, processId); }
		public void SetGroupName(string process, int processId) { RemoveRule(grantedProcesses, process, processId); }

		private static void RemoveRule(ArrayList rules, string process, int processId)
		{
			for (int i = rules.Count - 1; i >= 0; i--)
			{
				AccessRule rule = (AccessRule)rules[i];
				if (rule.GetProcessName() == process && rule.GetProcessId() == processId)
					rules.RemoveAt(i);
			}
		}

		/// <summary>Whether a file name matches a mask with * and ?.</summary>
		public bool MoveFileTo(string mask, string fileName, bool caseSensitive)
		{
			string pattern = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return Regex.IsMatch(fileName, pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
		}

		// The calls below belong to parts of the driver that a mounted SFTP folder does not use (the
		// opened-files snapshot, route cache, icons, per-request originator, system shutdown): they
		// succeed and change nothing.
		public void DismountDrive() { }
		public void DeleteDrive() { }
		public void SetLogging(bool value) { }
		public void ClearCache() { }
		public void AddAccessRule(string location, int flags) { }
		public string GetDriveStatus() { return ""; }
		public int GetVolumeLabelLength(long handle) { return 0; }
		public string GetFileNameForId(long handle) { return ""; }
		public int GetOpenCount(long handle) { return 0; }
		public long GetFreeSpace(long handle) { return 0; }
		public int GetHandleLimit() { return System.Diagnostics.Process.GetCurrentProcess().Id; }
		public string GetDriveGuid() { return System.Diagnostics.Process.GetCurrentProcess().ProcessName; }
		public int GetMaxSize() { return 0; }
		public long GetTotalSize() { return 0; }
		public bool IsPathMounted(string path) { return false; }
		public bool CheckAccess(string path, int action, string oldPath, bool wait) { return true; }
		public bool ValidateGuid(string iconPath, string product, string iconId) { return false; }
		public bool IsDriveReady() { return true; }
		public void FlushDriveData() { }
		public bool IsFeatureEnabled(int feature) { return false; }
		public bool CheckFileLock(long handle, string path, int flags) { return false; }
		public void RemoveMountPoint(string path) { }
		public bool TryOpenFile(string prompt, int timeout, bool force, bool reboot) { return false; }
		public bool CompareNames(string product, string iconId) { return false; }

		public void Dispose()
		{
			try
			{
				if (created)
					SetDebugMode(true);
			}
			catch (CryptoException)
			{
			}
		}

		private class AccessRule : App.Certificates.IConfigSource
		{
			private readonly string process;
			private readonly int processId, access;
			private readonly bool children;

			public AccessRule(string process, int processId, bool children, int access)
			{
				this.process = process;
				this.processId = processId;
				this.children = children;
				this.access = access;
			}

			public int GetProcessId() { return processId; }
			public bool IncludesChildProcesses() { return children; }
			public int GetDesiredAccess() { return access; }
			public string GetProcessName() { return process; }
			public object CloneSource() { return new AccessRule(process, processId, children, access); }
		}

		#endregion

		#region Requests the driver sends to the component

		/// <summary>The entries of a directory that match a mask, as the component enumerates them.</summary>
		public List<Entry> List(string directory, string mask)
		{
			List<Entry> entries = new List<Entry>();
			Open(directory, false, 0, (file, handle) =>
			{
				IntPtr directoryContext = file, handleContext = handle, enumeration = IntPtr.Zero;
				try
				{
					for (bool restart = true; ; restart = false)
					{
						using (Slots s = new Slots(22))
						{
							s.Str(0, directory);
							s.Str(1, mask);
							s.Val(2, GetCaseSensitive() ? 1 : 0);
							s.Val(3, restart ? 1 : 0);
							s.OutStr(6);
							s.OutStr(7);
							for (int i = 8; i <= 17; i++)
								s.Cell(i, 0);
							s.P[18] = directoryContext;
							s.P[19] = handleContext;
							s.P[20] = enumeration;
							callbacks.RaiseEnumerateDirectory(0, s.P, s.L);
							directoryContext = s.P[18];
							handleContext = s.P[19];
							enumeration = s.P[20];
							s.Check(21, "EnumerateDirectory " + directory);
							if (s.P[5] == IntPtr.Zero)
								break;
							Entry entry = new Entry();
							entry.Name = s.ReadOutStr(6);
							entry.Created = FromFileTime(s.ReadCell(8));
							entry.Accessed = FromFileTime(s.ReadCell(9));
							entry.Written = FromFileTime(s.ReadCell(10));
							entry.Size = s.ReadCell(12);
							entry.Attributes = s.ReadCell(15);
							entries.Add(entry);
						}
					}
				}
				finally
				{
					using (Slots s = new Slots(4))
					{
						s.Str(0, directory);
						s.P[1] = directoryContext;
						s.P[2] = enumeration;
						callbacks.RaiseCloseDirectoryEnumeration(0, s.P, s.L);
					}
				}
				return handleContext;
			});
			return entries;
		}

		/// <summary>The information of a file or directory, or null when it does not exist.</summary>
		public Entry GetFileInfo(string path)
		{
			using (Slots s = new Slots(16))
			{
				s.Str(0, path);
				for (int i = 3; i <= 11; i++)
					s.Cell(i, 0);
				s.OutStr(13);
				s.OutStr(14);
				callbacks.RaiseGetFileInfo(0, s.P, s.L);
				s.Check(15, "GetFileInfo " + path);
				if (s.P[2] == IntPtr.Zero)
					return null;
				Entry entry = new Entry();
				string realName = s.ReadOutStr(14);
				entry.Name = realName.Length > 0 ? realName : path.Substring(path.LastIndexOf('\\') + 1);
				entry.Created = FromFileTime(s.ReadCell(3));
				entry.Accessed = FromFileTime(s.ReadCell(4));
				entry.Written = FromFileTime(s.ReadCell(5));
				entry.Size = s.ReadCell(7);
				entry.Attributes = s.ReadCell(10);
				return entry;
			}
		}

		/// <summary>Reads up to count bytes at a position of a file.</summary>
		public byte[] Read(string path, long position, int count)
		{
			byte[] data = null;
			Open(path, false, 0, (file, handle) =>
			{
				IntPtr buffer = Marshal.AllocHGlobal(Math.Max(count, 1));
				try
				{
					using (Slots s = new Slots(9))
					{
						s.Str(0, path);
						s.Cell(1, position);
						s.P[2] = buffer;
						s.Cell(3, count);
						s.Cell(4, 0);
						s.Cell(5, 0);
						s.P[6] = file;
						s.P[7] = handle;
						callbacks.RaiseReadFile(0, s.P, s.L);
						s.Check(8, "ReadFile " + path);
						data = new byte[(int)Math.Min(s.ReadCell(4), count)];
						Marshal.Copy(buffer, data, 0, data.Length);
						return s.P[7];
					}
				}
				finally
				{
					Marshal.FreeHGlobal(buffer);
				}
			});
			return data;
		}

		/// <summary>Writes bytes at a position of a file, which is created first when create is set.</summary>
		public long Write(string path, long position, byte[] data, bool create)
		{
			long written = 0;
			Open(path, create, FileAttributeNormal, (file, handle) =>
			{
				IntPtr buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
				try
				{
					Marshal.Copy(data, 0, buffer, data.Length);
					using (Slots s = new Slots(9))
					{
						s.Str(0, path);
						s.Cell(1, position);
						s.P[2] = buffer;
						s.Cell(3, data.Length);
						s.Cell(4, 0);
						s.Cell(5, 0);
						s.P[6] = file;
						s.P[7] = handle;
						callbacks.RaiseWriteFile(0, s.P, s.L);
						s.Check(8, "WriteFile " + path);
						written = s.ReadCell(4);
						return s.P[7];
					}
				}
				finally
				{
					Marshal.FreeHGlobal(buffer);
				}
			});
			return written;
		}

		/// <summary>Creates a directory.</summary>
		public void CreateDirectory(string path)
		{
			Open(path, true, FileAttributeDirectory, (file, handle) => handle);
		}

		/// <summary>Sets the size of a file (cutting it or extending it).</summary>
		public void SetFileSize(string path, long size)
		{
			Open(path, false, 0, (file, handle) =>
			{
				using (Slots s = new Slots(6))
				{
					s.Str(0, path);
					s.Cell(1, size);
					s.Cell(2, 0);
					s.P[3] = file;
					s.P[4] = handle;
					callbacks.RaiseSetFileSize(0, s.P, s.L);
					s.Check(5, "SetFileSize " + path);
					return s.P[4];
				}
			});
		}

		/// <summary>Renames or moves a file or directory inside the drive.</summary>
		public void Rename(string path, string newPath)
		{
			Open(path, false, 0, (file, handle) =>
			{
				using (Slots s = new Slots(6))
				{
					s.Str(0, path);
					s.Str(1, newPath);
					s.Cell(2, 0);
					s.P[3] = file;
					s.P[4] = handle;
					callbacks.RaiseRenameOrMoveFile(0, s.P, s.L);
					s.Check(5, "RenameOrMoveFile " + path);
					return s.P[4];
				}
			});
		}

		/// <summary>Deletes a file or an empty directory: asks whether it may go, then deletes it on close.</summary>
		public void Delete(string path)
		{
			Open(path, false, 0, (file, handle) =>
			{
				using (Slots s = new Slots(6))
				{
					s.Str(0, path);
					s.Cell(1, 0);
					s.P[2] = file;
					s.P[3] = handle;
					s.Val(4, 1);
					callbacks.RaiseCanFileBeDeleted(0, s.P, s.L);
					s.Check(5, "CanFileBeDeleted " + path);
					if (s.P[4] == IntPtr.Zero)
						throw new CryptoException(ErrorAccessDenied, "The file cannot be deleted: " + path);
					handle = s.P[3];
				}
				return handle;
			}, true);
		}

		/// <summary>Total and available space of the volume, in sectors.</summary>
		public long[] GetVolumeSize()
		{
			using (Slots s = new Slots(3))
			{
				s.Cell(0, 0);
				s.Cell(1, 0);
				callbacks.RaiseGetVolumeSize(0, s.P, s.L);
				s.Check(2, "GetVolumeSize");
				return new long[] { s.ReadCell(0), s.ReadCell(1) };
			}
		}

		public string GetVolumeLabel()
		{
			using (Slots s = new Slots(2))
			{
				s.OutStr(0);
				callbacks.RaiseGetVolumeLabel(0, s.P, s.L);
				s.Check(1, "GetVolumeLabel");
				return s.ReadOutStr(0);
			}
		}

		public int GetVolumeId()
		{
			using (Slots s = new Slots(2))
			{
				callbacks.RaiseGetVolumeId(0, s.P, s.L);
				s.Check(1, "GetVolumeId");
				return (int)s.P[0];
			}
		}

		/// <summary>
		/// Opens (or creates) a file or directory, runs one request on the open handle with its file
		/// and handle contexts, then cleans up and closes it, with deletion pending when delete is set.
		/// </summary>
		private void Open(string path, bool create, int attributes, Func<IntPtr, IntPtr, IntPtr> request, bool delete = false)
		{
			if (!active)
				throw new CryptoException(21, "The drive is not mounted.");
			IntPtr file, handle;
			using (Slots s = new Slots(11))
			{
				s.Str(0, path);
				s.Val(1, 0);
				s.Val(2, attributes);
				s.Val(3, 0);
				s.Val(4, create ? 1 : 3);
				s.Val(5, 0);
				s.Cell(6, 0);
				s.Cell(7, 0);
				if (create)
					callbacks.RaiseCreateFile(0, s.P, s.L);
				else
					callbacks.RaiseOpenFile(0, s.P, s.L);
				s.Check(10, (create ? "CreateFile " : "OpenFile ") + path);
				file = s.P[8];
				handle = s.P[9];
			}
			openHandles++;
			bool deleted = false;
			try
			{
				handle = request(file, handle);
				if (delete)
				{
					using (Slots s = new Slots(3))
					{
						s.Str(0, path);
						s.P[1] = file;
						callbacks.RaiseDeleteFile(0, s.P, s.L);
						s.Check(2, "DeleteFile " + path);
						deleted = true;
					}
				}
			}
			finally
			{
				openHandles--;
				using (Slots s = new Slots(5))
				{
					s.Str(0, path);
					s.Cell(1, 0);
					s.P[2] = file;
					s.P[3] = handle;
					callbacks.RaiseCleanupFile(0, s.P, s.L);
				}
				using (Slots s = new Slots(6))
				{
					s.Str(0, path);
					s.Val(1, deleted ? 1 : 0);
					s.Cell(2, 0);
					s.P[3] = file;
					s.P[4] = handle;
					callbacks.RaiseCloseFile(0, s.P, s.L);
				}
			}
		}

		private static DateTime FromFileTime(long value)
		{
			return DateTime.FromFileTimeUtc(Math.Max(0, value));
		}

		/// <summary>
		/// The parameter slots of one request in unmanaged memory: values in the slot, 64-bit values
		/// behind a pointer, strings as zero-terminated text (ANSI under Mono on Unix, else UTF-16, as
		/// the component reads them), out strings as buffers with their capacity in the lengths.
		/// </summary>
		private sealed class Slots : IDisposable
		{
			private static readonly bool ansi = Type.GetType("Mono.Runtime") != null && (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX);
			public readonly IntPtr* P;
			public readonly int* L;
			private readonly List<IntPtr> owned = new List<IntPtr>();

			public Slots(int count)
			{
				P = (IntPtr*)Marshal.AllocHGlobal(count * IntPtr.Size);
				L = (int*)Marshal.AllocHGlobal(count * sizeof(int));
				for (int i = 0; i < count; i++)
				{
					P[i] = IntPtr.Zero;
					L[i] = 0;
				}
				reportedError = 0;
			}

			public void Val(int i, long value) { P[i] = (IntPtr)value; }

			public void Str(int i, string value)
			{
				P[i] = ansi ? Marshal.StringToHGlobalAnsi(value) : Marshal.StringToHGlobalUni(value);
				owned.Add(P[i]);
			}

			public void OutStr(int i)
			{
				P[i] = Marshal.AllocHGlobal(NameCapacity * 2);
				Marshal.WriteInt16(P[i], 0);
				L[i] = NameCapacity;
				owned.Add(P[i]);
			}

			public string ReadOutStr(int i)
			{
				return ansi ? Marshal.PtrToStringAnsi(P[i]) : Marshal.PtrToStringUni(P[i]);
			}

			public void Cell(int i, long value)
			{
				P[i] = Marshal.AllocHGlobal(8);
				Marshal.WriteInt64(P[i], value);
				owned.Add(P[i]);
			}

			public long ReadCell(int i) { return Marshal.ReadInt64(P[i]); }

			/// <summary>Fails the request when the handler threw or set a result code.</summary>
			public void Check(int resultSlot, string request)
			{
				int code = reportedError != 0 ? reportedError : (int)P[resultSlot];
				if (code != 0)
					throw new CryptoException(code, request + " failed with error " + code + ".");
			}

			public void Dispose()
			{
				foreach (IntPtr p in owned)
					Marshal.FreeHGlobal(p);
				Marshal.FreeHGlobal((IntPtr)P);
				Marshal.FreeHGlobal((IntPtr)L);
			}
		}

		#endregion
	}
}
