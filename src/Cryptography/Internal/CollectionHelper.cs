using System.Collections;

namespace Cryptography.Internal
{
	/// <summary>
	/// Certificates.PlatformUtil under the names that the callers in this folder use.
	/// </summary>
	internal class CollectionHelper : global::Certificates.PlatformUtil
	{
		public static void _Old(IDictionary hashtable, object key, object value) { SyncedSet(hashtable, key, value); }

		public static object _tKb(IDictionary hashtable, object key) { return SyncedGet(hashtable, key); }
	}
}
