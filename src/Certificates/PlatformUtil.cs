using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using FileSystem;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using Debug = System.Diagnostics.Debug;

namespace Certificates
{
	/// <summary>
	/// A helpers class that provides a set of utilities to make .NET code portable.
	/// </summary>
	internal class PlatformUtil
	{

		public static long CurrentUnixMillis()
		{
			// 621355968000000000 is the tick count of 1970-01-01 UTC and a tick is 100 ns, so
			// dividing by 10000 gives milliseconds since the Unix epoch; one second after the
			// epoch gives 10000000 / 10000 = 1000.
			return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L;
		}

		/// <summary>
		/// Argument order is source, source offset, destination, destination offset, length;
		/// overlapping ranges within one array are copied as if through a temporary buffer.
		/// </summary>
		public static void CopyBytes(byte[] fromArray, int offset, byte[] toArray, int toOffset, int len)
		{
			Array.Copy(fromArray, offset, toArray, toOffset, len);
		}

   	    
		public static Thread CurrentThread()
		{
			return Thread.CurrentThread;
		}

		/// <summary>
		/// The caller must already hold the lock on o, or Monitor throws
		/// SynchronizationLockException.
		/// </summary>
		public static void PulseAll(object o)
		{
			System.Threading.Monitor.PulseAll(o);
		}

		/// <summary>
		/// Requires the lock on o; the lock is released while waiting and reacquired before
		/// returning, whether woken by a pulse or by the timeout in milliseconds.
		/// </summary>
		public static void WaitWithTimeout(object o, int timeout)
		{
			System.Threading.Monitor.Wait(o, timeout);
		}

		/// <summary>
		/// Requires the lock on o and blocks with no timeout until another thread pulses o.
		/// </summary>
		public static void WaitForPulse(object o)
		{
			System.Threading.Monitor.Wait(o);
		}

		/// <summary>
		/// Gets the local network hostname. This on Windows 98 and ME returns an empty string.
		/// </summary>
		/// <returns>the local hostname or an empty string</returns>
		public static String GetHostName()
		{
			return System.Net.Dns.GetHostName();
		}

		public static bool IsIPv6(IPAddress addr)
		{
			return addr.AddressFamily == AddressFamily.InterNetworkV6;
		}

		/// <summary>
		/// Returns the first address of the requested family in resolver order; lookup failures are
		/// wrapped in CngException, and a host with no address of that family also throws rather
		/// than returning null.
		/// </summary>
		public static IPAddress ResolveAddressByFamily(string host, bool ipv6)
		{
			IPAddress[] addr;

			try
			{
				addr = Dns.GetHostByName(host).AddressList;
			}
			catch (Exception e)
			{
				throw new CngException(e);
			}

			for (int i = 0; i < addr.Length; i++)
			{
				if ((ipv6) && (IsIPv6(addr[i])))
					return addr[i];
				if ((!ipv6) && (!IsIPv6(addr[i])))
					return addr[i];
			}

			throw new CngException(0, "Could not detect an IPv" + (ipv6 ? "6" : "4") + " address for hostname \"" + host + "\".");
		}

		/// <summary>
		/// The name is returned unchanged whatever useIPv6 is.
		/// </summary>
		public static string NormalizeHostName(String hostName, bool useIPv6)
		{
			return hostName;
		}

		/// <summary>
		/// Always returns a one-element array holding an empty string; host is not read.
		/// </summary>
		public static string[] EmptyStringArray(String host)
		{
			String dnsServers = "";

			return new String[] { dnsServers };
		}

		public static String LocalHostName(bool useIPv6)
		{
			return NormalizeHostName(GetHostName(), useIPv6);
		}

		/// <summary>
		/// Gets the fully qualified local hostname, or an empty string if the fully qualified name cannot be determined.
		/// </summary>
		/// <returns>The local fully qualified local hostname</returns>
		public static String LocalHostNameDefault()
		{
			return LocalHostName(false);
		}

		/// <summary>
		/// Gets an item from the Hashtable.
		/// </summary>
		/// <param name="hashtable">The Hashtable.</param>
		/// <param name="key">The key.</param>
		/// <returns>The value of the key in the hashtable.</returns>
		public static Object SyncedGet(IDictionary hashtable, object key)
		{
			// Every Synced helper locks the dictionary's SyncRoot, so they only exclude each other
			// when all callers share the same dictionary instance and go through these helpers.
			lock (hashtable.SyncRoot)
				return hashtable[key];
		}

		/// <summary>
		/// Puts an item to the Hashtable.
		/// </summary>
		/// <param name="hashtable">The Hashtable.</param>
		/// <param name="key">The key.</param>
		/// <param name="value">The object.</param>
		public static void SyncedSet(IDictionary hashtable, object key, object value)
		{
			lock (hashtable.SyncRoot)
				hashtable[key] = value;
		}

		/// <summary>
		/// Removes a specific item from the Hashtable.
		/// </summary>
		/// <param name="hashtable">The Hashtable.</param>
		/// <param name="key">The key.</param>
		public static void SyncedRemove(IDictionary hashtable, object key)
		{
			lock (hashtable.SyncRoot)
				hashtable.Remove(key);
		}

		/// <summary>
		/// Clears the Hashtable.
		/// </summary>
		/// <param name="hashtable">The Hashtable to be cleared.</param>
		public static void SyncedClear(IDictionary hashtable)
		{
			lock (hashtable.SyncRoot)
				hashtable.Clear();
		}

		/// <summary>
		/// Determines whether the given Hashtable contains the specified key.
		/// </summary>
		/// <param name="hashtable">The Hashtable to look.</param>
		/// <param name="key">The key to find.</param>
		/// <returns>true if the contains the key; false in any other case.</returns>
		public static bool SyncedContains(IDictionary hashtable, object key)
		{
			lock (hashtable.SyncRoot)
				return hashtable.Contains(key);
		}

		/// <summary>
		/// Inserts an element into the Vector at the given positions.
		/// </summary>
		/// <param name="vector">the Vector in which to insert the element.</param>
		/// <param name="index">the position at which to insert the element.</param>
		/// <param name="value">the element to insert.</param>
		public static void ListInsert(FileSystem.ObjectList vector, int index, object value)
		{
			vector.Insert(index, value);
		}


		/// <summary>
		/// Searches for the first occurence of the given argument.
		/// </summary>
		/// <param name="vector">the Vector to look.</param>
		/// <param name="value">the value to look for.</param>
		/// <returns>the index of the first occurrence of the argument in this vector, that is, the smallest value k such that o.equals(elementAt(k)) is true; returns -1 if the object is not found.</returns>
		public static int ListIndexOf(FileSystem.ObjectList vector, object value)
		{
			return ListIndexOfFrom(vector, value, 0);
		}

		/// <summary>
		/// Searches for the first occurence of the given argument, beginning at the specified index.
		/// </summary>
		/// <param name="vector">the Vector to look.</param>
		/// <param name="value">the value to look for.</param>
		/// <param name="index">the index to start searching from.</param>
		/// <returns>the index of the first occurrence of the object argument in this vector at position index or later in the vector - that is, returns the smallest value k such that o.equals(elementAt(k)) is true and k &gt;= index</returns>
		public static int ListIndexOfFrom(FileSystem.ObjectList vector, object value, int index)
		{
			// A start index at or beyond Count returns -1 without reading any element; a negative
			// start index is not checked.
			for (int i = index; i < vector.Count; i++)
			{
				object o = vector[i];
				// Two nulls count as equal; otherwise the stored element's Equals decides, so a
				// null element never matches a non-null value.
				if ((o == null && value == null) || (o != null && o.Equals(value)))
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Returns the highest index where the value occurs or -1 if the value is not part of the Vector.
		/// </summary>
		/// <param name="value">the value to look for</param>
		/// <returns>the highest index where the value occurs or -1 if the value is not part of the Vector</returns>
		public static int ListLastIndexOf(FileSystem.ObjectList vector, object value)
		{
			for (int i = vector.Count - 1; i >= 0; i--)
			{
				object o = vector[i];
				if ((o == null && value == null) || (o != null && o.Equals(value)))
					return i;
			}

			return -1;
		}

		/// <summary>
		/// Gets an IEnumerator of keys.
		/// </summary>
		public static IEnumerator DictionaryKeys(IDictionary hashtable)
		{
			// A Hashtable is cloned first so the key enumerator survives later changes to the
			// original; any other IDictionary is enumerated directly and can throw if changed
			// during enumeration.
			if (hashtable is Hashtable)
				hashtable = (IDictionary)((Hashtable)hashtable).Clone();

			return CollectionEnumerator(hashtable.Keys);
		}

		/// <summary>
		/// Gets IEnumerator from other ICollection
		/// </summary>
		/// <param name="collection">the collection to return the enumerator of.</param>
		public static IEnumerator CollectionEnumerator(ICollection collection)
		{
			return collection.GetEnumerator();
		}

		public static int DictionaryCount(IDictionary dictionary)
		{
			return dictionary.Count;
		}

		/// <summary>
		/// Returns the local port associated with the socket.
		/// </summary>
		/// <param name="socket">the socket to return the local port from</param>
		/// <returns>returns the local port from the socket</returns>
		public static int SocketLocalPort(System.Net.Sockets.Socket socket)
		{
			// Both a null socket and an unbound socket report port 0, so 0 cannot tell those cases
			// apart from each other.
			if (socket == null)
				return 0;

			if (socket.LocalEndPoint == null) // apparently this can happen on Mono after new SDS is called
				return 0;

			// The cast assumes an IP socket; an endpoint of another type throws
			// InvalidCastException.
			return ((System.Net.IPEndPoint)socket.LocalEndPoint).Port;
		}

		/// <summary>
		/// Returns the local IP address associated with the socket.
		/// </summary>
		/// <param name="socket">the socket to return the local port from</param>
		/// <returns>returns the local IP address from the socket</returns>
		public static string SocketLocalAddress(System.Net.Sockets.Socket socket)
		{
			if (socket == null)
				return "";

			if (socket.LocalEndPoint == null) // apparently this can happen on Mono after new SDS is called
				return "";

			return ((System.Net.IPEndPoint)socket.LocalEndPoint).Address.ToString();
		}
		
		/// <summary>
		/// Moves file1 to file2, or into file2 when file2 is a directory.
		/// </summary>
		/// <param name="file1">The file1.</param>
		/// <param name="file2">The file2.</param>
		/// <returns>true if the move succeeded; otherwise, false.</returns>
		public static bool AreSamePath(FileSystem.FileHandle file1, FileSystem.FileHandle file2)
		{
			// Despite the name, this moves file1 and returns the result of MovePath.
			return MovePath(file1.GetAbsoluteOrOriginalPath(), file2.GetAbsoluteOrOriginalPath());
		}
		
		/// <summary>
		/// Moves file1 to file2, or into file2 when file2 is a directory.
		/// </summary>
		/// <param name="file1">The file1.</param>
		/// <param name="file2">The file2.</param>
		/// <returns>true if the move succeeded; otherwise, false.</returns>
		public static bool MovePath(string file1, string file2)
        {
            FileSystem.FileHandle f2 = new FileSystem.FileHandle(file2);
            FileSystem.FileHandle f1 = new FileSystem.FileHandle(file1);

            // A directory source is moved into file2 under its own name when file2 is an existing
            // directory, otherwise to file2 itself; Directory.Move throws on failure instead of
            // returning false.
            if (f1.IsDirectory())
            {
                // transfer directory to directory
                Directory.Move(file1, f2.IsDirectory() ? Path.Combine(file2, f1.GetName()) : file2);
                return true;
            }

            if (f2.IsDirectory())
            {
                // transfer file to directory
                return f1.RenameTo(new FileSystem.FileHandle(Path.Combine(file2, f1.GetName())));
            }

            // transfer file to file
            return f1.RenameTo(f2);
        }

		/// <summary>
		/// Appends the child to the parent.
		/// </summary>
		/// <param name="parent">the parent path</param>
		/// <param name="child">the child file or directory</param>
		/// <returns>the combined path of the parent and the child</returns>
		public static String CombinePaths(String parent, String child)
		{
			// An empty side returns the other side unchanged, and a rooted child replaces the
			// parent entirely, without separator conversion.
			if (parent == null || parent.Length == 0)
				return child;

			if (child == null || child.Length == 0)
				return parent;

			if (child.StartsWith("\\", StringComparison.Ordinal) || child.StartsWith("/", StringComparison.Ordinal))
				return child;

			// correct doubled backslash separators into forward slash separators
			parent = parent.Replace(@"\\", "/");
			// Only doubled backslashes are turned into '/'; single backslashes stay as they are.
			child = child.Replace(@"\\", "/");

			String retVal = parent;
			if (!retVal.EndsWith("/", StringComparison.Ordinal))
				retVal += "/";

			retVal += child;

			// Every '/' becomes the platform separator, so "a" and "b" give "a/b" on Unix.
			return retVal.Replace("/", FileSystem.FileHandle.SeparatorString.Replace(@"\\", @"\\\\"));
		}

		public static String SocketRemoteAddress(System.Net.Sockets.Socket socket)
		{
			if (socket == null || socket.RemoteEndPoint == null)
				return "";

			return ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
		}

		public static int SocketRemotePort(System.Net.Sockets.Socket socket)
		{
			if (socket == null || socket.RemoteEndPoint == null)
				return 0;

			return ((IPEndPoint)socket.RemoteEndPoint).Port;
		}

		public static bool IsDirectoryPath(String path)
		{
			FileSystem.FileHandle dir = new FileSystem.FileHandle(path);
			return dir.IsDirectory();
		}
		

		public static TextReader OpenTextReader(FileSystem.ByteStream reader)
		{
			return new StreamReader(FileSystem.ByteStream.AsStream(reader));
		}

		public static TextReader OpenTextReaderEncoded(FileSystem.ByteStream reader, string encoding)
		{
			try
			{
				// An unknown or unsupported encoding name falls back to the StreamReader default
				// encoding instead of throwing.
				return new StreamReader(FileSystem.ByteStream.AsStream(reader), Encoding.GetEncoding(encoding));
			}
			catch
			{
				return new StreamReader(FileSystem.ByteStream.AsStream(reader));
			}
		}

		public static TextWriter OpenTextWriter(FileSystem.ByteStream stream)
		{
			return new StreamWriter(FileSystem.ByteStream.AsStream(stream));
		}

        public static TextWriter OpenTextWriterEncoded(FileSystem.ByteStream stream, string encoding)
        {
            try
            {
                // An unknown or unsupported encoding name falls back to the StreamWriter default
                // encoding instead of throwing.
                return new StreamWriter(FileSystem.ByteStream.AsStream(stream), Encoding.GetEncoding(encoding));
            }
            catch
            {
                return new StreamWriter(FileSystem.ByteStream.AsStream(stream));
            }
        }

        /// <summary>
        /// Tries the seekable length minus position first, then Available() when that raises
        /// IOException or NotSupportedException (a pipe or socket), and returns 0 when Available()
        /// raises IOException; other exception types are not caught.
        /// </summary>
        public static long RemainingLength(FileSystem.ByteStream stream)
        {
            try
            {
                Stream s = stream.BaseStream;
                return s.Length - s.Position;
            }
            catch (System.IO.IOException)
            {
            }
            catch (NotSupportedException)
            {
            }

            try
            {
                return stream.Available();
            }
            catch (System.IO.IOException)
            {
            }

            return 0;
        }

        internal static object CreateInstance(Type type)
		{
			return Activator.CreateInstance(type);
		}

		public static bool IsValidPath(string s)
		{
			// Null, empty and strings holding a NUL character are rejected before the file system
			// is touched.
			if (s == null || s.Length == 0)
				return false;

			if (s.IndexOf('\0') >= 0)
				return false;

			FileHandle file = new FileHandle(s);
			return file.Exists();
		}
    }
}
