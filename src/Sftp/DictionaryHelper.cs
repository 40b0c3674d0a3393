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
		public static void Put(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static void Set(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static void SetValue(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static void SetHashtableValue(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static void Add(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static void _RUd(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static object Get(IDictionary dictionary, object key) { return SyncedGet(dictionary, key); }

		public static object GetValue(IDictionary dictionary, object key) { return SyncedGet(dictionary, key); }

		public static object GetHashtableValue(IDictionary dictionary, object key) { return SyncedGet(dictionary, key); }

		public static object _rYB(IDictionary dictionary, object key) { return SyncedGet(dictionary, key); }

		public static bool ContainsKey(IDictionary dictionary, object key) { return SyncedContains(dictionary, key); }

		public static int Count(IDictionary dictionary) { return DictionaryCount(dictionary); }

		public static IEnumerator GetKeys(IDictionary dictionary) { return DictionaryKeys(dictionary); }

		public static IEnumerator Keys(IDictionary dictionary) { return DictionaryKeys(dictionary); }

		public static IEnumerator GetKeyEnumerator(IDictionary dictionary) { return DictionaryKeys(dictionary); }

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
