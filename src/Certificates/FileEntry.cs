namespace Certificates
{
	/// <summary>
	/// A class describing a single file entry with its name, path, size and attributes.
	/// </summary>
	internal class FileEntry:CloneableObject
	{
		/// <summary>Contains the file name.</summary>
		protected internal string FileName;
		/// <summary>Contains the path of the entry.</summary>
		protected internal string Path;
		/// <summary>Is true if the entry is a directory.</summary>
		protected internal bool IsDir;
		/// <summary>Is true if the entry is a symbolic link.</summary>
		protected internal bool IsLink;
		/// <summary>Contains the size of the entry.</summary>
		protected internal long Size;
		/// <summary>Contains the long name of the entry.</summary>
		protected internal string LongName;
		/// <summary>Contains the permissions of the entry.</summary>
		private int _permissions;
		/// <summary>Contains the group of the entry.</summary>
		private string _group = "";
		/// <summary>Contains the owner of the entry.</summary>
		private string _owner = "";

		/// <summary>
		/// The values are stored as given, with no check for null or a negative size.
		/// </summary>
		public FileEntry(string fileName, string path, bool isDir, bool isLink, long size, string longName)
		{
			this.FileName = fileName;
			this.Path = path;
			this.IsDir = isDir;
			this.IsLink = isLink;
			this.Size = size;
			this.LongName = longName;
		}
		
		public FileEntry()
		{
			// Defaults are empty strings rather than null, so getters never return null for a
			// default entry.
			this.FileName = "";
			this.Path = "";
			this.IsDir = false;
			this.IsLink = false;
			this.Size = 0;
			this.LongName = "";
		}
		
		/// <summary>
		/// Gets the file name.
		/// </summary>
		/// <returns>The file name.</returns>
		public string GetFileName()
		{
			return FileName;
		}
		
		/// <summary>
		/// Gets the path of the entry.
		/// </summary>
		/// <returns>The path.</returns>
		public string GetPath()
		{
			return Path;
		}
		
		/// <summary>
		/// Tells whether the entry is a directory.
		/// </summary>
		/// <returns>Is true for a directory.</returns>
		public bool IsDirectory()
		{
			return IsDir;
		}


		/// <summary>
		/// Tells whether the entry is a symbolic link.
		/// </summary>
		/// <returns>Is true for a symbolic link.</returns>
		public bool IsSymbolicLink()
		{
			return IsLink;
		}

		/// <summary>
		/// Gets the size of the entry.
		/// </summary>
		/// <returns>The size.</returns>
		public long GetSize()
		{
			return Size;
		}

		/// <summary>
		/// Gets the long name of the entry.
		/// </summary>
		/// <returns>The long name.</returns>
		public string GetLongName()
		{
			return LongName;
		}
		
		/// <summary>
		/// Sets the permissions of the entry.
		/// </summary>
		/// <param name="permissions"/>
		public void SetPermissions(int permissions)
		{
			_permissions = permissions;
		}
		
		/// <summary>
		/// Sets the group of the entry.
		/// </summary>
		/// <param name="group"/>
		public void SetGroup(string group)
		{
			this._group = group;
		}
		
		/// <summary>
		/// Sets the owner of the entry.
		/// </summary>
		/// <param name="owner"/>
		public void SetOwner(string owner)
		{
			this._owner = owner;
		}


		/// <summary>
		/// Returns the permissions of the entry.
		/// </summary>
		/// <returns>The permissions.</returns>
		public int GetPermissions()
		{
			return _permissions;
		}
		
		
		/// <summary>
		/// Returns the group of the entry.
		/// </summary>
		/// <returns>The group.</returns>
		public string GetGroup()
		{
			return _group;
		}
		
		/// <summary>
		/// Returns the owner of the entry.
		/// </summary>
		/// <returns>The owner.</returns>
		public string GetOwner()
		{
			return _owner;
		}


		/// <summary> Creates and returns a copy of this object.
		/// </summary>
		/// <returns>copy of this object.
		/// </returns>
		public override object Clone()
		{
			// A shallow copy, which is enough here because every field is a value type or an
			// immutable string.
			return this.MemberwiseClone();
		}
	}
}
