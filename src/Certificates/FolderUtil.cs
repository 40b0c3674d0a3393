using System;
using System.IO;

namespace Certificates
{
	/// <summary>Local folder, path and time helpers of the cache drive.</summary>
	internal static class FolderUtil
	{
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DirectoryInfo CreateDirectory(string path)
		{
			return Directory.CreateDirectory(path);
		}

		public static DirectoryInfo _7w(string path)
		{
			return CreateDirectory(path);
		}

		/// <summary>A time that was set: later than the zero FILETIME (1601-01-01) that means "unset".</summary>
		public static bool IsValidTime(DateTime time)
		{
			return time > new DateTime(1601, 1, 1);
		}

		/// <summary>UTC ticks to whole seconds since 1970-01-01.</summary>
		public static long TicksToSeconds(long ticks)
		{
			return (ticks - UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
		}

		/// <summary>Seconds since 1970-01-01 to a UTC time.</summary>
		public static DateTime SecondsToDateTime(long seconds)
		{
			return UnixEpoch.AddSeconds(seconds);
		}

		/// <summary>A drive path ("/dir/file") as a path relative to a local folder.</summary>
		public static string ToLocalPath(string path)
		{
			return path.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>A path relative to a local folder as a drive path ("/dir/file").</summary>
		public static string ToRemotePath(string path)
		{
			return "/" + path.Replace(Path.DirectorySeparatorChar, '/').Replace('\\', '/').TrimStart('/');
		}
	}
}
