/*
 * Provides static RC2 routines with PKCS7 padding: one-shot Encrypt and Decrypt, streaming
 * encryption that also feeds the plaintext to optional hash algorithms, streaming decryption, and
 * a block-size query. Every RC2 routine throws a CryptographicException while
 * ConfigurableProvider.UseFipsCompliance is set, before creating any cipher. Rc4Unsupported offers
 * matching RC4 entry points that always throw.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
			internal class Rc2Utility
			{
				public static byte[] Encrypt(byte[] rgbData, byte[] rgbKey, byte[] rgbIV,int key_strength)
				{
					if(ConfigurableProvider.UseFipsCompliance)
						throw new CryptographicException("Symmetric algorithm \"RC2\" is not supported in FIPS compliance mode.");

					Rc2Engine csp = new Rc2Engine();
					csp.KeySize = key_strength;
					csp.Padding = PaddingMode.PKCS7;
					// The key size is set before the transform is created so that it applies to
					// it. A fresh engine is used for each call.
					return csp.CreateEncryptor(rgbKey,rgbIV).TransformFinalBlock(rgbData,0,rgbData.Length);
				}
			
				public static byte[] Decrypt(byte[] rgbData, byte[] rgbKey, byte[] rgbIV,int key_strength)
				{
					if(ConfigurableProvider.UseFipsCompliance)
						throw new CryptographicException("Symmetric algorithm \"RC2\" is not supported in FIPS compliance mode.");

					Rc2Engine csp = new Rc2Engine();
					csp.KeySize = key_strength;
					csp.Padding = PaddingMode.PKCS7;
					return csp.CreateDecryptor(rgbKey,rgbIV).TransformFinalBlock(rgbData,0,rgbData.Length);
				}

				public static void EncryptStreamWithHashes(byte[] rgblv,Asn1Io.ByteSource source,Asn1Io.ByteSource sink, byte[] rgbKey, byte[] rgbIV,int key_strength, System.Security.Cryptography.HashAlgorithm[] hashOnWriteArray )
				{
					if(ConfigurableProvider.UseFipsCompliance)
						throw new CryptographicException("Symmetric algorithm \"RC2\" is not supported in FIPS compliance mode.");

					ICryptoTransform t = null;
                    Rc2Engine rc2 = new Rc2Engine();
                    rc2.KeySize = key_strength;
					rc2.Padding = PaddingMode.PKCS7;
					t = rc2.CreateEncryptor(rgbKey,rgbIV);
					// Works in chunks of 1000 cipher blocks; with 8-byte blocks that is 8000
					// bytes.
					byte[] lastblqw = new byte[t.InputBlockSize*1000];
					byte[] lastblqr = new byte[t.OutputBlockSize*1000];
					int InReadCount = 0;
					int OutReadCount = 0;
					// rgblv is placed at the start of the first chunk, so it is encrypted and
					// hashed ahead of the source data. It must fit in one chunk, or Array.Copy
					// throws.
					if(rgblv.Length!=0)
					{
						Array.Copy(rgblv,lastblqw,rgblv.Length);
						InReadCount=rgblv.Length;
					}
					for(int i=0;i<hashOnWriteArray.Length;i++)
						if(hashOnWriteArray[i]!=null)
							hashOnWriteArray[i].Initialize();

					// Math.Max turns a negative read result into 0, so the count only grows. The
					// loop ends when a read after a completed chunk adds nothing.
					while((InReadCount+=Math.Max(0,source.Read(lastblqw,InReadCount,lastblqw.Length-InReadCount)))>0)
					{
						// A chunk that is not full is taken as the end of input and left for the
						// final transform below.
						if(InReadCount!=lastblqw.Length)break;
						OutReadCount = t.TransformBlock(lastblqw,0,InReadCount,lastblqr,0);
						for(int i=0;i<hashOnWriteArray.Length;i++)
							if(hashOnWriteArray[i]!=null)
								hashOnWriteArray[i].TransformBlock(lastblqw,0,InReadCount,lastblqw,0);
						sink.Write(lastblqr,0,OutReadCount);
						InReadCount=0;
					}
					// Example: 8000 bytes with 8-byte blocks give one full-chunk TransformBlock,
					// then a final call on 0 bytes that emits only a padding block.
					sink.Write(t.TransformFinalBlock(lastblqw,0,InReadCount==-1?0:InReadCount));
					for(int i=0;i<hashOnWriteArray.Length;i++)
						if(hashOnWriteArray[i]!=null)
							hashOnWriteArray[i].TransformFinalBlock(lastblqw,0,InReadCount==-1?0:InReadCount);
				}

				public static void DecryptStream(Asn1Io.ByteSource source,Asn1Io.ByteSource sink, byte[] rgbKey, byte[] rgbIV,int key_strength)
				{
					if(ConfigurableProvider.UseFipsCompliance)
						throw new CryptographicException("Symmetric algorithm \"RC2\" is not supported in FIPS compliance mode.");

					ICryptoTransform t = null;
                    Rc2Engine rc2 = new Rc2Engine();
                    rc2.KeySize = key_strength;
					rc2.Padding = PaddingMode.PKCS7;
					t = rc2.CreateDecryptor(rgbKey,rgbIV);
					byte[] lastblq = new byte[t.InputBlockSize*1000];
					int InReadCount = 0;
					// Read returning 0 or -1 ends the loop; -1 is passed to the final transform as
					// 0.
					while((InReadCount = source.Read(lastblq))>0)
					{
						byte[] lastblqw = new byte[t.OutputBlockSize*1000];
						// A short read ends the loop, and that partial chunk goes to the final
						// transform.
						if(InReadCount!=lastblq.Length)break;
						int OutReadCount = t.TransformBlock(lastblq,0,InReadCount,lastblqw,0);
						sink.Write(lastblqw,0,OutReadCount);
					}
					sink.Write(t.TransformFinalBlock(lastblq,0,InReadCount==-1?0:InReadCount));

				}

				public static int GetBlockSize(byte[] key, byte[] iv, int key_strength)
				{
					if(ConfigurableProvider.UseFipsCompliance)
						throw new CryptographicException("Symmetric algorithm \"RC2\" is not supported in FIPS compliance mode.");

					Rc2Engine rc2 = new Rc2Engine();
					rc2.KeySize = key_strength;
					rc2.Padding = PaddingMode.PKCS7;
					// Creates an encryptor only to report its input block size; nothing is
					// encrypted.
					return rc2.CreateEncryptor(key,iv).InputBlockSize;
				}
			}

			internal class Rc4Unsupported 
			{
				public static byte[] Encrypt(byte[] rgbData,byte[] rgbKey)
				{
					// Each RC4 method throws regardless of its arguments.
					throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
				}
			
				public static byte[] Decrypt(byte[] rgbData, byte[] rgbKey)
				{
					throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
				}
				
				public static void TransformStream(byte[] rgblv,Asn1Io.ByteSource source,Asn1Io.ByteSource sink, byte[] rgbKey, System.Security.Cryptography.HashAlgorithm[] hashOnWriteArray )
				{
					throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
				}

				public static void DecryptStream(Asn1Io.ByteSource source,Asn1Io.ByteSource sink, byte[] rgbKey)
				{
					throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
				}

				public static int GetSize(byte[] key, byte[] iv)
				{
					throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
				}

			}
}
