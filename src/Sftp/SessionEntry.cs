/*
 * Holds what is needed to resume one TLS session: the id, the master secret, an optional ticket
 * with its age offset, the peer certificate, host name, lifetime and cipher suite. The creation
 * time is stamped by the constructor and again by every Store call, and both age and validity are
 * measured from it. The session key is the hex form of a digest of the id and serves as the cache
 * key.
 */
using System;
using Collections;

namespace Sftp {
	// TlsSession
	//   This class models a TLS SSL session. It contains information about
	//   the session id and to encryption properties for the session.
	internal class SessionEntry {
		public const long MaxLifetime = 36000000;
		private byte[] _sessionId;
		private byte[] _masterSecret;
		private long _creationTime;
		private string _hostName;
		private long _lifetime;
		private long _ageOffset;
		private int _cipherSuite;
		private byte[] _ticket = ConnectionDefaults.EmptyBytes;
		private byte[] _peerCertificate = ConnectionDefaults.EmptyBytes;
		// Initializes a new instance of the SessionEntry class.
		public SessionEntry(byte[] sessionId, byte[] masterSecret) {
			_sessionId = sessionId;
			_masterSecret = masterSecret;
			_creationTime = ArrayUtil.CurrentTimeMillis();
		}
		public void Store(byte[] sessionId, byte[] masterSecret, byte[] peerCertificate, long lifetime, string hostName) {
			StoreAll(sessionId, masterSecret, peerCertificate, lifetime, 0L, ConnectionDefaults.EmptyBytes, hostName, 0);
		}
		public void StoreAll(byte[] sessionId, byte[] masterSecret, byte[] peerCertificate, long lifetime, long ageOffset, byte[] ticket, string hostName, int cipherSuite) {
			_sessionId = sessionId;
			_masterSecret = masterSecret;
			_creationTime = ArrayUtil.CurrentTimeMillis();
			_hostName = hostName;
			_lifetime = lifetime;
			_ageOffset = ageOffset;
			_ticket = ticket;
			_peerCertificate = peerCertificate;
			_cipherSuite = cipherSuite;
		}
		public byte[] GetSessionId() {
			return _sessionId;
		}
		public byte[] GetMasterSecret() {
			return _masterSecret;
		}
		public bool HasTicket() {
			// Counts as ticket-based when an age offset was stored or the ticket bytes are
			// non-empty.
			return (_ageOffset > 0 || _ticket.Length > 0);
		}
		public byte[] GetPeerCertificate() {
			return _peerCertificate;
		}
		public byte[] GetTicket() {
			return _ticket;
		}
		public long GetAge() {
			// Age is the time since creation plus the stored offset; for example, 2000 ms after
			// creation with an offset of 500 it returns 2500.
			return ((ArrayUtil.CurrentTimeMillis() - _creationTime) + _ageOffset);
		}
		public int GetCipherSuite() {
			return _cipherSuite;
		}
		public void SetHostName(string hostName) {
			_hostName = hostName;
		}
		public bool MatchesHost(string hostName) {
			if (hostName == null) {
				return false;
			}
			return hostName.Equals(_hostName);
		}
		public string GetSessionKey() {
			return ComputeSessionKey(_sessionId);
		}
		// Determines if session is valid.
		public bool IsValid() {
			// With a peer certificate, the lifetime is in seconds and is scaled to milliseconds,
			// so a lifetime of 300 keeps the session valid for 300000 ms. Without one, a non-empty
			// id is required and MaxLifetime applies instead.
			if (_peerCertificate.Length > 0) {
				return ArrayUtil.CurrentTimeMillis() < (_creationTime + ((_lifetime * 1000)));
			}
			if (_sessionId == null || _sessionId.Length == 0) {
				return false;
			}
			return ArrayUtil.CurrentTimeMillis() < (_creationTime + MaxLifetime);
		}
		public bool IsOlderThan(SessionEntry other) {
			if (other == null) {
				// A null other counts as older, which lets a scan for the oldest entry start from
				// null.
				return true;
			}
			return _creationTime < other._creationTime;
		}
		// Converts a session id to a hex string.
		public static string ComputeSessionKey(byte[] sessionId) {
			// Equal ids give equal keys, so a lookup by id finds the entry that was stored under
			// GetSessionKey.
			return ByteUtil.ToHex(Digest.Compute(sessionId, true));
		}
		// Copmpares a session id with another session id.
		public bool MatchesSessionId(byte[] sessionId) {
			if (sessionId.Length != _sessionId.Length) {
				return false;
			}
			for (int j = 0; j < sessionId.Length; j++) {
				if (sessionId[j] != _sessionId[j]) {
					return false;
				}
			}
			return true;
		}
	}
}
