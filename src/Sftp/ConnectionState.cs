/*
 * Holds the record state of one TLS connection side: the active cipher, an epoch and a sequence
 * counter, and forwards the encryption calls to the cipher. Set the server flag, which defaults to
 * true, before SetCipherSuite or SetCipher, because both build the cipher for the side in effect
 * at the time of the call.
 */
using Collections;

namespace Sftp {
	// TlsConnectionState
	//   This class holds the cipher, epoch and sequence state of a TLS connection.
	internal class ConnectionState {
		public CipherSuite Cipher;
 		private bool _isServer = true;
		public void SetIsServer(bool isServer) {
			_isServer = isServer;
		}
		public bool GetIsServer() {
			return _isServer;
		}
		public void SetCipherSuite(int suite) {
			Cipher = CipherSuite.Create(suite, _isServer);
		}
		public void SetCipher(CipherSuite cipher) {
			Cipher = cipher.CreateFor(_isServer);
		}
		private int _epoch;
		public int GetEpoch() {
			return _epoch;
		}
		public void SetEpoch(int epoch) {
			_epoch = epoch;
		}
		private bool _sequenceInitialized;
		private long _sequenceNumber;
		public void ResetSequence() {
			_sequenceInitialized = true;
			_sequenceNumber = 0;
		}
		public bool IsSequenceInitialized() {
			return _sequenceInitialized;
		}
		/// <summary>
		/// Post-increment: returns the current number, then advances it, so the first call after
		/// ResetSequence yields 0.
		/// </summary>
		public long NextSequenceNumber() {
			return _sequenceNumber++;
		}

		public void Update(byte[] data) {
			Cipher.Update(data);
		}
		public void Transform(byte[] input, byte[] output) {
			Cipher.Transform(input, output);
		}
		public byte[] FinishBlock() {
			return Cipher.FinishBlock();
		}
		public void ProcessBlock(byte[] data) {
			Cipher.ProcessBlock(data);
		}
		public byte[] GetTag() {
			return Cipher.GetTag();
		}
	}
}
