using System;
using System.IO;

namespace FileSystem
{
	/// <summary>
	/// A file or directory whose path is too long for FileInfo on some hosts; FileHandle keeps one
	/// for such paths and asks it for everything it would ask a FileInfo.
	/// </summary>
	internal class ArchiveEntry
	{
		private readonly string path;

		internal ArchiveEntry(string path) { this.path = path; }

		internal string FullName { get { return Path.GetFullPath(path); } }

		internal string Name { get { return Path.GetFileName(path.TrimEnd('/', '\\')); } }

		internal bool Exists { get { return IsFile() || IsDirectory(); } }

		internal long Length { get { return new FileInfo(path).Length; } }

		internal bool IsDirectory() { return Directory.Exists(path); }

		internal bool IsFile() { return File.Exists(path); }

		internal FileAttributes Attributes
		{
			get { return File.GetAttributes(path); }
			set { File.SetAttributes(path, value); }
		}

		internal bool IsHidden() { return Exists && (Attributes & FileAttributes.Hidden) != 0; }

		internal bool IsReadOnly() { return Exists && (Attributes & FileAttributes.ReadOnly) != 0; }

		internal DateTime LastWriteTime
		{
			get { return IsDirectory() ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path); }
			set { if (IsDirectory()) Directory.SetLastWriteTime(path, value); else File.SetLastWriteTime(path, value); }
		}

		internal DateTime LastAccessTime
		{
			get { return IsDirectory() ? Directory.GetLastAccessTime(path) : File.GetLastAccessTime(path); }
			set { if (IsDirectory()) Directory.SetLastAccessTime(path, value); else File.SetLastAccessTime(path, value); }
		}

		internal DateTime CreationTime
		{
			get { return IsDirectory() ? Directory.GetCreationTime(path) : File.GetCreationTime(path); }
			set { if (IsDirectory()) Directory.SetCreationTime(path, value); else File.SetCreationTime(path, value); }
		}

		internal void Delete()
		{
			if (IsDirectory()) Directory.Delete(path);
			else File.Delete(path);
		}

		internal bool MoveTo(string destination)
		{
			if (IsDirectory()) Directory.Move(path, destination);
			else File.Move(path, destination);
			return true;
		}

		internal void CreateDirectories() { Directory.CreateDirectory(path); }

		internal string[] ListEntries() { return Directory.GetFileSystemEntries(path); }

		/// <summary>Opens the file: "r" reads an existing file, "rw" reads and writes, creating it.</summary>
		internal FileStream Open(string mode)
		{
			if (mode == "r") return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
		}
	}

	/// <summary>Selects files for FileHandle.ListFilesFiltered.</summary>
	internal interface FileFilter
	{
		bool Accept(FileHandle file);
	}

	/// <summary>Selects names in a directory for FileHandle.ListNamesFiltered.</summary>
	internal interface NameFilter
	{
		bool Accept(FileHandle directory, string name);
	}
}
