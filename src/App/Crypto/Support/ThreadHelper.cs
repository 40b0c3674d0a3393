using System.Collections;

namespace App.Crypto.Support
{
	/// <summary>
	/// Certificates.PlatformUtil under the names that the callers in this folder use.
	/// </summary>
	internal class ThreadHelper : global::Certificates.PlatformUtil
	{
		public static void _FoA(IDictionary dictionary, object key, object value) { SyncedSet(dictionary, key, value); }

		public static object GetValue(IDictionary dictionary, object key) { return SyncedGet(dictionary, key); }

		public static object _6ed(IDictionary dictionary, object key) { return SyncedGet(dictionary, key); }

		public static int GetCount(IDictionary dictionary) { return DictionaryCount(dictionary); }

		public static int _Dld(IDictionary dictionary) { return DictionaryCount(dictionary); }

		public static IEnumerator GetKeys(IDictionary dictionary) { return DictionaryKeys(dictionary); }

		public static IEnumerator _orC(IDictionary dictionary) { return DictionaryKeys(dictionary); }

		public static void Wait(object o, int timeout) { WaitWithTimeout(o, timeout); }

		public static void C(object o, int timeout) { WaitWithTimeout(o, timeout); }
	}
}
