using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Sftp
{
	/// <summary>
	/// Certificates.PlatformUtil under the names that the callers in this folder use.
	/// </summary>
	internal class DictionaryHelper : Certificates.PlatformUtil
	{
		public static void Put(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static void Set(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static void SetValue(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static void SetHashtableValue(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static void Add(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static void _RUd(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static object Get(IDictionary d, object key) { return SyncedGet(d, key); }

		public static object GetValue(IDictionary d, object key) { return SyncedGet(d, key); }

		public static object GetHashtableValue(IDictionary d, object key) { return SyncedGet(d, key); }

		public static object _rYB(IDictionary d, object key) { return SyncedGet(d, key); }

		public static bool ContainsKey(IDictionary d, object key) { return SyncedContains(d, key); }

		public static int Count(IDictionary d) { return DictionaryCount(d); }

		public static IEnumerator GetKeys(IDictionary d) { return DictionaryKeys(d); }

		public static IEnumerator Keys(IDictionary d) { return DictionaryKeys(d); }

		public static IEnumerator GetKeyEnumerator(IDictionary d) { return DictionaryKeys(d); }

		public static Thread _iXd() { return CurrentThread(); }

		public static void NotifyAll(object o) { PulseAll(o); }

		public static void Signal(object o) { PulseAll(o); }

		public static void _h8b(object o) { PulseAll(o); }

		public static void Wait(object o, int timeout) { WaitWithTimeout(o, timeout); }

		public static void WaitForSignal(object o, int timeout) { WaitWithTimeout(o, timeout); }

		public static void _iT(object o, int timeout) { WaitWithTimeout(o, timeout); }

		public static string Combine(string parent, string child) { return CombinePaths(parent, child); }

		public static string GetRemoteAddress(Socket socket) { return SocketRemoteAddress(socket); }

		public static int GetRemotePort(Socket socket) { return SocketRemotePort(socket); }

		public static string ResolveHost(string host, bool useIPv6) { return NormalizeHostName(host, useIPv6); }

		public static TextReader _Lkd(FileSystem.ByteStream stream, string encoding) { return OpenTextReaderEncoded(stream, encoding); }
	}
}
