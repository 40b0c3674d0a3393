/*
 * Holds a name with an optional scope and base path, and matches lookups against three forms of
 * it: the scoped full name, the bare name and the path built from the base path.
 */
using System;

namespace Certificates
{
	internal class RouteEntry
	{
		public RouteEntry()
		{
			this.Name = "";
			this.Scope = "";
			this.BasePath = "";
			this.FullName = "";
		}

		public RouteEntry(string name)
		{
			this.Name = name;
			this.Scope = "";
			this.BasePath = "";
			this.FullName = name;
		}

		/// <summary>
		/// Scope is set through RefreshFullName, so FullName becomes "scope:name", or just the name
		/// when scope is empty; the four-argument constructor takes FullName as given instead.
		/// </summary>
		public RouteEntry(string scope, string name, string basePath)
		{
			this.Name = name;
			this.BasePath = basePath;
			this.RefreshFullName(scope);
		}

		public RouteEntry(string scope, string name, string basePath, string fullName)
		{
			this.Name = name;
			this.Scope = scope;
			this.BasePath = basePath;
			this.FullName = fullName;
		}

		public RouteEntry(RouteEntry other)
		{
			this.Name = other.Name;
			this.Scope = other.Scope;
			this.BasePath = other.BasePath;
			this.FullName = other.FullName;
		}

		public string BuildPath()
		{
			string text = this.Name;
			// A slash is added only when the base path is non-empty and lacks a trailing one: base
			// "/certs" with name "a" gives "/certs/a", "/certs/" gives the same, and an empty base
			// gives "a".
			bool needsSeparator = this.BasePath.Length > 0 && (!this.BasePath.EndsWith("/", StringComparison.Ordinal));
			if (needsSeparator)
			{
				text = "/" + text;
			}
			text = this.BasePath + text;
			return text;
		}

		public void RefreshFullName(string scope)
		{
			this.Scope = scope;
			bool hasScope = this.Scope.Length > 0;
			if (hasScope)
			{
				this.FullName = this.Scope + ":" + this.Name;
			}
			else
			{
				this.FullName = this.Name;
			}
		}

		public void SetName(string name)
		{
			this.Name = name;
			this.RefreshFullName(this.Scope);
		}

		/// <summary>
		/// All three comparisons ignore case. Assigning the public fields directly does not refresh
		/// FullName; only SetName and RefreshFullName do.
		/// </summary>
		public bool Matches(string name)
		{
			return ByteArrayHelper.EqualsIgnoreCase(this.FullName, name) || ByteArrayHelper.EqualsIgnoreCase(this.Name, name) || ByteArrayHelper.EqualsIgnoreCase(name, this.BuildPath());
		}

		public string Name;

		public string Scope;

		public string BasePath;

		public string FullName;
	}
}
