/*
 * Keeps session entries in a Hashtable keyed by the text form of their id, with every read and
 * write done under one lock. Store adds or replaces an entry and prunes when the count passes the
 * capacity. Find clears an entry it finds expired instead of returning it.
 */
using System.Collections;

namespace Certificates
{
    internal class SessionCache
    {
        public const int DefaultCapacity = 200;
        private Hashtable _sessions = new Hashtable();
        private object _lock = new object();
        private int _capacity = 200;
        public int GetCapacity()
        {
            return _capacity;
        }
        public void SetCapacity(int capacity)
        {
            _capacity = capacity;
        }
        /// <summary>
        /// An entry with the same id text replaces the old one. With a capacity of 0, every Store
        /// prunes.
        /// </summary>
        public void Store(SessionEntry entry)
        {
            lock (_lock)
            {
                PlatformUtil.SyncedSet(_sessions, entry.GetIdText(), entry);
                if (PlatformUtil.DictionaryCount(_sessions) > _capacity)
                {
                    Prune();
                }
            }
        }
        public SessionEntry Find(byte[] id)
        {
            lock (_lock)
            {
                string key = SessionEntry.EncodeId(id);
                SessionEntry entry = (SessionEntry)PlatformUtil.SyncedGet(_sessions, key);
                // An expired entry has its slot set to null and is reported as not found.
                if (entry != null && !entry.IsValid())
                {
                    PlatformUtil.SyncedSet(_sessions, key, null);
                    entry = null;
                }
                return entry;
            }
        }
        /// <summary>
        /// Runs only under the lock taken by Store. Expired keys are collected first and cleared
        /// after the loop so the table is not changed while its keys are being enumerated. The
        /// single oldest entry, expired or not, is cleared as well.
        /// </summary>
        private void Prune()
        {
            SessionEntry oldestData = null;
            System.Collections.IEnumerator keys = PlatformUtil.DictionaryKeys(_sessions);
            FileSystem.ObjectList expired = new FileSystem.ObjectList();
            while (keys.MoveNext())
            {
                string key = (string)keys.Current;
                SessionEntry data = (SessionEntry)PlatformUtil.SyncedGet(_sessions, key);
                if (data != null)
                {
                    if (!data.IsValid())
                    {
                        expired.Add(key);
                    }
                    if (data.IsOlderThan(oldestData))
                    {
                        oldestData = data;
                    }
                }
            }
            if (oldestData != null)
            {
                PlatformUtil.SyncedSet(_sessions, oldestData.GetIdText(), null);
            }
            for (int i = 0; i < expired.Count; i++)
            {
                PlatformUtil.SyncedSet(_sessions, (string)expired[i], null);
            }
        }
    }
}
