using System;
using System.IO;
using FileStream = System.IO.FileStream;
using FileInfo = System.IO.FileInfo;
using FileAttributes = System.IO.FileAttributes;
using Path = System.IO.Path;


namespace FileSystem {
	/// <summary>
	/// Wraps either a FileInfo or, for paths over MaxPathLength, an ArchiveEntry; at most one is
	/// set, and neither when the path is empty or invalid, in which case notFoundException holds
	/// the reason.
	/// </summary>
	class FileHandle {
		
		// pathname to long may cause SComPExceptions ....
		internal const int MaxPathLength = 247;

		// local operation protocol
		private System.IO.FileNotFoundException notFoundException;
		private FileInfo fileInfo;
		private ArchiveEntry longPathEntry;
		private string originalPath;
		/// <summary> constructor</summary>
		internal FileHandle(System.String path) {
			originalPath = path;
			// An empty path keeps both backing fields null; GetFullPath and CreateNewFile then
			// throw the stored exception.
			if (path.Equals("")) {
				fileInfo = null;
				notFoundException = new System.IO.FileNotFoundException("File path is empty.");//"File path is empty."
			}
			else {
				try {
					if (IsPathTooLong(path))
						longPathEntry = new ArchiveEntry(path);
					else
						fileInfo = new FileInfo(path);
				} catch (System.Exception oe) {
					fileInfo = null;
					// Construction never throws for a bad path; the failure is deferred until a
					// member needs the path.
					notFoundException = new System.IO.FileNotFoundException("File " + path + " not found. Error: " + oe.Message);
				}
			}
		}
		
		public static bool IsPathTooLong(System.String path) {
			try {
				// Relative paths are measured after expansion against the current directory, so
				// the same string may switch backing type as the directory changes.
				if (Path.GetFullPath(path).Length > MaxPathLength) {
                    return true;
				}
				else
				{
					return false;
				}
			} catch (PathTooLongException ) {
				// A path too long even to expand is routed to the long-path entry.
				return true;
			}
		}
		
		/// <summary> constructor</summary>
		internal FileHandle(System.String directory, System.String fileName):this(CombinePath(directory, fileName)) {
		}
		
		/// <summary> constructor - merges the directory name and file name automatically by adding an appropriate separator where needed.
		/// <p>Directories are OS-specific format:</p>
		/// <p>Solaris/Linux: /docs/examples</p>
		/// <p>Windows: C:\docs\examples</p>
		/// </summary>
		private static System.String CombinePath(System.String directory, System.String fileName) {
			// Two empty parts yield an empty path, giving the empty-path state.
			if (directory.Equals("") && fileName.Equals(""))
				return "";
			else
				return System.IO.Path.Combine(directory, fileName);
		}
		
		/// <summary> set the file attributes</summary>
		public void SetAttributes(FileAttributes attributes) {
			// Long-path entries take priority in every accessor below.
			if (longPathEntry != null)
			{
				longPathEntry.Attributes = attributes;
				return ;
			}
			if (fileInfo != null)
				fileInfo.Attributes = attributes;
		}
		
		/// <summary> get the file attributes</summary>
		public FileAttributes GetAttributes() {
			if (longPathEntry != null)
				return longPathEntry.Attributes;
			else if (fileInfo != null)
				return fileInfo.Attributes;
			else
				return System.IO.FileAttributes.Normal;
		}
		
		/// <summary> get the directory name</summary>
		internal System.String GetParentPath() {
			// Long-path entries have no parent here, so GetParent on them yields the empty-path
			// handle.
			if (fileInfo != null && fileInfo.DirectoryName != null)
				return fileInfo.DirectoryName;
			
			return "";
		}
		
		/// <summary> get the directory the file is in</summary>
		internal FileHandle GetParent() {
			return new FileHandle(GetParentPath());
		}
		
		/// <summary> get the name of the file</summary>
		internal System.String GetName() {
			if (fileInfo != null)
				return fileInfo.Name;
			if (longPathEntry != null)
				return longPathEntry.Name;
			return "";
		}
		
        /// <summary>
        /// get the registered path of the file
        /// </summary>
		internal System.String GetOriginalPath() {
			return originalPath;
		}

		/// <summary>
		/// get the fully qualified file name - same as getCanonicalPath()
		/// </summary>
		public System.String GetAbsolutePath() {
			
			if (fileInfo != null)
				return fileInfo.FullName;
			if (longPathEntry != null)
				return longPathEntry.FullName;
			return "";
		}
		
		/// <summary>
		/// check to see if the file exists -- returns true even if the
		/// item is a directory, ie: there is no distinct check for a plain file.
		/// </summary>
		internal bool Exists() {
			if (fileInfo != null)
			{
				// Counts directories as existing because FileInfo.Exists is false for them.
				return (fileInfo.Exists) || this.IsDirectory() ;
			}
			else if (longPathEntry != null)
				return longPathEntry.Exists;
			else
				return false;
		}
		
		
		/// <summary> deletes the file, i.e. physically removes the file from the system.</summary>
		/// <returns> true if file deleted, or didn't exist in the first place
		/// false otherwise
		/// </returns>
		internal bool Delete() {
			try {
				if (longPathEntry != null)
				{
					longPathEntry.Delete();
                    // Success is judged by re-checking existence, not by the absence of an
                    // exception.
                    return !longPathEntry.Exists;
				}
				else
				{
					// Directory.Delete is non-recursive, so a non-empty directory fails and
					// returns false.
					if (IsDirectory()) {
						System.IO.Directory.Delete(fileInfo.FullName);
					}
					else {
						fileInfo.Delete();
					}
                    // FileInfo caches state; refresh before reading Exists.
                    fileInfo.Refresh();
                    return !fileInfo.Exists;
				}
			} catch (System.Exception ) {
				return false;
			}
		}
		
		/// <summary> get the length of the file</summary>
		internal long Size {
			get {
				try {
					// Any failure, including a missing file or empty-path handle, reads as size 0.
					if (longPathEntry != null)
						return longPathEntry.Length;
					else
						return fileInfo.Length;
				} catch (System.Exception ) {
					return 0;
				}
			}
			
		}
		
		/// <summary> get the date the file was last modified in milliseconds (UNIX CTIME format)</summary>
		internal long GetLastModified() {
			if (longPathEntry != null)
				return UnixTime.ToUnixTime(longPathEntry.LastWriteTime.Ticks);
			else
				return UnixTime.ToUnixTime(fileInfo.LastWriteTime.Ticks);
		}
		
		/// <summary> get the date the file was last accessed in milliseconds (UNIX CTIME format)</summary>
		internal long GetLastAccessed() {
			if (longPathEntry != null)
				return UnixTime.ToUnixTime(longPathEntry.LastAccessTime.Ticks);
			else
				return UnixTime.ToUnixTime(fileInfo.LastAccessTime.Ticks);
		}
		
		/// <summary> get the date the file was created in milliseconds (UNIX CTIME format)</summary>
		internal long GetCreated() {
			if (longPathEntry != null)
				return UnixTime.ToUnixTime(longPathEntry.CreationTime.Ticks);
			else
				return UnixTime.ToUnixTime(fileInfo.CreationTime.Ticks);
		}
		
		/// <summary> sets the date when the file was last modified</summary>
		internal bool SetLastModified(long time) {
			try {
				if (longPathEntry != null)
				{
					// Incoming ms are converted to local-time ticks; only IOException maps to
					// false, other exceptions propagate.
					longPathEntry.LastWriteTime = new System.DateTime(UnixTime.FromUnixTime(time));
                    return true;
				}
				else
				{
					if (IsDirectory())
						new System.IO.DirectoryInfo(fileInfo.FullName).LastWriteTime = new System.DateTime(UnixTime.FromUnixTime(time));
					else
						fileInfo.LastWriteTime = new System.DateTime(UnixTime.FromUnixTime(time));
					
					return true;
				}
			} catch (System.IO.IOException ) {
				return false;
			}
		}
		
		/// <summary> sets the date when the file was last accessed</summary>
		internal bool SetLastAccessed(long time) {
			try {
				if (longPathEntry != null)
				{
					longPathEntry.LastAccessTime = new System.DateTime(UnixTime.FromUnixTime(time));
                    return true;
				}
				else
				{
					if (IsDirectory())
						new System.IO.DirectoryInfo(fileInfo.FullName).LastAccessTime = new System.DateTime(UnixTime.FromUnixTime(time));
					else
						fileInfo.LastAccessTime = new System.DateTime(UnixTime.FromUnixTime(time));
					
					return true;
				}
			} catch (System.IO.IOException ) {
				return false;
			}
		}
		
		/// <summary> sets the date when the file was created</summary>
		internal bool SetCreated(long time) {
			try {
				if (longPathEntry != null)
				{
					longPathEntry.CreationTime = new System.DateTime(UnixTime.FromUnixTime(time));
                    return true;
				}
				else
				{
					if (IsDirectory())
						new System.IO.DirectoryInfo(fileInfo.FullName).CreationTime = new System.DateTime(UnixTime.FromUnixTime(time));
					else
						fileInfo.CreationTime = new System.DateTime(UnixTime.FromUnixTime(time));
					
					return true;
				}
			} catch (System.IO.IOException ) {
				return false;
			}
		}

        private static System.String GetTempFileName()
        {
            return System.IO.Path.GetTempFileName();
        }
		
		/// <summary> creates a temporary file</summary>
		internal static FileHandle CreateTempFileNamed(System.String prefix, System.String suffix) {
			// prefix and suffix are ignored; the system temp name is used and that file is created
			// on disk.
			return new FileHandle(GetTempFileName());
		}
		
		/// <summary> returns a handle to a randomly named file in the specified directory</summary>
		internal static FileHandle CreateChildFile(System.String prefix, System.String suffix, FileHandle directory) {
			System.String by_path = directory.GetFullPath();
			// Ordinal check avoids doubling the separator; prefix and suffix are ignored.
			if (!by_path.EndsWith(new System.String(System.IO.Path.DirectorySeparatorChar , 1), StringComparison.Ordinal))
			{
                by_path += System.IO.Path.DirectorySeparatorChar.ToString();
			}
			by_path += CreateRandomFileName();
            return new FileHandle(by_path);
		}

        private static System.String CreateRandomFileName()
        {
            return System.IO.Path.GetRandomFileName();
        }
		
		/// <summary> creates a temporary file in the system temporary directory</summary>
		internal static FileHandle CreateTempFile() {
			return new FileHandle(GetTempFileName());
		}
		/// <summary>
		/// Create random file name in absoulte directory
		/// </summary>
		internal static FileHandle CreateInDirectory(System.String directory) {
			System.String path = null;
			if (string.IsNullOrEmpty(directory)) {
				path = System.IO.Path.GetTempFileName();
			} else {
				// GetRandomFileName only builds a name; unlike the empty-directory branch, no file
				// is created.
				path = System.IO.Path.Combine(directory, System.IO.Path.GetRandomFileName());
			}
			return new FileHandle(path);
		}
		
		/// <summary> returns the OS-specific path separator (Solaris/Linux = /, Windows = \)</summary>
		public static System.String SeparatorString {
			get {
				return System.IO.Path.DirectorySeparatorChar.ToString()??"";
			}
			
		}
		
		/// <summary> check for the existence of the file and create it if it didn't exist.
		/// Not atomic. NON-DIRECTORY files only.
		/// </summary>
		internal bool CreateNewFile() {
			// Only the empty or invalid path state throws here; long-path handles have null
			// fileInfo and no exception, and create the file through their entry.
			if (fileInfo == null && notFoundException != null)
				throw notFoundException;
			
			if (longPathEntry != null)
			{
				if (longPathEntry.Exists)
					return false;
				longPathEntry.Open("rw").Close();
				return true;
			}
			
			if (fileInfo.Exists)
				return false;
			
			try {
                var fs = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.CreateNew);
                fs.Close();
                return true;
			} catch (System.IO.IOException oe) {
				//File may have been created after call to Exists - check
				fileInfo.Refresh();
				// A CreateNew collision from another creator is reported as false, not an error.
				if (fileInfo.Exists)
					return false;
				else
					throw oe;
			}
		}
		
		/// <summary> renames file (move)</summary>
		internal bool RenameTo(FileHandle destination) {
			try {
				if (longPathEntry != null)
				{
					// Directories and files on long paths are both moved through the entry.
					return longPathEntry.MoveTo(destination.GetFullPath());
				}
				else
				{
					if (IsDirectory())
						new System.IO.DirectoryInfo(fileInfo.FullName).MoveTo(destination.GetFullPath());
					else
						fileInfo.MoveTo(destination.GetFullPath());
				}
			} catch (System.Exception ) {
				return false;
			}
			return true;
		}
		
		/// <summary> returns the absolute canonical path of the file</summary>//returns the full path name
		internal System.String GetFullPath() {
			if (longPathEntry != null)
				return longPathEntry.FullName;
			else if (fileInfo != null)
				return fileInfo.FullName;
			else
				throw notFoundException;
		}
		
		/// <summary> get a (copy of) self (actually mixes clone() and getFile() behaviours</summary>
		internal FileHandle CloneFile() {
			return new FileHandle(GetFullPath());
		}
		
		/// <summary> returns the absolute canonical path of the file</summary>
		internal System.String GetAbsoluteOrOriginalPath() {
			if (fileInfo != null)
				return fileInfo.FullName;
			
			return originalPath;
		}
		
		/// <summary> returns true if the file object refers to a directory</summary>
		internal bool IsDirectory() {
			if (longPathEntry != null)
				return longPathEntry.IsDirectory();
			else
				return fileInfo != null && (System.IO.Directory.Exists(fileInfo.FullName));
		}
		
		/// <summary> returns true if the file object refers to a file (NON-Directory file)</summary>
		internal bool IsFile() {
			if (longPathEntry != null)
				return longPathEntry.IsFile();
			else
				return fileInfo != null && (System.IO.File.Exists(fileInfo.FullName));
		}
		
		/// <summary> returns true if the file is hidden</summary>
		internal bool IsHidden() {
			if (longPathEntry != null)
				return longPathEntry.IsHidden();
			else
				return fileInfo != null && ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden);
		}

        /// <summary>
        /// Determines whether the specified file is a full path or a relative one
        /// </summary>
        /// <returns>returns true if the specified file is a full path else false</returns>
		internal bool IsRooted() {
			if (fileInfo == null && longPathEntry == null)
				return false;

			// Uses the path as given, not the expanded one, so "dir\file" is unrooted even though
			// FullName is absolute.
			return Path.IsPathRooted(originalPath);
		}
		
		/// <summary> returns true if the file is writeable</summary>
		internal bool CanWrite() {
			if (longPathEntry != null)
				return !longPathEntry.IsReadOnly();
			else
				return fileInfo == null || ((fileInfo.Attributes & FileAttributes.ReadOnly) == 0);
		}
		
		/// <summary> creates a path of directories OR creates the directory name specified</summary>
		/// <returns> success
		/// </returns>
		internal bool Mkdirs() {
			return MkdirsOption(true);
		}
		
		/// <summary> creates a path of directories OR creates the directory name specified</summary>
		/// <param name="treatAsDirectory">If false and the specified path is a file path, create all directories of the file
		/// </param>
		/// <returns> success
		/// </returns>
		internal bool MkdirsOption(bool treatAsDirectory) {
			try {
				if (longPathEntry != null)
				{
					longPathEntry.CreateDirectories();
                    return true;
				}
				else
				{
					String fullName = fileInfo.FullName;
                    // With treatAsDirectory false, any name with an extension is taken as a file
                    // and only its parent is created, so a directory named "a.b" is not.
                    if (!treatAsDirectory && Path.HasExtension(fileInfo.FullName))
                    {
						System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fileInfo.FullName));
					}
					else {
						System.IO.Directory.CreateDirectory(Path.GetFullPath(fileInfo.FullName));
					}
				}
			} catch (System.Exception ) {
				return false;
			}
			return true;
		}
		
		/// <summary> lists the contents of a directory. If not a directory, an empty array is returned.</summary>
		internal System.String[] ListNames() {
			try {
				// Any failure, including a non-directory, yields an empty array.
				System.String[] fileList = (longPathEntry != null)?longPathEntry.ListEntries():System.IO.Directory.GetFileSystemEntries(fileInfo.FullName);
				System.String[] fileNameList = new System.String[fileList.Length];
				for (int i = 0;i < fileNameList.Length;i++)
				{
					fileNameList[i] = Certificates.ByteArrayHelper.Normalize(fileList[i]);
					// Strips both separator styles so only the last segment remains.
					System.Int32 index = fileNameList[i].LastIndexOf('/');
					fileNameList[i] = fileNameList[i].Substring(index + 1);
                    int index1 = fileNameList[i].LastIndexOf(Convert.ToChar(@"\"));
                    fileNameList[i] = fileNameList[i].Substring(index1 + 1);
				}
				return fileNameList;
			} catch (System.Exception ) {
				return new System.String[0];
			}
		}
		
		/// <summary> lists the contents of a directory. If not a directory, an empty array is returned.</summary>
		internal FileHandle[] ListFiles() {
			System.String[] fileNames = ListNames();
			FileHandle[] files = new FileHandle[fileNames.Length];
			for (int i = 0;i < fileNames.Length;i++)
			{
				files[i] = new FileHandle(GetFullPath(), fileNames[i]);
			}
			return files;
		}
		
		/// <summary> lists all the files that apply to the filter specified</summary>
		internal FileHandle[] ListFilesFiltered(FileFilter filter) {
			System.String[] fileNames = ListNames();
			FileHandle file;
			
			System.Collections.ArrayList matchStore = new System.Collections.ArrayList();
			for (int i = 0;i < fileNames.Length;i++)
			{
				file = new FileHandle(GetFullPath(), fileNames[i]);
				if (filter == null || filter.Accept(file))
				{
					matchStore.Add(file);
				}
			}
			FileHandle[] files = new FileHandle[matchStore.Count];
			for (int i = 0;i < files.Length;i++)
				files[i] = (FileHandle) matchStore[i];
			return files;
		}
		
		/// <summary> list names of all the files that apply to the filter specified</summary>
		internal System.String[] ListNamesFiltered(NameFilter filter) {
			try {
				System.String[] fileList = (longPathEntry != null)?longPathEntry.ListEntries():System.IO.Directory.GetFileSystemEntries(fileInfo.FullName);
				System.Collections.ArrayList fileNameStore = new System.Collections.ArrayList();
				for (int i = 0;i < fileList.Length;i++)
				{
					System.String filename = Certificates.ByteArrayHelper.Normalize(fileList[i]);
					System.Int32 index = filename.LastIndexOf('/');
					filename = filename.Substring(index + 1);
                    int index1 = filename.LastIndexOf(Convert.ToChar(@"\"));
                    filename = filename.Substring(index1 + 1);
					if (filter == null || filter.Accept(this, filename))
					{
						fileNameStore.Add(filename);
					}
				}
				System.String[] fileNames = new System.String[fileNameStore.Count];
				for (int i = 0;i < fileNames.Length;i++)
				{
					fileNames[i] = (System.String) fileNameStore[i];
				}
				return fileNames;
			} catch (System.Exception ) {
				// Unlike ListNames, failure returns null.
				return null;
			}
		}
		
		internal FileStream OpenEntryStream(System.String mode) {
			if (longPathEntry != null)
				return longPathEntry.Open(mode);
			// Null for ordinary paths; callers must open those another way.
			return null;
		}

		/// <summary> returns the OS-specific directory separator (Solaris/Linux = /, Windows = \)</summary>
		internal static System.Char SeparatorChar {
			get {
				return System.IO.Path.DirectorySeparatorChar;
			}
			
		}

        internal static System.IO.Stream OpenFile(string path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
        {
            if (IsPathTooLong(path))
            {
                var jfile = new FileHandle(path);
                if (jfile.longPathEntry != null)
                {
                    // Only FileMode.Open with read access maps to read-only; every other case opens
                    // read/write, and the share argument is ignored for long paths.
                    if (mode == FileMode.Open && access == FileAccess.Read)
                    {
                        return jfile.longPathEntry.Open("r");
                    }
                    else
                    {
                        var stream = jfile.longPathEntry.Open("rw");
                        if (mode == FileMode.Create || mode == FileMode.Truncate)
                            stream.SetLength(0);
                        else if (mode == FileMode.Append)
                            stream.Seek(0, SeekOrigin.End);
                        return stream;
                    }
                }
            }
            // Reached for short paths and for long paths whose handle failed to build.
            return new FileStream(path, mode, access, share);
        }
    }
}
