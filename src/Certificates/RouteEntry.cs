using System;

namespace Certificates
{
	/// <summary>
	/// A named entry with an optional scope and base path; FullName is "scope:name" when a scope is
	/// set, otherwise just the name.
	/// </summary>
	internal class RouteEntry
	{
		public RouteEntry()
		{
			this.Name = "";
			this.Scope = "";
			this.BasePath = "";
			this.FullName = "";
		}

		public RouteEntry(string e)
		{
			this.Name = e;
			this.Scope = "";
			this.BasePath = "";
			this.FullName = e;
		}

		public RouteEntry(string e, string a, string b)
		{
			this.Name = a;
			this.BasePath = b;
			this.RefreshFullName(e);
		}

		public RouteEntry(string e, string a, string b, string c)
		{
			this.Name = a;
			this.Scope = e;
			this.BasePath = b;
			this.FullName = c;
		}

		public RouteEntry(RouteEntry e)
		{
			this.Name = e.Name;
			this.Scope = e.Scope;
			this.BasePath = e.BasePath;
			this.FullName = e.FullName;
		}

		public string BuildPath()
		{
			string text = this.Name;
			// Adds a separator only when the base path is non-empty and lacks a trailing slash,
			// e.g. "/a" + "x" gives "/a/x" while "/a/" + "x" gives "/a/x".
			bool needsSeparator = this.BasePath.Length > 0 && (!this.BasePath.EndsWith("/", StringComparison.Ordinal));
			if (needsSeparator)
			{
				text = "/" + text;
			}
			text = this.BasePath + text;
			return text;
		}

		public void RefreshFullName(string e)
		{
			this.Scope = e;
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

		public void SetName(string e)
		{
			this.Name = e;
			this.RefreshFullName(this.Scope);
		}

		/// <summary>
		/// Case-insensitive match against the scoped name, the bare name, or the built path, in
		/// that order.
		/// </summary>
		public bool Matches(string e)
		{
			return ByteArrayHelper.EqualsIgnoreCase(this.FullName, e) || ByteArrayHelper.EqualsIgnoreCase(this.Name, e) || ByteArrayHelper.EqualsIgnoreCase(e, this.BuildPath());
		}

		public string Name;

		public string Scope;

		public string BasePath;

		public string FullName;
	}
}
