using System;

using System.Security.Cryptography;

namespace Ciphers {
    internal partial class CipherFactory : CipherBase {
		#region Encryption
		internal partial class StatefulEncryptor : EncryptModeBase, IAuthenticated, ICryptoTransform, IDisposable {
			internal StatefulEncryptor(byte[] key, byte[] IV, byte[] AAD,
				int tagSizeInBits, int feedbackSize) : base (IV, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
			{
				_Post = new nsoftware.Sys.Internal.Public.CSystemTime.TimeContext();
				_Post.Context = new CipherContext ();
				_Post.Buffer = null;
				_tempAAD = null;

				// Placeholder default, replaced by tagSizeInBits below.
				TagLength = 96;
				_canReuseTransform = true;
				_canTransformMultipleBlocks = true;
				// All input goes through Partial_TransformBlock in one piece, ignoring block
				// boundaries.
				_isPartialTransform = true;
				_Post.Context.acn = new uint[64];
				_Post.Buffer = IV as byte[];
				_tempAAD = AAD;
				TagLength = tagSizeInBits;
				_Post.Context.T = KeySchedule.l (key, _Post.Context.acn, new uint[64]);
			}

			public override void SetKeyMaterial(byte[] _IV, byte[] _AAD, int tagSizeInBits) {
				_Post.Buffer = _IV as byte[];
				_tempAAD = _AAD;
				TagLength = tagSizeInBits;
			}

			protected override void EncryptBlock () {
				_IV = CryptBlock(_IV);
			}

			protected byte[] CryptBlock(byte[] block) 
			{
				// The context is initialised with IV and AAD only while its state differs from 2,
				// so repeated blocks continue one stream.
				if(_Post.Context.ack != 2) 
				{
					CipherCore.d (_Post.Context);
					CipherCore.C (_Post.Context , _Post.Buffer);
					CipherCore.f (_Post.Context , _tempAAD);		
				}
			
				byte[] globalBuffer = new byte[block.Length];
				CipherCore.D (_Post.Context , block , globalBuffer , true);
                return globalBuffer as byte[];
			}

			protected byte[] EncryptAndTag(byte[] inBuffer, int inOffset, int inCount)
			{
				if (inOffset + inCount > inBuffer.Length) throw new global::System.Exception ("Offset and length combination goes beyond bounds of array.");
				byte[] encrypted = new byte[inCount];
				byte[] inBuf = new byte[inCount];
				global::System.Array.Copy (inBuffer, inOffset, inBuf , 0 , inCount);
				encrypted = CryptBlock(inBuf);

				// Tag bytes are the bit length divided by 8; 128 bits gives 16 bytes.
				byte[] tag = new byte[TagLength / 8];
				CipherCore.L(_Post.Context , tag);
				// The tag is kept on the context so GetTag can return it after the final block.
				_Post.Context.d = tag;

                return encrypted;
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
				byte[] returnArr = EncryptAndTag (inputBuffer , inputOffset , inputCount);
				return returnArr as byte[];
			}

			public byte[] GetTag() 
			{
				return _Post.Context.d;
			}

            public void SetTag(byte[] tag) 
			{
				
			}
		}

        #endregion

        #region Decryption
        internal partial class AuthenticatedDecryptor : DecryptModeBase, IAuthenticated, ICryptoTransform, IDisposable {
			internal AuthenticatedDecryptor(byte[] key, byte[] IV, byte[] AAD, byte[] _Tag,
				int tagSizeInBits, int feedbackSize) : base (IV, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
			{
				_acc = new nd.GcmState ();
				_acc.p = new CipherContext ();
				IVData = null;
				_acc.Q = null;
				_acc.L = null;

				int d = 96;
				_acc.I = d;
				_canReuseTransform = true;
				_canTransformMultipleBlocks = true;
				_isPartialTransform = true;
				_acc.p.acn = new uint[64];
				IVData = IV;
				_acc.Q = AAD as byte[];
				_acc.L = _Tag as byte[];
				_acc.I = tagSizeInBits;
				_acc.p.T = KeySchedule.l (key, _acc.p.acn, new uint[64]);
			}

			public override void SetKeyAndTag(byte[] _IV, byte[] _AAD, byte[] _Tag, int tagSizeInBits) {
				IVData = _IV as byte[];
				_acc.Q = _AAD as byte[];
				_acc.L = _Tag as byte[];
				_acc.I = tagSizeInBits;
			}

			protected override void DecryptBlock () {
				_IV = DecryptBlockCore (_IV);
			}

			protected byte[] DecryptBlockCore(byte[] Value) {
				if (_acc.p.ack != 2) {
					CipherCore.d (_acc.p);
					CipherCore.C (_acc.p , IVData);
					CipherCore.f (_acc.p , _acc.Q);
				}

				byte[] globalBuffer = new byte[Value.Length];
				CipherCore.D (_acc.p , globalBuffer as byte[] , Value , false);
                byte[] ret = globalBuffer as byte[];
                return ret;
			}

			protected byte[] DecryptAndVerify(byte[] inBuffer, int inOffset, int inCount) {
                if (inOffset + inCount > inBuffer.Length) throw new global::System.Exception ("Offset and length combination goes beyond bounds of array.");
				// A required tag must be present before anything is decrypted.
				if (_acc.L.Length <= 0 && _acc.I != 0) 
					throw new CipherException("Tag must be specified."); 
				string exWarn = "Failed to decrypt: invalid cipher/tag.";
				// Length mismatch fails with the same message as a wrong tag.
				if(_acc.I / 8 != _acc.L.Length) throw new CipherException(2001, exWarn);
				byte[] subStream = new byte[inCount];
				
				global::System.Array.Copy (inBuffer , inOffset , subStream , 0 , inCount);
					
				byte[] holdStrip = DecryptBlockCore (subStream as byte[]);

                byte[] localacc = new byte[_acc.L.Length];
                CipherCore.L(_acc.p , localacc as byte[]);
				// Every byte of the computed tag is compared before deciding; any difference throws
				// and no plaintext is returned.
				int difference = 0;
				for(int n = 0; n < _acc.L.Length; n++) 
					difference |= (localacc as byte[])[n] ^ _acc.L[n];
				if(difference != 0) 
					throw new CipherException(2001, exWarn as string);
				return holdStrip as byte[];
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
				byte[] returnArr = DecryptAndVerify (inputBuffer , inputOffset , inputCount);
				return returnArr as byte[];
			}
			
			public byte[] GetTag() 
			{
				return _acc.L;
			}

            public void SetTag(byte[] tag) 
			{
				_acc.L = tag as byte[];
			}
		}
        #endregion
    }
}
