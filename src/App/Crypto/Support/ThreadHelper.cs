using System.Collections;

namespace App.Crypto.Support
{
	/// <summary>
	/// Certificates.PlatformUtil under the names that the callers in this folder use.
	/// </summary>
	internal class ThreadHelper : global::Certificates.PlatformUtil
	{
		public static void _FoA(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static object GetValue(IDictionary d, object key) { return SyncedGet(d, key); }

		public static object _6ed(IDictionary d, object key) { return SyncedGet(d, key); }

		public static int GetCount(IDictionary d) { return DictionaryCount(d); }

		public static int _Dld(IDictionary d) { return DictionaryCount(d); }

		public static IEnumerator GetKeys(IDictionary d) { return DictionaryKeys(d); }

		public static IEnumerator _orC(IDictionary d) { return DictionaryKeys(d); }

		public static void Wait(object o, int timeout) { WaitWithTimeout(o, timeout); }

		public static void C(object o, int timeout) { WaitWithTimeout(o, timeout); }
	}
}
