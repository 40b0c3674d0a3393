using System;
using System.Collections;
using Collections;

namespace Sftp {
	// TlsClientSessionCache
	//   This class models a cache of active client sessions The cache speeds
	//   client session resumption by caching any client session that may be
	//   resumed later.
	internal class SessionCache {
        /// <summary>
        /// The limit is checked after each add, so the cache can hold one entry over capacity until
        /// a cleanup runs.
        /// </summary>
        public const int DefaultCapacity = 200;
		public int GetCapacity() {
			return _capacity;
		}

		public void SetCapacity(int capacity) {
			_capacity = capacity;
		}

		// Private members
        private Hashtable _sessions = new Hashtable();
        private object _syncRoot = new object();
        private int _capacity = 200;

		// Add a client session to the cache.
		public void Add(SessionEntry session) {
			lock (_syncRoot) {
				// A session with the same key replaces the earlier one. Adding more than the
				// capacity triggers a cleanup.
				DictionaryHelper.Put(_sessions, session.GetSessionKey(), session);
				if (DictionaryHelper.Count(_sessions) > _capacity) {
					RemoveOldSessions();
				}
			}
		}
		// Retrieve a client session from the cache.
		public SessionEntry Find(byte[] sessionId) {
			lock (_syncRoot) {
				string key = SessionEntry.ComputeSessionKey(sessionId);
				SessionEntry session = (SessionEntry)DictionaryHelper.Get(_sessions, key);
				if (session != null && !session.IsValid()) {
					// Invalid sessions are cleared when they are looked up, so a later Find
					// returns null without checking again.
					DictionaryHelper.Put(_sessions, key, null);
					session = null;
				}
				return session;
			}
		}
		// Clean old sessions from the cache.
		private void RemoveOldSessions() {
			SessionEntry oldest = null;
			IEnumerator keys = DictionaryHelper.GetKeys(_sessions);
			ObjectList expired = new ObjectList();
			while (keys.MoveNext()) {
				string key = (string)keys.Current;
				SessionEntry session = (SessionEntry)DictionaryHelper.Get(_sessions, key);
				if (session != null) {
					if (!session.IsValid()) {
						expired.Add(key);
					}
					if (session.IsOlderThan(oldest)) {
						oldest = session;
					}
				}
			}
			// The keys are collected during the loop and cleared afterward, so the table is not
			// changed while it is being enumerated.
			if (oldest != null) {
				DictionaryHelper.Put(_sessions, oldest.GetSessionKey(), null);
			}
			for (int j = 0; j < expired.Count; j++) {
				DictionaryHelper.Put(_sessions, (string)expired[j], null);
			}
		}
	}
}
