namespace Collections
{
	/// <summary>A local file or directory: FileSystem.FileHandle under the Sftp folders' names.</summary>
	internal class LocalFileInfo : FileSystem.FileHandle
	{
		internal LocalFileInfo(string path) : base(path) { }

		internal LocalFileInfo(string directory, string fileName) : base(directory, fileName) { }

		internal static char Separator { get { return SeparatorChar; } }

		internal long Length { get { return Size; } }

		internal long FileLength { get { return Size; } }

		/// <summary>True for a directory, or a file that can be opened for reading.</summary>
		internal bool CanRead()
		{
			if (IsDirectory()) return true;
			try
			{
				using (System.IO.File.OpenRead(GetFullPath())) return true;
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		internal bool _Ut() { return Exists(); }

		internal bool _bnC() { return Delete(); }

		internal string GetPath() { return GetOriginalPath(); }

		internal string _WX() { return GetOriginalPath(); }

		internal string GetCanonicalPath() { return GetFullPath(); }

		internal LocalFileInfo GetAbsoluteFile() { return new LocalFileInfo(GetAbsolutePath()); }

		internal string[] List() { return ListNames(); }

		internal bool MakeDirectories() { return Mkdirs(); }

		internal long LastModified() { return GetLastModified(); }

		internal long _aI() { return GetLastModified(); }

		internal long GetLastAccess() { return GetLastAccessed(); }

		internal long _Gvd() { return GetLastAccessed(); }

		internal long GetCreationTime() { return GetCreated(); }

		internal long _SDc() { return GetCreated(); }

		internal bool _4YA(long time) { return SetLastModified(time); }

		internal bool SetLastAccess(long time) { return SetLastAccessed(time); }

		internal bool _pFA(long time) { return SetLastAccessed(time); }

		internal bool SetCreationTime(long time) { return SetCreated(time); }

		internal bool _PHB(long time) { return SetCreated(time); }
	}
}
