/*
 * Holds the record-protection state for one direction: a cipher, an encrypt flag, an epoch, an
 * active flag and a sequence counter, and passes data calls straight to Cipher. The flag is read
 * when a cipher is created, so SetEncrypting must come before UseCipherSuite or UseCipher, and a
 * cipher must be set before any pass-through call.
 */
namespace Certificates
{
    internal class RecordState
    {
        public CipherSuite Cipher;
        public void SetEncrypting(bool encrypting)
        {
            _encrypting = encrypting;
        }
        public bool IsEncrypting()
        {
            return _encrypting;
        }
        public void UseCipherSuite(int suite)
        {
            Cipher = CipherSuite.Create(suite, _encrypting);
        }
        public void UseCipher(CipherSuite cipher)
        {
            Cipher = cipher.CreateInstance(_encrypting);
        }

        public int GetEpoch()
        {
            return _epoch;
        }
        public void SetEpoch(int epoch)
        {
            _epoch = epoch;
        }
        /// <summary>
        /// After this, the next NextSequence returns 0.
        /// </summary>
        public void Reset()
        {
            _active = true; _sequence = 0;
        }
        public bool IsActive()
        {
            return _active;
        }
        /// <summary>
        /// Returns the current value and then adds one, giving 0, 1, 2 after a Reset.
        /// </summary>
        public long NextSequence()
        {
            return _sequence++;
        }
        /// <summary>
        /// Defaults to true, so a cipher created without SetEncrypting is built for encrypting.
        /// </summary>
        private bool _encrypting = true;
        private int _epoch;
        public void ProcessData(byte[] data)
        {
            Cipher.ProcessData(data);
        }
        public void SetKeys(byte[] key, byte[] iv)
        {
            Cipher.SetKeys(key, iv);
        }
        public byte[] FinishBlock()
        {
            return Cipher.FinishBlock();
        }
        public void AddData(byte[] data)
        {
            Cipher.AddData(data);
        }
        public byte[] ReadOutput()
        {
            return Cipher.ReadOutput();
        }
        private bool _active;
        private long _sequence;
    }
}
