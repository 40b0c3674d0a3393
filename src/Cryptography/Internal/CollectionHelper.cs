using System.Collections;

namespace Cryptography.Internal
{
	/// <summary>
	/// Certificates.PlatformUtil under the names that the callers in this folder use.
	/// </summary>
	internal class CollectionHelper : global::Certificates.PlatformUtil
	{
		public static void _Old(IDictionary d, object key, object value) { SyncedSet(d, key, value); }

		public static object _tKb(IDictionary d, object key) { return SyncedGet(d, key); }
	}
}
